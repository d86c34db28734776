using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing.Harness;

/// <summary>
/// The real texture authoring with a settable encode delay, for the harness's busy states; when
/// made uncompressed it encodes every import as A8R8G8B8, so no block codec is involved.
/// </summary>
internal sealed class FakeTextureAuthoring : ITextureAuthoring
{
    private readonly bool _uncompressed;

    public FakeTextureAuthoring(bool uncompressed) => _uncompressed = uncompressed;

    /// <summary>How long each encode waits first; cancellation ends the wait.</summary>
    public TimeSpan EncodeDelay { get; set; }

    /// <summary>An A8R8G8B8 texture of the pixels, with a full mip chain when <paramref name="mips"/> is set.</summary>
    public static GameTexture EncodeUncompressed(string name, byte[] bgra, int w, int h, bool mips) =>
        TextureEncoder.Encode(name, bgra, w, h, new TextureEncodeOptions { Format = TextureFormat.A8R8G8B8, GenerateMipmaps = mips });

    public bool CanEncode(TextureFormat format) => TextureAuthoringService.Instance.CanEncode(format);

    public GameTexture Encode(string name, byte[] bgra, int width, int height, TextureEncodeOptions options, CancellationToken ct)
    {
        if (EncodeDelay > TimeSpan.Zero)
            ct.WaitHandle.WaitOne(EncodeDelay);
        ct.ThrowIfCancellationRequested();
        return _uncompressed
            ? TextureEncoder.Encode(name, bgra, width, height, new TextureEncodeOptions
            {
                Format = TextureFormat.A8R8G8B8,
                GenerateMipmaps = options.GenerateMipmaps,
                IsNormalMap = options.IsNormalMap,
                Metadata = options.Metadata,
                Usage = options.Usage,
            }, ct)
            : TextureAuthoringService.Instance.Encode(name, bgra, width, height, options, ct);
    }

    public GameTexture Rename(GameTexture texture, string name) => TextureAuthoringService.Instance.Rename(texture, name);

    public byte[] BuildDictionary(IReadOnlyList<GameTexture> textures, TextureSaveFormat format) =>
        TextureAuthoringService.Instance.BuildDictionary(textures, format);

    public GameTexture ReadDds(byte[] ddsBytes, string name) => TextureAuthoringService.Instance.ReadDds(ddsBytes, name);

    public byte[] Decode(GameTexture texture, int mipLevel) => TextureAuthoringService.Instance.Decode(texture, mipLevel);
}
