using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>What the user is importing and what it is to become.</summary>
internal sealed record TextureImportRequest(string FilePath, string TextureName, GameTexture? Replaces);
