using System.Collections.Concurrent;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Highlighting;

namespace RPFView.App.Viewers;

/// <summary>The syntaxes the text viewer highlights, each with a light and a dark palette.</summary>
internal static class HighlightingThemes
{
    private static readonly ConcurrentDictionary<(string, bool), IHighlightingDefinition> Cache = new();

    public static IEnumerable<string> Names { get; } = ["XML", "INI", "Lua"];

    /// <summary>The name in <see cref="Names"/> that <paramref name="syntax"/> means (ignoring case), or null.</summary>
    public static string? Resolve(string? syntax) =>
        string.IsNullOrWhiteSpace(syntax) ? null : Names.FirstOrDefault(n => n.Equals(syntax.Trim(), StringComparison.OrdinalIgnoreCase));

    public static IHighlightingDefinition Get(string name, bool dark)
    {
        string resolved = Resolve(name) ?? throw new ArgumentException($"No highlighting named “{name}”.", nameof(name));
        return Cache.GetOrAdd((resolved, dark), key => new Definition(key.Item1, Palette(key.Item1, key.Item2)));
    }

    /// <summary>Colours by token kind, chosen to read on the theme's background.</summary>
    private static IReadOnlyDictionary<string, Color> Palette(string name, bool dark)
    {
        var comment = dark ? Color.FromRgb(0x6A, 0x99, 0x55) : Color.FromRgb(0x00, 0x80, 0x00);
        var text = dark ? Color.FromRgb(0xCE, 0x91, 0x78) : Color.FromRgb(0xA3, 0x15, 0x15);
        var name1 = dark ? Color.FromRgb(0x56, 0x9C, 0xD6) : Color.FromRgb(0x00, 0x00, 0xFF);
        var name2 = dark ? Color.FromRgb(0x9C, 0xDC, 0xFE) : Color.FromRgb(0xFF, 0x00, 0x00);
        return name switch
        {
            "XML" => new Dictionary<string, Color> { ["Comment"] = comment, ["AttributeValue"] = text, ["XmlTag"] = name1, ["AttributeName"] = name2 },
            "INI" => new Dictionary<string, Color> { ["Comment"] = comment, ["Value"] = text, ["Section"] = name1, ["Key"] = name2 },
            _ => new Dictionary<string, Color> { ["Comment"] = comment, ["String"] = text, ["Keyword"] = name1, ["Number"] = name2 },
        };
    }

    private sealed record Definition(string Name, IReadOnlyDictionary<string, Color> Colors) : IHighlightingDefinition;
}
