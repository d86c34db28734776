using ICSharpCode.AvalonEdit.Highlighting;

namespace RPFView.App.Viewers;

/// <summary>The syntaxes the text viewer highlights.</summary>
internal static class HighlightingThemes
{
    public static IEnumerable<string> Names { get; } = ["XML", "INI", "Lua"];

    /// <summary>The name in <see cref="Names"/> that <paramref name="syntax"/> means (ignoring case), or null.</summary>
    public static string? Resolve(string? syntax) =>
        string.IsNullOrWhiteSpace(syntax) ? null : Names.FirstOrDefault(n => n.Equals(syntax.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The definition of a syntax. The text viewer asks for it again when the theme changes; the editor draws
    /// one colour in either theme, so <paramref name="dark"/> changes nothing.</summary>
    public static IHighlightingDefinition Get(string name, bool dark)
    {
        string resolved = Resolve(name) ?? throw new ArgumentException($"No highlighting named “{name}”.", nameof(name));
        return new Definition(resolved);
    }

    private sealed record Definition(string Name) : IHighlightingDefinition;
}
