using RPFView.Textures;

namespace RPFView.Models;

/// <summary>Resolves a texture reference by name into a <see cref="GameTexture"/>.</summary>
public delegate GameTexture? TextureResolver(string textureName);
