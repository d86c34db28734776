namespace RPFView.Textures;

/// <summary>
/// The numbering can be relied on in other code, so members must not be renumbered or reordered.
/// </summary>
public enum TextureFormat
{
    /// <summary>
    /// Unknown format.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// 32-bit ARGB pixel format with alpha, using 8 bits per channel.
    /// </summary>
    A8R8G8B8 = 1,

    /// <summary>
    /// 32-bit RGB pixel format, where 8 bits are reserved for each color.
    /// </summary>
    X8R8G8B8 = 2,

    /// <summary>
    /// 32-bit ABGR pixel format with alpha, using 8 bits per channel.
    /// </summary>
    A8B8G8R8 = 3,

    /// <summary>
    /// 16-bit ARGB pixel format with 5 bits for each color and 1 bit for alpha.
    /// </summary>
    A1R5G5B5 = 4,

    /// <summary>
    /// 16-bit RGB pixel format with 5 bits for each color.
    /// </summary>
    X1R5G5B5 = 5,

    /// <summary>
    /// 16-bit RGB pixel format with 5 bits for red, 6 bits for green, and 5 bits for blue.
    /// </summary>
    R5G6B5 = 6,

    /// <summary>
    /// 8-bit alpha only.
    /// </summary>
    A8 = 7,

    /// <summary>
    /// 8-bit luminance only.
    /// </summary>
    L8 = 8,

    /// <summary>
    /// 16-bit with 8 bits alpha and 8 bits luminance.
    /// </summary>
    A8L8 = 9,

    /// <summary>
    /// 16-bit floating point 1 channel format (signed and unsigned).
    /// </summary>
    R16F = 10,

    /// <summary>
    /// 64-bit floating point ARGB format (signed and unsigned).
    /// </summary>
    A16B16G16R16F = 11,

    /// <summary>
    /// 128-bit floating point ARGB format (signed and unsigned).
    /// </summary>
    A32B32G32R32F = 12,

    /// <summary>
    /// DXT1 (BC1) block-compressed format, 64 bits per 4x4 block.
    /// </summary>
    DXT1 = 13,

    /// <summary>
    /// DXT3 (BC2) block-compressed format with explicit 4-bit alpha, 128 bits per 4x4 block.
    /// </summary>
    DXT3 = 14,

    /// <summary>
    /// DXT5 (BC3) block-compressed format with interpolated alpha, 128 bits per 4x4 block.
    /// </summary>
    DXT5 = 15,

    /// <summary>
    /// ATI1 - BC4
    /// </summary>
    ATI1 = 16,

    /// <summary>
    /// ATI2 - BC5
    /// </summary>
    ATI2 = 17,

    /// <summary>
    /// BC7 - Unsigned
    /// </summary>
    BC7 = 18,

    /// <summary>
    /// 16-bit single channel (red) format.
    /// </summary>
    R16 = 19,

    /// <summary>
    /// 32-bit floating point 1 channel format (signed and unsigned).
    /// </summary>
    R32F = 20,

    /// <summary>
    /// 32-bit packed floating point RGB format with 11, 11 and 10 bits.
    /// </summary>
    R11G11B10F = 21,

    /// <summary>
    /// D3DFMT_A2B10G10R10
    /// </summary>
    A2B10G10R10 = 22,

    /// <summary>
    /// BC6H - Unsigned
    /// </summary>
    BC6H = 23,
}
