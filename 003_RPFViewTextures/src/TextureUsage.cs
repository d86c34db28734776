namespace RPFView.Textures;

/// <summary>
/// Stored as one byte, so its values run only from 0 to 255; existing numbers must stay as they
/// are.
/// </summary>
public enum TextureUsage : byte
{
    /// <summary>
    /// No usage set.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Default usage. Used for most of the textures.
    /// </summary>
    Default = 1,

    /// <summary>
    /// Usage for splat/terrain textures.
    /// </summary>
    Terrain = 2,

    /// <summary>
    /// Usage for textures used by the cloud asset (_density file).
    /// </summary>
    CloudDensity = 3,

    /// <summary>
    /// Usage for textures used by the cloud asset (_normal file).
    /// </summary>
    CloudNormal = 4,

    /// <summary>
    /// Usage for cable texture (e.g. electric cables).
    /// </summary>
    Cable = 5,

    /// <summary>
    /// Usage for fence textures.
    /// </summary>
    Fence = 6,

    /// <summary>
    /// Usage for texture effect.
    /// </summary>
    EnvironmentEffect = 7,

    /// <summary>
    /// Usage for scaleform textures.
    /// </summary>
    Script = 8,

    /// <summary>
    /// Usage for water flow textures (presumably).
    /// </summary>
    WaterFlow = 9,

    /// <summary>
    /// Usage for ocean foam textures.
    /// </summary>
    WaterFoam = 10,

    /// <summary>
    /// Usage for water fog textures.
    /// </summary>
    WaterFog = 11,

    /// <summary>
    /// Usage for ocean textures.
    /// </summary>
    WaterOcean = 12,

    /// <summary>
    /// Usage for water texture (e.g. level of the ocean).
    /// </summary>
    Water = 13,

    /// <summary>
    /// Usage for textures marked as foam opacity.
    /// </summary>
    FoamOpacity = 14,

    /// <summary>
    /// Usage for textures marked as foam.
    /// </summary>
    Foam = 15,

    /// <summary>
    /// Usage for textures marked as sharpen.
    /// </summary>
    DiffuseMipSharpen = 16,

    /// <summary>
    /// Usage for diffuse detail textures.
    /// </summary>
    DiffuseDetail = 17,

    /// <summary>
    /// Usage for textures that are marked as dark.
    /// </summary>
    DiffuseDark = 18,

    /// <summary>
    /// Usage for textures marked as opaque.
    /// </summary>
    DiffuseAlphaOpaque = 19,

    /// <summary>
    /// Usage for TXD diffuse texture.
    /// </summary>
    Diffuse = 20,

    /// <summary>
    /// Usage for detail textures.
    /// </summary>
    Detail = 21,

    /// <summary>
    /// Usage for '_n' textures. (Normal maps)
    /// </summary>
    Normal = 22,

    /// <summary>
    /// Usage for '_s' textures. (Specular maps)
    /// </summary>
    Specular = 23,

    /// <summary>
    /// Usage for '_e' textures. (Emissive maps)
    /// </summary>
    Emissive = 24,

    /// <summary>
    /// Usage for '_t' textures. (Tint palettes)
    /// </summary>
    TintPalette = 25,

    /// <summary>
    /// Usage for skip processing of a texture.
    /// </summary>
    SkipProcessing = 26,

    /// <summary>
    /// Usage for do not optimize of a texture.
    /// </summary>
    DoNotOptimize = 27,

    /// <summary>
    /// Usage for testing.
    /// </summary>
    Test = 28
}
