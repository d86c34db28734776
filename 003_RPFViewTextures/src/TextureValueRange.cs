namespace RPFView.Textures;

/// <summary>The raw value range <see cref="TextureDecoder.Stretch"/> found in a stretchable texture.</summary>
/// <param name="Min">The image's darkest applied value.</param>
/// <param name="Max">The image's lightest applied value.</param>
public readonly record struct TextureValueRange(float Min, float Max);

/// <summary>Saves decoded texture pixels as <c>.png</c> files or raw surfaces as <c>.dds</c> ones.</summary>
public static class TextureExporter
{
	/// <summary>Writes the texture's surfaces in memory as a DDS file.</summary>
	public static byte[] ToDds(GameTexture texture)
	{
		return DdsCodec.Write(texture);
	}

	/// <summary>
	/// Decodes the pixels for viewing and wraps them in a PNG.
	/// </summary>
	/// <param name="texture">A decoded game texture.</param>
	/// <param name="mipLevel">Index of the mip level to export.</param>
	/// <returns>
	/// PNG file bytes for the mip level. Values with no colour to show
	/// (<see cref="TextureDecoder.IsStretchable"/> formats) are written greyscale and stretched
	/// across the range found in the image so they are actually visible.
	/// </returns>
	/// <exception cref="ArgumentNullException"><paramref name="texture"/> is null.</exception>
	/// <exception cref="NotSupportedException">The texture's format cannot be decoded.</exception>
	/// <exception cref="InvalidOperationException">The texture has no pixel data at all.</exception>
	public static byte[] ToPng(GameTexture texture, int mipLevel = 0)
	{
		ArgumentNullException.ThrowIfNull(texture);

		// The applied range is discarded; the PNG carries only the stretched pixels, not the raw
		// values behind them.
		byte[] bgra = TextureDecoder.DecodeForViewing(texture, mipLevel, out _);

		// Width and height come from the same mip level that was decoded, so they match the buffer
		// length divided by 4.
		return PngWriter.EncodeBgra(bgra, texture.GetMipWidth(mipLevel), texture.GetMipHeight(mipLevel));
	}

	public static void SaveDds(GameTexture texture, string path)
	{
		File.WriteAllBytes(path, ToDds(texture));
	}

	/// <summary>Decodes a mip level for viewing and saves it as a PNG file.</summary>
	/// <param name="texture">A decoded game texture.</param>
	/// <param name="path">Path to write the <c>.png</c> file to.</param>
	/// <param name="mipLevel">Index of the mip level to export.</param>
	public static void SavePng(GameTexture texture, string path, int mipLevel = 0)
	{
		File.WriteAllBytes(path, ToPng(texture, mipLevel));
	}

	/// <summary>Reads a DDS file as a game texture.</summary>
	public static GameTexture FromDds(ReadOnlySpan<byte> ddsBytes, string name)
	{
		return DdsCodec.Read(ddsBytes, name);
	}
}
