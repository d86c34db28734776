using System.Collections.Concurrent;
using ICSharpCode.AvalonEdit.Highlighting;

namespace RPFView.App.Viewers;

/// <summary>The syntaxes the text viewer highlights.</summary>
internal static class HighlightingThemes
{
    private static readonly ConcurrentDictionary<(string, bool), IHighlightingDefinition> Cache = new();

    public static IEnumerable<string> Names { get; } = ["XML", "INI", "Lua"];

    /// <summary>The name in <see cref="Names"/> that <paramref name="syntax"/> means (ignoring case), or null.</summary>
    public static string? Resolve(string? syntax) =>
        string.IsNullOrWhiteSpace(syntax) ? null : Names.FirstOrDefault(n => n.Equals(syntax.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The definition of a syntax for the light or dark theme, which the text viewer asks for again when the theme changes.</summary>
    public static IHighlightingDefinition Get(string name, bool dark)
    {
        string resolved = Resolve(name) ?? throw new ArgumentException($"No highlighting named “{name}”.", nameof(name));
        return Cache.GetOrAdd((resolved, dark), key => new Definition(key.Item1));
    }

    private sealed record Definition(string Name) : IHighlightingDefinition;
}
