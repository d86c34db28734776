using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace RPFView.Meta.Internal;

/// <summary>
/// Streams XML elements directly into a <see cref="StringBuilder"/>.
///
/// Meta documents can reach tens of megabytes and contain millions of elements, so this avoids
/// building an <c>XDocument</c>. All names are hash-resolved or sanitised to valid XML names;
/// all text is escaped.
/// </summary>
internal sealed class MetaXmlWriter
{
    /// <summary>
    /// Output ceiling of 256 × 1024 × 1024 = 268,435,456 characters; CheckSize throws once it is
    /// passed.
    /// </summary>
    public const int DefaultMaxChars = 256 * 1024 * 1024;

    /// <summary>
    /// Content arrays with at most this many entries may be written on one line.
    /// </summary>
    private const int InlineContentMax = 4;

    /// <summary>Sanitised element/attribute names recur hugely (item, lod, child…) — cache them.</summary>
    private static readonly ConcurrentDictionary<string, string> NameCache =
        new(StringComparer.Ordinal);

    private readonly StringBuilder _sb;
    private readonly int _maxChars;
    /// <summary>
    /// Sanitised names of open elements, so Close writes the tag Open wrote and Depth is the
    /// nesting level.
    /// </summary>
    private readonly Stack<string> _open = new();

    public MetaXmlWriter(int capacity = 4 * 1024, int maxChars = DefaultMaxChars)
    {
        _sb = new StringBuilder(capacity);
        _maxChars = maxChars;
        _sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
    }

    public int Depth => _open.Count;

    public int Length => _sb.Length;

    /// <summary>Opens <c>&lt;name attr="value"&gt;</c>; children follow until <see cref="Close"/>.</summary>
    public void Open(string name, string? attrName = null, string? attrValue = null, string? attr2Name = null, string? attr2Value = null)
    {
        var tag = SanitizeName(name);
        Indent();
        _sb.Append('<').Append(tag);
        AppendAttr(attrName, attrValue);
        AppendAttr(attr2Name, attr2Value);
        _sb.Append(">\n");
        _open.Push(tag);
        // Size is checked after each write, so the builder can pass the limit by one element
        // before the exception.
        CheckSize();
    }

    /// <summary>Closes the most recently opened element.</summary>
    public void Close()
    {
        // Closing with nothing open does nothing, so surplus Close calls are ignored.
        if (_open.Count == 0) return;
        var tag = _open.Pop();
        Indent();
        _sb.Append("</").Append(tag).Append(">\n");
    }

    /// <summary>Closes elements until <see cref="Depth"/> equals <paramref name="depth"/>.</summary>
    public void CloseTo(int depth)
    {
        while (_open.Count > depth) Close();
    }

    /// <summary>Self-closing element.</summary>
    public void Empty(string name, string? attrName = null, string? attrValue = null, string? attr2Name = null, string? attr2Value = null)
    {
        Indent();
        _sb.Append('<').Append(SanitizeName(name));
        AppendAttr(attrName, attrValue);
        AppendAttr(attr2Name, attr2Value);
        _sb.Append(" />\n");
        CheckSize();
    }

    /// <summary>A leaf element whose value is stored in a <c>value</c> attribute.</summary>
    public void Value(string name, string? value) => Empty(name, "value", value);

    /// <summary>An inline text element.</summary>
    public void Text(string name, string? text, string? attrName = null, string? attrValue = null)
    {
        // Null or empty text gives a self-closing element that keeps the attribute.
        if (string.IsNullOrEmpty(text)) { Empty(name, attrName, attrValue); return; }
        var tag = SanitizeName(name);
        Indent();
        _sb.Append('<').Append(tag);
        AppendAttr(attrName, attrValue);
        _sb.Append('>');
        AppendEscaped(text, false);
        _sb.Append("</").Append(tag).Append(">\n");
        CheckSize();
    }

    /// <summary>A leaf vector element (<c>x="" y="" z="" w=""</c>) written from raw components.</summary>
    public void Vector(string name, ReadOnlySpan<float> components)
    {
        Indent();
        _sb.Append('<').Append(SanitizeName(name));
        ReadOnlySpan<string> names = ["x", "y", "z", "w"];
        // At most four components are written; a shorter span gives fewer attributes and any
        // beyond four are dropped.
        for (var i = 0; i < components.Length && i < names.Length; i++)
            _sb.Append(' ').Append(names[i]).Append("=\"").Append(Fmt.Float(components[i])).Append('"');
        _sb.Append(" />\n");
        CheckSize();
    }

    /// <summary>A leaf element with array content in a <c>content="…"</c> element.</summary>
    public void ContentArray(string name, string contentType, IReadOnlyList<string> lines)
    {
        // An empty list still records its type: <name content="type" />.
        if (lines.Count == 0) { Empty(name, "content", contentType); return; }
        var tag = SanitizeName(name);
        Indent();
        _sb.Append('<').Append(tag).Append(" content=\"").Append(contentType).Append("\">");
        // One line for short content, one line per entry otherwise.
        if (lines.Count <= InlineContentMax && lines.All(l => l.Length <= 16 && l.IndexOf(',') < 0))
        {
            // Inline form, e.g. entries 1, 2, 3 give <name content="…">1 2 3</name>; an entry over
            // 16 characters or with a comma forces one entry per line.
            for (var i = 0; i < lines.Count; i++)
            {
                if (i > 0) _sb.Append(' ');
                AppendEscaped(lines[i], false);
            }
            _sb.Append("</").Append(tag).Append(">\n");
        }
        else
        {
            _sb.Append('\n');
            // Entries sit one level deeper than the tag, which is never pushed on the stack.
            var childIndent = (_open.Count + 1) * 2;
            foreach (var l in lines)
            {
                _sb.Append(' ', childIndent);
                AppendEscaped(l, false);
                _sb.Append('\n');
            }
            Indent();
            _sb.Append("</").Append(tag).Append(">\n");
        }
        CheckSize();
    }

    /// <summary>
    /// A single element with arbitrary attributes and optional text, left open when
    /// <paramref name="open"/> is set.
    /// </summary>
    public void Element(string name, IReadOnlyList<(string Name, string Value)> attributes, string? text = null, bool open = false)
    {
        var tag = SanitizeName(name);
        Indent();
        _sb.Append('<').Append(tag);
        // XML forbids duplicate attributes, so keep the first occurrence of each name.
        HashSet<string>? seen = attributes.Count > 1 ? new(StringComparer.Ordinal) : null;
        foreach (var (attrName, attrValue) in attributes)
        {
            // Duplicates are judged after sanitising, so "a b" and "a_b" both become a_b and only
            // the first is written.
            var attr = SanitizeName(attrName);
            if (seen != null && !seen.Add(attr)) continue;
            _sb.Append(' ').Append(attr).Append("=\"");
            AppendEscaped(attrValue, true);
            _sb.Append('"');
        }
        // An open element is pushed and must be ended by Close or CloseTo; text is ignored in this
        // case.
        if (open)
        {
            _sb.Append(">\n");
            _open.Push(tag);
        }
        else if (string.IsNullOrEmpty(text))
        {
            _sb.Append(" />\n");
        }
        else
        {
            _sb.Append('>');
            AppendEscaped(text, false);
            _sb.Append("</").Append(tag).Append(">\n");
        }
        CheckSize();
    }

    /// <summary>Writes text lines at the current indent level (for <c>&lt;line&gt;</c> children).</summary>
    public void Lines(IReadOnlyList<string> lines)
    {
        foreach (var l in lines)
        {
            // Indented to the current depth, one level inside the innermost open element.
            _sb.Append(' ', _open.Count * 2);
            AppendEscaped(l, false);
            _sb.Append('\n');
        }
        CheckSize();
    }

    public void Comment(string text)
    {
        Indent();
        // XML comments may not contain a double hyphen, so pairs are split with a space.
        var clean = XmlChars.Clean(text).Replace("--", "- -", StringComparison.Ordinal)
            .Replace("--", "- -", StringComparison.Ordinal);
        if (clean.EndsWith('-')) clean += " ";
        _sb.Append("<!-- ").Append(clean).Append(" -->\n");
        CheckSize();
    }

    public override string ToString()
    {
        // Closes every open element first so the result is well-formed; a second call returns the
        // same text.
        CloseTo(0);
        return _sb.ToString();
    }

    private void Indent() => _sb.Append(' ', _open.Count * 2);

    private void AppendAttr(string? name, string? value)
    {
        if (name == null) return;
        _sb.Append(' ').Append(SanitizeName(name)).Append("=\"");
        AppendEscaped(value ?? string.Empty, true);
        _sb.Append('"');
    }

    private void AppendEscaped(string text, bool attribute)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                // > is escaped too so the sequence "]]>" never appears in text.
                case '<': _sb.Append("&lt;"); continue;
                case '>': _sb.Append("&gt;"); continue;
                case '&': _sb.Append("&amp;"); continue;
                case '"' when attribute: _sb.Append("&quot;"); continue;
                // In attributes, newline and tab become character references because parsers turn
                // raw ones into spaces; \r is escaped everywhere since line-end handling would
                // drop it.
                case '\n' when attribute: _sb.Append("&#xA;"); continue;
                case '\r': _sb.Append("&#xD;"); continue;
                case '\t' when attribute: _sb.Append("&#x9;"); continue;
                default:
                    // Surrogates fail IsValid, so they are passed through here; other characters
                    // XML 1.0 forbids become '?'.
                    if (XmlChars.IsValid(c)) _sb.Append(c);
                    else if (char.IsSurrogate(c)) _sb.Append(c);   // pairs stay together
                    else _sb.Append('?');
                    break;
            }
        }
    }

    private void CheckSize()
    {
        if (_sb.Length > _maxChars)
            throw new InvalidDataException($"Converted XML exceeds {_maxChars:N0} characters; the input is likely malformed.");
    }

    /// <summary>
    /// Guarantees a string is a legal XML element/attribute name (for resolved names such as
    /// <c>unknown_4294967296</c> or names containing spaces). Cached: the set of distinct names in
    /// a meta tree is small while the element count is huge.
    /// </summary>
    public static string SanitizeName(string name)
    {
        // Null or empty names become a lone underscore.
        if (string.IsNullOrEmpty(name)) return "_";
        if (NameCache.TryGetValue(name, out var cached)) return cached;
        var result = SanitizeCore(name);
        // The cache stops growing at 200,000 entries to bound memory; later names are sanitised on
        // every call.
        if (NameCache.Count < 200_000) NameCache.TryAdd(name, result);
        return result;
    }

    private static string SanitizeCore(string name)
    {
        var valid = IsNameStart(name[0]);
        for (var i = 1; valid && i < name.Length; i++) valid = IsNameChar(name[i]);
        // Names beginning with "xml" in any case are reserved in XML, so they take the rewrite
        // path.
        if (valid && !name.StartsWith("xml", StringComparison.OrdinalIgnoreCase))
            return name;

        // First character must be a letter or underscore, so prefix when it isn't.
        var sb = new StringBuilder(name.Length + 1);
        // Examples: "3d" gives "_3d", "xmlns" gives "_xmlns", "my name" gives "my_name".
        if (!IsNameStart(name[0]) || name.StartsWith("xml", StringComparison.OrdinalIgnoreCase))
            sb.Append('_');
        foreach (var c in name)
            sb.Append(IsNameChar(c) ? c : '_');
        return sb.ToString();
    }

    /// <summary>
    /// Only ASCII letters count, so every non-ASCII character in a name becomes an underscore.
    /// </summary>
    private static bool IsNameStart(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';

    private static bool IsNameChar(char c) => IsNameStart(c) || c is >= '0' and <= '9' or '-' or '.';
}

/// <summary>Characters that XML 1.0 text may hold.</summary>
internal static class XmlChars
{
    /// <summary>
    /// Excludes surrogates D800–DFFF, FFFE, FFFF and control characters other than tab, newline and
    /// return.
    /// </summary>
    public static bool IsValid(char c) =>
        c is >= '\uE000' and <= '\uFFFD' or >= ' ' and <= '\uD7FF' or '\t' or '\n' or '\r';

    /// <summary>Replaces characters XML can't hold with <c>?</c>, keeping surrogate pairs intact.</summary>
    public static string Clean(string s)
    {
        // The first pass only looks for a character needing replacement, so valid input is
        // returned as the same instance without allocating.
        var i = 0;
        for (; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
            else if (!IsValid(c)) break;
        }
        if (i >= s.Length) return s;

        var sb = new StringBuilder(s.Length);
        for (var j = 0; j < s.Length; j++)
        {
            var c = s[j];
            // A matched pair is copied whole; a lone surrogate fails IsValid and becomes '?'.
            if (char.IsHighSurrogate(c) && j + 1 < s.Length && char.IsLowSurrogate(s[j + 1]))
                sb.Append(c).Append(s[++j]);
            else
                sb.Append(IsValid(c) ? c : '?');
        }
        return sb.ToString();
    }
}

/// <summary>Invariant-culture formatting helpers shared by the converters.</summary>
internal static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// "R" round-trips, so parsing the text gives back the same value; invariant culture keeps '.'
    /// as the decimal separator on any locale.
    /// </summary>
    public static string Float(float f) => f.ToString("R", Inv);

    public static string Double(double d) => d.ToString("R", Inv);

    public static string Int(long v) => v.ToString(Inv);

    public static string UInt(ulong v) => v.ToString(Inv);

    /// <summary>
    /// Always eight upper-case digits, e.g. 255 gives 0x000000FF.
    /// </summary>
    public static string Hex32(uint v) => "0x" + v.ToString("X8", Inv);

    public static string Bool(bool b) => b ? "true" : "false";
}
