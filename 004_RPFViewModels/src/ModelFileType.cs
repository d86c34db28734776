using RPFView.Textures;

namespace RPFView.Models;

/// <summary>What kind of model a resource contains.</summary>
public enum ModelFileType
{
    /// <summary>
    /// These members have no explicit values, so they are numbered from 0 in order.
    /// </summary>
    Drawable,
    DrawableDictionary,
    Fragment,
    Bounds,
}

/// <summary>Resolves a texture reference by name into a <see cref="GameTexture"/>.</summary>
public delegate GameTexture? TextureResolver(string textureName);
