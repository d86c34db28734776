/*
 * Texture authoring operations: encoding pixels into textures, renaming, reading DDS bytes,
 * decoding a mip level, and building dictionary bytes.
 */
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

internal interface ITextureAuthoring
{
    bool CanEncode(TextureFormat format);
    GameTexture Encode(string name, byte[] bgra, int width, int height, TextureEncodeOptions options, CancellationToken ct);
    GameTexture Rename(GameTexture texture, string name);
    byte[] BuildDictionary(IReadOnlyList<GameTexture> textures, TextureSaveFormat format);
    GameTexture ReadDds(byte[] ddsBytes, string name);
    byte[] Decode(GameTexture texture, int mipLevel);
}
