namespace RPFView.App.Viewers.TextureEditing;

/// <summary>Texture dictionary binary layout written at save time.</summary>
internal enum TextureSaveFormat
{
    /// <summary>
    /// Value zero, so an unset save format reads as Legacy.
    /// </summary>
    Legacy,
    Enhanced,
    Gta4
}
