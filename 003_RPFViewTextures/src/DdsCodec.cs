/*
 * Converts between GameTexture objects and DDS byte images. Write builds a 128-byte header, adds a
 * 20-byte DX10 extension when GetDx10Format maps the format, and copies the texture's pixel bytes
 * after it. Read checks the header and rejects cubemaps, arrays and depth above 1. It then takes
 * the format from the DXGI code through FromDxgi or from the legacy pixel format fields through
 * FromLegacyPixelFormat, and copies exactly as many bytes as the mip chain needs. W32 and R32 do
 * all field access, little-endian at fixed offsets, and no member keeps state between calls.
 */
using System.Buffers.Binary;
using RPFView.Core.Hashing;

namespace RPFView.Textures;

/// <summary>
/// Reads and writes DDS. Formats that have no legacy pixel format are written with the DX10 header;
/// the rest use the legacy header.
/// </summary>
internal static class DdsCodec
{
	/// <summary>
	/// Written at offset 0 by Write and compared there by Read as a little-endian value.
	/// </summary>
	public const uint Magic = 0x20534444;
	/// <summary>
	/// Counts the header after the 4-byte magic, so magic plus header ends at 128, where the DX10
	/// header or the pixel data begins.
	/// </summary>
	public const int HeaderSize = 124;

	/// <summary>Thrown for cubemap input, which a texture dictionary cannot hold.</summary>
	private const string CubemapMessage = "DDS cubemaps are not supported; a texture dictionary only holds 2D textures.";
	public const int PixelFormatSize = 32;
	public const int Dx10HeaderSize = 20;

	public const uint DdsdCaps = 0x1;
	public const uint DdsdHeight = 0x2;
	public const uint DdsdWidth = 0x4;
	public const uint DdsdPitch = 0x8;
	public const uint DdsdPixelFormat = 0x1000;
	public const uint DdsdMipMapCount = 0x20000;
	public const uint DdsdLinearSize = 0x80000;
	public const uint DdsdDepth = 0x800000;

	public const uint DdpfAlphaPixels = 0x1;
	public const uint DdpfAlpha = 0x2;
	public const uint DdpfFourCC = 0x4;
	public const uint DdpfRgb = 0x40;
	public const uint DdpfLuminance = 0x20000;

	public const uint CapsComplex = 0x8;
	public const uint CapsTexture = 0x1000;
	public const uint CapsMipMap = 0x400000;
	public const uint Caps2Volume = 0x200000;
	public const uint Caps2Cubemap = 0x200;

	public const uint Dx10ResourceDimensionTexture3D = 4;
	public const uint Dx10MiscTextureCube = 0x4;

	public const uint DxgiR32G32B32A32Float = 2;
	public const uint DxgiR16G16B16A16Float = 10;
	public const uint DxgiR8G8B8A8Unorm = 28;
	public const uint DxgiR16Float = 54;
	public const uint DxgiR8Unorm = 61;
	public const uint DxgiA8Unorm = 65;
	public const uint DxgiBc1Unorm = 71;
	public const uint DxgiBc2Unorm = 74;
	public const uint DxgiBc3Unorm = 77;
	public const uint DxgiBc4Unorm = 80;
	public const uint DxgiBc5Unorm = 83;
	public const uint DxgiB5G6R5Unorm = 85;
	public const uint DxgiB5G5R5A1Unorm = 86;
	public const uint DxgiB8G8R8A8Unorm = 87;
	public const uint DxgiB8G8R8X8Unorm = 88;
	public const uint DxgiBc7Unorm = 98;
	public const uint DxgiBc7UnormSrgb = 99;

	private const uint DxgiR10G10B10A2Unorm = 24;
	private const uint DxgiR11G11B10Float = 26;
	private const uint DxgiR32Float = 41;
	private const uint DxgiR16Unorm = 56;
	private const uint DxgiBc6hUf16 = 95;
	private const uint DxgiBc6hSf16 = 96;

	private static readonly uint FourCCDx10 = TextureFormats.MakeFourCC('D', 'X', '1', '0');
	private static readonly uint FourCCBc4U = TextureFormats.MakeFourCC('B', 'C', '4', 'U');
	private static readonly uint FourCCBc5U = TextureFormats.MakeFourCC('B', 'C', '5', 'U');

	private readonly record struct PixelFormat(uint Flags, uint FourCC, uint BitCount, uint R, uint G, uint B, uint A);

	public static byte[] Write(GameTexture texture)
	{
		ArgumentNullException.ThrowIfNull(texture);
		TextureDecoder.EnsureHasPixels(texture);

		var format = texture.Format;
		int mips = Math.Max(1, texture.MipLevels);
		int depth = Math.Max(1, texture.Depth);
		bool volume = depth > 1;
		long dataBytes = texture.ExpectedDataSize;

		uint? dxgi = GetDx10Format(format);
		// BC7 gives 128 + 20 = 148 bytes before the data; DXT1, which has a legacy FourCC, gives
		// 128.
		int len = 128 + (dxgi.HasValue ? Dx10HeaderSize : 0);
		// The checked context also covers the cast to int, so data over int.MaxValue, or a total
		// that overflows, throws OverflowException instead of allocating a short array.
		var result = new byte[checked(len + (int)dataBytes)];
		var span = result.AsSpan();

		bool compressed = TextureFormats.IsBlockCompressed(format);
		// Block-compressed formats store the top surface's byte size in the pitch field; the
		// others store one row's pitch, matching which of the two size flags is set.
		uint dwFlags = DdsdCaps | DdsdHeight | DdsdWidth | DdsdPixelFormat | DdsdMipMapCount | (compressed ? DdsdLinearSize : DdsdPitch);
		if (volume)
		{
			dwFlags |= DdsdDepth;
		}

		uint pitchOrLinear = compressed ? (uint)TextureFormats.GetSurfaceSize(format, texture.Width, texture.Height) : (uint)TextureFormats.GetRowPitch(format, texture.Width);
		// Complex is set for either a mip chain or a volume, while the MipMap cap needs more than
		// one level.
		uint caps = CapsTexture;
		if (mips > 1)
		{
			caps |= CapsComplex | CapsMipMap;
		}
		if (volume)
		{
			caps |= CapsComplex;
		}

		W32(span, 0, Magic);
		W32(span, 4, HeaderSize);
		W32(span, 8, dwFlags);
		W32(span, 12, (uint)texture.Height);
		W32(span, 16, (uint)texture.Width);
		W32(span, 20, pitchOrLinear);
		// The depth field stays 0 for ordinary 2D textures; only a depth above 1 writes it and
		// sets the depth flag.
		W32(span, 24, volume ? (uint)depth : 0);
		W32(span, 28, (uint)mips);
		// bytes 32-75: DWORD dwReserved1[11] - zero

		var pf = dxgi.HasValue
			? new PixelFormat(DdpfFourCC, FourCCDx10, 0, 0, 0, 0, 0)
			: GetLegacyPixelFormat(format);
		// Bytes 32 to 75 are the reserved DWORDs, so the pixel format block starts at 76; its caps
		// fields follow, putting caps2 at 76 + 36 = 112, the offset Read checks.
		int o = 32 + 44;
		W32(span, o, PixelFormatSize);
		W32(span, o + 4, pf.Flags);
		W32(span, o + 8, pf.FourCC);
		W32(span, o + 12, pf.BitCount);
		W32(span, o + 16, pf.R);
		W32(span, o + 20, pf.G);
		W32(span, o + 24, pf.B);
		W32(span, o + 28, pf.A);
		W32(span, o + 32, caps);
		W32(span, o + 36, volume ? Caps2Volume : 0);
		// remaining caps and dwReserved2 - zero

		if (dxgi.HasValue)
		{
			// The DX10 header sits right after the 128 bytes; its first field is the DXGI code and
			// its second the resource dimension.
			int d = 128;
			W32(span, d, dxgi.Value);
			W32(span, d + 4, volume ? Dx10ResourceDimensionTexture3D : 3); // 3 = DDS_RESOURCE_DIMENSION_TEXTURE2D
			W32(span, d + 8, 0); // miscFlag
			W32(span, d + 12, 1); // arraySize
			W32(span, d + 16, 0);
		}

		var image = texture.Data;
		// Copies at most the expected size: extra bytes in Data are dropped, and if Data is
		// shorter the rest of the output stays zero.
		image.AsSpan(0, (int)Math.Min(image.Length, dataBytes)).CopyTo(span[len..]);
		return result;
	}

	public static GameTexture Read(ReadOnlySpan<byte> dds, string name)
	{
		// A null name becomes empty, so the name hash is still computed.
		name ??= string.Empty;
		// The length check covers every R32 call up to offset 124, so header reads cannot run past
		// the span.
		if (dds.Length < 128 || R32(dds, 0) != Magic || R32(dds, 4) != HeaderSize)
		{
			throw new FormatException("Not a DDS file.");
		}

		uint dwFlags = R32(dds, 8);
		int height = (int)R32(dds, 12);
		int width = (int)R32(dds, 16);
		// A mip count of 0 is treated as one level, and the clamp below applies whether or not the
		// mip count flag is set.
		int mipLevels = Math.Max(1, (int)R32(dds, 28));
		if (width <= 0 || height <= 0 || width > TextureFormats.MaxDimension || height > TextureFormats.MaxDimension)
		{
			throw new FormatException($"Unsupported DDS size {width}x{height}.");
		}

		// No more levels than the image has down to 1x1.
		mipLevels = Math.Min(mipLevels, TextureFormats.GetMaxMipLevels(width, height));

		// Caps2 sits at offset 112, inside the pixel format and caps block.
		uint dwCaps2 = R32(dds, 112);
		// A texture dictionary only holds 2D textures, so cubemaps are rejected outright.
		if ((dwCaps2 & Caps2Cubemap) != 0)
		{
			throw new FormatException(CubemapMessage);
		}

		// Either the depth flag or the volume cap makes Read take the depth field; otherwise depth
		// is taken as 1 whatever the file holds.
		bool hasVolumeFlags = (dwFlags & DdsdDepth) != 0 || (dwCaps2 & Caps2Volume) != 0;

		int pfOffset = 32 + 44;
		var pf = new PixelFormat(R32(dds, pfOffset + 4), R32(dds, pfOffset + 8), R32(dds, pfOffset + 12), R32(dds, pfOffset + 16), R32(dds, pfOffset + 20), R32(dds, pfOffset + 24), R32(dds, pfOffset + 28));

		int dataOffset = 128;
		TextureFormat format;
		// The DX10 branch needs 20 more bytes, and the data then starts at 148 instead of 128.
		if ((pf.Flags & DdpfFourCC) != 0 && pf.FourCC == FourCCDx10)
		{
			if (dds.Length < dataOffset + Dx10HeaderSize)
			{
				throw new FormatException("Truncated DDS DX10 header.");
			}

			// A 3D resource dimension forces the depth read even when the legacy header carries no
			// volume flags.
			if (R32(dds, dataOffset + 4) == Dx10ResourceDimensionTexture3D)
			{
				hasVolumeFlags = true;
			}
			// The DX10 header marks cubemaps in miscFlag.
			if ((R32(dds, dataOffset + 8) & Dx10MiscTextureCube) != 0)
			{
				throw new FormatException(CubemapMessage);
			}
			// An array size of 0 or 1 is accepted as a single texture.
			if (R32(dds, dataOffset + 12) > 1)
			{
				throw new FormatException("DDS texture arrays are not supported; a texture dictionary only holds 2D textures.");
			}

			format = FromDxgi(R32(dds, dataOffset));
			dataOffset += Dx10HeaderSize;
		}
		else
		{
			format = FromLegacyPixelFormat(pf);
		}

		// A depth of 0 or 1 is accepted as a flat texture.
		uint depth = hasVolumeFlags ? R32(dds, 24) : 1;
		if (depth > 1)
		{
			throw new FormatException($"Volume DDS textures (depth {depth}) are not supported; a texture dictionary only holds 2D textures.");
		}
		if (format == TextureFormat.Unknown)
		{
			throw new FormatException("Unsupported DDS pixel format.");
		}

		// The size of the pixel data the header's dimensions and mip count call for.
		long dataSize = 0;
		// Sums each level's surface size and stops as soon as the running total passes
		// int.MaxValue, so the later cast to int cannot overflow.
		for (int mip = 0; mip < mipLevels; mip++)
		{
			dataSize += TextureFormats.GetSurfaceSize(format, TextureFormats.MipDimension(width, mip), TextureFormats.MipDimension(height, mip));
			if (dataSize > int.MaxValue)
			{
				throw new FormatException("DDS data too large.");
			}
		}

		// Bytes past the computed size, such as trailing data, are ignored rather than rejected.
		var payload = dds[dataOffset..];
		if (payload.Length < dataSize)
		{
			throw new FormatException(mipLevels == 1
				? $"The DDS file is incomplete: it holds {payload.Length:N0} of the {dataSize:N0} bytes of pixel data its image needs."
				: $"The DDS file is incomplete: it holds {payload.Length:N0} of the {dataSize:N0} bytes of pixel data its {mipLevels} mip levels need.");
		}

		var data = payload[..(int)dataSize].ToArray();
		// Depth is always 1 here, since any depth above 1 was rejected earlier.
		return new GameTexture
		{
			Name = name,
			NameHash = Jenkins.Hash(name),
			Width = width,
			Height = height,
			Depth = 1,
			MipLevels = mipLevels,
			Stride = TextureFormats.GetStride(format, width),
			Format = format,
			RawFormat = TextureFormats.ToRaw(format),
			Data = data
		};
	}

	/// <summary>
	/// Returns a DXGI code only for formats with no legacy pixel format; null tells Write to use
	/// the legacy header. BC6H is always written as the unsigned variant and BC7 as the non-sRGB
	/// one.
	/// </summary>
	public static uint? GetDx10Format(TextureFormat format) => format switch
	{
		TextureFormat.BC7 => DxgiBc7Unorm,
		TextureFormat.R16F => DxgiR16Float,
		TextureFormat.A16B16G16R16F => DxgiR16G16B16A16Float,
		TextureFormat.A32B32G32R32F => DxgiR32G32B32A32Float,
		TextureFormat.R16 => DxgiR16Unorm,
		TextureFormat.R32F => DxgiR32Float,
		TextureFormat.R11G11B10F => DxgiR11G11B10Float,
		TextureFormat.A2B10G10R10 => DxgiR10G10B10A2Unorm,
		TextureFormat.BC6H => DxgiBc6hUf16,
		_ => null
	};

	/// <summary>
	/// Covers the formats that GetDx10Format leaves as null; a format in neither table makes Write
	/// throw NotSupportedException after it has allocated the output.
	/// </summary>
	private static PixelFormat GetLegacyPixelFormat(TextureFormat format) => format switch
	{
		TextureFormat.A8R8G8B8 => new PixelFormat(DdpfAlphaPixels | DdpfRgb, 0, 32, 0x00FF0000, 0x0000FF00, 0x000000FF, 0xFF000000),
		TextureFormat.X8R8G8B8 => new PixelFormat(DdpfRgb, 0, 32, 0x00FF0000, 0x0000FF00, 0x000000FF, 0),
		TextureFormat.A8B8G8R8 => new PixelFormat(DdpfAlphaPixels | DdpfRgb, 0, 32, 0x000000FF, 0x0000FF00, 0x00FF0000, 0xFF000000),
		TextureFormat.A1R5G5B5 => new PixelFormat(DdpfAlphaPixels | DdpfRgb, 0, 16, 0x7C00, 0x03E0, 0x001F, 0x8000),
		TextureFormat.X1R5G5B5 => new PixelFormat(DdpfRgb, 0, 16, 0x7C00, 0x03E0, 0x001F, 0),
		TextureFormat.R5G6B5 => new PixelFormat(DdpfRgb, 0, 16, 0xF800, 0x07E0, 0x001F, 0),
		TextureFormat.A8 => new PixelFormat(DdpfAlpha, 0, 8, 0, 0, 0, 0xFF),
		TextureFormat.L8 => new PixelFormat(DdpfLuminance, 0, 8, 0xFF, 0, 0, 0),
		TextureFormat.A8L8 => new PixelFormat(DdpfAlphaPixels | DdpfLuminance, 0, 16, 0x00FF, 0, 0, 0xFF00),
		TextureFormat.DXT1 => new PixelFormat(DdpfFourCC, TextureFormats.FourCCDxt1, 0, 0, 0, 0, 0),
		TextureFormat.DXT3 => new PixelFormat(DdpfFourCC, TextureFormats.FourCCDxt3, 0, 0, 0, 0, 0),
		TextureFormat.DXT5 => new PixelFormat(DdpfFourCC, TextureFormats.FourCCDxt5, 0, 0, 0, 0, 0),
		TextureFormat.ATI1 => new PixelFormat(DdpfFourCC, TextureFormats.FourCCAti1, 0, 0, 0, 0, 0),
		TextureFormat.ATI2 => new PixelFormat(DdpfFourCC, TextureFormats.FourCCAti2, 0, 0, 0, 0, 0),
		_ => throw new NotSupportedException($"No legacy DDS pixel format for {format}.")
	};

	/// <summary>
	/// Checks the FourCC flag first, then RGB, luminance and alpha, so a header with several flags
	/// takes the first matching branch. For FourCC values not listed, FromRaw is tried and its
	/// result is kept only if it is block-compressed; everything else yields Unknown.
	/// </summary>
	private static TextureFormat FromLegacyPixelFormat(PixelFormat pf)
	{
		bool alphaPixels = (pf.Flags & DdpfAlphaPixels) != 0;

		if ((pf.Flags & DdpfFourCC) != 0)
		{
			if (pf.FourCC == FourCCBc4U)
			{
				return TextureFormat.ATI1;
			}
			if (pf.FourCC == FourCCBc5U)
			{
				return TextureFormat.ATI2;
			}
			return pf.FourCC switch
			{
				111 => TextureFormat.R16F,          // D3DFMT_R16F
				113 => TextureFormat.A16B16G16R16F, // D3DFMT_A16B16G16R16F
				116 => TextureFormat.A32B32G32R32F, // D3DFMT_A32B32G32R32F
				_ => TextureFormats.FromRaw(pf.FourCC) is var block && TextureFormats.IsBlockCompressed(block) ? block : TextureFormat.Unknown
			};
		}

		if ((pf.Flags & DdpfRgb) != 0)
		{
			uint r = pf.R, g = pf.G, b = pf.B;
			// The alpha mask counts only when the alpha pixels flag is set, so a 32-bit BGRA mask
			// set without that flag matches X8R8G8B8.
			uint a = alphaPixels ? pf.A : 0;
			return pf.BitCount switch
			{
				16 => (r, g, b, a) switch
				{
					(0x7C00, 0x03E0, 0x001F, 0x8000) => TextureFormat.A1R5G5B5,
					(0x7C00, 0x03E0, 0x001F, 0) => TextureFormat.X1R5G5B5,
					(0xF800, 0x07E0, 0x001F, 0) => TextureFormat.R5G6B5,
					_ => TextureFormat.Unknown
				},
				32 => (r, g, b, a) switch
				{
					(0x00FF0000, 0x0000FF00, 0x000000FF, 0xFF000000) => TextureFormat.A8R8G8B8,
					(0x00FF0000, 0x0000FF00, 0x000000FF, 0) => TextureFormat.X8R8G8B8,
					(0x000000FF, 0x0000FF00, 0x00FF0000, 0xFF000000) => TextureFormat.A8B8G8R8,
					_ => TextureFormat.Unknown
				},
				_ => TextureFormat.Unknown
			};
		}

		if ((pf.Flags & DdpfLuminance) != 0)
		{
			// Any 8-bit luminance format is L8; 16 bits needs the alpha pixels flag, and the masks
			// are not compared.
			return pf.BitCount == 8 ? TextureFormat.L8
				: (pf.BitCount == 16 && alphaPixels) ? TextureFormat.A8L8
				: TextureFormat.Unknown;
		}
		// Alpha-only formats are accepted only at 8 bits.
		if ((pf.Flags & DdpfAlpha) != 0 && pf.BitCount == 8)
		{
			return TextureFormat.A8;
		}

		return TextureFormat.Unknown;
	}

	/// <summary>
	/// The sRGB variants of BC1, BC2, BC3 and BC7 map to the same formats as the plain ones, so a
	/// later Write emits them without the sRGB marker.
	/// </summary>
	private static TextureFormat FromDxgi(uint dxgi) => dxgi switch
	{
		DxgiR32G32B32A32Float => TextureFormat.A32B32G32R32F,  // DXGI_FORMAT_R32G32B32A32_FLOAT
		DxgiR16G16B16A16Float => TextureFormat.A16B16G16R16F, // DXGI_FORMAT_R16G16B16A16_FLOAT
		DxgiR16Float => TextureFormat.R16F,          // DXGI_FORMAT_R16_FLOAT
		DxgiR8G8B8A8Unorm => TextureFormat.A8B8G8R8,
		DxgiB8G8R8A8Unorm => TextureFormat.A8R8G8B8,
		DxgiB8G8R8X8Unorm => TextureFormat.X8R8G8B8,
		DxgiB5G6R5Unorm => TextureFormat.R5G6B5,
		DxgiB5G5R5A1Unorm => TextureFormat.A1R5G5B5,
		DxgiA8Unorm => TextureFormat.A8,
		DxgiR8Unorm => TextureFormat.L8,
		DxgiBc1Unorm or 72 /* BC1_UNORM_SRGB */ => TextureFormat.DXT1,
		DxgiBc2Unorm or 75 /* BC2_UNORM_SRGB */ => TextureFormat.DXT3,
		DxgiBc3Unorm or 78 /* BC3_UNORM_SRGB */ => TextureFormat.DXT5,
		DxgiBc4Unorm => TextureFormat.ATI1,
		DxgiBc5Unorm => TextureFormat.ATI2,
		DxgiBc7Unorm or DxgiBc7UnormSrgb => TextureFormat.BC7,
		DxgiR16Unorm => TextureFormat.R16,           // DXGI_FORMAT_R16_UNORM
		DxgiR32Float => TextureFormat.R32F,          // DXGI_FORMAT_R32_FLOAT
		DxgiR11G11B10Float => TextureFormat.R11G11B10F,    // DXGI_FORMAT_R11G11B10_FLOAT
		DxgiR10G10B10A2Unorm => TextureFormat.A2B10G10R10,   // DXGI_FORMAT_R10G10B10A2_UNORM
		DxgiBc6hUf16 or DxgiBc6hSf16 => TextureFormat.BC6H,    // BC6H_UF16 / BC6H_SF16
		_ => TextureFormat.Unknown
	};

	/// <summary>
	/// Slicing past the end of the span throws, and so does writing into fewer than 4 bytes.
	/// </summary>
	private static void W32(Span<byte> span, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], value);

	/// <summary>
	/// Read checks the file length before each group of calls, so these reads stay inside the
	/// header.
	/// </summary>
	private static uint R32(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(span[offset..]);
}
