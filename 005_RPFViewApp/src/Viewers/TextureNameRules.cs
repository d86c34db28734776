using RPFView.Core.Hashing;
using RPFView.Textures;

namespace RPFView.App.Viewers;

/// <summary>The rules texture names follow when textures are added, renamed or saved, and the path names shown for saves.</summary>
internal static class TextureNameRules
{
    /// <summary>The name hash a dictionary stores for <paramref name="name"/>, as GameTexture.NameHash holds it.</summary>
    public static uint Hash(string name) => Jenkins.Hash(name.ToLowerInvariant());

    /// <summary>Why <paramref name="name"/> cannot be a texture name, or null when it can.</summary>
    public static string? ValidateFormat(string name) => TextureDictionaryWriter.GetNameProblem(name);

    /// <summary>A texture name from a file name: the name without extension, with every character that is not printable ASCII or is a space made '_'.</summary>
    public static string FromFileName(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName ?? "").Trim();
        var chars = stem.Select(c => c is > ' ' and <= '~' ? c : '_').ToArray();
        string name = new string(chars);
        if (name.Length > TextureDictionaryWriter.MaxNameLength)
            name = name[..TextureDictionaryWriter.MaxNameLength];
        return name.Length == 0 ? "texture" : name;
    }

    /// <summary><paramref name="name"/>, or the first of name_2, name_3, … that <paramref name="taken"/> refuses.</summary>
    public static string MakeUnique(string name, Func<string, bool> taken)
    {
        if (!taken(name))
            return name;
        for (int n = 2; ; n++)
        {
            string suffix = "_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string stem = name.Length + suffix.Length > TextureDictionaryWriter.MaxNameLength
                ? name[..(TextureDictionaryWriter.MaxNameLength - suffix.Length)]
                : name;
            if (!taken(stem + suffix))
                return stem + suffix;
        }
    }

    public static bool IsDds(string path) => string.Equals(Path.GetExtension(path), ".dds", StringComparison.OrdinalIgnoreCase);

    /// <summary>The first archive named in <paramref name="virtualPath"/> (the archive on disk), or null outside an archive.</summary>
    public static string? OutermostArchiveName(string virtualPath) => ArchiveNames(virtualPath).FirstOrDefault();

    /// <summary>The last archive holding the file <paramref name="virtualPath"/> names, or null outside an archive.</summary>
    public static string? ContainingArchiveName(string virtualPath) => ArchiveNames(virtualPath).LastOrDefault();

    private static IEnumerable<string> ArchiveNames(string virtualPath)
    {
        string[] segments = (virtualPath ?? "").Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        // The last segment is the file itself.
        return segments.Take(segments.Length - 1).Where(RPFView.App.Services.FileTypes.IsArchive);
    }
}
