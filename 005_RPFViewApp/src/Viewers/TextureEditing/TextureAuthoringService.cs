/*
 * Adapts ITextureAuthoring to the static textures library. Each member forwards its arguments to
 * TextureEncoder, TextureDictionaryWriter, TextureExporter or TextureDecoder, and Rename goes to
 * the texture's own WithName.
 */
using System.Collections.Generic;
using System.Threading;
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>
/// <see cref="ITextureAuthoring"/> over the shared textures library.
/// </summary>
internal sealed class TextureAuthoringService : ITextureAuthoring
{
    /// <summary>
    /// The constructor is private, so Instance is the only instance.
    /// </summary>
    private TextureAuthoringService() { }

    public static TextureAuthoringService Instance { get; } = new();

    public bool CanEncode(TextureFormat format) => TextureEncoder.CanEncode(format);

    public GameTexture Encode(string name, byte[] bgra, int width, int height, TextureEncodeOptions options, CancellationToken ct)
        => TextureEncoder.Encode(name, bgra, width, height, options, ct);

    public GameTexture Rename(GameTexture texture, string name) => texture.WithName(name);

    /// <summary>
    /// Enhanced passes true to Build, Gta4 uses BuildGta4, and any other value, Legacy included,
    /// uses Build's default form.
    /// </summary>
    public byte[] BuildDictionary(IReadOnlyList<GameTexture> textures, TextureSaveFormat format) => format switch
    {
        TextureSaveFormat.Enhanced => TextureDictionaryWriter.Build(textures, true),
        TextureSaveFormat.Gta4 => TextureDictionaryWriter.BuildGta4(textures),
        _ => TextureDictionaryWriter.Build(textures),
    };

    public GameTexture ReadDds(byte[] ddsBytes, string name) => TextureExporter.FromDds(ddsBytes, name);

    public byte[] Decode(GameTexture texture, int mipLevel) => TextureDecoder.DecodeToBgra(texture, mipLevel);
}
