namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Archive path conventions shared by every studio session.
/// One struct file inside a drawable is addressed as "<c>&lt;drawable&gt;|&lt;entry&gt;</c>", and a
/// streamed name carries its catalog in front of a '^' ("<c>catalog^name</c>").
/// </summary>
internal static class StudioPaths
{
    public const char StreamSeparator = '^';
    public const char EntrySeparator = '|';

    /// <summary>File-dialog filter for importable images, followed by a catch-all.</summary>
    public const string ImageFilter =
        "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.dds)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.dds"
        + "|All files (*.*)|*.*";

    public static string GetFileName(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "";

        // Trailing separators are trimmed first, so "a\b\" names "b". Both slash kinds count as
        // separators.
        var trimmed = path.TrimEnd('\\', '/');
        int index = trimmed.LastIndexOfAny(['\\', '/']);
        return index >= 0 ? trimmed[(index + 1)..] : trimmed;
    }

    public static string GetFolder(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "";

        var trimmed = path.TrimEnd('\\', '/');
        int index = trimmed.LastIndexOfAny(['\\', '/']);
        // Because index must be above 0, a path whose only separator leads, such as "\a", has no
        // folder.
        return index > 0 ? trimmed[..index] : "";
    }

    public static bool IsStreamName(string path)
    {
        var name = GetFileName(path);
        var separator = name.LastIndexOf(StreamSeparator);
        // The '^' needs text on both sides, so "^x" and "x^" are plain names. The last '^' splits
        // "a^b^c" into catalog "a^b" and name "c".
        return separator > 0 && separator < name.Length - 1;
    }

    public static string? GetStreamFolder(string path)
    {
        // Walks up one folder at a time. GetFolder always shortens the path or returns empty, so
        // the loop ends. A path that itself ends in "stream" is returned as is.
        for (var folder = path ?? ""; folder.Length > 0; folder = GetFolder(folder))
        {
            if (GetFileName(folder).Equals("stream", StringComparison.OrdinalIgnoreCase))
                return folder.TrimEnd('\\', '/');
        }

        return null;
    }

    public static string GetCatalogFolder(string path)
    {
        var folder = GetFolder(path);
        if (!IsStreamName(path))
            return folder;

        var name = GetFileName(path);
        // Example: "x.rpf\stream\sub\cat^t.ytd" gives "x.rpf\stream\cat". Without a stream folder
        // above it, the catalog sits beside the file.
        return Combine(GetStreamFolder(folder) ?? folder, name[..name.LastIndexOf(StreamSeparator)]);
    }

    public static string GetCatalogName(string path)
    {
        var name = GetFileName(path);
        return IsStreamName(name) ? name[(name.LastIndexOf(StreamSeparator) + 1)..] : name;
    }

    public static string Combine(string folder, string name)
        => string.IsNullOrEmpty(folder)
            ? name
            : folder.EndsWith('\\') || folder.EndsWith('/')
                ? folder + name
                : folder + "\\" + name;

    /// <summary>File name without its (single) extension: "orbital.ydr" to "orbital".</summary>
    public static string GetStem(string path)
    {
        var name = GetFileName(path);
        var dot = name.LastIndexOf('.');
        // Because dot must be above 0, a leading-dot name such as ".ytd" is kept whole.
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>Lower-cased extension including the dot, empty when there is none.</summary>
    public static string GetExtension(string path)
    {
        var name = GetFileName(path);
        var dot = name.LastIndexOf('.');
        return dot < 0 ? "" : name[dot..].ToLowerInvariant();
    }

    public static bool AreEqual(string? a, string? b)
    {
        if (a is null || b is null)
            return a is null && b is null;

        // Separators are unified and all trailing backslashes trimmed before a case-insensitive
        // compare. Two nulls are equal; one null is not.
        return string.Equals(a.Replace('/', '\\').TrimEnd('\\'), b.Replace('/', '\\').TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins a drawable file with one of its internal struct files, per the convention above. Callers
    /// must pass the entry's own name as <paramref name="entry"/>, not a path.
    /// </summary>
    public static string WithEntry(string file, string entry) => file + EntrySeparator + entry;

    /// <summary>Splits an optional struct-file-entry suffix off a file path.</summary>
    public static (string File, string? Entry) SplitEntry(string path)
    {
        int pipe = path.LastIndexOf(EntrySeparator);
        // The last '|' splits the path. A trailing '|' gives an empty entry, not null.
        return pipe >= 0 ? (path[..pipe], path[(pipe + 1)..]) : (path, null);
    }

    /// <summary>Extension-based model level: .ydr/.ydd/.yft and their .wdr/.wdd/.wft streaming twins.</summary>
    public static bool IsModel(string path) => GetExtension(path) is ".ydr" or ".ydd" or ".yft" or ".wdr" or ".wdd" or ".wft";

    /// <summary>True for a GTA IV model (.wdr/.wdd/.wft), ignoring any entry suffix.</summary>
    public static bool IsGta4Model(string path) => GetExtension(SplitEntry(path).File) is ".wdr" or ".wdd" or ".wft";

    /// <summary>Extension-based texture-dictionary level: .ytd and its .wtd twin.</summary>
    public static bool IsTextureDictionary(string path) => GetExtension(path) is ".ytd" or ".wtd";

    public static readonly IReadOnlyList<string> ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".dds"];

    /// <summary>
    /// Extensions are lower-cased first, so ".PNG" matches.
    /// </summary>
    public static bool IsImage(string path) => ImageExtensions.Contains(GetExtension(path));

    /// <summary>Folder re-base of an in-pack path: "x.rpf\old\a.ydr" under "x.rpf\old" into "x.rpf\new\a.ydr".
    /// Paths in any other folder pass through.</summary>
    public static string Rebase(string path, string oldFolder, string newFolder) => AreEqual(GetFolder(path), oldFolder) ? Combine(newFolder, GetFileName(path)) : path;

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> itself or anything beneath it.</summary>
    public static bool IsUnder(string? path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(root))
            return false;

        var normalised = path.Replace('/', '\\').TrimEnd('\\');
        var normalisedRoot = root.Replace('/', '\\').TrimEnd('\\');
        // The character after the root must be a separator, so "a\bc" is not under "a\b".
        return normalised.Equals(normalisedRoot, StringComparison.OrdinalIgnoreCase)
            || (normalised.Length > normalisedRoot.Length && normalised[normalisedRoot.Length] == '\\'
                && normalised.StartsWith(normalisedRoot, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Re-bases a path that is under <paramref name="fromRoot"/> onto <paramref name="toRoot"/>;
    /// paths elsewhere pass through.</summary>
    public static string MapUnder(string path, string fromRoot, string toRoot)
    {
        if (!IsUnder(path, fromRoot))
            return path;

        var normalisedRoot = fromRoot.Replace('/', '\\').TrimEnd('\\');
        // Example: "x.rpf\a\b.ydr" from "x.rpf\a" to "y.rpf\c" gives "y.rpf\c\b.ydr". The root
        // itself maps to toRoot.
        var tail = path.Replace('/', '\\').TrimEnd('\\')[normalisedRoot.Length..].TrimStart('\\');
        return tail.Length == 0 ? toRoot : Combine(toRoot, tail);
    }

    /// <summary>Derives the folder rename that turns <paramref name="requested"/> into <paramref name="written"/>
    /// when the two paths agree from the end. Returns null when the paths are equal, share no trailing
    /// component, one is a trailing part of the other, or one differing prefix lies under the other.</summary>
    public static (string From, string To)? GetRedirect(string? requested, string written)
    {
        if (string.IsNullOrWhiteSpace(requested) || string.IsNullOrWhiteSpace(written) || AreEqual(requested, written))
            return null;

        var requestedParts = requested.Replace('/', '\\').TrimEnd('\\').Split('\\');
        var writtenParts = written.Replace('/', '\\').TrimEnd('\\').Split('\\');

        // Counts matching components from the end. Example: "a.rpf\old\m.ydr" and
        // "a.rpf\new\m.ydr" share only "m.ydr", giving ("a.rpf\old", "a.rpf\new").
        var shared = 0;
        while (shared < requestedParts.Length && shared < writtenParts.Length
            && requestedParts[^(1 + shared)].Equals(writtenParts[^(1 + shared)], StringComparison.OrdinalIgnoreCase))
        {
            shared++;
        }

        // When every part is shared, one path is a trailing part of the other.
        if (shared == 0 || shared == requestedParts.Length || shared == writtenParts.Length)
            return null;

        var from = requestedParts.Length - shared;
        var to = writtenParts.Length - shared;

        // When a shared component other than the last is an archive, the mapping runs up to and
        // including the outermost such archive.
        for (var i = 0; i < shared - 1; i++)
        {
            // Scans from the component nearest the root. Example: "p\x.rpf\m.ydr" to
            // "q\x.rpf\m.ydr" shares x.rpf and gives ("p\x.rpf", "q\x.rpf").
            if (requestedParts[from + i].EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
                return (string.Join('\\', requestedParts, 0, from + i + 1), string.Join('\\', writtenParts, 0, to + i + 1));
        }

        var renamedFrom = string.Join('\\', requestedParts, 0, from);
        var renamedTo = string.Join('\\', writtenParts, 0, to);
        // Rejecting nesting keeps a rename from mapping a folder into its own subtree.
        return IsUnder(renamedTo, renamedFrom) || IsUnder(renamedFrom, renamedTo) ? null : (renamedFrom, renamedTo);
    }
}
