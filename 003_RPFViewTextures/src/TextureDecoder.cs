using System.Buffers.Binary;
using System.Runtime.InteropServices;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace RPFView.Textures;

/// <summary>
/// Turns a <see cref="GameTexture"/> into 8-bit BGRA pixels that can be shown, inspected
/// or written out.
/// </summary>
/// <remarks>
/// Format coverage:
/// compressed - DXT1/DXT3/DXT5, BC4 (ATI1), BC5 (ATI2), BC6H and BC7;
/// uncompressed - A8R8G8B8, X8R8G8B8, A8B8G8R8, A1R5G5B5, X1R5G5B5, R5G6B5, A8, L8, A8L8,
/// R16F, A16B16G16R16F, A32B32G32R32F, R16, R32F, R11G11B10F and A2B10G10R10.
///
/// R16, R16F and R32F hold one value per pixel (height, mask or lighting data) rather than
/// a colour, and their raw values are often far too small or large to show directly.
///
/// Solution:
/// for viewing they are shown as greyscale images stretched across the range found in the
/// image, so the data is always readable. The stretch is a linear map found per mip level,
/// spanning minimum to maximum with no percentile clipping or tone mapping. The applied
/// range is handed back to the caller.
/// </remarks>
public static class TextureDecoder
{
	// at or above this an image is decoded in parallel; smaller images lose more to anchoring
	// the worker threads than they gain
	private const int ParallelPixelThreshold = 64 * 1024;

	private static byte[]? s_normalZ;

	/// <inheritdoc cref="DecodeForViewing"/>
	/// <remarks>
	/// Leaves <c>R16</c>, <c>R16F</c> and <c>R32F</c> data unstretched; use
	/// <see cref="DecodeForViewing"/> for an image in which their values are visible.
	/// </remarks>
	public static byte[] DecodeToBgra(GameTexture texture, int mipLevel = 0)
	{
		// No stretch here, so R16 shows only its high byte and R16F or R32F values outside 0-1
		// clamp to black or white.
		return Decode(texture, mipLevel);
	}

	/// <summary>
	/// Decodes a mip level to BGRA and stretches single-value formats so their data is visible.
	/// </summary>
	/// <param name="texture">A decoded game texture.</param>
	/// <param name="mipLevel">Index of the mip level to decode.</param>
	/// <param name="stretched">
	/// The range that was applied, or <c>null</c> when the pixels were left as decoded.
	/// </param>
	/// <returns>
	/// 8-bit blue-green-red buffer of exactly <c>Width x Height x 4</c> bytes, top row first.
	/// </returns>
	public static byte[] DecodeForViewing(GameTexture texture, int mipLevel, out TextureValueRange? stretched)
	{
		byte[] output = Decode(texture, mipLevel);
		// Runs after Decode and overwrites only the blue, green and red bytes, so alpha keeps the
		// value Decode wrote.
		stretched = Stretch(texture, mipLevel, output);
		return output;
	}

	/// <inheritdoc cref="DecodeForViewing"/>
	/// <param name="texture">A decoded game texture.</param>
	/// <param name="mipLevel">Index of the mip level to decode.</param>
	/// <returns>
	/// 8-bit blue-green-red buffer of exactly <c>Width x Height x 4</c> bytes, top row first.
	/// </returns>
	/// <exception cref="ArgumentNullException"><paramref name="texture"/> is null.</exception>
	/// <exception cref="NotSupportedException">
	/// The texture's format is not one <see cref="TextureDecoder"/> understands, or a
	/// compressed format whose block codec is not available.
	/// </exception>
	/// <exception cref="InvalidOperationException">The texture has no pixel data at all.</exception>
	private static byte[] Decode(GameTexture texture, int mipLevel)
	{
		ArgumentNullException.ThrowIfNull(texture);

		int width = texture.GetMipWidth(mipLevel);
		int height = texture.GetMipHeight(mipLevel);

		EnsureHasPixels(texture);

		// Every format has a fixed size per mip from the dimensions alone; a surface cut short
		// by the end of the buffer is padded with zeros.
		int sizeNeeded = checked((int)TextureFormats.GetSurfaceSize(texture.Format, width, height));
		byte[] bufferData = texture.Data;
		long offset = texture.GetMipOffset(mipLevel);

		ArraySegment<byte> source;
		// The fast path needs the whole surface inside the buffer; otherwise the surface is
		// rebuilt below so every decoder can read sizeNeeded bytes without bounds checks.
		if (offset + sizeNeeded <= bufferData.Length)
		{
			source = new ArraySegment<byte>(bufferData, (int)offset, sizeNeeded);
		}
		else
		{
			// Short surface at the tail end of the buffer: copy what is there into a
			// zero-filled one of the right length, anything beyond the buffer reads as zero.
			byte[] padded = new byte[sizeNeeded];
			// An offset at or past the end of the buffer copies nothing and the whole surface
			// decodes from zeros.
			if (offset < bufferData.Length)
			{
				// Copies only up to the end of the buffer; offset is below Length here, so the int
				// cast holds, and the tail of padded stays zero.
				bufferData.AsSpan((int)offset).CopyTo(padded);
			}

			source = new ArraySegment<byte>(padded);
		}

		// checked so a huge mip throws rather than wrapping to a short buffer; a 4096 x 4096 mip
		// needs 67,108,864 bytes.
		byte[] output = new byte[checked(width * height * 4)];

		if (texture.Format == TextureFormat.BC6H)
		{
			// Raw format 0x60 selects the signed BC6H variant; any other raw value decodes as
			// unsigned.
			DecodeBc6h(source, width, height, signed: texture.RawFormat == 0x60, output);
		}
		else if (TextureFormats.IsBlockCompressed(texture.Format))
		{
			DecodeBlockCompressed(texture.Format, source, width, height, output);
		}
		else
		{
			DecodeUncompressed(texture.Format, source.AsSpan(), width * height, output);
		}

		return output;
	}

	/// <summary>True when <paramref name="format"/> holds one value per pixel, which a linear stretch can display as greyscale.</summary>
	/// <param name="format">The <see cref="GameTexture.Format"/> value to test.</param>
	/// <returns>
	/// <c>true</c> for <see cref="TextureFormat.R16F"/>, <see cref="TextureFormat.R16"/> and
	/// <see cref="TextureFormat.R32F"/>; <c>false</c> otherwise.
	/// </returns>
	internal static bool IsStretchable(TextureFormat format)
	{
		return format is TextureFormat.R16F or TextureFormat.R16 or TextureFormat.R32F;
	}

	/// <summary>Returns the raw value of a shown pixel, or <c>false</c> when the format holds no single values.</summary>
	/// <remarks>
	/// Reads from the same buffer offset <see cref="Decode"/> starts at, so a value shown
	/// always matches the value that was stretched. Pixels outside the mip level or past the
	/// end of the buffer resolve to nothing.
	/// </remarks>
	public static bool TryGetValue(GameTexture texture, int mipLevel, int x, int y, out float value)
	{
		ArgumentNullException.ThrowIfNull(texture);

		value = 0f;

		if (!IsStretchable(texture.Format) || !texture.HasData)
		{
			return false;
		}

		int width = texture.GetMipWidth(mipLevel);

		// The unsigned casts reject negative coordinates in the same test as ones past the edge,
		// since a negative int becomes a large uint.
		if ((uint)x >= (uint)width || (uint)y >= (uint)texture.GetMipHeight(mipLevel))
		{
			return false;
		}

		SingleChannelValues values = new SingleChannelValues(texture, mipLevel);
		int i = (y * width) + x;

		// Count is cut short when the buffer ends inside the mip, so pixels past that end report
		// no value rather than reading zero padding.
		if (i >= values.Count)
		{
			return false;
		}

		value = values[i];
		return true;
	}

	/// <summary>
	/// Stretches a grey-data format across the range found in its own image.
	/// </summary>
	/// <param name="texture">A stretchable (greyscale) texture.</param>
	/// <param name="mipLevel">Mip level to measure and render.</param>
	/// <param name="output"><c>Width x Height x 4</c> buffer to write into. Written in grey - a
	/// single value per pixel has no colour to encode.</param>
	/// <returns>
	/// The <see cref="TextureValueRange"/> that was applied, or <c>null</c> when the format is
	/// not stretchable or the image holds a single value - <paramref name="output"/> is then
	/// left as decoded.
	/// </returns>
	private static TextureValueRange? Stretch(GameTexture texture, int mipLevel, byte[] output)
	{
		if (!IsStretchable(texture.Format))
		{
			return null;
		}

		SingleChannelValues values = new SingleChannelValues(texture, mipLevel);
		int pixelCount = values.Count;

		float min = float.PositiveInfinity;
		float max = float.NegativeInfinity;

		for (int i = 0; i < pixelCount; i++)
		{
			float value = values[i];

			// NaN and infinities are left out of the range; including them would make min or max
			// infinite and the scale zero or NaN.
			if (!float.IsFinite(value))
			{
				continue;
			}

			if (value < min)
			{
				min = value;
			}

			if (value > max)
			{
				max = value;
			}
		}

		// Also catches the case where every value was non-finite, since min then stays +infinity
		// and max -infinity.
		if (max <= min)
		{
			// A constant image, or one without any finite values.
			return null;
		}

		// Example: min 2, max 6 gives scale 0.25, so 4 maps to 0.5 and then to byte 128.
		float scale = 1f / (max - min);

		// Only Count pixels are rewritten; pixels past a short buffer keep what Decode wrote from
		// the zero padding.
		for (int i = 0, o = 0; i < pixelCount; i++, o += 4)
		{
			float value = values[i];

			// NaN/infinity land on one end of the range, so a stray bit pattern can neither
			// move the stretch nor open a hole in the image.
			byte v = float.IsFinite(value)
				? ToUnorm8((value - min) * scale)
				: value > 0 ? (byte)255 : (byte)0;

			output[o] = v;
			output[o + 1] = v;
			output[o + 2] = v;
		}

		return new TextureValueRange(min, max);
	}

	/// <summary>Throws when <paramref name="texture"/> has no pixels that can be decoded.</summary>
	/// <param name="texture">The texture to check.</param>
	/// <exception cref="NotSupportedException">The texture carries data in a format that is not recognised.</exception>
	/// <exception cref="InvalidOperationException">The texture has no pixel data or an empty size.</exception>
	internal static void EnsureHasPixels(GameTexture texture)
	{
		// Unknown with data or a nonzero raw format is a real format that is not handled; Unknown
		// with neither is just an empty texture, reported below.
		if (texture.Format == TextureFormat.Unknown && (texture.HasData || texture.RawFormat != 0))
		{
			throw new NotSupportedException($"Texture '{texture.Name}' uses an unsupported format ({texture.FormatName}).");
		}

		if (!texture.HasData || texture.Format == TextureFormat.Unknown)
		{
			throw new InvalidOperationException($"Texture '{texture.Name}' has no pixel data.");
		}

		if (texture.Width <= 0 || texture.Height <= 0)
		{
			throw new InvalidOperationException($"Texture '{texture.Name}' has an empty size.");
		}
	}

	/// <summary>Reinterprets a compressed mip's bytes through the codec that knows the format.</summary>
	/// <param name="format">A block-compressed <see cref="TextureFormat"/> value.</param>
	/// <param name="source">Bytes holding exactly one mip's compressed surface.</param>
	/// <param name="width">Width of the mip, in pixels.</param>
	/// <param name="height">Height of the mip, in pixels.</param>
	/// <param name="output">
	/// Buffer of at least <c>width * height * 4</c> bytes to write blue-green-red pixels into,
	/// top row first.
	/// </param>
	private static void DecodeBlockCompressed(TextureFormat format, ArraySegment<byte> source, int width, int height, byte[] output)
	{
		CompressionFormat bcfmt = format switch
		{
			TextureFormat.DXT1 => CompressionFormat.Bc1WithAlpha,
			TextureFormat.DXT3 => CompressionFormat.Bc2,
			TextureFormat.DXT5 => CompressionFormat.Bc3,
			TextureFormat.ATI1 => CompressionFormat.Bc4,
			TextureFormat.ATI2 => CompressionFormat.Bc5,
			TextureFormat.BC7 => CompressionFormat.Bc7,
			_ => throw new NotSupportedException(format.ToString())
		};

		BcDecoder decoder = new BcDecoder();

		// Strip mips can be only 4 pixels across. Anchoring worker threads on those is
		// measurably slower than decoding them serially.
		decoder.Options.IsParallel = (long)width * height >= ParallelPixelThreshold;

		// BC4 decodes onto the red channel and BC5 onto red then green.
		decoder.OutputOptions.Bc4Component = ColorComponent.R;
		decoder.OutputOptions.Bc5Component1 = ColorComponent.R;
		decoder.OutputOptions.Bc5Component2 = ColorComponent.G;

		ColorRgba32[] pixels;
		using (MemoryStream stream = new MemoryStream(source.Array!, source.Offset, source.Count, writable: false))
		{
			pixels = decoder.DecodeRaw(stream, width, height, bcfmt);
		}

		Span<byte> decoded = MemoryMarshal.AsBytes(pixels.AsSpan());
		int pixelCount = width * height;

		// The pixel loops below index decoded directly, so a short result must stop here rather
		// than read out of range.
		if (decoded.Length < pixelCount * 4)
		{
			throw new InvalidOperationException("Block decoder returned fewer pixels than expected.");
		}

		switch (format)
		{
			case TextureFormat.ATI1:
			{
				for (int i = 0, o = 0; i < pixelCount; i++, o += 4)
				{
					byte v = decoded[o];

					output[o] = v;
					output[o + 1] = v;
					output[o + 2] = v;
					output[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.ATI2:
			{
				byte[] z = GetNormalZTable();

				for (int i = 0, o = 0; i < pixelCount; i++, o += 4)
				{
					byte x = decoded[o];
					byte y = decoded[o + 1];

					// The table is indexed with x in the high byte, matching how BuildNormalZTable
					// fills it; swapping x and y here would mirror Z.
					output[o] = z[(x << 8) | y];
					output[o + 1] = y;
					output[o + 2] = x;
					output[o + 3] = 255;
				}

				break;
			}

			default:
			{
				// The codec writes red-green-blue-alpha; output wants blue first.
				SwapRedBlue(decoded.Slice(0, pixelCount * 4), output);
				break;
			}
		}
	}

	/// <summary>Decodes a BC6H (high dynamic range) surface and clamps it to 8 bits for display.</summary>
	/// <param name="source">Bytes holding exactly one mip's compressed surface.</param>
	/// <param name="width">Width of the mip, in pixels.</param>
	/// <param name="height">Height of the mip, in pixels.</param>
	/// <param name="signed">
	/// True for the signed variant (DXGI_FORMAT_BC6H_SF16 - what shows up as raw format
	/// 0x60), false for the unsigned form.
	/// </param>
	/// <param name="output">
	/// Buffer of at least <c>width * height * 4</c> bytes to write blue-green-red pixels into,
	/// top row first, alpha 255.
	/// </param>
	private static void DecodeBc6h(ArraySegment<byte> source, int width, int height, bool signed, byte[] output)
	{
		BcDecoder decoder = new BcDecoder();
		decoder.Options.IsParallel = (long)width * height >= ParallelPixelThreshold;

		ColorRgbFloat[] pixels;

		using (MemoryStream stream = new MemoryStream(source.Array!, source.Offset, source.Count, writable: false))
		{
			pixels = decoder.DecodeRawHdr(
				stream,
				width,
				height,
				signed ? CompressionFormat.Bc6S : CompressionFormat.Bc6U);
		}

		// Guards against the codec returning fewer pixels; any pixels it did not fill stay zero,
		// alpha included.
		int count = Math.Min(pixels.Length, width * height);

		for (int i = 0, o = 0; i < count; i++, o += 4)
		{
			ColorRgbFloat p = pixels[i];

			output[o] = ToUnorm8(p.b);
			output[o + 1] = ToUnorm8(p.g);
			output[o + 2] = ToUnorm8(p.r);
			output[o + 3] = 255;
		}
	}

	/// <summary>Converts one of the small float formats R11G11B10F uses.</summary>
	/// <param name="bits">Just the one component's worth of bits - the low <c>mantissaBits + 5</c> bits are used.</param>
	/// <param name="mantissaBits">6 for the 11 bit components, 5 for the 10 bit one.</param>
	/// <remarks>Handles denormals, infinity and NaN.</remarks>
	private static float SmallFloat(uint bits, int mantissaBits)
	{
		uint exponent = (bits >> mantissaBits) & 0x1f;
		uint mantissa = bits & ((1u << mantissaBits) - 1u);

		if (exponent == 0)
		{
			// Denormal: mantissa fraction times 2^-14. Example with 6 mantissa bits: mantissa 32
			// gives 0.5 x 2^-14.
			return (float)mantissa / (1 << mantissaBits) * 6.103515625e-05f;
		}

		if (exponent == 0x1f)
		{
			return mantissa == 0 ? float.PositiveInfinity : float.NaN;
		}

		// Example: exponent 15, mantissa 0 gives 1.0; exponent 16, mantissa 32 with 6 bits gives
		// 1.5 x 2 = 3.
		return MathF.ScaleB(1f + ((float)mantissa / (1 << mantissaBits)), (int)exponent - 15);
	}

	/// <summary>Expands the uncompressed formats.</summary>
	/// <param name="format">An uncompressed <see cref="TextureFormat"/> value.</param>
	/// <param name="src">At least <c>count * sourceBytesPerPixel(format)</c> bytes of source.</param>
	/// <param name="count">Number of pixels to convert.</param>
	/// <param name="output">Buffer of at least <c>count * 4</c> bytes to write blue-green-red-alpha pixels into.</param>
	private static void DecodeUncompressed(TextureFormat format, ReadOnlySpan<byte> src, int count, byte[] output)
	{
		Span<byte> dst = output.AsSpan();

		switch (format)
		{
			case TextureFormat.A8R8G8B8:
			{
				// Source is blue-green-red-alpha in memory already.
				src.Slice(0, count * 4).CopyTo(dst);
				break;
			}

			case TextureFormat.X8R8G8B8:
			{
				src.Slice(0, count * 4).CopyTo(dst);

				// Runs over the whole output, which Decode sizes to exactly count pixels, so every
				// alpha byte is forced opaque.
				for (int i = 3; i < dst.Length; i += 4)
				{
					dst[i] = 255;
				}

				break;
			}

			case TextureFormat.A8B8G8R8:
			{
				// Red and blue swap, the green channel (and alpha already in the buffer) stays put.
				SwapRedBlue(src.Slice(0, count * 4), dst);

				break;
			}

			case TextureFormat.A1R5G5B5:
			case TextureFormat.X1R5G5B5:
			{
				bool alpha = format == TextureFormat.A1R5G5B5;

				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					int v = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(i * 2));

					dst[o] = Expand5(v & 0x1f);
					dst[o + 1] = Expand5((v >> 5) & 0x1f);
					dst[o + 2] = Expand5((v >> 10) & 0x1f);
					// With X1R5G5B5 the top bit is ignored and every pixel is opaque; with
					// A1R5G5B5 it picks 255 or 0.
					dst[o + 3] = alpha && (v & 0x8000) != 0 || !alpha ? (byte)255 : (byte)0;
				}

				break;
			}

			case TextureFormat.R5G6B5:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					int v = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(i * 2));

					dst[o] = Expand5(v & 0x1f);
					// Six-bit green expands by bit replication: 63 becomes 255, not 252.
					dst[o + 1] = (byte)(((((v >> 5) & 0x3f) << 2) | (((v >> 5) & 0x3f) >> 4)));
					dst[o + 2] = Expand5((v >> 11) & 0x1f);
					dst[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.A8:
			{
				// An opacity mask: black pixels carrying the stored alpha.
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					dst[o] = 0;
					dst[o + 1] = 0;
					dst[o + 2] = 0;
					dst[o + 3] = src[i];
				}

				break;
			}

			case TextureFormat.L8:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					byte v = src[i];

					dst[o] = v;
					dst[o + 1] = v;
					dst[o + 2] = v;
					dst[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.A8L8:
			{
				// Two byte pixel, luminance in the first byte, alpha in the second.
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					byte l = src[i * 2];

					dst[o] = l;
					dst[o + 1] = l;
					dst[o + 2] = l;
					dst[o + 3] = src[(i * 2) + 1];
				}

				break;
			}

			case TextureFormat.R16F:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					byte v = ToUnorm8((float)BinaryPrimitives.ReadHalfLittleEndian(src.Slice(i * 2)));

					dst[o] = v;
					dst[o + 1] = v;
					dst[o + 2] = v;
					dst[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.A16B16G16R16F:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					ReadOnlySpan<byte> px = src.Slice(i * 8);

					dst[o + 2] = ToUnorm8((float)BinaryPrimitives.ReadHalfLittleEndian(px));
					dst[o + 1] = ToUnorm8((float)BinaryPrimitives.ReadHalfLittleEndian(px.Slice(2)));
					dst[o] = ToUnorm8((float)BinaryPrimitives.ReadHalfLittleEndian(px.Slice(4)));
					dst[o + 3] = ToUnorm8((float)BinaryPrimitives.ReadHalfLittleEndian(px.Slice(6)));
				}

				break;
			}

			case TextureFormat.A32B32G32R32F:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					ReadOnlySpan<byte> px = src.Slice(i * 16);

					dst[o + 2] = ToUnorm8(BinaryPrimitives.ReadSingleLittleEndian(px));
					dst[o + 1] = ToUnorm8(BinaryPrimitives.ReadSingleLittleEndian(px.Slice(4)));
					dst[o] = ToUnorm8(BinaryPrimitives.ReadSingleLittleEndian(px.Slice(8)));
					dst[o + 3] = ToUnorm8(BinaryPrimitives.ReadSingleLittleEndian(px.Slice(12)));
				}

				break;
			}

			case TextureFormat.R16:
			{
				// Only the high byte travels with the shown image.
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					byte v = (byte)(BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(i * 2)) >> 8);

					dst[o] = v;
					dst[o + 1] = v;
					dst[o + 2] = v;
					dst[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.R32F:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					byte v = ToUnorm8(BinaryPrimitives.ReadSingleLittleEndian(src.Slice(i * 4)));

					dst[o] = v;
					dst[o + 1] = v;
					dst[o + 2] = v;
					dst[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.R11G11B10F:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					uint v = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(i * 4));

					// Low bits are red, 11, 11 then 10, exponent in each having 5 bits.

					dst[o + 2] = ToUnorm8(SmallFloat(v & 0x7ff, 6));
					dst[o + 1] = ToUnorm8(SmallFloat((v >> 11) & 0x7ff, 6));
					// The blue field is the top 10 bits, so shifting by 22 alone isolates it with
					// no mask.
					dst[o] = ToUnorm8(SmallFloat(v >> 22, 5));
					dst[o + 3] = 255;
				}

				break;
			}

			case TextureFormat.A2B10G10R10:
			{
				for (int i = 0, o = 0; i < count; i++, o += 4)
				{
					uint v = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(i * 4));

					// Each 10-bit channel keeps its top 8 bits: 1023 becomes 255.
					dst[o + 2] = (byte)((v & 0x3ff) >> 2);
					dst[o + 1] = (byte)(((v >> 10) & 0x3ff) >> 2);
					dst[o] = (byte)(((v >> 20) & 0x3ff) >> 2);
					// Two-bit alpha scaled by 85 so 0-3 maps to 0, 85, 170, 255.
					dst[o + 3] = (byte)((v >> 30) * 85);
				}

				break;
			}

			default:
			{
				throw new NotSupportedException($"Unsupported texture format {format}.");
			}
		}
	}

	/// <summary>Swaps the first and third byte of every pixel without touching the rest.</summary>
	/// <param name="src">4-byte pixels to swap from.</param>
	/// <param name="dst">At least <c>src.Length</c> bytes; receives the pixels with their first and third bytes exchanged.</param>
	private static void SwapRedBlue(ReadOnlySpan<byte> src, Span<byte> dst)
	{
		ReadOnlySpan<uint> s = MemoryMarshal.Cast<byte, uint>(src);
		Span<uint> d = MemoryMarshal.Cast<byte, uint>(dst);

		for (int i = 0; i < s.Length; i++)
		{
			uint px = s[i];
			// Keeps green and alpha in place and exchanges the low and third bytes; as a
			// little-endian uint that is byte 0 and byte 2 of each pixel.
			d[i] = (px & 0xff00ff00u) | ((px & 0xffu) << 16) | ((px >> 16) & 0xffu);
		}
	}

	/// <summary>Expands a 5 bit channel value to 8 bits without loss of range.</summary>
	/// <param name="v">A 5 bit channel value, 0-31.</param>
	/// <returns><paramref name="v"/> replicated into the high bits, 0-255.</returns>
	/// <remarks>Writing only <c>v &lt;&lt; 3</c> would leave 31 at 248.</remarks>
	private static byte Expand5(int v)
	{
		// Example: 31 gives 248 | 7 = 255, and 16 gives 128 | 4 = 132.
		return (byte)((v << 3) | (v >> 2));
	}

	/// <summary>Encodes a 0-1 float as a byte, rounding to nearest.</summary>
	/// <param name="v">Channel value, usually 0-1, anything else clamped.</param>
	/// <returns>
	/// <c>clamp(v, 0, 1) * 255</c>, rounded. NaN and negatives come out as 0; above 1 as 255
	/// rather than wrapping.
	/// </returns>
	private static byte ToUnorm8(float v)
	{
		// Written as !(v > 0) so NaN, which fails every comparison, also returns 0.
		if (!(v > 0f))
		{
			return 0;
		}

		return v >= 1f ? (byte)255 : (byte)((v * 255f) + 0.5f);
	}

	/// <summary>The 256 by 256 lookup a BC5 normal's Z is rebuilt from.</summary>
	private static byte[] GetNormalZTable()
	{
		// Built lazily; two threads may both build it, which only repeats identical work since
		// each result is the same table.
		return s_normalZ ??= BuildNormalZTable();
	}

	private static byte[] BuildNormalZTable()
	{
		// 256 by 256 constant, one index per possible x, y pair, so the square roots are taken once.
		byte[] map = new byte[256 * 256];

		for (int x = 0; x < 256; x++)
		{
			// Maps 0-255 onto -1 to 1: 0 becomes -1 and 255 becomes 1.
			float nx = (x / 127.5f) - 1;

			for (int y = 0; y < 256; y++)
			{
				float ny = (y / 127.5f) - 1;

				// Pairs whose x and y lie outside the unit circle clamp to Z = 0 instead of taking
				// the root of a negative.
				float z = MathF.Sqrt(MathF.Max(0f, 1 - (nx * nx) - (ny * ny)));
				// Z in 0-1 is stored as 0.5-1 encoded to bytes, so a flat normal (z 1) stores 255
				// and z 0 stores 128.
				map[(x << 8) | y] = (byte)Math.Clamp((int)MathF.Round(((z * 0.5f) + 0.5f) * 255), 0, 255);
			}
		}

		return map;
	}

	/// <summary>Reads the values of a single value per pixel format without converting the whole mip.</summary>
	/// <remarks>
	/// R16 is read as unsigned normalised data, R16F as half floats and R32F as single floats.
	///
	/// Built over the same buffer offset <see cref="Decode"/> starts at, so a value shown always
	/// matches a value that was stretched.
	/// </remarks>
	private readonly ref struct SingleChannelValues
	{
		private readonly ReadOnlySpan<byte> _src;

		private readonly TextureFormat _format;

		public readonly int Count;

		public SingleChannelValues(GameTexture texture, int mipLevel)
		{
			_format = texture.Format;

			byte[] data = texture.Data;
			long offset = texture.GetMipOffset(mipLevel);
			int bytesPerValue = _format == TextureFormat.R32F ? 4 : 2;
			int pixelCount = texture.GetMipWidth(mipLevel) * texture.GetMipHeight(mipLevel);

			// Example: 1,000 bytes left past the offset with R16 hold 500 values, so a 32 x 32 mip
			// gets Count 500; an offset past the end gives 0.
			Count = (int)Math.Clamp((data.Length - offset) / bytesPerValue, 0L, pixelCount);
			// The offset is clamped to the buffer length so the span is empty instead of throwing
			// when the mip starts past the end.
			_src = data.AsSpan((int)Math.Min(offset, data.Length));
		}

		/// <summary>
		/// Callers keep i below Count, which guarantees the slice lies inside _src.
		/// </summary>
		public float this[int i]
			=> _format == TextureFormat.R16F ? (float)BinaryPrimitives.ReadHalfLittleEndian(_src.Slice(i * 2))
				: _format == TextureFormat.R16 ? BinaryPrimitives.ReadUInt16LittleEndian(_src.Slice(i * 2)) / 65535f
				: BinaryPrimitives.ReadSingleLittleEndian(_src.Slice(i * 4));
	}
}
