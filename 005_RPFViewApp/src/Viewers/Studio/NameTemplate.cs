using System.Globalization;
using System.IO;
using System.Text;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// A file name pattern with <c>{placeholder}</c> tokens, e.g. <c>{ped}/{slot}_{index:000}_{variation}</c>.
/// The folders are literal; every value is sanitized so a texture or entity name can never produce an invalid or
/// escaping path.
/// </summary>
internal sealed class NameTemplate
{
    /// <summary>
    /// Rejected only in literal text. '/' and '\' stay allowed so the pattern can name folders, and
    /// placeholder values are sanitized separately in Format.
    /// </summary>
    static readonly char[] InvalidLiteralChars = ['<', '>', ':', '"', '|', '?', '*'];

    readonly List<Part> _parts;

    NameTemplate(string text, List<Part> parts)
    {
        Text = text;
        _parts = parts;
    }

    public string Text { get; }

    /// <summary>Lower-cased placeholder names the pattern actually uses.</summary>
    public IReadOnlySet<string> UsedNames =>
        _parts.OfType<Placeholder>().Select(p => p.Name.ToLowerInvariant()).ToHashSet();

    public static bool TryParse(
        string text,
        IReadOnlyCollection<string> knownNames,
        IReadOnlyCollection<string> numericNames,
        out NameTemplate template,
        out string error)
    {
        template = null!;
        error = null;

        // A null pattern counts as empty. Trimming first means " /x" still fails the rooted-path
        // check below.
        var source = (text ?? "").Trim();
        if (source.Length == 0)
        {
            error = "Enter a file name pattern.";
            return false;
        }
        // Rejects a leading separator and a drive form such as "C:x" with a clearer message than
        // the generic ':' error.
        if (source[0] == '/' || source[0] == '\\' || (source.Length > 1 && source[1] == ':'))
        {
            error = "The pattern must be a relative name (it is placed inside the output folder).";
            return false;
        }

        var parts = new List<Part>();
        var literal = new StringBuilder();
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];

            // "{{" and "}}" are escapes for braces.
            if (c == '{' && i + 1 < source.Length && source[i + 1] == '{')
            {
                literal.Append('{');
                i++;
                continue;
            }
            if (c == '}' && i + 1 < source.Length && source[i + 1] == '}')
            {
                literal.Append('}');
                i++;
                continue;
            }

            if (c == '}')
            {
                error = "A “}” has no matching “{” (write “}}” for a literal brace).";
                return false;
            }
            if (c != '{')
            {
                if (Array.IndexOf(InvalidLiteralChars, c) >= 0 || char.IsControl(c))
                {
                    error = $"“{c}” cannot be used in file names.";
                    return false;
                }
                literal.Append(c);
                continue;
            }

            // The first '}' after the '{' closes the placeholder, so neither name nor format can
            // hold a brace.
            var close = source.IndexOf('}', i + 1);
            if (close < 0)
            {
                error = "A “{” is not closed (write “{{” for a literal brace).";
                return false;
            }

            var inner = source[(i + 1)..close];
            var colon = inner.IndexOf(':');
            // The name is trimmed but the format is not: "{ index :000}" gives name "index" and
            // format "000".
            var name = (colon < 0 ? inner : inner[..colon]).Trim();
            var format = colon < 0 ? null : inner[(colon + 1)..];

            // Matching ignores case, but the placeholder keeps the spelling from knownNames.
            var canonical = knownNames.FirstOrDefault(n =>
                string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (canonical is null)
            {
                error = name.Length == 0 ? "Empty placeholder “{}”." : $"Unknown placeholder “{{{name}}}”.";
                return false;
            }

            if (format is not null)
            {
                var isNumeric = numericNames.Contains(name, StringComparer.OrdinalIgnoreCase);
                if (!isNumeric)
                {
                    error = $"“{{{name}}}” is not a number and takes no format.";
                    return false;
                }
                // A zero-padding format such as 000: every character a placeholder, no text, nothing unparseable.
                if (format.Length == 0 || format.Any(ch => ch is not '0' and not '#'))
                {
                    error = $"“{{{name}:{format}}}”: use zeros for the number of digits, e.g. “{{{name}:000}}”.";
                    return false;
                }
            }

            // Flush pending literal text first so the parts stay in source order.
            if (literal.Length > 0)
            {
                parts.Add(new Literal(literal.ToString()));
                literal.Clear();
            }
            parts.Add(new Placeholder(canonical, format));
            // Jump to the closing brace; the loop's i++ then steps past it.
            i = close;
        }
        if (literal.Length > 0)
            parts.Add(new Literal(literal.ToString()));

        if (!parts.OfType<Placeholder>().Any())
        {
            // Without a placeholder every image would get the same name and overwrite the one before it.
            error = "The pattern needs at least one placeholder, otherwise every image gets the same name.";
            return false;
        }
        // Checked on the whole pattern text. Placeholder values can't add "." or ".." segments
        // because Format strips trailing dots and drops empty segments.
        if (source.Replace('\\', '/').Split('/').Any(s => s.Trim() is "." or ".."))
        {
            error = "“.” and “..” cannot be used as folder names.";
            return false;
        }

        template = new NameTemplate(source, parts);
        return true;
    }

    /// <summary>
    /// Builds the path (without extension) for one item. <paramref name="value"/> returns the text for a named
    /// placeholder and an optional number format; the result is always relative, with <c>/</c> replaced by the
    /// platform separator, and can never leave the folder it is joined onto.
    /// </summary>
    public string Format(Func<string, string?, string> value, string extension, string fallback)
    {
        ArgumentNullException.ThrowIfNull(value);

        var raw = new StringBuilder();
        foreach (var part in _parts)
        {
            switch (part)
            {
                case Literal l:
                    raw.Append(l.Text);
                    break;
                case Placeholder p:
                    // Lower-cased to match UsedNames; a null result is treated as empty.
                    var text = value(p.Name.ToLowerInvariant(), p.Format) ?? "";
                    // A placeholder can contain path separators on its own (a CodeWalker name with “\”), so map
                    // them to “_” before sanitizing. That keeps it one path segment and never a folder change.
                    raw.Append(ViewerUtil.SanitizeFileName(text.Replace('/', '_').Replace('\\', '_')));
                    break;
            }
        }

        // Only separators from literal text still split here. Trailing dots and spaces are
        // stripped, so "a. " becomes "a" and ".." becomes "" and is dropped, which keeps every
        // segment inside the target folder.
        var segments = raw.ToString()
            .Replace('\\', '/')
            .Split('/')
            .Select(s => ViewerUtil.SanitizeFileName(s.Trim().TrimEnd('.', ' ')))
            .Where(s => s.Length > 0)
            .ToList();
        // If every segment ends up empty, for example "{ped}" with an empty value, the fallback
        // becomes the whole name.
        if (segments.Count == 0)
            segments.Add(fallback);

        // The extension is appended as given. Segments ["a", "b_001"] with ".png" give
        // "a\b_001.png" on Windows.
        return string.Join(Path.DirectorySeparatorChar, segments) + extension;
    }

    /// <summary>Formats a number with a zero-padding style such as <c>000</c> (invariant culture).</summary>
    public static string Number(int value, string format)
        => value.ToString(format ?? "0", CultureInfo.InvariantCulture);

    abstract record Part;

    sealed record Literal(string Text) : Part;

    sealed record Placeholder(string Name, string Format) : Part;
}
