/*
 * Parses a rage::Meta resource from RSC7 or RSC8 bytes into structure layouts, enum tables and
 * data blocks, and turns packed pointers into block and offset pairs. Parse(byte[]) checks the
 * container format, loads it and hands a ResourceReader to the reader overload. That overload
 * wraps ParseCore so that format and overflow errors come out as InvalidDataException. ParseCore
 * reads a fixed header at virtual address 0x50000000, whose RDR2 layout moves the root index and
 * table pointers. It then walks each table, reading shared tables once and checking running byte
 * totals against the resource size.
 */
using RPFView.Core.Resources;

namespace RPFView.Meta.Rsc;

/// <summary>
/// A parsed rage::Meta resource: type layout tables, enum tables, and the
/// logical address space.
/// </summary>
internal sealed class RscMeta
{
    /// <summary>
    /// Cap on one data block's declared size (64 MiB). ParseCore rejects larger or negative sizes
    /// before it reads any bytes.
    /// </summary>
    private const int MaxBlockLength = 67108864;

    /// <summary>Resource ID used for RDR2 meta resources.</summary>
    public const int Rdr2ResourceId = 3;

    /// <summary>ID of the root DataBlock.</summary>
    public required int RootBlockIndex { get; init; }

    /// <summary>
    /// Chooses the pointer layout Decode uses. ParseCore copies it from the rdr2 flag that Parse
    /// derives from the container check.
    /// </summary>
    public bool IsRdr2 { get; init; }

    /// <summary>
    /// Splits a meta pointer into its (block ID, offset) parts. Game packed
    /// pointers use the low 12 bits for the block ID and the next 20 bits for
    /// the offset; RDR2 uses the low 20 bits and the bits above them.
    /// </summary>
    public (int BlockId, int Offset) Decode(ulong pointer)
    {
        if (!IsRdr2)
        {
            // Example: pointer 0x3005 gives block 0x005 = 5, and 0x3005 >> 12 gives offset 3.
            int blockId = (int)(pointer & 4095);
            int offset = (int)((pointer >> 12) & 0xFFFFF);
            return (blockId, offset);
        }

        int rdr2BlockId = (int)(pointer & 0xFFFFF);
        // The 32 bits above bit 20 are clamped to int.MaxValue so the cast cannot turn into a
        // negative offset. Example: 0x300005 gives block 5 and offset 3.
        int rawOffset = (int)Math.Min((pointer >> 20) & 0xFFFFFFFF, int.MaxValue);
        return (rdr2BlockId, rawOffset);
    }

    public required RscStructureInfo[] StructureInfos { get; init; }
    public required RscEnumInfo[] EnumInfos { get; init; }

    /// <summary>Data block N = DataBlocks[N - 1].</summary>
    public required RscDataBlock[] DataBlocks { get; init; }

    public string? Name { get; init; }

    /// <summary>
    /// IDs are 1-based, so 0, negatives and IDs past the array length return null instead of
    /// throwing.
    /// </summary>
    public RscDataBlock? GetBlock(int id) =>
        id >= 1 && id <= DataBlocks.Length ? DataBlocks[id - 1] : null;

    public static RscMeta Parse(byte[] fileBytes)
    {
        // The RSC8 check picks both the loader and the header layout that the reader overload
        // uses.
        bool rdr2 = ResourceFile.IsRsc8(fileBytes);
        ResourceFile file;
        try
        {
            file = rdr2 ? ResourceFile.FromRsc8(fileBytes) : ResourceFile.FromRsc7(fileBytes);
        }
        catch (ResourceFormatException ex)
        {
            // The container error is kept as the inner exception, and the message names which
            // format was expected.
            throw new InvalidDataException(
                $"Invalid {(rdr2 ? "RSC8" : "RSC7")} meta resource: {ex.Message}", ex);
        }
        return Parse(new ResourceReader(file), rdr2);
    }

    public static RscMeta Parse(ResourceReader r, bool rdr2 = false)
    {
        try
        {
            return ParseCore(r, rdr2);
        }
        catch (ResourceFormatException ex)
        {
            throw new InvalidDataException("Malformed rage::Meta resource: " + ex.Message, ex);
        }
        catch (OverflowException ex)
        {
            // The checked addition in the data block loop raises this when the running total
            // overflows.
            throw new InvalidDataException("Malformed rage::Meta resource (size overflow).", ex);
        }
    }

    private static RscMeta ParseCore(ResourceReader r, bool rdr2)
    {
        const ulong VirtualBase = 0x50000000;

        // All 0x70 header bytes must be addressable before any field is read.
        if (!r.IsValid(VirtualBase, 0x70))
            throw new InvalidDataException("Meta resource is too small for a rage::Meta header.");

        // In RDR2 the root index sits at 32 and every table pointer moves up eight bytes. RDR2 has
        // no name pointer, so the name stays null. The three counts use the same offsets in both
        // layouts.
        int rootBlockIndex = r.ReadInt32(VirtualBase + (rdr2 ? 32UL : 28UL));
        ulong structAddr = r.ReadUInt64(VirtualBase + 32 + (rdr2 ? 8UL : 0));  // typeInfos
        ulong enumAddr = r.ReadUInt64(VirtualBase + 40 + (rdr2 ? 8UL : 0));    // enumInfos
        ulong blocksAddr = r.ReadUInt64(VirtualBase + 48 + (rdr2 ? 8UL : 0));  // dataBlocks
        ulong nameAddr = rdr2 ? 0UL : r.ReadUInt64(VirtualBase + 56);          // name
        int structCount = r.ReadUInt16(VirtualBase + 72);
        int enumCount = r.ReadUInt16(VirtualBase + 74);
        int blockCount = r.ReadUInt16(VirtualBase + 76);

        // The combined size of system and graphics data limits the bytes each kind of table may
        // claim. A forged count then fails early instead of driving a large allocation.
        long available = (long)r.File.SystemData.Length + r.File.GraphicsData.Length;
        long structEntryBytes = 0;
        long enumEntryBytes = 0;
        long blockDataBytes = 0;
        // These caches are keyed by pointer plus count or length. Records that point at the same
        // table share one array, and its bytes are counted against the limit only once.
        var entryInfosByTable = new Dictionary<(ulong Pointer, int Count), RscEntryInfo[]>();
        var enumEntriesByTable = new Dictionary<(ulong Pointer, int Count), (uint NameHash, int Value)[]>();
        var blockDataByRange = new Dictionary<(ulong Pointer, int Length), byte[]>();

        var structInfos = new RscStructureInfo[structCount];
        for (int si = 0; si < structCount; si++)
        {
            // Each structure record is 32 bytes: key at 0, second key at 4, entry pointer at 16,
            // size at 24 and entry count at 30.
            ulong rec = structAddr + (ulong)si * 32;
            uint structKey = r.ReadUInt32(rec);
            uint unkKey = r.ReadUInt32(rec + 4);
            ulong entriesAddr = r.ReadUInt64(rec + 16);
            int structSize = r.ReadInt32(rec + 24);
            int entryCount = r.ReadUInt16(rec + 30);

            RscEntryInfo[] entryInfos;
            // Empty tables skip the cache, so each one gets its own zero-length array.
            if (entryCount > 0 && entryInfosByTable.TryGetValue((entriesAddr, entryCount), out var existingInfos))
                entryInfos = existingInfos;
            else
            {
                entryInfos = new RscEntryInfo[entryCount];
                if (entryCount > 0)
                {
                    // The total is kept in a long and checked before GetSpan. For example, 65535
                    // entries claim 1,048,560 bytes and fail if the resource is smaller.
                    structEntryBytes += entryCount * 16L;
                    if (structEntryBytes > available)
                        throw new InvalidDataException("Meta structure entry tables overlap or exceed the resource size.");
                    var bytes = r.GetSpan(entriesAddr, entryCount * 16);
                    for (int ei = 0; ei < entryCount; ei++)
                    {
                        // Each entry is 16 bytes: name hash, offset, type byte, unknown byte, a
                        // 16-bit reference type index and a reference key.
                        var e = bytes.Slice(ei * 16, 16);
                        entryInfos[ei] = new RscEntryInfo(
                            BitConverter.ToUInt32(e),       // nameHash
                            BitConverter.ToInt32(e[4..]),   // offset
                            (RscDataType)e[8],              // type
                            e[9],                           // unknown
                            BitConverter.ToInt16(e[10..]),  // referenceTypeIndex
                            BitConverter.ToUInt32(e[12..])  // referenceKey
                        );
                    }
                    entryInfosByTable[(entriesAddr, entryCount)] = entryInfos;
                }
            }
            structInfos[si] = new RscStructureInfo(structKey, unkKey, structSize, entryInfos);
        }

        var enumInfos = new RscEnumInfo[enumCount];
        for (int ei = 0; ei < enumCount; ei++)
        {
            // Enum records are 24 bytes. The count is a signed Int32 at 16, so it is bounded to
            // 0..1,000,000 before it sizes anything.
            ulong rec = enumAddr + (ulong)ei * 24;
            uint enumKey = r.ReadUInt32(rec);
            uint unkKey = r.ReadUInt32(rec + 4);
            ulong entriesAddr = r.ReadUInt64(rec + 8);
            int valueCount = r.ReadInt32(rec + 16);
            if (valueCount is < 0 or > 1000000)
                throw new InvalidDataException($"Enum info {ei} has an invalid entry count ({valueCount}).");

            (uint NameHash, int Value)[] entries;
            if (valueCount > 0 && enumEntriesByTable.TryGetValue((entriesAddr, valueCount), out var existingEntries))
                entries = existingEntries;
            else
            {
                entries = new (uint, int)[valueCount];
                if (valueCount > 0)
                {
                    // Each enum entry is 8 bytes: a uint name hash followed by an int value.
                    enumEntryBytes += valueCount * 8L;
                    if (enumEntryBytes > available)
                        throw new InvalidDataException("Meta enum entry tables overlap or exceed the resource size.");
                    var bytes = r.GetSpan(entriesAddr, valueCount * 8);
                    for (int vi = 0; vi < valueCount; vi++)
                        entries[vi] = (BitConverter.ToUInt32(bytes.Slice(vi * 8)),
                                       BitConverter.ToInt32(bytes.Slice(vi * 8 + 4)));
                    enumEntriesByTable[(entriesAddr, valueCount)] = entries;
                }
            }
            enumInfos[ei] = new RscEnumInfo(enumKey, unkKey, entries);
        }

        var blocks = new RscDataBlock[blockCount];
        for (int i = 0; i < blockCount; i++)
        {
            // Block records are 16 bytes: type at 0, size at 4 and data address at 8.
            ulong rec = blocksAddr + (ulong)i * 16;
            uint dataType = r.ReadUInt32(rec);
            int dataSize = r.ReadInt32(rec + 4);
            ulong dataAddr = r.ReadUInt64(rec + 8);
            if (dataSize < 0 || dataSize > MaxBlockLength)
                throw new InvalidDataException($"Data block {i + 1} has an invalid length ({dataSize}).");

            // Zero-length blocks are never cached, but they add nothing to the total. Each of them
            // gets its own ReadBytes result.
            if (!blockDataByRange.TryGetValue((dataAddr, dataSize), out var data))
            {
                // The new total is only stored after it passes the bound. An overflow surfaces
                // through the OverflowException handler in Parse.
                long newBlockDataBytes = checked(blockDataBytes + dataSize);
                if (newBlockDataBytes > available)
                    throw new InvalidDataException("Meta data blocks overlap or exceed the resource size.");
                blockDataBytes = newBlockDataBytes;
                data = r.ReadBytes(dataAddr, dataSize);
                if (dataSize > 0)
                    blockDataByRange[(dataAddr, dataSize)] = data;
            }
            // Array index i holds the block that GetBlock returns for ID i + 1.
            blocks[i] = new RscDataBlock(dataType, data);
        }

        string? name = null;
        // The name is read only when its pointer is nonzero and addressable, limited to 256 bytes.
        if (nameAddr != 0 && r.IsValid(nameAddr, 1))
            name = r.ReadString(nameAddr, 256);

        return new RscMeta
        {
            IsRdr2 = rdr2,
            RootBlockIndex = rootBlockIndex,
            StructureInfos = structInfos,
            EnumInfos = enumInfos,
            DataBlocks = blocks,
            Name = name
        };
    }
}
