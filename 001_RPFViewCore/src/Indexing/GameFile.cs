using System.IO;
using RPFView.Core.Archives;

namespace RPFView.Core.Indexing;

/// <summary>A single file the game can load.</summary>
/// <remarks>
/// A file either lives loose on disk or inside an RPF archive; both are read back through
/// <see cref="ReadAllBytes"/>.
/// </remarks>
public sealed class GameFile
{
    private readonly RpfArchive? _archive;
    /// <summary>
    /// _entry alone decides whether a file is loose or archived; _archive is never consulted for
    /// that.
    /// </summary>
    private readonly RpfFileEntry? _entry;

    internal GameFile(string virtualPath, string relativePath, long size, RpfArchive? archive, RpfFileEntry? entry)
    {
        VirtualPath = virtualPath;
        RelativePath = relativePath;
        Size = size;
        _archive = archive;
        // A caller that passes an entry must also pass its archive; ReadAllBytes dereferences it
        // without a check.
        _entry = entry;
    }

    /// <summary>The file's virtual path; a loose file is read from disk at this path.</summary>
    public string VirtualPath { get; }

    /// <summary>Forward-slash path relative to the game root, archives included — e.g.
    /// <c>common/data/ai/scenarios.meta</c>.</summary>
    public string RelativePath { get; }

    /// <summary>The file's base name without its folder.</summary>
    public string Name => Path.GetFileName(RelativePath);

    /// <summary>The file's size in bytes (uncompressed, for archive entries).</summary>
    public long Size { get; }

    /// <summary>True if this file is stored inside an archive rather than loose on disk.</summary>
    public bool IsInArchive => _entry is not null;

    /// <summary>Returns the file's bytes, extracting archive entries from their archive.</summary>
    public byte[] ReadAllBytes() =>
        _entry is null ? File.ReadAllBytes(VirtualPath) : _archive!.ExtractFile(_entry);
}
