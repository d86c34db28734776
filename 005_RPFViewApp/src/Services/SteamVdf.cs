namespace RPFView.App.Services;

/// <summary>
/// One node of a parsed Valve KeyValues document: either a value leaf, or a
/// section whose ordered children are kept as key/node pairs — so repeated keys
/// (every Steam library's numeric entry under <c>libraryfolders</c>) are all kept.
/// </summary>
public sealed class VdfNode
{
    private readonly List<KeyValuePair<string, VdfNode>> _children = new();

    public VdfNode(string? value = null) => this.Value = value;

    /// <summary>The string value of a leaf; null for a section.</summary>
    public string? Value { get; }

    /// <summary>All direct children, in file order, including repeated keys.</summary>
    public IReadOnlyList<KeyValuePair<string, VdfNode>> Children => this._children;

    internal void Add(string key, VdfNode node) => this._children.Add(new KeyValuePair<string, VdfNode>(key, node));

    /// <summary>First child with a (case-insensitive) key, or null.</summary>
    public VdfNode? this[string key]
    {
        get
        {
            foreach (KeyValuePair<string, VdfNode> pair in this._children)
            {
                // The first match wins, so later repeated keys are reachable only through
                // Children.
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }
    }
}

/// <summary>
/// A parser for the subset of Valve KeyValues text syntax: quoted and bare
/// tokens, brace-nested sections, and <c>//</c> comments. No binary VDF support.
/// </summary>
public static class SteamVdf
{
    /// <summary>Parses a whole document into its root section.</summary>
    public static VdfNode Parse(string text)
    {
        var root = new VdfNode();
        int pos = 0;
        // A null document is parsed as an empty one, giving a root with no children.
        ParseSection(text ?? string.Empty, ref pos, root, 0);
        return root;
    }

    private static void ParseSection(string text, ref int pos, VdfNode section, int depth)
    {
        // Caps recursion so deeply nested input cannot overflow the stack; past 64 levels the
        // nested tokens are read by the enclosing section instead.
        if (depth > 64) { return; }
        while (true)
        {
            string? key = NextToken(text, ref pos, out TokenKind kind);
            // A '}' ends this section and returns to the parent; at the root, a stray '}' ends the
            // whole parse.
            if (kind is TokenKind.Close or TokenKind.End) { return; }

            // A stray '{' with no key (malformed input) is skipped.
            if (kind != TokenKind.Open)
            {
                string? value = NextToken(text, ref pos, out TokenKind valueKind);
                switch (valueKind)
                {
                    case TokenKind.String:
                        // The key is non-null here because it came back as a String token.
                        section.Add(key!, new VdfNode(value));
                        break;
                    case TokenKind.Open:
                        var child = new VdfNode();
                        ParseSection(text, ref pos, child, depth + 1);
                        section.Add(key!, child);
                        break;
                    default:
                        return; // truncated document — keep what parsed so far.
                }
            }
        }
    }

    private static string? NextToken(string text, ref int pos, out TokenKind kind)
    {
        while (pos < text.Length)
        {
            char c = text[pos];
            if (char.IsWhiteSpace(c)) { pos++; continue; }
            // Only a doubled slash starts a comment; a single '/' stays part of a bare token.
            if (c == '/' && pos + 1 < text.Length && text[pos + 1] == '/')
            {
                while (pos < text.Length && text[pos] != '\n') { pos++; }
                continue;
            }
            break;
        }
        if (pos >= text.Length) { kind = TokenKind.End; return null; }

        char ch = text[pos];
        if (ch == '{') { pos++; kind = TokenKind.Open; return null; }
        if (ch == '}') { pos++; kind = TokenKind.Close; return null; }

        var sb = new System.Text.StringBuilder();
        if (ch == '"')
        {
            pos++; // skip the opening quote.
            while (pos < text.Length && text[pos] != '"')
            {
                // Only \n and \t are translated; any other escaped character is kept as is, so
                // "C:\\Games" yields C:\Games and \" yields a quote.
                if (text[pos] == '\\' && pos + 1 < text.Length)
                {
                    char esc = text[pos + 1];
                    sb.Append(esc == 'n' ? '\n' : esc == 't' ? '\t' : esc);
                    pos += 2;
                }
                else
                {
                    sb.Append(text[pos++]);
                }
            }
            // If the closing quote is missing, pos ends past the text, and the next call returns
            // End.
            pos++; // close quote.
        }
        else
        {
            // Bare tokens stop at whitespace, a quote or a brace, so key{ splits into two tokens.
            while (pos < text.Length && !char.IsWhiteSpace(text[pos])
                && text[pos] != '"' && text[pos] != '{' && text[pos] != '}')
            {
                sb.Append(text[pos++]);
            }
        }
        kind = TokenKind.String;
        return sb.ToString();
    }

    private enum TokenKind { String, Open, Close, End }
}
