namespace RPFView.Textures.Authoring;

/// <summary>
/// How a texture's pixels are interpreted while they are filtered.
/// </summary>
internal enum PixelSpace
{
    /// <summary>
    /// sRGB colour, filtered in linear light.
    /// </summary>
    Color = 0,

    /// <summary>
    /// A normal map with X in red and Y in green; Z is rebuilt from them.
    /// </summary>
    Normal = 1,

    /// <summary>
    /// Data filtered as it is stored.
    /// </summary>
    Linear = 2,
}
