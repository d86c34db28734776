using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace RPFView.Core.Resources;

/// <summary>
/// RAGE resource addressing: a pointer is a segment base — <c>0x5000_0000</c> (system) or <c>0x6000_0000</c>
/// (graphics) — plus a 28-bit offset into that segment's decompressed bytes.
/// </summary>
public sealed class ResourceReader
{
    /// <summary>Base address of the system (CPU-side) data segment in resource pointers.</summary>
    public const ulong SystemBase = 0x5000_0000;

    /// <summary>Base address of the graphics (GPU-side) data segment in resource pointers.</summary>
    public const ulong GraphicsBase = 0x6000_0000;

    /// <summary>Virtual address of the root structure of an RSC7 or RSC8 resource.</summary>
    public const ulong VirtualBase = SystemBase;

    /// <summary>Virtual address of the root structure of a GTA IV (RSC5) resource.</summary>
    public const ulong Gta4Base = SystemBase;

    public ResourceReader(ResourceFile file)
    {
        // The reader keeps the file by reference and reads its segment arrays in place.
        File = file;
    }

    /// <summary>The parsed resource file this reader walks pointers into.</summary>
    public ResourceFile File { get; }

    /// <summary>The containing file's resource type version.</summary>
    public int Version => File.Version;

    /// <summary>True if the pointer designates <paramref name="length"/> bytes inside one segment.</summary>
    public bool IsValid(ulong pointer, int length = 1) =>
        length >= 0 && TryResolve(pointer, length, out _, out _);

    /// <summary>Returns the bytes a pointer designates; throws if they lie outside their segment.</summary>
    public ReadOnlySpan<byte> GetSpan(ulong pointer, int length)
    {
        if (!TryResolve(pointer, length, out var segment, out int offset))
            throw new ResourceFormatException($"Invalid resource pointer 0x{pointer:X} (length {length}).");
        // The span is a view over the segment array; nothing is copied unless a caller copies it.
        return new ReadOnlySpan<byte>(segment, offset, length);
    }

    public byte ReadByte(ulong p) => GetSpan(p, 1)[0];

    public sbyte ReadSByte(ulong p) => (sbyte)GetSpan(p, 1)[0];

    public ushort ReadUInt16(ulong p) => BinaryPrimitives.ReadUInt16LittleEndian(GetSpan(p, 2));

    public short ReadInt16(ulong p) => BinaryPrimitives.ReadInt16LittleEndian(GetSpan(p, 2));

    public uint ReadUInt32(ulong p) => BinaryPrimitives.ReadUInt32LittleEndian(GetSpan(p, 4));

    public int ReadInt32(ulong p) => BinaryPrimitives.ReadInt32LittleEndian(GetSpan(p, 4));

    public ulong ReadUInt64(ulong p) => BinaryPrimitives.ReadUInt64LittleEndian(GetSpan(p, 8));

    public long ReadInt64(ulong p) => BinaryPrimitives.ReadInt64LittleEndian(GetSpan(p, 8));

    public float ReadSingle(ulong p) => BinaryPrimitives.ReadSingleLittleEndian(GetSpan(p, 4));

    public Half ReadHalf(ulong p) => BinaryPrimitives.ReadHalfLittleEndian(GetSpan(p, 2));

    public Vector2 ReadVector2(ulong p)
    {
        var s = GetSpan(p, 8);
        return new Vector2(
            BinaryPrimitives.ReadSingleLittleEndian(s),
            BinaryPrimitives.ReadSingleLittleEndian(s[4..]));
    }

    public Vector3 ReadVector3(ulong p)
    {
        var s = GetSpan(p, 12);
        return new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(s),
            BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[8..]));
    }

    public Vector4 ReadVector4(ulong p)
    {
        var s = GetSpan(p, 16);
        return new Vector4(
            BinaryPrimitives.ReadSingleLittleEndian(s),
            BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[8..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[12..]));
    }

    public Matrix4x4 ReadMatrix4x4(ulong p)
    {
        var s = GetSpan(p, 64);
        var m = new float[16];
        for (int i = 0; i < 16; i++)
            m[i] = BinaryPrimitives.ReadSingleLittleEndian(s[(i * 4)..]);
        // The 16 floats fill M11 through M44 in order, so the first four form the first row.
        return new Matrix4x4(
            m[0], m[1], m[2], m[3],
            m[4], m[5], m[6], m[7],
            m[8], m[9], m[10], m[11],
            m[12], m[13], m[14], m[15]);
    }

    /// <summary>
    /// A zero count returns an empty array without resolving the pointer, so a null pointer is
    /// accepted there; the array readers below do the same.
    /// </summary>
    public byte[] ReadBytes(ulong p, int count) =>
        count == 0 ? Array.Empty<byte>() : GetSpan(p, count).ToArray();

    public ushort[] ReadUInt16Array(ulong p, int count)
    {
        if (count == 0)
            return Array.Empty<ushort>();
        // checked makes an oversized count throw OverflowException instead of wrapping to a small
        // length.
        var s = GetSpan(p, checked(count * 2));
        var result = new ushort[count];
        for (int i = 0; i < count; i++)
            result[i] = BinaryPrimitives.ReadUInt16LittleEndian(s[(i * 2)..]);
        return result;
    }

    public uint[] ReadUInt32Array(ulong p, int count)
    {
        if (count == 0)
            return Array.Empty<uint>();
        var s = GetSpan(p, checked(count * 4));
        var result = new uint[count];
        for (int i = 0; i < count; i++)
            result[i] = BinaryPrimitives.ReadUInt32LittleEndian(s[(i * 4)..]);
        return result;
    }

    public ulong[] ReadUInt64Array(ulong p, int count)
    {
        if (count == 0)
            return Array.Empty<ulong>();
        var s = GetSpan(p, checked(count * 8));
        var result = new ulong[count];
        for (int i = 0; i < count; i++)
            result[i] = BinaryPrimitives.ReadUInt64LittleEndian(s[(i * 8)..]);
        return result;
    }

    /// <summary>Reads a null-terminated UTF-8 string at the pointer, stopping at <paramref name="maxLength"/> bytes.</summary>
    public string? ReadString(ulong p, int maxLength = 4096)
    {
        // A zero pointer means a null string; any other unresolvable pointer throws.
        if (p == 0)
            return null;
        if (!TryResolve(p, 1, out var segment, out int offset))
            throw new ResourceFormatException($"Invalid string pointer 0x{p:X}.");
        int end = offset;
        // The scan stops at the terminator, after maxLength bytes, or at the segment end,
        // whichever comes first; a missing terminator is not an error.
        int limit = Math.Min(segment.Length, offset + maxLength);
        while (end < limit && segment[end] != 0)
            end++;
        // A multi-byte sequence cut off at the limit decodes as a replacement character.
        return Encoding.UTF8.GetString(segment, offset, end - offset);
    }

    /// <summary>Reads the 16-byte "pgArray" header every RAGE array starts with.</summary>
    public (ulong DataPointer, ushort Count, ushort Capacity) ReadArrayHeader(ulong p)
    {
        // The data pointer is at offset 0, the count at 8 and the capacity at 10; bytes 12-15 are
        // not read.
        var s = GetSpan(p, 16);
        return (
            BinaryPrimitives.ReadUInt64LittleEndian(s),
            BinaryPrimitives.ReadUInt16LittleEndian(s[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(s[10..]));
    }

    /// <summary>Resolves a resource pointer to its segment and offset, checked against the segment's bounds.</summary>
    private bool TryResolve(ulong pointer, int length, out byte[] segment, out int offset)
    {
        segment = [];
        offset = 0;
        // Example: 0x5000_0010 is offset 0x10 in the system segment, while 0x1_5000_0010 is
        // rejected here.
        if (pointer > uint.MaxValue)
            return false; // resource pointers are 32-bit

        ulong basePart = pointer & 0xF000_0000;
        ulong offsetPart = pointer & 0x0FFF_FFFF;

        // Any top nibble other than 5 or 6 resolves to no segment.
        byte[] data = basePart switch
        {
            SystemBase => File.SystemData,
            GraphicsBase => File.GraphicsData,
            _ => null!
        };
        if (data is null)
            return false;
        // The sum is computed as a long, so an offset near 0x0FFF_FFFF plus a large length cannot
        // wrap past the bounds check.
        if ((ulong)((long)offsetPart + length) > (ulong)data.Length)
            return false;

        segment = data;
        offset = (int)offsetPart;
        return true;
    }
}
