using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// The single encoder entry point a studio session uses to turn pixels into a game texture.
/// </summary>
/// <remarks>
/// Sessions hold this as an interface so encoding can be replaced by a test double.
/// </remarks>
internal interface ITextureAuthoring
{
    /// <summary>
    /// Encodes BGRA pixels into a game texture named <paramref name="name"/>.
    /// </summary>
    GameTexture Encode(string name, byte[] bgra, int width, int height, TextureEncodeOptions options, CancellationToken ct = default);

    /// <summary>
    /// Re-encodes an existing texture to the options' format.
    /// </summary>
    GameTexture Convert(GameTexture source, TextureEncodeOptions options, CancellationToken ct = default);

    /// <summary>
    /// Writes a full texture dictionary container from the given textures.
    /// </summary>
    byte[] Build(IReadOnlyList<GameTexture> textures, bool gen9);
}

/// <summary>
/// Production authoring over <see cref="TextureEncoder"/> and <see cref="TextureDictionaryWriter"/>.
/// </summary>
internal sealed class GameTextureAuthoring : ITextureAuthoring
{
    /// <summary>
    /// The class holds no state, so one shared instance serves every session.
    /// </summary>
    public static readonly GameTextureAuthoring Instance = new();

    /// <summary>
    /// This signature has no default for ct. A call through the class type must pass a token, while
    /// a call through the interface gets the default.
    /// </summary>
    public GameTexture Encode(string name, byte[] bgra, int width, int height, TextureEncodeOptions options, CancellationToken ct)
        => TextureEncoder.Encode(name, bgra, width, height, options, ct);

    public GameTexture Convert(GameTexture source, TextureEncodeOptions options, CancellationToken ct)
        => TextureEncoder.Convert(source, options, ct);

    /// <summary>
    /// The gen9 flag is passed to the writer unchanged.
    /// </summary>
    public byte[] Build(IReadOnlyList<GameTexture> textures, bool gen9) => TextureDictionaryWriter.Build(textures, gen9);
}
