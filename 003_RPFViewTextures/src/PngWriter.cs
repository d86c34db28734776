/*
 * Converts a tightly packed BGRA pixel buffer into a complete PNG byte array. Encode checks the
 * dimensions and buffer length, then writes the signature followed by an IHDR chunk, one IDAT
 * chunk and an empty IEND chunk, each framed by WriteChunk with a CRC from Crc32. CompressImage
 * turns each row into RGBA, asks FilterRow to pick the best of five PNG filters for that row, and
 * streams the filtered bytes through zlib. It keeps the previous unfiltered row because the Up,
 * Average and Paeth predictors need it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace RPFView.Textures;

/// <summary>
/// Minimal PNG encoder for 8-bit RGBA image data.
/// </summary>
public static class PngWriter
{
    /// <summary>
    /// Fixed eight-byte sequence written before the first chunk.
    /// </summary>
    private static ReadOnlySpan<byte> Signature => [ 137, 80, 78, 71, 13, 10, 26, 10 ];

    /// <summary>
    /// Encodes tightly-packed BGRA pixels as a lossless RGBA PNG.
    /// </summary>
    public static byte[] EncodeBgra(ReadOnlySpan<byte> bgra, int width, int height, CompressionLevel compressionLevel) =>
        Encode(bgra, width, height, compressionLevel);

    private static byte[] Encode(ReadOnlySpan<byte> bgra, int width, int height, CompressionLevel level)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // A deliberately conservative size check prevents oversized dimensions
        // from causing an enormous managed allocation.
        long rowLength = width * 4L;
        // The filtered stream holds one extra filter-type byte per row, so subtracting height
        // keeps that total within int range; this also keeps the y * rowLength slicing in
        // CompressImage from overflowing.
        if (rowLength * height > int.MaxValue - height)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Image is too large to encode.");
        }

        long requiredLength = rowLength * height;
        if (bgra.Length < requiredLength)
        {
            throw new ArgumentException(
                $"Expected at least {requiredLength} bytes of BGRA data, got {bgra.Length}.",
                nameof(bgra));
        }

        // This is only a starting capacity, half the raw size plus room for chunk framing; the
        // stream grows if the output is larger.
        using var output = new MemoryStream((int)Math.Min(int.MaxValue, requiredLength / 2 + 1024));
        output.Write(Signature);

        // IHDR is always 13 bytes: big-endian width and height followed by five one-byte fields.
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = 8;  // Bit depth.
        header[9] = 6;  // Color type: RGBA.
        header[10] = 0; // Deflate compression.
        header[11] = 0; // Adaptive filtering.
        header[12] = 0; // Non-interlaced.
        WriteChunk(output, "IHDR"u8, header);
        WriteChunk(output, "IDAT"u8, CompressImage(bgra, width, height, level));
        WriteChunk(output, "IEND"u8, ReadOnlySpan<byte>.Empty);

        return output.ToArray();
    }

    private static byte[] CompressImage(
        ReadOnlySpan<byte> bgra, int width, int height, CompressionLevel level)
    {
        int rowLength = width * 4;
        byte[] row = new byte[rowLength];
        byte[] priorRow = new byte[rowLength];
        // Five scratch rows are reused for every image row, one per filter, each with a leading
        // byte for the filter type.
        var filterCandidates = new byte[5][];
        for (int i = 0; i < filterCandidates.Length; i++)
        {
            filterCandidates[i] = new byte[rowLength + 1];
        }
        using var compressed = new MemoryStream();
        // leaveOpen keeps compressed usable after disposing zlib, which flushes the final deflate
        // block; the ToArray call must therefore come after this block closes.
        using (var zlib = new ZLibStream(compressed, level, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                ReadOnlySpan<byte> source = bgra.Slice(y * rowLength, rowLength);
                for (int x = 0; x < rowLength; x += 4)
                {
                    // Swaps the blue and red bytes; green and alpha stay in place.
                    row[x + 0] = source[x + 2];
                    row[x + 1] = source[x + 1];
                    row[x + 2] = source[x + 0];
                    row[x + 3] = source[x + 3];
                }

                // The returned array is one of the shared candidates, so it must be written before
                // the next row's FilterRow call overwrites it.
                byte[] filtered = FilterRow(row, priorRow, y == 0, filterCandidates);
                zlib.Write(filtered);
                (row, priorRow) = (priorRow, row);
            }
        }
        return compressed.ToArray();
    }

    private static byte[] FilterRow(
        byte[] row, byte[] prior, bool firstRow, byte[][] candidates)
    {
        int length = row.Length;

        byte[] none = candidates[0];
        byte[] sub = candidates[1];
        byte[] up = candidates[2];
        byte[] average = candidates[3];
        byte[] paeth = candidates[4];
        none[0] = 0;
        sub[0] = 1;
        up[0] = 2;
        average[0] = 3;
        paeth[0] = 4;

        long noneScore = 0, subScore = 0, upScore = 0, averageScore = 0, paethScore = 0;


        for (int i = 0; i < length; i++)
        {
            byte x = row[i];
            // An offset of 4 reaches the same channel of the neighbouring pixel; neighbours
            // outside the image count as 0.
            int left = i >= 4 ? row[i - 4] : 0;
            int up1 = firstRow ? 0 : prior[i];
            int upLeft = (i >= 4 && !firstRow) ? prior[i - 4] : 0;
            byte n = x;
            byte s = unchecked((byte)(x - left));
            byte u = unchecked((byte)(x - up1));
            // The average is computed in int and floored, so it cannot overflow a byte: left 200
            // and up 100 give 150.
            byte a = unchecked((byte)(x - ((left + up1) >> 1)));
            byte p = unchecked((byte)(x - PaethPredictor(left, up1, upLeft)));

            none[i + 1] = n;
            sub[i + 1] = s;
            up[i + 1] = u;
            average[i + 1] = a;
            paeth[i + 1] = p;


            // Each residual is scored as its distance from zero when read as signed, so 250 scores
            // 6 and 3 scores 3. Rows whose residuals stay near zero get the lowest totals.
            noneScore += (sbyte)n < 0 ? 256u - n : n;
            subScore += (sbyte)s < 0 ? 256u - s : s;
            upScore += (sbyte)u < 0 ? 256u - u : u;
            averageScore += (sbyte)a < 0 ? 256u - a : a;
            paethScore += (sbyte)p < 0 ? 256u - p : p;
        }

        // The comparisons are strict, so on a tie the earlier filter wins, in the order None, Sub,
        // Up, Average, Paeth.
        byte[] best = none;
        long bestScore = noneScore;
        if (subScore < bestScore)
        {
            best = sub;
            bestScore = subScore;
        }
        if (upScore < bestScore)
        {
            best = up;
            bestScore = upScore;
        }
        if (averageScore < bestScore)
        {
            best = average;
            bestScore = averageScore;
        }
        if (paethScore < bestScore)
        {
            best = paeth;
        }
        return best;
    }

    /// <summary>
    /// Takes a as the left value, b as the up value and c as the upper-left value, and returns
    /// whichever is closest to a + b - c, preferring a and then b on ties. For example, a=10, b=20
    /// and c=15 give p=15, and c wins with distance 0.
    /// </summary>
    private static int PaethPredictor(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);

        if (pa <= pb && pa <= pc)
        {
            return a;
        }
        return pb <= pc ? b : c;
    }

    /// <summary>
    /// The CRC covers the type and data but not the length, and the four-byte length buffer is
    /// reused to write it.
    /// </summary>
    private static void WriteChunk(Stream output, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        output.Write(type);
        output.Write(data);

        uint crc = Crc32.Append(Crc32.Append(Crc32.Initial, type), data);
        BinaryPrimitives.WriteUInt32BigEndian(length, Crc32.Finish(crc));
        output.Write(length);
    }

    /// <summary>
    /// Encodes tightly-packed BGRA pixels as a lossless RGBA PNG.
    /// </summary>
    public static byte[] EncodeBgra(ReadOnlySpan<byte> bgra, int width, int height) =>
        Encode(bgra, width, height, CompressionLevel.Optimal);
}

/// <summary>
/// Table-driven reflected CRC-32 using polynomial 0xEDB88320, as PNG requires.
/// </summary>
internal static class Crc32
{
    public const uint Initial = 0xFFFFFFFF;

    public static uint Compute(ReadOnlySpan<byte> data) =>
        Finish(Append(Initial, data));

    public static uint Append(uint running, ReadOnlySpan<byte> data)
    {
        uint[] table = Table;
        foreach (byte value in data)
        {
            // The low byte of the running value, XORed with the input byte, selects the table
            // entry, and the rest of the value is shifted in beside it.
            running = table[(running ^ value) & 0xFF] ^ (running >> 8);
        }
        return running;
    }

    /// <summary>
    /// Inverts every bit, undoing the all-ones start value.
    /// </summary>
    public static uint Finish(uint running) => running ^ Initial;

    private static readonly uint[] Table = BuildTable();

    /// <summary>
    /// Each entry is index i run through eight bitwise division steps, so Append can handle a whole
    /// byte with one lookup.
    /// </summary>
    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0
                    ? 0xEDB88320 ^ (value >> 1)
                    : value >> 1;
            }
            table[i] = value;
        }
        return table;
    }
}
