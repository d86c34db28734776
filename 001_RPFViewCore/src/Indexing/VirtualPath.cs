using System.IO;
using RPFView.Core.Archives;

namespace RPFView.Core.Indexing;

/// <summary>The path notation of indexed entries.</summary>
public static class VirtualPath
{
	/// <summary>Splits a virtual path into the archive that contains it and the path within that archive.</summary>
	/// <param name="virtualPath">
	/// A path such as <c>G:\game\content.rpf\textures\text.rpf\grass.ytd</c>; archive and file parts
	/// are separated by backslashes or forward slashes.
	/// </param>
	/// <param name="archiveFilePath">
	/// Receives the physical path of the archive file, or an empty string.
	/// </param>
	/// <param name="innerPath">
	/// Receives the path inside that archive, or an empty string.
	/// </param>
	/// <returns>
	/// <c>true</c> when <paramref name="virtualPath"/> passes through an existing archive file;
	/// otherwise <c>false</c>.
	/// </returns>
	/// <remarks>
	/// The first component that names an existing archive file wins; nested archives are not files
	/// on disk, so this is the outermost archive.
	/// </remarks>
	public static bool TrySplit(string virtualPath, out string archiveFilePath, out string innerPath)
	{
		archiveFilePath = "";
		innerPath = "";
		if (string.IsNullOrWhiteSpace(virtualPath))
		{
			return false;
		}

		// Forward slashes are turned into backslashes, so either separator splits the path.
		var normalized = virtualPath.Replace('/', '\\');
		for (var start = 0; start < normalized.Length;)
		{
			var end = normalized.IndexOf('\\', start);
			var length = end < 0 ? normalized.Length : end;
			// Each prefix ending at a separator is tried in turn; the length test skips prefixes
			// too short to name an archive file.
			if (length >= 4 && RpfFormat.IsArchiveFileName(normalized.AsSpan(0, length)))
			{
				// Off Windows the file system wants '/' separators for the part on disk.
				var candidate = OperatingSystem.IsWindows() ? normalized[..length] : normalized[..length].Replace('\\', '/');
				bool exists;
				try
				{
					exists = File.Exists(candidate);
				}
				catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
				{
					exists = false;
				}

				if (exists)
				{
					archiveFilePath = candidate;
					// A path that ends at the archive itself gives an empty inner path.
					innerPath = end < 0 ? "" : normalized[(end + 1)..].Trim('\\');
					return true;
				}
			}

			if (end < 0)
			{
				break;
			}

			start = end + 1;
		}

		return false;
	}
}
