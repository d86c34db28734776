#nullable disable

using RPFView.Textures;
using RPFView.Models;

namespace RPFView.App.Services;

/// <summary>
/// Der Inhalt, an den ein Preview-Reiter gebunden ist: was der Reiter anzeigt, den Titel eingeschlossen.
/// </summary>
public abstract record PreviewContent(string Title)
{
    /// <summary>
    /// Optionaler Hinweis zum Reiter.
    /// </summary>
    public string Notice { get; init; }

    /// <summary>
    /// RPF-Pfad, gegen den die Anzeige gelaufen ist.
    /// </summary>
    public string VirtualPath { get; init; }

    /// <summary>
    /// Lesbarer Grund, falls das Laden scheiterte.
    /// </summary>
    public string FailureReason { get; init; }
}

/// <summary>
/// Ein Textur-Dictionary für die Vorschau.
/// </summary>
public sealed record TexturePreviewContent(string Title, TextureDictionary Dictionary) : PreviewContent(Title)
{
    /// <summary>
    /// Optionaler Stempel des angezeigten Inhalts.
    /// </summary>
    public string ContentStamp { get; init; }
}

/// <summary>
/// Ein Modell samt Textur-Auflöser für die 3D-Ansicht.
/// </summary>
public sealed record ModelPreviewContent(string Title, ModelFile Model, TextureResolver Resolver) : PreviewContent(Title);
/// <summary>
/// Text mit Syntax-Angabe für die Hervorhebung und einem vorgeschlagenen Dateinamen.
/// </summary>
public sealed record TextPreviewContent(
    string Title,
    string Text,
    string Syntax,
    string SuggestedFileName) : PreviewContent(Title);
/// <summary>
/// Unstrukturierte Rohdaten/Binärdaten.
/// </summary>
public sealed record HexPreviewContent(string Title, byte[] Data) : PreviewContent(Title);
/// <summary>
/// Textmeldung zu der Datei, beispielsweise Warnungen oder Fehler.
/// </summary>
public sealed record MessagePreviewContent(
    string Title,
    string Message,
    bool Warning,
    string Glyph) : PreviewContent(Title);
