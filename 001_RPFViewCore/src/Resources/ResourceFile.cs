using System.Buffers.Binary;
using System.IO.Compression;

namespace RPFView.Core.Resources;

/// <summary>A RAGE resource's decompressed system and graphics segments, read from an RSC7, RSC8 or RSC5 file.</summary>
/// <remarks>
/// An RSC7 file is a 16-byte header carrying a magic, the resource version, and two segment size/flag words,
/// followed by a raw-deflate payload whose decompressed bytes are the concatenation of the resource's
/// <i>system</i> segment and its <i>graphics</i> segment.
/// <para/>
/// An RSC5 file is a 12-byte header then a zlib-compressed system+graphics blob, with the segment sizes packed
/// differently into a single flag word.
/// </remarks>
public sealed partial class ResourceFile
{
    /// <summary>Magic bytes at the start of every RSC7 file (<c>RSC7</c>).</summary>
    public const uint Rsc7Magic = 0x37435352;

    /// <summary>Size of the RSC7 file header: magic, version, system flags, graphics flags.</summary>
    public const int HeaderSize = 16;

    /// <summary>Magic bytes at the start of every RSC8 file (<c>RSC8</c>).</summary>
    public const uint Rsc8Magic = 0x38435352;

    /// <summary>Magic bytes at the start of a GTA IV resource file (<c>RSC5</c>).</summary>
    public const uint Rsc5Magic = 0x05435352;

    /// <summary>Size of the GTA IV RSC5 header: magic, version, segment flag word.</summary>
    public const int Rsc5HeaderSize = 0x0C;

    /// <summary>Upper bound on a single resource segment (system or graphics).</summary>
    public const long MaxSegmentSize = 1L << 30;

    /// <summary>Upper bound on the decompressed size a payload can plausibly yield, as a multiple of its length
    /// (DEFLATE cannot exceed roughly 1032:1). The bound exists so a forged size word in a resource header
    /// cannot have us allocate their combined size before inflate fails.</summary>
    internal const long MaxDeflateRatio = 1040;

    /// <summary>Some payloads carry 8 bytes ahead of the deflate stream; when inflating from the start fails,
    /// decompression is retried past them.</summary>
    private const int JunkPrefixLength = 8;

    /// <summary>Creates a resource from already-decompressed segments.</summary>
    public ResourceFile(int version, uint systemFlags, uint graphicsFlags, byte[] systemData, byte[] graphicsData)
    {
        // Segments and flags are stored as given, not copied. The RSC5 path passes its single
        // combined flag word as systemFlags and 0 as graphicsFlags.
        Version = version;
        SystemFlags = systemFlags;
        GraphicsFlags = graphicsFlags;
        SystemData = systemData;
        GraphicsData = graphicsData;
    }

    /// <summary>The file's resource type version (the RSC7 header's version field).</summary>
    public int Version { get; }

    /// <summary>The RSC7 header's system-segment flags (sizes and versions of the system segment).</summary>
    public uint SystemFlags { get; }

    /// <summary>The RSC7 header's graphics-segment flags.</summary>
    public uint GraphicsFlags { get; }

    /// <summary>The decompressed bytes of the system memory segment.</summary>
    public byte[] SystemData { get; }

    /// <summary>The decompressed bytes of the graphics memory segment.</summary>
    public byte[] GraphicsData { get; }

    /// <summary>True if the span starts with the RSC7 magic.</summary>
    public static bool IsRsc7(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(data) == Rsc7Magic;

    /// <summary>Reads an RSC7 file's header alone: (resource version, system flags, graphics flags).</summary>
    /// <exception cref="ResourceFormatException">The header does not start with the RSC7 magic.</exception>
    public static (int Version, uint SystemFlags, uint GraphicsFlags) ReadHeader(ReadOnlySpan<byte> fileBytes)
    {
        if (!IsRsc7(fileBytes))
            throw new ResourceFormatException("Not an RSC7 resource (missing 'RSC7' header).");
        // Version, system flags and graphics flags sit at offsets 4, 8 and 12, all little-endian.
        // The version is cast to int, so a word above int.MaxValue comes back negative.
        return ((int)BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[4..]),
            BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[8..]),
            BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[12..]));
    }

    /// <summary>True if the span starts with the RSC8 magic.</summary>
    public static bool IsRsc8(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(data) == Rsc8Magic;

    /// <summary>
    /// Reads an RSC8 file: a 16-byte RSC7-shaped header (its version is the byte at offset 4, and each
    /// segment's size is its flag word with the low nibble cleared) followed by the raw system and
    /// graphics segments side by side — no compression wrapper.
    /// </summary>
    /// <exception cref="ResourceFormatException">The header is not RSC8 or the segments overrun the file.</exception>
    public static ResourceFile FromRsc8(ReadOnlySpan<byte> fileBytes)
    {
        if (!IsRsc8(fileBytes))
            throw new ResourceFormatException("Not an RSC8 resource (missing 'RSC8' header).");

        // Only the single byte at offset 4 is the RSC8 version; bytes 5-7 are not read.
        int version = fileBytes[4];
        uint systemFlags = BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[8..]);
        uint graphicsFlags = BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[12..]);
        // Clearing the low nibble keeps each size a multiple of 16, e.g. flags 0x00012345 give
        // 0x12340 bytes.
        long systemSize = systemFlags & 0xFFFF_FFF0L;
        long graphicsSize = graphicsFlags & 0xFFFF_FFF0L;
        // Each size is capped at MaxSegmentSize before the sum is compared, which keeps the int
        // casts below in range. Bytes past both segments are ignored.
        if (systemSize > MaxSegmentSize || graphicsSize > MaxSegmentSize || HeaderSize + systemSize + graphicsSize > fileBytes.Length)
            throw new ResourceFormatException($"The RSC8 resource is shorter than its flags describe ({systemSize:N0} + {graphicsSize:N0} bytes, {fileBytes.Length - HeaderSize:N0} present).");

        var payload = fileBytes[HeaderSize..];
        return new ResourceFile(version, systemFlags, graphicsFlags,
            payload[..(int)systemSize].ToArray(),
            payload.Slice((int)systemSize, (int)graphicsSize).ToArray());
    }

    /// <summary>True if the span starts with the GTA IV RSC5 magic.</summary>
    public static bool IsRsc5(ReadOnlySpan<byte> data) =>
        data.Length >= Rsc5HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(data) == Rsc5Magic;

    /// <summary>
    /// Parses a GTA IV RSC5 resource file: a 12-byte header (magic, format version, flags) followed by a zlib
    /// blob holding the system and graphics segments back to back.
    /// </summary>
    /// <exception cref="ResourceFormatException">The header is not RSC5, or the blob fails to inflate.</exception>
    public static unsafe ResourceFile FromRsc5(ReadOnlySpan<byte> fileBytes, string? name = null)
    {
         if (!IsRsc5(fileBytes))
            throw new ResourceFormatException("Not a GTA IV resource (missing 'RSC5' header).");

        int version = (int)BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[4..]);
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(fileBytes[8..]);

        // Bits 0-10 system size with its shift in bits 11-14; bits 15-25 graphics size with its shift in bits 26-29.
        long systemSize = (long)(flags & 0x7FF) << (int)(((flags >>> 11) & 0xF) + 8);
        // Each size is its 11-bit count shifted left by its nibble plus 8. A count of 16 with
        // nibble 0 gives 4,096 bytes; a count of 2,047 with nibble 15 exceeds MaxSegmentSize and
        // is rejected below.
        long graphicsSize = (long)((flags >>> 15) & 0x7FF) << (int)(((flags >>> 26) & 0xF) + 8);
        var payload = fileBytes[Rsc5HeaderSize..];
        // Both limits are checked before the arrays are allocated, so a forged flag word fails
        // here instead of allocating.
        if (systemSize > MaxSegmentSize || graphicsSize > MaxSegmentSize || systemSize + graphicsSize > MaxInflatedSize(payload.Length))
            throw new ResourceFormatException($"Resource flags describe implausible segment sizes (system {systemSize:N0} bytes, graphics {graphicsSize:N0} bytes).");

        var system = new byte[systemSize];
        var graphics = new byte[graphicsSize];

        try
        {
            unsafe
            {
            // Pinning lets UnmanagedMemoryStream read the span in place without first copying it
            // to an array.
            fixed (byte* data = &payload.GetPinnableReference())
            {
                using var stream = new ZLibStream(new UnmanagedMemoryStream(data, payload.Length), CompressionMode.Decompress);
                // The order matters: the inflated stream holds the system segment immediately
                // followed by the graphics segment.
                stream.ReadAtLeast(system, system.Length, throwOnEndOfStream: false);
                stream.ReadAtLeast(graphics, graphics.Length, throwOnEndOfStream: false);
            }
            }
        }
        catch (InvalidDataException exception)
        {
            // Only InvalidDataException is rewrapped; the optional name serves only to label the
            // message.
            throw new ResourceFormatException($"'{name ?? "The resource"}' could not be decompressed.", exception);
        }

        // RSC5 has one flag word, so it is kept as the system flags and the graphics flags are 0.
        return new ResourceFile(version, flags, 0, system, graphics);
    }

    /// <summary>
    /// Parses an RSC7 resource file: a 16-byte header (magic, version, system flags, graphics flags) over a raw
    /// DEFLATE stream whose output is the system and graphics segments back to back.
    /// </summary>
    /// <exception cref="ResourceFormatException">The header is not RSC7 or the segments overrun the file.</exception>
    public static ResourceFile FromRsc7(ReadOnlySpan<byte> fileBytes)
    {
        var (version, systemFlags, graphicsFlags) = ReadHeader(fileBytes);
        // Example: system nibble 0xA and graphics nibble 0x2 give version 0xA2.
        if (version == 0)
            // A zero header version falls back to the version spliced across the two flag words' top nibbles.
            version = ResourceFlags.GetVersion(systemFlags, graphicsFlags);

        // The compressed payload begins immediately after the 16-byte header.
        return FromCompressed(fileBytes[HeaderSize..], version, systemFlags, graphicsFlags);
    }

    /// <summary>The most output a payload of this length can honestly inflate to (see <see cref="MaxDeflateRatio"/>).</summary>
    internal static long MaxInflatedSize(long payloadLength) => payloadLength * MaxDeflateRatio + 1024;

    /// <summary>Inflates a raw DEFLATE payload (no headers) into a resource's two segments.</summary>
    public static ResourceFile FromCompressed(ReadOnlySpan<byte> compressedPayload, int version, uint systemFlags, uint graphicsFlags)
    {
        // Computed as longs so the oversize checks below are real before anything is allocated.
        long systemSizeLong = ResourceFlags.GetSizeLong(systemFlags);
        long graphicsSizeLong = ResourceFlags.GetSizeLong(graphicsFlags);
        // The per-segment cap is checked first, so neither array can exceed 1 GiB.
        if (systemSizeLong > MaxSegmentSize || graphicsSizeLong > MaxSegmentSize)
            throw new ResourceFormatException($"Resource flags describe implausible segment sizes (system {systemSizeLong:N0} bytes, graphics {graphicsSizeLong:N0} bytes).");
        // Example: a 1,000-byte payload allows at most 1,000 × 1,040 + 1,024 = 1,041,024 bytes
        // across both segments.
        if (systemSizeLong + graphicsSizeLong > MaxInflatedSize(compressedPayload.Length))
            throw new ResourceFormatException($"Resource flags describe {systemSizeLong + graphicsSizeLong:N0} bytes (system {systemSizeLong:N0}, graphics {graphicsSizeLong:N0}), more than a {compressedPayload.Length:N0}-byte payload can hold.");
        var system = new byte[systemSizeLong];
        var graphics = new byte[graphicsSizeLong];

        try
        {
            // The first attempt inflates from byte 0 of the payload.
            Inflate(compressedPayload, system, graphics, false);
        }
        catch (InvalidDataException original)
        {
            // Retry past the junk prefix (see JunkPrefixLength); if that fails too, the original
            // exception is reported as the cause.
            if (!TryInflateAfterJunkPrefix(compressedPayload, system, graphics))
                throw new ResourceFormatException("Resource payload could not be decompressed (corrupt or still encrypted).", original);
        }

        return new ResourceFile(version, systemFlags, graphicsFlags, system, graphics);
    }

    /// <summary>
    /// Retries inflation past the first <see cref="JunkPrefixLength"/> bytes of the payload. The segments are
    /// cleared first, and cleared again on failure so partial output cannot survive.
    /// </summary>
    private static bool TryInflateAfterJunkPrefix(ReadOnlySpan<byte> payload, byte[] system, byte[] graphics)
    {
        // With 8 bytes or fewer, nothing follows the prefix, so there is no second attempt.
        if (payload.Length <= JunkPrefixLength)
            return false;

        // The first attempt may have written part of the segments before it failed.
        Array.Clear(system);
        Array.Clear(graphics);
        try
        {
            if (Inflate(payload[JunkPrefixLength..], system, graphics, true))
                return true;
        }
        catch (InvalidDataException)
        {
        }
        // Reached both when Inflate throws and when it returns false.
        Array.Clear(system);
        Array.Clear(graphics);
        return false;
    }

    /// <summary>
    /// Fills the array from the stream, looping on short reads, and returns the count actually filled.
    /// A single <c>Stream.Read</c> may return any shorter count, so the returned count is the evidence
    /// that the array is complete.
    /// </summary>
    private static int FillFrom(Stream source, byte[] target)
    {
        int filled = 0;
        while (filled < target.Length)
        {
            int read = source.Read(target, filled, target.Length - filled);
            if (read <= 0)
                break;
            filled += read;
        }
        return filled;
    }

    /// <summary>
    /// Builds a complete RSC7 file around the two segments: the 16-byte header (magic, version and
    /// segment flags) over a raw-deflate payload of <paramref name="systemData"/> and
    /// <paramref name="graphicsData"/> back to back, each padded to the size its flags encode. The
    /// version's nibbles ride in the top nibbles of the two flag words.
    /// </summary>
    public static byte[] BuildRsc7(int version, byte[] systemData, byte[] graphicsData)
    {
        // Only the low 8 bits of version reach the flag nibbles; the header field at offset 4
        // still gets the full value.
        var (systemVersion, graphicsVersion) = ResourceFlags.SplitVersion(version);
        uint systemFlags = ResourceFlags.FromSize(systemData.Length, systemVersion);
        uint graphicsFlags = ResourceFlags.FromSize(graphicsData.Length, graphicsVersion);

        // Each segment is rounded up to the size its flags encode (e.g. 1,000 bytes becomes
        // 1,024); the zeroed tail is the padding.
        var uncompressed = new byte[ResourceFlags.GetSize(systemFlags) + ResourceFlags.GetSize(graphicsFlags)];
        systemData.CopyTo(uncompressed, 0);
        // Graphics starts at the padded system size, the same split FromCompressed uses when
        // reading.
        graphicsData.CopyTo(uncompressed, ResourceFlags.GetSize(systemFlags));

        using var output = new MemoryStream();
        Span<byte> header = stackalloc byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Rsc7Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)version);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], systemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], graphicsFlags);
        output.Write(header);

        // Disposing the DeflateStream flushes its final block before ToArray; leaveOpen keeps the
        // MemoryStream usable for that call.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(uncompressed);
        return output.ToArray();
    }
}

/// <summary>Thrown when a resource file's bytes cannot be parsed.</summary>
public class ResourceFormatException : Exception
{
    public ResourceFormatException(string message) : base(message) { }

    public ResourceFormatException(string message, Exception inner) : base(message, inner) { }
}
