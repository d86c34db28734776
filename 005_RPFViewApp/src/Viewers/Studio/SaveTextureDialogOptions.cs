using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Settings for the texture save dialog, fixed once built because every property is init-only.
/// </summary>
internal sealed class SaveTextureDialogOptions
{
    /// <summary>
    /// These are required, so an object initializer that leaves them out does not compile.
    /// </summary>
    public required string TextureName { get; init; }
    public required string SourceTitle { get; init; }

    // Optional for callers which know the exact save target but not every display value.
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    public TextureFormat? SourceFormat { get; init; }
    public string? SourceFormatName { get; init; }
    public bool SourceHasAlpha { get; init; }

    /// <summary>
    /// True if the bitmap the user is saving supplies a real alpha channel.
    /// </summary>
    public bool UsesAlpha { get; init; }

    // Current texture identity, used by the replace options. Empty or null
    // when there is no selected texture.
    public int? OriginalWidth { get; init; }
    public int? OriginalHeight { get; init; }
    public string? OriginalFormatName { get; init; }
    public string? ReplacePath { get; init; }
    public string? NewVariationPath { get; init; }
    public string? NewVariationTextureName { get; init; }
    public char? NewVariationLetter { get; init; }

    // A ped label, when the texture being saved belongs to a ped.
    public string? PedLabel { get; init; }

    public string? ReplaceVariationPath { get; init; }
    public string? ReplaceVariationTextureName { get; init; }
    public char? ReplaceVariationLetter { get; init; }
    public int? ReplaceVariationWidth { get; init; }
    public int? ReplaceVariationHeight { get; init; }
    public string? ReplaceVariationFormatName { get; init; }
    public char? OriginalVariationLetter { get; init; }
    /// <summary>
    /// This defaults to an empty string rather than null, unlike the other optional strings.
    /// </summary>
    public string ReplaceUnavailableReason { get; init; } = "";
}
