/*
 * Shared types for the studio viewers: a disposable shot renderer that reports concurrency and
 * workers and renders requests to bytes, plus enums for ped shot angle, output format, lighting
 * preset, texture override source, save target and tile kind.
 */
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

internal interface IShotRenderer : IDisposable
{
    int Concurrency { get; }
    int Workers { get; }
    Task<byte[]> RenderAsync(ShotRenderRequest request, CancellationToken ct);
}

internal enum PedShotAngle
{
    Front = 0,
    ThreeQuarter = 1,
    Side = 2,
    Back = 3,
    ThreeQuarterRight = 4,
}

internal enum PedShotFormat
{
    Png = 0,
    WebP = 1,
    Jpeg = 2,
}

internal enum ShotLighting
{
    Clothing = 0,
    Weapon = 1,
}

internal enum TextureOverrideKind
{
    Variation = 0,
    DictionaryTexture = 1,
    ImageFile = 2,
}

internal enum TextureSaveTarget
{
    ReplaceExisting = 0,
    NewDictionary = 1,
}

internal enum TextureTileKind
{
    Variation = 0,
    Texture = 1,
    Dictionary = 2,
}
