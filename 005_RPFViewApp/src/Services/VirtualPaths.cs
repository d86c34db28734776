#nullable disable

namespace RPFView.App.Services;

/// <summary>Structured handling of '\'-separated paths, so that normalization, identity comparison,
/// prefix matching and splitting never disagree between callers. Forward slashes are turned into
/// backslashes by <see cref="Normalize"/>.</summary>
public static class VirtualPaths
{
    /// <summary>Canonical form of a path. Surrounding whitespace and quotes are trimmed and forward
    /// slashes become backslashes. Doubled separators collapse, except a UNC share lead. <c>.</c>
    /// components drop, and <c>..</c> folds over the preceding component but never over the first one.
    /// A bare drive (<c>C:</c>) gets its trailing separator. Empty or whitespace input returns
    /// <see cref="string.Empty"/>.</summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // Quotes sit inside the outer whitespace and may enclose more of it, so the path is
        // trimmed before and after removing them.
        string s = path.Trim().Trim('"').Trim().Replace('/', '\\');
        // The UNC lead is set aside before doubled separators collapse, because collapsing would
        // otherwise reduce it to a single backslash.
        bool unc = s.StartsWith("\\\\", StringComparison.Ordinal);
        string body = unc ? s[2..] : s;
        while (body.Contains("\\\\", StringComparison.Ordinal)) body = body.Replace("\\\\", "\\");
        s = unc ? "\\\\" + body : body;

        var parts = new List<string>();
        string[] segments = s.Split('\\');
        for (int i = 0; i < segments.Length; i++)
        {
            string segment = segments[i];
            if (segment == ".") continue;
            // Only an empty first segment is kept, so a rooted or UNC lead survives. Trailing and
            // inner empty segments drop, so "C:\a\" becomes "C:\a".
            if (segment.Length == 0 && i > 0) continue;
            if (segment == "..")
            {
                // The first component is never removed. Extra ".." segments are simply dropped, so
                // "C:\a\..\..\b" becomes "C:\b".
                if (parts.Count > 1) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(segment);
        }
        s = string.Join('\\', parts);
        // The join keeps only one leading backslash of a UNC path, so the second one is put back
        // here.
        if (unc && !s.StartsWith("\\\\", StringComparison.Ordinal)) s = "\\\\" + s.TrimStart('\\');
        // "C:\" splits into "C:" and an empty segment that is dropped, so the separator is
        // restored. It keeps the result a drive root and not a drive-relative path.
        if (s.Length == 2 && s[1] == ':') s += "\\";
        return s;
    }

    /// <summary>The form of a path on disk that the file system takes: unchanged on Windows, with
    /// '/' separators elsewhere. Only the part of a virtual path that lies on disk is passed here;
    /// paths inside archives keep their '\'.</summary>
    public static string ToDiskPath(string path)
        => OperatingSystem.IsWindows() ? path : path.Replace('\\', '/');

    /// <summary>The last component of a path. If the path has no separator or no last component, it
    /// is returned unchanged.</summary>
    public static string GetName(string path)
    {
        // Trailing separators are ignored, so "C:\a\" gives "a". "C:\" has no separator left after
        // trimming and comes back unchanged.
        string trimmed = path.TrimEnd('\\');
        int separator = trimmed.LastIndexOf('\\');
        if (separator < 0) return path;
        string name = trimmed[(separator + 1)..];
        return name.Length != 0 ? name : path;
    }

    /// <summary>The parent of the normalized path. A parent that is a bare drive keeps its trailing
    /// separator (<c>C:\</c>). Returns <c>null</c> for a drive root, a UNC share root, or a path
    /// without a separator.</summary>
    public static string GetParent(string path)
    {
        string n = Normalize(path);
        // Normalize turns a bare drive into "C:\", so both drive-root forms are covered here.
        if (n.Length <= 3 && n.Length >= 2 && n[1] == ':') return null; // drive root has no parent
        int separator = n.LastIndexOf('\\');
        if (separator < 0) return null;
        if (n.StartsWith("\\\\", StringComparison.Ordinal))
        {
            // For "\\srv\share\x" the parent is "\\srv\share". For "\\srv\share" the first
            // separator after the lead is also the last one, so there is no parent.
            int shareSeparator = n.IndexOf('\\', 2);
            if (shareSeparator < 0 || shareSeparator >= separator) return null; // UNC share root
        }
        string parent = n[..separator];
        // "C:\a" cuts to "C:", and the separator keeps it a drive root.
        if (parent.Length == 2 && parent[1] == ':') parent += "\\";
        // A rooted path such as "\a" cuts to an empty string, which is reported as no parent.
        return parent.Length != 0 ? parent : null;
    }

    /// <summary>Joins one component onto a parent without doubling the separator when the parent
    /// already ends in one.</summary>
    public static string Combine(string parent, string name)
        => parent.EndsWith('\\') ? parent + name : parent + "\\" + name;

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> itself or a descendant of
    /// it. The comparison is case-insensitive and works on normalized paths. An empty root contains
    /// nothing.</summary>
    public static bool IsUnder(string path, string root)
    {
        // The root's trailing separator is trimmed so that "C:\" and "C:" behave alike. "C:\x"
        // still matches because its next character is a separator.
        string p = Normalize(path), r = Normalize(root).TrimEnd('\\');
        if (r.Length == 0) return false;
        return p.Equals(r, StringComparison.OrdinalIgnoreCase)
            || (p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase) && p[r.Length] == '\\');
    }

    /// <summary>The path relative to <paramref name="root"/>, or <c>null</c> if it isn't under it;
    /// an exact match yields the empty string.</summary>
    public static string GetRelative(string path, string root)
    {
        if (!IsUnder(path, root)) return null;
        string p = Normalize(path), r = Normalize(root).TrimEnd('\\');
        // Root "C:\Mods" with path "C:\Mods\a\b" gives "a\b". The +1 skips the separator that
        // IsUnder guaranteed.
        return p.Length == r.Length ? string.Empty : p[(r.Length + 1)..];
    }

    /// <summary>Case-insensitive, canonicalised path equality (<c>C:\Mods</c> == <c>c:\mods\</c>).</summary>
    public static bool AreEqual(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The normalized path's components, from root to tip. A UNC path starts with its
    /// <c>\\server\share</c> element. A drive path starts with its drive (<c>C:\</c>). Every later
    /// element is one path segment. Empty input yields no components.</summary>
    public static IReadOnlyList<string> Split(string path)
    {
        string normalized = Normalize(path);
        if (normalized.Length == 0) return Array.Empty<string>();
        var components = new List<string>();
        if (normalized.StartsWith("\\\\", StringComparison.Ordinal))
        {
            var names = normalized[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (names.Length >= 2)
            {
                // Server and share form one element, so "\\srv\share\a" gives "\\srv\share" and
                // "a".
                components.Add("\\\\" + names[0] + "\\" + names[1]);
                components.AddRange(names.Skip(2));
            }
            else
            {
                components.Add(normalized); // incomplete UNC root: the string stands alone
            }

            return components;
        }

        var all = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < all.Length; i++)
            components.Add(i == 0 && all[i].EndsWith(':') ? all[i] + "\\" : all[i]);
        return components;
    }

    /// <summary>The trimmed candidate name, or null if it is not a valid name. A name is rejected if
    /// it is null, empty or whitespace, a lone dot or a double dot. It is also rejected if it contains
    /// any of <see cref="Path.GetInvalidFileNameChars"/>.</summary>
    public static string SanitizeName(string name)
    {
        if (name == null) return null;
        string trimmed = name.Trim();
        // "." and ".." would name the current or parent folder, not a new entry.
        if (trimmed.Length == 0 || trimmed == "." || trimmed == "..") return null;
        // The invalid set includes the path separators, so an accepted name is always a single
        // component.
        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        return trimmed;
    }

    /// <summary>A usable file name made from a raw string. Each character from
    /// <see cref="Path.GetInvalidFileNameChars"/> is replaced with an underscore, and the result is
    /// trimmed. A lone underscore is returned for empty results and for relative-segment
    /// (<c>.</c>/<c>..</c>) names.</summary>
    public static string ToSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        string safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // Names that are whitespace only, or that become "." or "..", fall back to "_". "a/b"
        // becomes "a_b".
        return safe.Length != 0 && safe != "." && safe != ".." ? safe : "_";
    }
}
