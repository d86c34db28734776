using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace RPFView.Core.Archives
{
    /// <summary>
    /// The <c>RSC5</c> resource container GTA IV uses for its assets.
    /// </summary>
    /// <remarks>
    /// A twelve-byte header followed by the zlib-compressed system and graphics segments.
    /// </remarks>
    public static class Gta4Resource
    {
        /// <summary>The leading words of every <c>RSC5</c> resource.</summary>
        public const uint Magic = 88298322;

        /// <summary>The fixed size of the resource header.</summary>
        public const int HeaderSize = 12;

        /// <summary>The bits always set in the flags word.</summary>
        public const uint RequiredFlags = 3u << 30;

        /// <summary>Gets the byte size of the system segment the <paramref name="flags"/> describe.</summary>
        public static long SystemSize(uint flags) => (long)(flags & 0x7FF) << (((int)(flags >> 11) & 0xF) + 8);

        /// <summary>Gets the byte size of the graphics segment the <paramref name="flags"/> describe.</summary>
        public static long GraphicsSize(uint flags)
            => (long)((flags >> 15) & 0x7FF) << (((int)(flags >> 26) & 0xF) + 8);

        /// <summary>Checks whether an entry's payload, as stored in the archive, is an <c>RSC5</c>.</summary>
        public static bool IsRsc5(ReadOnlySpan<byte> data)
            => data.Length >= HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(data) == Magic;

        /// <summary>Chooses the smallest segment shift whose unit count for <paramref name="length"/> fits.</summary>
        public static (long Size, uint Units, uint Shift) SegmentSize(long length)
        {
            // Zero is a valid length and produces zero units at shift zero, so an empty segment
            // costs nothing.
            ArgumentOutOfRangeException.ThrowIfNegative(length);
            for (uint shift = 0; shift <= 0xF; shift++)
            {
                // The unit doubles with each shift, from 256 bytes at shift 0 up to 8 MiB at shift
                // 15.
                long unit = 256L << (int)shift;
                // Rounds up, so for 1000 bytes at shift 0 the result is 4 units of 256, a segment
                // of 1024 bytes.
                long units = (length + unit - 1) / unit;

                // The unit count must fit the 11-bit field the flags word gives it. The loop stops
                // at the first shift that fits, which gives the least padding.
                if (units <= 2047)
                    return (units * unit, (uint)units, shift);
            }

            throw new ArgumentOutOfRangeException(nameof(length),
                $"A resource segment of {length:N0} bytes is too large for GTA IV.");
        }

        /// <summary>Builds a <c>RSC5</c> resource from two already-sized payloads.</summary>
        /// <remarks>
        /// The system segment is written first and the graphics segment second, each padded with
        /// zeros to its segment size, both inside one compressed stream.
        /// </remarks>
        public static byte[] Build(uint type, ReadOnlySpan<byte> system, ReadOnlySpan<byte> graphics)
        {
            var (systemSize, systemUnits, systemShift) = SegmentSize(system.Length);
            var (graphicsSize, graphicsUnits, graphicsShift) = SegmentSize(graphics.Length);

            // Packs system units into bits 0-10 and the system shift into 11-14, then graphics
            // units into 15-25 and the graphics shift into 26-29. SystemSize and GraphicsSize undo
            // this layout.
            uint flags = RequiredFlags
                | (graphicsShift << 26) | (graphicsUnits << 15)
                | (systemShift << 11) | systemUnits;

            using var output = new MemoryStream();

            Span<byte> header = stackalloc byte[HeaderSize];
            BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..], type);
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..], flags);
            output.Write(header);

            // leaveOpen keeps the MemoryStream usable after disposal. The ZLibStream must be
            // disposed before ToArray so its final block is flushed into the output.
            using (var body = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            {
                body.Write(system);
                // Padding makes the decompressed body exactly systemSize bytes, so the graphics
                // segment starts where the flags say it does.
                WriteZeros(body, systemSize - system.Length);
                body.Write(graphics);
                WriteZeros(body, graphicsSize - graphics.Length);
            }
            return output.ToArray();
        }

        private static void WriteZeros(Stream stream, long count)
        {
            Span<byte> zeros = stackalloc byte[4096];
            zeros.Clear();

            while (count > 0)
            {
                // The last write is cut to the remaining count. Subtracting the whole buffer
                // length can take the count below zero, which ends the loop.
                stream.Write(zeros[..(int)Math.Min(count, zeros.Length)]);
                count -= zeros.Length;
            }
        }
    }
}
