using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RPFView.App.Services;

/// <summary>
/// Reads the runtime prerequisite triples a plugin manifest declares and decides whether any
/// framework they name is missing on the host - pure logic, separated from the desktop probe so
/// tests can exercise it directly.
/// </summary>
public static partial class RuntimeDependencies
{
    /// <summary>
    /// Returns the manifest's <c>&lt;runtimeDependencies&gt;</c> value, or null when the
    /// package declares none.
    /// </summary>
    public static string? ReadFromPackage(string packagePath)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        // Only a .nuspec at the archive root counts, because nested entries contain '/'. The first
        // such entry wins.
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(e =>
            !e.FullName.Contains('/') &&
            e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            return null;
        }

        using Stream stream = entry.Open();
        // Matching on the local name finds the element whatever XML namespace the nuspec declares.
        string? text = XDocument.Load(stream)
            .Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "runtimeDependencies")
            ?.Value;
        // An empty or whitespace-only element is treated the same as a missing one.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// True when the dependency triples name any .NET runtime (major version below 40) whose
    /// family has no installed version satisfying the declared floor. Tokens that are not such
    /// .NET dependencies are ignored; <paramref name="listDirectories"/> overrides the
    /// shared-framework enumeration for tests.
    /// </summary>
    public static bool AnyDotnetMissing(
        string dependencies,
        Func<string, IEnumerable<string>>? listDirectories = null)
    {
        // A missing shared directory lists nothing, so that family counts as missing.
        listDirectories ??= path => Directory.Exists(path)
            ? Directory.EnumerateDirectories(path).Select(Path.GetFileName).OfType<string>()
            : Enumerable.Empty<string>();

        foreach (string token in dependencies.Split(
            [',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries))
        {
            Match match = DotnetPattern().Match(token);
            // Tokens such as "net48" parse as major 48 and are skipped, while "net8.0" has major 8
            // and is checked.
            if (!match.Success ||
                int.Parse(match.Groups["major"].Value) >= 40)
            {
                continue;
            }

            // A token with no type suffix defaults to the desktop framework. Unknown types are
            // skipped.
            string? family = match.Groups["type"].Value.ToLowerInvariant() switch
            {
                "" or "desktop" or "windowsdesktop" => "Microsoft.WindowsDesktop.App",
                "runtime" => "Microsoft.NETCore.App",
                "aspnetcore" => "Microsoft.AspNetCore.App",
                _ => null,
            };
            if (family == null)
            {
                continue;
            }

            // An arch qualifier names that bitness's root; otherwise the host's own.
            string root = match.Groups["arch"].Value.Equals("x86", StringComparison.OrdinalIgnoreCase)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string sharedDir = Path.Combine(root, "dotnet", "shared", family);

            // A bare major accepts any installed version of that major; an explicit minor
            // pins the exact major.minor.
            string majorPrefix = match.Groups["minor"].Success
                ? $"{match.Groups["major"].Value}.{match.Groups["minor"].Value}."
                : $"{match.Groups["major"].Value}.";
            // "net8.0" gives the prefix "8.0.", which matches "8.0.11" but not "8.1.0". The
            // trailing dot keeps "net8" from matching "80.0.1".
            if (!listDirectories(sharedDir).Any(v => v.StartsWith(majorPrefix, StringComparison.Ordinal)))
            {
                // The first unmet dependency settles the answer, so later tokens are not examined.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A third version component is accepted but ignored. The arch qualifier must come before the
    /// type.
    /// </summary>
    [GeneratedRegex(@"^net(?<major>\d+)(?:\.(?<minor>\d+))?(?:\.\d+)?(?:-(?<arch>x86|x64|arm64))?(?:-(?<type>[a-z]+))?$", RegexOptions.IgnoreCase)]
    private static partial Regex DotnetPattern();
}
