using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RPFView.Meta.Pso;

/// <summary>
/// A parsed PSO file: the PSIN data chunk, the block map (PMAP),
/// the structure schema (PSCH) and the string tables.
/// </summary>
internal sealed class PsoFile
{
    public const uint PsinId = 0x5053494E;   // "PSIN"
    public const uint PmapId = 0x504D4150;   // "PMAP"
    public const uint PschId = 0x50534348;   // "PSCH"
    public const uint StrfId = 0x53545246;   // "STRF"
    public const uint StrsId = 0x53545253;   // "STRS"
    public const uint StreId = 0x53545245;   // "STRE"
    public const uint PsigId = 0x50534947;   // "PSIG"
    public const uint ChksId = 0x43484B53;   // "CHKS"
    private const int MaxSchemaEntries = 100000;
    /// <summary>
    /// Members with this name hash are skipped when offsets are widened.
    /// </summary>
    public const uint ArrayInfoName = 256u;
    public const int MaxInlineCount = 1048576;

    /// <summary>The PSIN chunk content.</summary>
    public byte[] Data { get; private init; } = [];
    /// <summary>1-based id of the block holding the document root.</summary>
    public int RootId { get; private init; }
    /// <summary>True when the block map uses the RDR2 layout.</summary>
    public bool IsRdr2 { get; private init; }
    /// <summary>Data blocks declared by the map; <c>RootId</c> names the block holding the document.</summary>
    public PsoBlock[] Blocks { get; private init; } = [];
    /// <summary>
    /// Ids are 1-based, so 0 or anything past the block count gives null.
    /// </summary>
    public PsoBlock? GetBlock(int id) => id >= 1 && id <= Blocks.Length ? Blocks[id - 1] : null;
    public Dictionary<uint, PsoStructInfo> Structs { get; } = [];
    public Dictionary<uint, PsoEnumInfo> Enums { get; } = [];
    /// <summary>String-table entries in file order.</summary>
    public List<string> Strings { get; } = [];

    /// <summary>
    /// This checks only the leading id and that a header fits. Chunk lengths are validated in
    /// Parse.
    /// </summary>
    public static bool IsPso(ReadOnlySpan<byte> data)
        => data.Length >= 8 && BinaryPrimitives.ReadUInt32BigEndian(data) == PsinId;

    public static PsoFile Parse(byte[] file)
    {
        if (!IsPso(file))
            throw new InvalidDataException("Not a PSO file (missing 'PSIN' chunk).");

        byte[]? psin = null;
        ReadOnlyMemory<byte> pmap = default, psch = default;
        var strings = new List<string>();

        // A declared chunk length may extend past a truncated file's end; keep the data that
        // parsed so far rather than rejecting the whole document.
        int pos = 0;
        while (pos + 8 <= file.Length)
        {
            uint id = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(pos));
            int length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(pos + 4));
            // The 8-byte header counts toward the length, so a length under 8 would never advance
            // pos and is rejected.
            if (length < 8 || length > file.Length - pos)
            {
                if (psin != null)
                    break;
                throw new InvalidDataException($"PSO chunk {FourCc(id)} at 0x{pos:X} has an invalid length ({length}).");
            }
            var chunk = new ReadOnlyMemory<byte>(file, pos, length);
            switch (id)
            {
                // Data holds the whole chunk including its 8-byte header, and block offsets are
                // clipped against this length.
                case PsinId: psin = chunk.ToArray(); break;
                case PmapId: pmap = chunk; break;
                case PschId: psch = chunk; break;
                case StrfId:
                case StrsId:
                    // Both table kinds skip their 8-byte header and append to one list in file
                    // order.
                    ReadStrings(chunk.Span[8..], strings);
                    break;
            }
            pos += length;
        }

        if (psin == null)
            throw new InvalidDataException("PSO file has no PSIN data chunk.");
        if (pmap.IsEmpty)
            throw new InvalidDataException("PSO file has no PMAP chunk.");

        var (rootId, blocks, isRdr2) = ParseMap(pmap.Span, psin.Length);
        var pso = new PsoFile { Data = psin, RootId = rootId, Blocks = blocks, IsRdr2 = isRdr2 };
        pso.Strings.AddRange(strings);
        // PSCH is optional. Without it, Structs and Enums stay empty.
        if (!psch.IsEmpty)
            pso.ParseSchema(psch.Span);
        return pso;
    }

    /// <summary>PMAP: root block id (int32) at +8, block count (int16 at +12, or uint16 at +16
    /// in the RDR2 layout), then 16-byte descriptors: name-hash int32, data offset int32, unknown, size int32.</summary>
    private static (int RootId, PsoBlock[] Blocks, bool IsRdr2) ParseMap(ReadOnlySpan<byte> s, int dataLength)
    {
        if (s.Length < 16)
            throw new InvalidDataException("PSO PMAP chunk is truncated.");
        int rootId = BinaryPrimitives.ReadInt32BigEndian(s[8..]);
        int count = BinaryPrimitives.ReadInt16BigEndian(s[12..]);
        int descriptors = 16;
        bool isRdr2 = false;
        // A non-positive int16 count selects the RDR2 layout. If the chunk is shorter than 24
        // bytes, the count stays as read.
        if (count <= 0 && s.Length >= 24)
        {
            // RDR2 layout: the block count is a uint16 at +16 and the descriptors start at +24.
            count = BinaryPrimitives.ReadUInt16BigEndian(s[16..]);
            descriptors = 24;
            isRdr2 = true;
        }
        // Long arithmetic keeps a large count from overflowing. A negative count left by a short
        // chunk is rejected here.
        if (count < 0 || descriptors + count * 16L > s.Length)
            throw new InvalidDataException($"PSO PMAP block count ({count}) exceeds the chunk size.");

        var blocks = new PsoBlock[count];
        for (int i = 0; i < count; i++)
        {
            var d = s.Slice(descriptors + i * 16, 16);
            uint nameHash = BinaryPrimitives.ReadUInt32BigEndian(d);
            int offset = BinaryPrimitives.ReadInt32BigEndian(d[4..]);
            int length = BinaryPrimitives.ReadInt32BigEndian(d[12..]);
            // Clip blocks that run past the end of the file (truncated streams).
            if (offset < 0 || offset > dataLength)
            {
                offset = dataLength;
                length = 0;
            }
            // For example, with 100 data bytes, offset 90 and length 20, the block is cut to 10
            // bytes. Offset + Length never exceeds the data length.
            if (length < 0 || length > dataLength - offset)
                length = Math.Max(0, dataLength - offset);
            blocks[i] = new PsoBlock(nameHash, offset, length);
        }
        return (rootId, blocks, isRdr2);
    }

    private void ParseSchema(ReadOnlySpan<byte> s)
    {
        if (s.Length < 12)
            return;
        // The count is read as unsigned into a long so 12 + count * 8 cannot overflow. Each 8-byte
        // entry holds a name hash and a description offset from the chunk start.
        long count = BinaryPrimitives.ReadUInt32BigEndian(s[8..]);
        if (count > MaxSchemaEntries || 12 + count * 8 > s.Length)
            throw new InvalidDataException($"PSO PSCH entry count ({count}) exceeds the chunk size.");

        // This is a budget of description bytes. Each newly parsed description subtracts its size,
        // so the total decoded never exceeds the chunk length. Shared offsets are matched first
        // and cost nothing.
        long usedDescriptionBytes = s.Length;
        var localStructs = new Dictionary<int, (byte Flags, int Size, PsoMember[] Members)>();
        var localEnums = new Dictionary<int, (uint NameHash, int Value)[]>();
        for (int i = 0; i < count; i++)
        {
            uint nameHash = BinaryPrimitives.ReadUInt32BigEndian(s[(12 + i * 8)..]);
            int offset = BinaryPrimitives.ReadInt32BigEndian(s[(16 + i * 8)..]);
            if (offset < 0 || offset + 4 > s.Length)
                continue;
            // Several names may point at one description. Its member array is reused, so later
            // widening handles it once.
            if (localStructs.TryGetValue(offset, out var shared))
            {
                // When name hashes repeat, the first entry wins.
                Structs.TryAdd(nameHash, new PsoStructInfo(nameHash, shared.Flags, shared.Size, shared.Members));
                continue;
            }
            if (localEnums.TryGetValue(offset, out var sharedEnum))
            {
                Enums.TryAdd(nameHash, new PsoEnumInfo(nameHash, sharedEnum));
                continue;
            }

            // The high byte of the header word is the description kind: 0 = struct, 1 = enum.
            uint header = BinaryPrimitives.ReadUInt32BigEndian(s[offset..]);
            byte kind = (byte)(header >> 24);
            if (kind == 0)
            {
                if (offset + 12 > s.Length)
                    continue;
                // In the struct header the low 16 bits are the member count and bits 16-23 are the
                // flags. The size follows at +4, and the 12-byte members start at +12.
                int memberCount = (int)(header & 0xFFFF);
                byte flags = (byte)(header >> 16);
                int size = BinaryPrimitives.ReadInt32BigEndian(s[(offset + 4)..]);
                int membersOffset = offset + 12;
                // The count is clamped to the members that fit. With 40 bytes left after the
                // header, at most 3 members are read.
                memberCount = Math.Max(0, Math.Min(memberCount, (s.Length - membersOffset) / 12));
                usedDescriptionBytes -= 12 + memberCount * 12L;
                if (usedDescriptionBytes < 0)
                    throw new InvalidDataException("PSO PSCH descriptions overlap or exceed the chunk size.");
                var members = new PsoMember[memberCount];
                for (int m = 0; m < members.Length; m++)
                {
                    var md = s.Slice(membersOffset + m * 12, 12);
                    members[m] = new PsoMember(
                        NameHash: BinaryPrimitives.ReadUInt32BigEndian(md),
                        Type: (PsoType)md[4],
                        SubType: md[5],
                        Offset: BinaryPrimitives.ReadUInt16BigEndian(md[6..]),
                        ReferenceKey: BinaryPrimitives.ReadUInt32BigEndian(md[8..]));
                }
                localStructs[offset] = (flags, size, members);
                Structs.TryAdd(nameHash, new PsoStructInfo(nameHash, flags, size, members));
            }
            else if (kind == 1)
            {
                // The enum entry count is the low 24 bits. Each entry is a name hash followed by
                // an int32 value.
                int entryCount = (int)(header & 0xFFFFFF);
                int entriesOffset = offset + 4;
                entryCount = Math.Max(0, Math.Min(entryCount, (s.Length - entriesOffset) / 8));
                usedDescriptionBytes -= 4 + entryCount * 8L;
                if (usedDescriptionBytes < 0)
                    throw new InvalidDataException("PSO PSCH descriptions overlap or exceed the chunk size.");
                var entries = new (uint NameHash, int Value)[entryCount];
                for (int e = 0; e < entries.Length; e++)
                    entries[e] = (BinaryPrimitives.ReadUInt32BigEndian(s[(entriesOffset + e * 8)..]),
                                  BinaryPrimitives.ReadInt32BigEndian(s[(entriesOffset + e * 8 + 4)..]));
                localEnums[offset] = entries;
                Enums.TryAdd(nameHash, new PsoEnumInfo(nameHash, entries));
            }
        }

        // This runs after every description is read because inline struct members take their size
        // from other entries in Structs.
        WidenLargeStructOffsets();
    }

    // Member offsets are stored in 16 bits. For structures larger than 64 KiB, restore the high
    // bits of each member offset from the position of the member before it; member arrays shared
    // by several structures are widened once.
    private void WidenLargeStructOffsets()
    {
        // ToList is needed because the loop below replaces entries in Structs.
        var large = Structs.Values.Where(st => st.Size > ushort.MaxValue && st.Members.Length > 0).ToList();
        if (large.Count == 0)
            return;

        // This is keyed by array identity, not contents. Structs that share one description were
        // given the same member array in ParseSchema, so they all receive the same widened copy.
        var widened = new Dictionary<PsoMember[], PsoMember[]>(ReferenceEqualityComparer.Instance);
        foreach (var st in large)
        {
            if (!widened.TryGetValue(st.Members, out var fixedMembers))
            {
                fixedMembers = WidenOffsets(st);
                widened[st.Members] = fixedMembers;
            }
            if (!ReferenceEquals(fixedMembers, st.Members))
                Structs[st.NameHash] = st with { Members = fixedMembers };
        }
    }

    private PsoMember[] WidenOffsets(PsoStructInfo st)
    {
        PsoMember[]? result = null;
        // Each member is placed at the 64 KiB multiple of its stored offset that lands nearest the
        // end of the previous placed member. For example, a previous member at 0xFFF0 with size 16
        // ends at 0x10000. A stored offset of 0x0004 then gives up 0x10004 (gap 4) and down 0x0004
        // (gap 0xFFFC), so 0x10004 is chosen if 0x10008 fits in the struct size.
        long prev = -1;   // previous chained member's offset
        long prevEnd = -1;
        for (int i = 0; i < st.Members.Length; i++)
        {
            var m = st.Members[i];
            if (m.NameHash == ArrayInfoName)
                continue;   // not a real member
            // A minimum size of 1 keeps a zero-size member from ending exactly where it starts.
            long size = Math.Max(1, ValueSize(st, m));
            long offset = m.Offset;
            if (prev >= 0)
            {
                // Candidates below/above the 16-bit offset that avoid the previous member.
                long up = (Math.Max(0, prevEnd - m.Offset + 0xFFFF) >> 16) << 16;
                long upOffset = m.Offset + up;
                long down = ((prev - size - m.Offset) >> 16) << 16;
                long downOffset = down >= 0 ? m.Offset + down : -1;
                bool upFits = up == 0 || upOffset + size <= st.Size;
                bool downFits = downOffset >= 0;
                // Ties go to the higher candidate. When up is 0 the stored offset is kept, and
                // that choice is always accepted.
                if (upFits && (!downFits || upOffset - prevEnd <= prevEnd - downOffset))
                    offset = upOffset;
                else if (downFits)
                    offset = downOffset;
            }
            if (offset != m.Offset)
            {
                // The array is copied only on the first change. When nothing moves, the original
                // instance is returned, so the caller's reference check leaves the struct record
                // untouched.
                result ??= (PsoMember[])st.Members.Clone();
                result[i] = m with { Offset = (int)offset };
            }
            prev = offset;
            prevEnd = offset + size;
        }
        return result ?? st.Members;
    }

    /// <summary>The element member of an array or map member.</summary>
    public static PsoMember? ElementOf(PsoStructInfo owner, PsoMember m)
    {
        // The low 12 bits index the owner's own member list, and an out-of-range index gives null.
        int index = (int)(m.ReferenceKey & 0xFFF);
        return index < owner.Members.Length ? owner.Members[index] : null;
    }

    /// <summary>For inline arrays/elements: the value count (array max count / element count).</summary>
    public static uint InlineCount(PsoMember m) => m.ReferenceKey >> 16;

    /// <summary>The array storage kind.</summary>
    public static int ArrayKind(PsoMember m) => m.SubType & 0x7F;

    /// <summary>
    /// Subtype 1 stores 2 bytes, subtype 2 stores 1 byte, and anything else stores 4.
    /// </summary>
    public static int EnumSize(byte subType) => subType switch { 1 => 2, 2 => 1, _ => 4 };

    /// <summary>
    /// This rounds up to a multiple of a, which must be positive. Align(13, 4) is 16.
    /// </summary>
    public static int Align(int v, int a) => (v + a - 1) / a * a;

    /// <summary>Per-value storage size of a member.</summary>
    public int ValueSize(PsoStructInfo owner, PsoMember m) => m.Type switch
    {
        PsoType.Bool or PsoType.S8 or PsoType.U8 => 1,
        PsoType.S16 or PsoType.U16 or PsoType.Float16 => 2,
        PsoType.S32 or PsoType.U32 or PsoType.Float => 4,
        PsoType.Vec2 or PsoType.S32AsI64 or PsoType.S32AsU64 or PsoType.S64 or PsoType.U64 or PsoType.Double => 8,
        PsoType.Vec3 or PsoType.Vec4 or PsoType.Vec2V or PsoType.Vec3V or PsoType.Vec4V or PsoType.ScalarV
            or PsoType.BoolV or PsoType.VecBoolV or PsoType.QuatV => 16,
        PsoType.Matrix34 => 48,
        PsoType.Matrix43Shuffled or PsoType.Matrix44Shuffled or PsoType.Matrix43 or PsoType.Matrix44 => 64,

        // Inline string buffers take their size from the member key.
        PsoType.String => m.SubType switch
        {
            0 => (int)Math.Min(InlineCount(m), (uint)MaxInlineCount),        // inline char buffer
            1 or 2 or 5 => 8,
            3 or 6 => 16,
            4 => (int)Math.Min(InlineCount(m) * 2u, (uint)MaxInlineCount),   // inline wchar buffer
            _ => 4
        },
        PsoType.Enum => EnumSize(m.SubType),
        PsoType.Bitset => m.SubType switch
        {
            3 => 16,                                             // 128-bit bitset
            1 => Math.Max(1, (int)((m.ReferenceKey >> 16) + 15u) / 16) * 2,
            2 => Math.Max(1, (int)((m.ReferenceKey >> 16) + 7u) / 8),
            _ => Math.Max(1, (int)((m.ReferenceKey >> 16) + 31u) / 32) * 4
        },
        // Inline struct values are the struct size itself.
        PsoType.Struct => m.SubType == 0
            ? (Structs.TryGetValue(m.ReferenceKey, out var st) ? Math.Max(0, st.Size) : 0)
            : (m.SubType is 3 or 4 ? 8 : 4),
        // Direct/fixed arrays store their full inline payload.
        PsoType.Array => m.SubType switch
        {
            0 or 5 => 16,
            3 or 6 => 8,
            _ => InlineArraySize(owner, m)
        },
        PsoType.Map => 24,
        _ => 0
    };

    private int InlineArraySize(PsoStructInfo owner, PsoMember m)
    {
        var element = ElementOf(owner, m);
        // An element that is itself an array of another kind gets size 0. This also stops
        // ValueSize from recursing back into this method.
        bool noInlineSize = element is not { } el
            || el is { Type: PsoType.Array, SubType: not (0 or 3 or 5 or 6) };
        if (noInlineSize)
            return 0;

        // For example, 4 elements of 12 bytes give 48. A counted array (kind 1) gives Align(48, 4)
        // + 4 = 52. Results are capped at MaxInlineCount.
        long size = InlineCount(m) * ValueSize(owner, element!.Value);
        // Counted inline arrays store a 4-byte element count after the aligned payload.
        if (ArrayKind(m) == 1)
            size = Align((int)Math.Min(size, MaxInlineCount), 4) + 4;
        return (int)Math.Min(size, MaxInlineCount);
    }

    /// <summary>Null-terminated UTF-8 entries of a PSO string-table chunk.</summary>
    private static void ReadStrings(ReadOnlySpan<byte> s, List<string> output)
    {
        int start = 0;
        // Running to s.Length inclusive flushes a final entry that has no terminator.
        for (int i = 0; i <= s.Length; i++)
        {
            if (i == s.Length || s[i] == 0)
            {
                // Empty runs and runs of 512 bytes or more are dropped, so list positions shift
                // past a skipped entry.
                if (i > start && i - start < 512)
                    output.Add(Encoding.UTF8.GetString(s[start..i]));
                start = i + 1;
            }
        }
    }

    private static string FourCc(uint id) => string.Create(4, id, (span, v) =>
    {
        for (int i = 0; i < 4; i++)
        {
            char c = (char)((v >> (24 - i * 8)) & 0xFF);
            // Non-printable bytes show as '?' so the id can go into error messages.
            span[i] = c is >= ' ' and <= '~' ? c : '?';
        }
    });
}
