using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RPFView.Textures;

/// <summary>
/// Format-level helpers shared by every stage of the decoding pipeline: block math and the
/// DXGI/D3D format mapping.
/// </summary>
public static class TextureFormats
{
    /// <summary>The DirectX 11 texture dimension limit.</summary>
    public const int MaxDimension = 16384;

    /// <summary><c>'DXT1'</c>, the value of <c>ddsPixelFormatType::FOURCC_DXT1</c>.</summary>
    public static readonly uint FourCCDxt1 = MakeFourCC('D', 'X', 'T', '1');

    /// <summary><c>'DXT3'</c>, the value of <c>ddsPixelFormatType::FOURCC_DXT3</c>.</summary>
    public static readonly uint FourCCDxt3 = MakeFourCC('D', 'X', 'T', '3');

    /// <summary><c>'DXT5'</c>, the value of <c>ddsPixelFormatType::FOURCC_DXT5</c>.</summary>
    public static readonly uint FourCCDxt5 = MakeFourCC('D', 'X', 'T', '5');

    /// <summary><c>'ATI1'</c>, the value of <c>ddsPixelFormatType::FOURCC_ATI1</c> (BC4, 8 bytes per block).</summary>
    public static readonly uint FourCCAti1 = MakeFourCC('A', 'T', 'I', '1');

    /// <summary><c>'ATI2'</c>, the value of <c>ddsPixelFormatType::FOURCC_ATI2</c> (BC5, 16 bytes per block).</summary>
    public static readonly uint FourCCAti2 = MakeFourCC('A', 'T', 'I', '2');

    /// <summary><c>'BC7 '</c>, the value of <c>ddsPixelFormatType::FOURCC_BC7L</c>. BC7 sits here rather than in the typed list.</summary>
    public static readonly uint FourCCBc7 = MakeFourCC('B', 'C', '7', ' ');

    /// <summary>Packs four ASCII characters into the little-endian FourCC value a DDS pixel format stores.</summary>
    public static uint MakeFourCC(char a, char b, char c, char d) =>
        (uint)(byte)a | ((uint)(byte)b << 8) | ((uint)(byte)c << 16) | ((uint)(byte)d << 24);

    /// <summary>
    /// Decodes the version-155 <c>m_PixelFormat</c> union (<c>p_Format</c>, offset 16):
    /// typed <c>D3DFORMAT</c> values below 128, FourCC above.
    /// </summary>
    public static TextureFormat FromRaw(uint raw) => raw switch
    {
        21 => TextureFormat.A8R8G8B8,
        22 => TextureFormat.X8R8G8B8,
        23 => TextureFormat.R5G6B5,
        24 => TextureFormat.X1R5G5B5,
        25 => TextureFormat.A1R5G5B5,
        28 => TextureFormat.A8,
        32 => TextureFormat.A8B8G8R8,
        50 => TextureFormat.L8,
        51 => TextureFormat.A8L8,
        111 => TextureFormat.R16F,
        113 => TextureFormat.A16B16G16R16F,
        116 => TextureFormat.A32B32G32R32F,
        _ when raw == FourCCDxt1 => TextureFormat.DXT1,
        _ when raw == FourCCDxt3 => TextureFormat.DXT3,
        _ when raw == FourCCDxt5 => TextureFormat.DXT5,
        _ when raw == FourCCAti1 => TextureFormat.ATI1,
        _ when raw == FourCCAti2 => TextureFormat.ATI2,
        _ when raw == FourCCBc7 => TextureFormat.BC7,
        _ => TextureFormat.Unknown,
    };

    /// <summary>
    /// Maps the cached 8-bit DXGI format at header offset 24. Values with no
    /// <see cref="TextureFormat"/> equivalent return <see cref="TextureFormat.Unknown"/> rather than
    /// guessing - the caller reports the bare number.
    /// </summary>
    public static TextureFormat FromDxgi(uint dxgi) => dxgi switch
    {
        2 => TextureFormat.A32B32G32R32F,
        10 => TextureFormat.A16B16G16R16F,
        28 or 29 => TextureFormat.A8B8G8R8,
        54 => TextureFormat.R16F,
        56 => TextureFormat.R16,
        61 => TextureFormat.L8,
        65 => TextureFormat.A8,
        71 or 72 => TextureFormat.DXT1,
        74 or 75 => TextureFormat.DXT3,
        77 or 78 => TextureFormat.DXT5,
        80 => TextureFormat.ATI1,
        83 => TextureFormat.ATI2,
        85 => TextureFormat.R5G6B5,
        86 => TextureFormat.A1R5G5B5,
        87 or 91 => TextureFormat.A8R8G8B8,
        88 or 93 => TextureFormat.X8R8G8B8,
        98 or 99 => TextureFormat.BC7,
        24 => TextureFormat.A2B10G10R10,
        26 => TextureFormat.R11G11B10F,
        41 => TextureFormat.R32F,
        95 or 96 => TextureFormat.BC6H,
        _ => TextureFormat.Unknown,
    };

    /// <summary>
    /// The <c>DXGI_FORMAT</c> that carries a format into a DDS header's DX10 extension word, with the
    /// sRGB variant selected by <paramref name="srgb"/>. <see cref="TextureFormat.Unknown"/> yields 0,
    /// which is what the caller treats as "no proper DXGI output".
    /// </summary>
    public static uint ToDxgi(TextureFormat format, bool srgb = false) => format switch
    {
        TextureFormat.A32B32G32R32F => 2,
        TextureFormat.A16B16G16R16F => 10,
        TextureFormat.A2B10G10R10 => 24,
        TextureFormat.R11G11B10F => 26,
        TextureFormat.A8B8G8R8 => srgb ? 29u : 28u,
        TextureFormat.R32F => 41,
        TextureFormat.R16F => 54,
        TextureFormat.R16 => 56,
        TextureFormat.L8 => 61,
        TextureFormat.A8 => 65,
        TextureFormat.DXT1 => srgb ? 72u : 71u,
        TextureFormat.DXT3 => srgb ? 75u : 74u,
        TextureFormat.DXT5 => srgb ? 78u : 77u,
        TextureFormat.ATI1 => 80,
        TextureFormat.ATI2 => 83,
        TextureFormat.R5G6B5 => 85,
        TextureFormat.A1R5G5B5 => 86,
        TextureFormat.A8R8G8B8 => srgb ? 91u : 87u,
        TextureFormat.X8R8G8B8 => srgb ? 93u : 88u,
        TextureFormat.BC6H => 95,
        TextureFormat.BC7 => srgb ? 99u : 98u,
        _ => 0,
    };

    /// <summary>Whether a DXGI format is one of the sRGB encodings of an RGBA/BGRA or BC colour format.</summary>
    public static bool IsSrgbDxgi(uint dxgi) => dxgi is 29 or 72 or 75 or 78 or 91 or 93 or 99;

    /// <summary>
    /// The name a texture's DXGI format gets everywhere it is displayed. Bitfield formats are reported
    /// under their DXGI names rather than their D3DFORMAT ones; sRGB encodings get an sRGB suffix.
    /// <see cref="TextureFormat.Unknown"/> with a zero DXGI entry keeps the plain <c>Unknown</c>
    /// spelling, while an unmapped DXGI value reports the bare number.
    /// </summary>
    public static string GetDxgiName(TextureFormat format, uint dxgi)
    {
        // Unknown is handled before the name table. An Unknown format with a nonzero DXGI value
        // reports the number, for example "Unknown (DXGI 97)".
        if (format == TextureFormat.Unknown)
        {
            return dxgi == 0 ? "Unknown" : $"Unknown (DXGI {dxgi})";
        }

        // Only DXGI values whose display name differs from GetName are listed; every other value
        // falls through to the format's own name. 61 reads as R8 rather than L8, and 96 is the
        // signed BC6H variant while 95 keeps plain BC6H.
        var name = dxgi switch
        {
            28 or 29 => "R8G8B8A8",
            61 => "R8",
            87 or 91 => "B8G8R8A8",
            88 or 93 => "B8G8R8X8",
            85 => "B5G6R5",
            86 => "B5G5R5A1",
            24 => "R10G10B10A2",
            96 => "BC6H signed",
            _ => GetName(format),
        };

        // The sRGB suffix is added after the lookup, so each sRGB value shares its base entry. For
        // example, 29 becomes "R8G8B8A8 sRGB".
        return IsSrgbDxgi(dxgi) ? name + " sRGB" : name;
    }

    /// <summary>Reverse of <see cref="FromRaw"/>, for callers that need to write a file back out.</summary>
    public static uint ToRaw(TextureFormat format) => format switch
    {
        TextureFormat.A8R8G8B8 => 21,
        TextureFormat.X8R8G8B8 => 22,
        TextureFormat.R5G6B5 => 23,
        TextureFormat.X1R5G5B5 => 24,
        TextureFormat.A1R5G5B5 => 25,
        TextureFormat.A8 => 28,
        TextureFormat.A8B8G8R8 => 32,
        TextureFormat.L8 => 50,
        TextureFormat.A8L8 => 51,
        TextureFormat.R16F => 111,
        TextureFormat.A16B16G16R16F => 113,
        TextureFormat.A32B32G32R32F => 116,
        TextureFormat.DXT1 => FourCCDxt1,
        TextureFormat.DXT3 => FourCCDxt3,
        TextureFormat.DXT5 => FourCCDxt5,
        TextureFormat.ATI1 => FourCCAti1,
        TextureFormat.ATI2 => FourCCAti2,
        TextureFormat.BC7 => FourCCBc7,
        _ => 0,
    };

    /// <summary>True for the block-compressed formats, where dimensions are rounded up to a 4 pixel grid.</summary>
    public static bool IsBlockCompressed(TextureFormat format) =>
        format is TextureFormat.DXT1 or TextureFormat.DXT3 or TextureFormat.DXT5
            or TextureFormat.ATI1 or TextureFormat.ATI2 or TextureFormat.BC7 or TextureFormat.BC6H;

    /// <summary>Bytes per 4x4 block for a compressed format, 0 for anything uncompressed.</summary>
    public static int GetBlockSize(TextureFormat format) => format switch
    {
        TextureFormat.DXT1 or TextureFormat.ATI1 => 8,
        TextureFormat.DXT3 or TextureFormat.DXT5 or TextureFormat.ATI2 or TextureFormat.BC7 or TextureFormat.BC6H => 16,
        _ => 0,
    };

    /// <summary>
    /// Bits per pixel, for uncompressed and block-compressed formats alike (the 15-bit <c>X1R5G5B5</c>
    /// shares the 16 bit width of the alpha forms).
    /// </summary>
    public static int GetBitsPerPixel(TextureFormat format) => format switch
    {
        TextureFormat.A8R8G8B8 or TextureFormat.X8R8G8B8 or TextureFormat.A8B8G8R8 => 32,
        TextureFormat.R32F or TextureFormat.R11G11B10F or TextureFormat.A2B10G10R10 => 32,
        TextureFormat.A1R5G5B5 or TextureFormat.X1R5G5B5 or TextureFormat.R5G6B5 or TextureFormat.A8L8 or TextureFormat.R16F => 16,
        TextureFormat.R16 => 16,
        TextureFormat.A8 or TextureFormat.L8 => 8,
        TextureFormat.A16B16G16R16F => 64,
        TextureFormat.A32B32G32R32F => 128,
        TextureFormat.DXT1 or TextureFormat.ATI1 => 4,
        TextureFormat.DXT3 or TextureFormat.DXT5 or TextureFormat.ATI2 or TextureFormat.BC7 or TextureFormat.BC6H => 8,
        _ => 0,
    };

    /// <summary>Whether the format carries a meaningful alpha channel.</summary>
    public static bool HasAlpha(TextureFormat format) => format switch
    {
        TextureFormat.A8R8G8B8 or TextureFormat.A8B8G8R8 or TextureFormat.A1R5G5B5 or TextureFormat.A8 or TextureFormat.A8L8
            or TextureFormat.A16B16G16R16F or TextureFormat.A32B32G32R32F
            or TextureFormat.DXT1 or TextureFormat.DXT3 or TextureFormat.DXT5 or TextureFormat.BC7
            or TextureFormat.A2B10G10R10 => true,
        _ => false,
    };

    /// <summary>
    /// Human readable name used everywhere a texture's format is reported. <paramref name="rawFormat"/>
    /// describes an unmapped format, spelt out as its FourCC characters where they are printable.
    /// </summary>
    public static string GetName(TextureFormat format, uint rawFormat = 0) => format switch
    {
        TextureFormat.DXT1 => "BC1 (DXT1)",
        TextureFormat.DXT3 => "BC2 (DXT3)",
        TextureFormat.DXT5 => "BC3 (DXT5)",
        TextureFormat.ATI1 => "BC4 (ATI1)",
        TextureFormat.ATI2 => "BC5 (ATI2)",
        TextureFormat.BC7 => "BC7",
        TextureFormat.BC6H => "BC6H",
        TextureFormat.R32F => "R32 float",
        TextureFormat.R11G11B10F => "R11G11B10 float",
        TextureFormat.A2B10G10R10 => "R10G10B10A2",
        TextureFormat.Unknown => DescribeUnknown(rawFormat),
        _ => format.ToString(),
    };

    /// <summary>
    /// One mip dimension, the size halved per level and clamped to 1. Dimensions of 0 or below
    /// yield 0.
    /// </summary>
    public static int MipDimension(int size, int level)
    {
        if (size <= 0)
        {
            return 0;
        }

        // C# masks an int shift count to its low five bits, so size >> 32 would return size
        // unchanged; levels of 31 and up go straight to 1. For example, 1000 at level 3 gives 125,
        // and at level 10 the shift gives 0, which is clamped to 1.
        return level < 31 ? Math.Max(1, size >> level) : 1;
    }

    /// <summary>
    /// Bytes required to address one pixel row (uncompressed) or one block row (compressed), the
    /// denominators used when tiling a mip level. Widths of zero or below yield 0.
    /// </summary>
    public static long GetRowPitch(TextureFormat format, int width)
    {
        if (width <= 0)
        {
            return 0;
        }

        // A block size of 0 selects the bits-per-pixel path. A format with no bit width there,
        // such as Unknown, gets a pitch of 0.
        var blockSize = GetBlockSize(format);
        // Partial blocks round up, so DXT5 at width 5 is 2 blocks of 16 bytes, 32 bytes in all.
        // Uncompressed rows round up to whole bytes: width 3 at 16 bpp gives (48 + 7) / 8 = 6. The
        // long arithmetic keeps a wide row at 128 bpp from overflowing int.
        return blockSize > 0
            ? (long)Math.Max(1, (width + 3) / 4) * blockSize
            : ((long)width * GetBitsPerPixel(format) + 7) / 8;
    }

    /// <summary>
    /// The stored stride: the row pitch, except that a block-compressed format stores a quarter of it.
    /// Capped at <see cref="ushort.MaxValue"/>.
    /// </summary>
    public static int GetStride(TextureFormat format, int width)
    {
        var pitch = GetRowPitch(format, width);
        // For a block-compressed format the pitch is a block row, and a quarter of it is stored.
        // DXT1 at width 256 gives 64 blocks of 8 bytes, a pitch of 512 and a stride of 128.
        // A32B32G32R32F at width 16384 has a pitch of 262144, which is capped to 65535.
        return (int)Math.Min(ushort.MaxValue, IsBlockCompressed(format) ? pitch / 4 : pitch);
    }

    /// <summary>
    /// Total bytes of one mip level. Block-compressed sizes count at least one block in each
    /// direction; dimensions of zero or below yield 0.
    /// </summary>
    public static long GetSurfaceSize(TextureFormat format, int width, int height)
    {
        // Either side at zero or below makes the whole surface 0, even for block formats that
        // would otherwise count one block.
        if (width <= 0 || height <= 0)
        {
            return 0;
        }

        var blockSize = GetBlockSize(format);
        // Each direction counts whole 4x4 blocks, so a 2x2 DXT1 level still takes one 8 byte
        // block. The uncompressed case is pitch times height, so A8R8G8B8 at 16x16 gives 64 * 16 =
        // 1024.
        return blockSize > 0
            ? (long)Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * blockSize
            : GetRowPitch(format, width) * height;
    }

    /// <summary>Number of mip levels a full chain of this size produces, down to 1x1.</summary>
    public static int GetMaxMipLevels(int width, int height)
    {
        // The larger side sets the chain length, so 256x64 yields 9 levels. Both sides zero or
        // negative yield 0 levels.
        var size = Math.Max(width, height);
        if (size <= 0)
        {
            return 0;
        }

        var levels = 1;
        // Each halving adds one level until the size reaches 1; a 1x1 texture stays at 1 level.
        while (size > 1)
        {
            size >>= 1;
            levels++;
        }

        return levels;
    }

    /// <summary>
    /// Reports the four bytes of an unrecognised value as <c>Unknown ('XXXX')</c>; any value with a
    /// byte outside printable ASCII prints as the bare number instead.
    /// </summary>
    private static string DescribeUnknown(uint raw)
    {
        // Zero gets the plain Unknown spelling, the same one GetDxgiName uses for a zero DXGI
        // entry.
        if (raw == 0)
        {
            return "Unknown";
        }

        Span<char> message = stackalloc char[4];
        var ascii = true;
        for (var i = 0; i < 4; i++)
        {
            // Bytes are taken from lowest to highest, the order MakeFourCC packs them, so the
            // characters print in the order they were written.
            var b = (char)((raw >> (i * 8)) & 0xFF);
            ascii &= b is >= ' ' and <= '~';
            message[i] = b;
        }

        // A single byte outside space to tilde switches the whole value to decimal, so 0x12 prints
        // as "Unknown (18)".
        return ascii ? $"Unknown ('{new string(message)}')" : $"Unknown ({raw})";
    }
}
