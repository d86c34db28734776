using BCnEncoder.Shared;
using Encoder = BCnEncoder.Encoder;

namespace RPFView.Textures.Authoring;

/// <summary>Encodes a <see cref="BgraImage"/> into one mip level's worth of file bytes.</summary>
internal static class PixelEncoder
{
    /// <summary>Pixel rows handed to a worker at a time for block formats other than BC7 - eight rows of 4x4 blocks.</summary>
    private const int StripRows = 32;

    /// <summary>
    /// The most 4x4 blocks one BC7 tile spans across.
    /// </summary>
    /// <remarks>
    /// BC7 is encoded in tiles of one block row and at most this many blocks;
    /// the other block formats are encoded in full-width bands.
    /// </remarks>
    internal const int Bc7TileBlocks = 128;

    /// <summary>True when <paramref name="format"/> is one <see cref="Encode"/> was built for.</summary>
    public static bool IsSupported(TextureFormat format) => format is
        TextureFormat.A8R8G8B8 or TextureFormat.A8B8G8R8 or TextureFormat.A8 or TextureFormat.L8 or
        TextureFormat.DXT1 or TextureFormat.DXT3 or TextureFormat.DXT5 or
        TextureFormat.ATI1 or TextureFormat.ATI2 or TextureFormat.BC7;

    /// <summary>Encodes already sized pixels into <paramref name="format"/>.</summary>
    /// <param name="image">The mip level to encode.</param>
    /// <param name="highQuality">
    /// The encoder's best quality for the block formats other than BC7; BC7 is
    /// always encoded at fast quality.
    /// </param>
    public static byte[] Encode(BgraImage image, TextureFormat format, bool highQuality, CancellationToken ct)
    {
        int count = image.Width * image.Height;
        byte[] bgra = image.Pixels;

        switch (format)
        {
            // A8R8G8B8 is the in-memory BGRA byte order, so the pixels go out
            // as they are.
            case TextureFormat.A8R8G8B8:
                // A copy is returned, so the caller may change it without touching the image.
                return bgra.AsSpan(0, count * 4).ToArray();

            case TextureFormat.A8B8G8R8:
                {
                    byte[] o = new byte[count * 4];
                    for (int i = 0; i < o.Length; i += 4)
                    {
                        // Swaps blue and red so the bytes read R, G, B, A in memory.
                        o[i] = bgra[i + 2];
                        o[i + 1] = bgra[i + 1];
                        o[i + 2] = bgra[i];
                        o[i + 3] = bgra[i + 3];
                    }
                    return o;
                }

            case TextureFormat.A8:
                {
                    byte[] o = new byte[count];
                    for (int i = 0; i < count; i++)
                        o[i] = bgra[(i * 4) + 3];
                    return o;
                }

            case TextureFormat.L8:
                {
                    byte[] o = new byte[count];
                    for (int i = 0; i < count; i++)
                        o[i] = Luminance(bgra, i * 4);
                    return o;
                }

            default:
                if (TextureFormats.IsBlockCompressed(format))
                    return EncodeBlocks(image, format, highQuality, ct);
                throw new NotSupportedException($"Encoding to {format} is not supported.");
        }
    }

    /// <summary>The rounded Rec. 709 luma of the BGRA pixel at <paramref name="i"/>.</summary>
    private static byte Luminance(byte[] bgra, int i) =>
        (byte)Math.Clamp((int)((0.0722F * bgra[i]) + (0.7152F * bgra[i + 1]) + (0.2126F * bgra[i + 2]) + 0.5F), 0, 255);

    /// <summary>
    /// Block compresses in parallel: full-width bands of <see cref="StripRows"/>
    /// pixel rows, or for BC7 tiles of one block row and at most
    /// <see cref="Bc7TileBlocks"/> blocks.
    /// </summary>
    /// <remarks>
    /// <para>Each worker builds its own encoder and reuses it for every band or
    /// tile it takes.</para>
    ///
    /// <para>Bands of whole block rows map straight onto the output: the block
    /// data is dense in file order, the same blocks a whole-image encode produces
    /// in the same order.</para>
    /// </remarks>
    private static byte[] EncodeBlocks(BgraImage image, TextureFormat format, bool highQuality, CancellationToken ct)
    {
        // Rounds each side up to a multiple of 4; for example, 5 becomes 8, so every block is
        // whole.
        int width = (image.Width + 3) & ~3;
        int height = (image.Height + 3) & ~3;
        // ATI1 writes luminance into the pixels, so it needs its own copy when padding would
        // otherwise hand back the image's own array.
        byte[] pixels = Pad(image, width, height, copy: format == TextureFormat.ATI1);

        if (format == TextureFormat.ATI1)
            for (int i = 0; i < pixels.Length; i += 4)
                pixels[i + 2] = Luminance(pixels, i);

        int blockSize = TextureFormats.GetBlockSize(format);
        int blocksPerRow = width >> 2;
        // The long product keeps the size calculation from overflowing for large images.
        byte[] output = new byte[(long)blocksPerRow * (height >> 2) * blockSize];

        // The transparency check runs on the padded pixels, and any alpha under 128 switches DXT1
        // to its alpha mode.
        bool hasTransparency = format == TextureFormat.DXT1 && HasTransparency(pixels);
        Encoder.CompressionQuality quality = highQuality && format != TextureFormat.BC7
            ? Encoder.CompressionQuality.BestQuality
            : Encoder.CompressionQuality.Fast;

        bool bc7 = format == TextureFormat.BC7;
        int tileRows = bc7 ? 4 : StripRows;
        // Each BC7 tile is one row of blocks, at most 128 wide; for example, 300 blocks make tiles
        // of 128, 128 and 44.
        int tileBlocks = bc7 ? Math.Min(blocksPerRow, Bc7TileBlocks) : blocksPerRow;
        int tilesPerBand = (blocksPerRow + tileBlocks - 1) / tileBlocks;
        int bandCount = (height + tileRows - 1) / tileRows;

        Parallel.For(
            0,
            bandCount * tilesPerBand,
            new ParallelOptions { CancellationToken = ct },
            // Each worker builds its own encoder and keeps it for every item it takes.
            () => CreateEncoder(format, hasTransparency, quality),
            (item, state, encoder) =>
            {
                int band = item / tilesPerBand, offset = item % tilesPerBand * tileBlocks;
                int tileBlockCount = Math.Min(tileBlocks, blocksPerRow - offset);
                // The last band may be short, but height is a multiple of 4, so rows is too.
                int firstRow = band * tileRows, rows = Math.Min(tileRows, height - firstRow);
                byte[] encoded;

                if (tileBlockCount == blocksPerRow)
                    encoded = encoder.EncodeToRawBytes(
                        pixels.AsSpan(firstRow * width * 4, rows * width * 4), width, rows,
                        Encoder.PixelFormat.Bgra32, 0, out _, out _);
                else
                {
                    // Tiles cover fewer block columns than the image is wide, and
                    // a block never splits across a tile.
                    int tileWidth = tileBlockCount * 4;
                    byte[] tile = new byte[tileWidth * rows * 4];
                    for (int r = 0; r < rows; r++)
                        pixels.AsSpan(((firstRow + r) * width + offset * 4) * 4, tileWidth * 4)
                              .CopyTo(tile.AsSpan(r * tileWidth * 4));

                    encoded = encoder.EncodeToRawBytes(tile, tileWidth, rows, Encoder.PixelFormat.Bgra32, 0, out _, out _);
                }

                // The block row is firstRow divided by 4; tiles in the same band land side by side
                // because each tile's blocks follow in row order.
                encoded.CopyTo(output.AsSpan((int)(((long)(firstRow >> 2) * blocksPerRow + offset) * blockSize)));
                return encoder;
            },
            static _ => { });

        return output;
    }

    /// <summary>
    /// Builds one worker's encoder for <paramref name="format"/>.
    /// </summary>
    /// <remarks>
    /// The encoder runs single threaded, since the work is already spread over
    /// the workers, and produces only the one level it is given.
    /// </remarks>
    private static Encoder.BcEncoder CreateEncoder(TextureFormat format, bool dxt1Alpha, Encoder.CompressionQuality quality)
    {
        CompressionFormat compressionFormat = format switch
        {
            // DXT1 carries its one-bit alpha only when some pixel needs it.
            TextureFormat.DXT1 => dxt1Alpha ? CompressionFormat.Bc1WithAlpha : CompressionFormat.Bc1,
            TextureFormat.DXT3 => CompressionFormat.Bc2,
            TextureFormat.DXT5 => CompressionFormat.Bc3,

            // BC4 reads the red component, which for ATI1 holds the luminance
            // copied into R above.
            TextureFormat.ATI1 => CompressionFormat.Bc4,

            // Two independent single channel blocks: red first, green second.
            TextureFormat.ATI2 => CompressionFormat.Bc5,

            TextureFormat.BC7 => CompressionFormat.Bc7,
            _ => throw new NotSupportedException(format.ToString()),
        };

        return new Encoder.BcEncoder(compressionFormat)
        {
            OutputOptions = { GenerateMipMaps = false, Quality = quality },

            // The calls are already spread over the workers.
            Options = { IsParallel = false },

            InputOptions = { Bc4Component = ColorComponent.R, Bc5Component1 = ColorComponent.R, Bc5Component2 = ColorComponent.G },
        };
    }

    private static bool HasTransparency(byte[] bgra)
    {
        // The same cutoff of 128 as the DXT1 alpha decision.
        for (int i = 3; i < bgra.Length; i += 4)
            if (bgra[i] < 128)
                return true;
        return false;
    }

    /// <summary>Pads by repeating the last row and column, so the edge blocks are encoded from the image's own edge pixels instead of black.</summary>
    private static byte[] Pad(BgraImage image, int width, int height, bool copy)
    {
        if (image.Width == width && image.Height == height)
            return copy ? (byte[])image.Pixels.Clone() : image.Pixels;

        byte[] o = new byte[width * height * 4];
        int sourceStride = image.Width * 4;
        for (int y = 0; y < height; y++)
        {
            // Rows below the image repeat its last row.
            int sourceRow = Math.Min(y, image.Height - 1);
            Span<byte> row = o.AsSpan(y * width * 4, width * 4);
            image.Pixels.AsSpan(sourceRow * sourceStride, sourceStride).CopyTo(row);
            // The last pixel of the row is copied into every padding column.
            Span<byte> tail = row[(sourceStride - 4)..sourceStride];
            for (int x = image.Width; x < width; x++)
                tail.CopyTo(row[(x * 4)..]);
        }
        return o;
    }
}
