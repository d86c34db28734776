/*
 * Converts a parsed RscMeta into META XML by starting at the root data block and walking each
 * structure's entries by their byte offsets. Structure and enum infos are indexed by name hash in
 * the constructor, so every later lookup goes through these maps. Each value is written through
 * the MetaXmlWriter, and nesting recurses through WriteMembers and WriteMember into the array and
 * pointer writers, which call WriteMembers again. Depth is capped by _depth against MaxDepth, and
 * _active holds the (block, offset) pairs that are currently open so that cycles are skipped. Bad
 * data becomes an XML comment, except for a missing or untyped root, which throws.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using RPFView.Meta.Internal;

namespace RPFView.Meta.Rsc;

/// <summary>
/// Converts a parsed <see cref="RscMeta"/> to META XML.
/// </summary>
internal sealed class RscMetaXml
{
    private readonly RscMeta _meta;
    private readonly HashResolver _names;
    private readonly MetaXmlWriter _w;
    /// <summary>
    /// Filled with TryAdd, so when two infos share a name hash the first one in the meta wins.
    /// </summary>
    private readonly Dictionary<uint, RscStructureInfo> _structs = [];
    private readonly Dictionary<uint, RscEnumInfo> _enums = [];
    /// <summary>
    /// Holds the pointed-to structure positions that are currently being written. Enter adds a
    /// position and Leave removes it, so only ancestors count as a cycle and siblings may repeat.
    /// </summary>
    private readonly HashSet<(int Block, int Offset)> _active = [];
    /// <summary>
    /// Current WriteMembers nesting level. It rises on entry and always falls again in the finally
    /// block.
    /// </summary>
    private int _depth;

    /// <summary>
    /// Entries with this name hash describe the element type of an adjacent array entry. They are
    /// skipped as members in their own right.
    /// </summary>
    private const uint ArrayInfoName = 0x100;
    private const uint PointerBlock = 0x07;
    private const uint StringBlock = 0x10;
    /// <summary>
    /// Once WriteMembers reaches this nesting level, it writes a comment instead of going deeper.
    /// </summary>
    private const int MaxDepth = 96;

    private RscMetaXml(RscMeta meta, HashResolver names, int capacity)
    {
        _meta = meta;
        _names = names;
        _w = new MetaXmlWriter(capacity, MetaXmlWriter.DefaultMaxChars);
        foreach (RscStructureInfo s in meta.StructureInfos) _structs.TryAdd(s.NameHash, s);
        foreach (RscEnumInfo en in meta.EnumInfos) _enums.TryAdd(en.NameHash, en);
    }

    public static string Convert(RscMeta meta, HashResolver names)
    {
        // Allows about eight output chars per data byte plus 4096, capped at 64 MiB (67,108,864).
        // Distinct works by array reference, so a shared byte[] is counted once. For example,
        // 10,000 bytes gives 4096 + 80,000 = 84,096.
        int capacity = (int)Math.Min(
            64L << 20, 4096 + meta.DataBlocks.Select(d => d.Data).Distinct().Sum(d => d.LongLength) * 8);
        RscMetaXml w = new(meta, names, capacity);
        w.WriteRoot();
        return w._w.ToString();
    }

    private void WriteRoot()
    {
        // A missing root block throws rather than writing a comment, because without it there is
        // nothing to write.
        RscDataBlock? block = _meta.GetBlock(_meta.RootBlockIndex)
            ?? throw new InvalidDataException(
                $"Meta root block {_meta.RootBlockIndex} does not exist ({_meta.DataBlocks.Length} blocks).");
        if (!_structs.TryGetValue(block.StructureNameHash, out RscStructureInfo? info))
            throw new InvalidDataException("Meta root block type " + _names.Name(block.StructureNameHash) +
                                           " has no structure info.");
        // The root element takes the name of its structure, and its members start at offset 0 of
        // the root block.
        _w.Open(_names.Name(info.NameHash));
        WriteMembers(info, _meta.RootBlockIndex, 0);
        _w.Close();
    }

    private void WriteMembers(RscStructureInfo info, int blockId, int baseOffset)
    {
        // The block is checked before the depth, so a missing block writes its comment even at the
        // limit.
        RscDataBlock? block = _meta.GetBlock(blockId);
        if (block == null)
        {
            _w.Comment($"missing data block {blockId}");
            return;
        }
        if (_depth >= MaxDepth)
        {
            _w.Comment("maximum nesting depth reached");
            return;
        }
        // The increment sits inside try/finally so that early returns and exceptions deeper down
        // still restore _depth.
        _depth++;
        try
        {
            RscEntryInfo[] entries = info.Entries;
            for (int i = 0; i < entries.Length; i++)
            {
                RscEntryInfo e = entries[i];
                if (e.NameHash == ArrayInfoName) continue; // array sub-info, attached to its array
                // The absolute offset is the structure's base plus the entry offset. For example,
                // a structure at 0x40 with an entry at 0x08 reads from 0x48.
                WriteMember(info, i, e, block, blockId, baseOffset + e.DataOffset);
            }
        }
        finally { _depth--; }
    }

    private void WriteMember(RscStructureInfo info, int index, RscEntryInfo e, RscDataBlock block,
                             int blockId, int off)
    {
        string name = _names.Name(e.NameHash);
        byte[] data = block.Data;
        // FixedSize is 0 for variable-sized types such as ArrayOfChars, Structure and the inline
        // arrays. For those, only off <= data.Length is checked here and each case bounds its own
        // reads.
        int need = FixedSize(e.DataType);
        // With need 8 at offset 0x3C in a 0x40-byte block, 0x3C + 8 = 0x44 exceeds the block, so a
        // comment is written instead of a value.
        if (off < 0 || off > data.Length || need > 0 && off + need > data.Length)
        {
            _w.Comment($"{name}: offset {off} is outside data block {blockId} ({data.Length} bytes)");
            return;
        }
        // The span runs from the entry to the end of the block. The reads below never leave the
        // block, and the Matrix case can look at the remaining length.
        Span<byte> v = data.AsSpan(off);
        switch (e.DataType)
        {
            case RscDataType.Boolean:
                _w.Value(name, Fmt.Bool(v[0] != 0));
                break;
            case RscDataType.SignedByte:
                _w.Value(name, Fmt.Int((sbyte)v[0]));
                break;
            case RscDataType.UnsignedByte:
                _w.Value(name, Fmt.Int(v[0]));
                break;
            case RscDataType.SignedShort:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadInt16LittleEndian(v)));
                break;
            case RscDataType.UnsignedShort:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadUInt16LittleEndian(v)));
                break;
            case RscDataType.SignedInt:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadInt32LittleEndian(v)));
                break;
            case RscDataType.UnsignedInt:
                _w.Value(name, Fmt.UInt(BinaryPrimitives.ReadUInt32LittleEndian(v)));
                break;
            case RscDataType.Float:
                _w.Value(name, Fmt.Float(BinaryPrimitives.ReadSingleLittleEndian(v)));
                break;
            case RscDataType.UnsignedLong:
            case RscDataType.Guid64:
                // Both 64-bit types are printed as 16 zero-padded hex digits, so 255 becomes
                // 0x00000000000000FF.
                _w.Value(name, "0x" + BinaryPrimitives.ReadUInt64LittleEndian(v).ToString("X16"));
                break;
            case RscDataType.Float16:
                _w.Value(name, Fmt.Float((float)BinaryPrimitives.ReadHalfLittleEndian(v)));
                break;
            case RscDataType.Float_XY:
                _w.Vector(name, ReadFloats(v, 2));
                break;
            case RscDataType.Matrix:
                {
                    // Four rows are read only if at least 64 bytes remain from the offset;
                    // otherwise three are read, which the 48-byte FixedSize guarantees. Each row
                    // is four floats at a 16-byte stride.
                    int rows = v.Length >= 0x40 ? 4 : 3;
                    List<string> rowText = new(rows);
                    for (int r = 0; r < rows; r++)
                        rowText.Add(string.Join(", ",
                            ReadFloats(v.Slice(r * 0x10), 4).Select(Fmt.Float)));
                    _w.ContentArray(name, "matrix", rowText);
                    break;
                }
            case RscDataType.Float_XYZ:
                _w.Vector(name, ReadFloats(v, 3));
                break;
            case RscDataType.Float_XYZW:
                _w.Vector(name, ReadFloats(v, 4));
                break;
            case RscDataType.Hash:
                _w.Text(name, _names.Value(BinaryPrimitives.ReadUInt32LittleEndian(v)));
                break;
            case RscDataType.ByteEnum:
                // ReferenceKey names the enum. EnumValues returns null when that enum is unknown,
                // and the null is passed on to EnumValue.
                _w.Text(name, _names.EnumValue(EnumValues(e.ReferenceKey), v[0]));
                break;
            case RscDataType.IntEnum:
                _w.Text(name, _names.EnumValue(EnumValues(e.ReferenceKey),
                    BinaryPrimitives.ReadInt32LittleEndian(v)));
                break;
            case RscDataType.ShortFlags:
                {
                    // The 16-bit flags are widened to uint so that they share the Flags call with
                    // the 32-bit variants.
                    uint f = BinaryPrimitives.ReadUInt16LittleEndian(v);
                    _w.Text(name, _names.Flags(EnumValues(e.ReferenceKey), f));
                    break;
                }
            case RscDataType.IntFlags1:
            case RscDataType.IntFlags2:
                {
                    uint f = BinaryPrimitives.ReadUInt32LittleEndian(v);
                    _w.Text(name, _names.Flags(EnumValues(e.ReferenceKey), f));
                    break;
                }
            case RscDataType.ArrayOfChars:
                {
                    // An inline char array keeps its text in the structure itself.
                    int len = (int)Math.Min(e.ReferenceKey, data.Length - off);
                    _w.Text(name, DecodeString(data.AsSpan(off, len)));
                    break;
                }
            case RscDataType.CharPointer:
                {
                    // A char pointer is an 8-byte pointer followed by a 16-bit length at byte 8.
                    // FixedSize reserves 0x10 bytes for it.
                    ulong p = BinaryPrimitives.ReadUInt64LittleEndian(v);
                    int len = BinaryPrimitives.ReadUInt16LittleEndian(v[8..]);
                    _w.Text(name, ReadCharPointer(p, len, name));
                    break;
                }
            case RscDataType.DataBlockPointer:
                WriteDataBlockPointer(name, BinaryPrimitives.ReadUInt64LittleEndian(v));
                break;
            case RscDataType.Structure:
                {
                    // ReferenceKey names the embedded structure type. Its members are read inline,
                    // from the same block, at this entry's offset.
                    if (!_structs.TryGetValue(e.ReferenceKey, out RscStructureInfo? sub))
                    {
                        _w.Comment(name + ": unknown structure " + _names.Name(e.ReferenceKey));
                        break;
                    }
                    // The whole embedded structure must fit in the block. Inline nesting gets no
                    // Enter/Leave tracking and is bounded only by MaxDepth.
                    if (off + sub.StructureSize > data.Length)
                    {
                        _w.Comment($"{name}: structure exceeds data block {blockId}");
                        break;
                    }
                    _w.Open(name);
                    WriteMembers(sub, blockId, off);
                    _w.Close();
                    break;
                }
            case RscDataType.StructurePointer:
                WritePointedStruct(name, BinaryPrimitives.ReadUInt64LittleEndian(v));
                break;
            case RscDataType.Array:
                // v is passed on as the array header: an 8-byte pointer, then a 16-bit count at
                // byte 8.
                WriteArray(info, index, e, name, v);
                break;
            case RscDataType.ArrayOfBytes:
            case RscDataType.FixedArray:
                // Both inline array kinds keep their elements directly at off, with the count
                // taken from ReferenceKey.
                WriteInlineArray(info, index, e, name, blockId, data, off);
                break;
            default:
                _w.Comment($"{name}: unsupported data type 0x{(byte)e.DataType:X2}");
                break;
        }
    }

    /// <summary>Returns the ArrayInfo entry that describes the element type of <paramref name="e"/>.</summary>
    private RscEntryInfo? ArrayInfoFor(RscStructureInfo info, int index, RscEntryInfo e)
    {
        // The ArrayInfo entry at ReferenceTypeIndex is used first, but only if that index is in
        // range and really names an ArrayInfo entry. Otherwise the entry just before the array is
        // tried, and if neither matches the result is null.
        int sub = e.ReferenceTypeIndex;
        if (sub >= 0 && sub < info.Entries.Length && info.Entries[sub].NameHash == ArrayInfoName)
            return info.Entries[sub];
        if (index > 0 && info.Entries[index - 1].NameHash == ArrayInfoName)
            return info.Entries[index - 1];
        return null;
    }

    private void WriteArray(RscStructureInfo info, int index, RscEntryInfo e, string name, ReadOnlySpan<byte> header)
    {
        if (header.Length < 16)
        {
            _w.Comment(name + ": truncated array header");
            return;
        }
        RscEntryInfo? arrInfo = ArrayInfoFor(info, index, e);
        if (arrInfo == null)
        {
            _w.Comment(name + ": array without element info");
            return;
        }
        ulong ptr = BinaryPrimitives.ReadUInt64LittleEndian(header);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(header[8..]);
        RscEntryInfo el = arrInfo.Value;
        // A null pointer or zero count is an empty array either way.
        if (count == 0 || _meta.Decode(ptr).Item1 == 0)
        {
            _w.Empty(name);
            return;
        }

        switch (el.DataType)
        {
            case RscDataType.Structure:
                {
                    // StructureSize is the stride passed to Locate. A size of zero or less would
                    // never advance, so it is rejected here together with unknown types.
                    if (!_structs.TryGetValue(el.ReferenceKey, out RscStructureInfo? sub) ||
                        sub.StructureSize <= 0)
                    {
                        _w.Comment(name + ": unknown element structure " + _names.Name(el.ReferenceKey));
                        _w.Empty(name);
                        return;
                    }
                    // Locate may return fewer than count positions, because it writes its own
                    // truncation comment and stops early.
                    List<(int Block, int Off)> items = Locate(ptr, count, sub.StructureSize, name);
                    _w.Open(name);
                    foreach ((int b, int o) in items)
                    {
                        // Each element is guarded on its own, and Leave runs after the element is
                        // written, so only an element already open higher up is skipped.
                        if (!Enter(b, o)) { _w.Comment("cyclic reference skipped"); continue; }
                        _w.Open("Item");
                        WriteMembers(sub, b, o);
                        _w.Close();
                        Leave(b, o);
                    }
                    _w.Close();
                    break;
                }
            case RscDataType.StructurePointer:
                {
                    List<(int Block, int Off)> items = Locate(ptr, count, 8, name);
                    _w.Open(name);
                    foreach ((int b, int o) in items)
                    {
                        // The null-forgiving GetBlock is backed by Locate, which only returns
                        // positions in blocks it fetched and that have stride bytes available.
                        ulong p = BinaryPrimitives.ReadUInt64LittleEndian(_meta.GetBlock(b)!.Data.AsSpan(o));
                        WritePointedStruct("Item", p);
                    }
                    _w.Close();
                    break;
                }
            case RscDataType.Hash:
                {
                    List<(int Block, int Off)> items = Locate(ptr, count, 4, name);
                    _w.Open(name);
                    foreach ((int b, int o) in items)
                        _w.Text("Item", _names.Value(BinaryPrimitives.ReadUInt32LittleEndian(
                            _meta.GetBlock(b)!.Data.AsSpan(o))));
                    _w.Close();
                    break;
                }
            case RscDataType.CharPointer:
                {
                    // Each element is a 0x10-byte char-pointer record laid out like the single
                    // CharPointer field: the pointer, then a 16-bit length at byte 8.
                    List<(int Block, int Off)> items = Locate(ptr, count, 0x10, name);
                    _w.Open(name);
                    foreach ((int b, int o) in items)
                    {
                        Span<byte> cp = _meta.GetBlock(b)!.Data.AsSpan(o);
                        _w.Text("Item", ReadCharPointer(BinaryPrimitives.ReadUInt64LittleEndian(cp),
                            BinaryPrimitives.ReadUInt16LittleEndian(cp[8..]), name));
                    }
                    _w.Close();
                    break;
                }
            default:
                {
                    // Both a size and a tag are needed. For example, Float_XY has neither, so it
                    // ends as the comment plus an empty element.
                    int elSize = ElementSize(el.DataType);
                    (string? tag, bool charList) = ContentType(el.DataType);
                    if (elSize <= 0 || tag == null)
                    {
                        _w.Comment($"{name}: unsupported array element type 0x{(byte)el.DataType:X2}");
                        _w.Empty(name);
                        return;
                    }
                    List<(int Block, int Off)> items = Locate(ptr, count, elSize, name);
                    List<string> text = new(items.Count);
                    foreach ((int b, int o) in items)
                        text.Add(FormatPrimitive(el, _meta.GetBlock(b)!.Data.AsSpan(o)));
                    _w.ContentArray(name, tag, text);
                    break;
                }
        }
    }

    private void WriteInlineArray(RscStructureInfo info, int index, RscEntryInfo e, string name,
                                  int blockId, byte[] data, int off)
    {
        RscEntryInfo? arrInfo = ArrayInfoFor(info, index, e);
        // The count comes from ReferenceKey capped at 65,535. It is read before the info check,
        // but is only used after that check passes.
        int count = (int)Math.Min(e.ReferenceKey, 0xFFFF);
        if (arrInfo == null)
        {
            _w.Comment(name + ": inline array without element info");
            return;
        }
        RscEntryInfo el = arrInfo.Value;
        // Structure elements lie back to back from off with a stride of StructureSize. Like the
        // inline Structure member, they get no cycle tracking.
        if (el.DataType == RscDataType.Structure &&
            _structs.TryGetValue(el.ReferenceKey, out RscStructureInfo? sub) && sub.StructureSize > 0)
        {
            _w.Open(name);
            for (int i = 0; i < count; i++)
            {
                int o = off + i * sub.StructureSize;
                // With a 24-byte structure, a count of 5 and 100 bytes left from off, items 0 to 3
                // fit (offset 72 + 24 = 96). Item 4 would end at 120, so the loop stops with a
                // comment.
                if (o + sub.StructureSize > data.Length)
                {
                    _w.Comment("inline array exceeds its data block");
                    break;
                }
                _w.Open("Item");
                WriteMembers(sub, blockId, o);
                _w.Close();
            }
            _w.Close();
            return;
        }
        if (el.DataType == RscDataType.Hash)
        {
            _w.Open(name);
            // Hash elements are four bytes each, and this loop stops silently at the end of the
            // block without a comment.
            for (int i = 0; i < count && off + i * 4 + 4 <= data.Length; i++)
                _w.Text("Item", _names.Value(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(off + i * 4))));
            _w.Close();
            return;
        }
        // Other element types go through the same ElementSize and ContentType tables as pointer
        // arrays, and are written as one content array.
        int elSize = ElementSize(el.DataType);
        (string? tag, bool _) = ContentType(el.DataType);
        if (elSize <= 0 || tag == null)
        {
            _w.Comment($"{name}: unsupported inline array element type 0x{(byte)el.DataType:X2}");
            return;
        }
        List<string> text = new(count);
        for (int i = 0; i < count; i++)
        {
            int o = off + i * elSize;
            if (o + elSize > data.Length)
            {
                _w.Comment(name + ": inline array exceeds its data block");
                break;
            }
            text.Add(FormatPrimitive(el, data.AsSpan(o)));
        }
        _w.ContentArray(name, tag, text);
    }

    /// <summary>
    /// Walks the blocks that an array pointer refers to, also following into the block that follows
    /// when an element straddles the end of a block.
    /// </summary>
    private List<(int Block, int Off)> Locate(ulong ptr, int count, int stride, string name)
    {
        // The initial capacity is capped at 4096, so a large count read from the data does not
        // preallocate beyond that.
        List<(int, int)> list = new(Math.Min(count, 4096));
        (int block, int off) = _meta.Decode(ptr);
        RscDataBlock? src = _meta.GetBlock(block);
        if (src == null)
        {
            _w.Comment($"{name}: array points to missing data block {block}");
            return list;
        }
        // A straddle break may only move to the block that directly follows the source,
        // and only if it continues the same resource structure.
        uint structName = src.StructureNameHash;
        // Each element must have stride bytes left in the current block. Otherwise the walk may
        // continue at offset 0 of the next block, and if that is not possible it stops.
        for (int i = 0; i < count; i++)
        {
            if (off + stride > src.Data.Length)
            {
                RscDataBlock? next = _meta.GetBlock(block + 1);
                // The move happens only once off reaches the last whole-stride boundary of the
                // block. With a 100-byte block and stride 16, 100 % 16 = 4, so the threshold is
                // 96: an element at 96 moves on to block+1, while one at 88 with a start offset of
                // 8 truncates.
                if (off >= src.Data.Length - src.Data.Length % stride &&
                    next != null && next.StructureNameHash == structName)
                {
                    block++;
                    src = next;
                    off = 0;
                }
                // This is checked again after a possible move, which also catches a next block
                // shorter than one stride.
                if (off + stride > src.Data.Length)
                {
                    _w.Comment($"{name}: array truncated after {i} of {count} items");
                    break;
                }
            }
            list.Add((block, off));
            off += stride;
        }
        return list;
    }

    private void WritePointedStruct(string elementName, ulong ptr)
    {
        (int block, int off) = _meta.Decode(ptr);
        // Block 0 means a null pointer. It is written as an empty element whose type is NULL.
        if (block == 0)
        {
            _w.Empty(elementName, "type", "NULL");
            return;
        }
        RscDataBlock? dst = _meta.GetBlock(block);
        // The type comes from the target block's StructureNameHash, not from the entry that holds
        // the pointer.
        if (dst == null || !_structs.TryGetValue(dst.StructureNameHash, out RscStructureInfo? sub))
        {
            _w.Comment($"{elementName}: invalid structure pointer (block {block})");
            _w.Empty(elementName, "type", "NULL");
            return;
        }
        // A target that does not fit still keeps its resolved type name on the empty element.
        if (off < 0 || off + sub.StructureSize > dst.Data.Length)
        {
            _w.Comment($"{elementName}: structure pointer offset {off} is outside block {block}");
            _w.Empty(elementName, "type", _names.Name(sub.NameHash));
            return;
        }
        // Enter fails when this (block, offset) is already open higher up. Writing it again would
        // recurse forever, up to the depth cap.
        if (!Enter(block, off))
        {
            _w.Comment(elementName + ": cyclic reference skipped");
            return;
        }
        _w.Open(elementName, "type", _names.Name(sub.NameHash));
        WriteMembers(sub, block, off);
        _w.Close();
        // Leave removes the position again, so the same structure reached later from another path
        // is written in full.
        Leave(block, off);
    }

    private string? ReadCharPointer(ulong ptr, int length, string name)
    {
        (int block, int off) = _meta.Decode(ptr);
        // A null pointer or a zero length gives null with no comment, and that null is passed on
        // to Text.
        if (block == 0 || length == 0) return null;
        RscDataBlock? b = _meta.GetBlock(block);
        if (b == null || off >= b.Data.Length)
        {
            _w.Comment($"{name}: invalid string pointer (block {block}, offset {off})");
            return null;
        }
        // The stated length is clipped to what remains of the block. For example, length 40 at
        // offset 90 of a 100-byte block reads 10 bytes.
        int len = Math.Min(length, b.Data.Length - off);
        return DecodeString(b.Data.AsSpan(off, len));
    }

    private void WriteDataBlockPointer(string name, ulong ptr)
    {
        (int block, int off) = _meta.Decode(ptr);
        RscDataBlock? b = _meta.GetBlock(block);
        // An offset exactly at the block end passes this check. It gives an empty span, so the
        // content array has no rows.
        if (block == 0 || b == null || off > b.Data.Length)
        {
            _w.Empty(name);
            return;
        }
        Span<byte> span = b.Data.AsSpan(off);
        List<string> rows = new((span.Length + 31) / 32);
        // Bytes are written as hex rows of 32 bytes, which is 64 characters each. For example, 70
        // bytes give rows of 32, 32 and 6 bytes.
        for (int i = 0; i < span.Length; i += 32)
            rows.Add(System.Convert.ToHexString(span.Slice(i, Math.Min(32, span.Length - i))));
        _w.ContentArray(name, "binary", rows);
    }

    /// <summary>Decodes a data-block string up to the first zero byte.</summary>
    internal static string DecodeString(ReadOnlySpan<byte> bytes)
    {
        // Bytes are cut at the first zero, if there is one, and the rest is decoded as UTF-8
        // before being passed to XmlChars.Clean.
        int end = bytes.IndexOf((byte)0);
        if (end >= 0) bytes = bytes[..end];
        return XmlChars.Clean(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// HashSet.Add returns false when the pair is already present, and that is what callers read as
    /// a cycle.
    /// </summary>
    private bool Enter(int block, int off) => _active.Add((block, off));
    private void Leave(int block, int off) => _active.Remove((block, off));

    /// <summary>
    /// Returns null for an enum hash with no EnumInfo. The HashResolver enum and flag calls receive
    /// that null as their value list.
    /// </summary>
    private IReadOnlyList<(uint Name, int Value)>? EnumValues(uint enumName) =>
        _enums.TryGetValue(enumName, out RscEnumInfo? e) ? e.Entries : null;

    /// <summary>
    /// Reads n consecutive little-endian floats at a 4-byte stride, so the caller must supply at
    /// least 4n bytes.
    /// </summary>
    private static float[] ReadFloats(ReadOnlySpan<byte> s, int n)
    {
        float[] result = new float[n];
        for (int i = 0; i < n; i++) result[i] = BinaryPrimitives.ReadSingleLittleEndian(s.Slice(i * 4));
        return result;
    }

    /// <summary>
    /// Formats one array element the same way WriteMember formats the matching scalar field. Types
    /// with no case here become "?".
    /// </summary>
    private string FormatPrimitive(RscEntryInfo elem, ReadOnlySpan<byte> s) => elem.DataType switch
    {
        RscDataType.Boolean => Fmt.Bool(s[0] != 0),
        RscDataType.SignedByte => Fmt.Int((sbyte)s[0]),
        RscDataType.UnsignedByte => Fmt.Int(s[0]),
        RscDataType.SignedShort => Fmt.Int(BinaryPrimitives.ReadInt16LittleEndian(s)),
        RscDataType.UnsignedShort => Fmt.Int(BinaryPrimitives.ReadUInt16LittleEndian(s)),
        RscDataType.SignedInt => Fmt.Int(BinaryPrimitives.ReadInt32LittleEndian(s)),
        RscDataType.UnsignedInt => Fmt.UInt(BinaryPrimitives.ReadUInt32LittleEndian(s)),
        RscDataType.Float => Fmt.Float(BinaryPrimitives.ReadSingleLittleEndian(s)),
        RscDataType.Float_XYZ => string.Join(", ", ReadFloats(s, 3).Select(Fmt.Float)),
        RscDataType.Guid64 or RscDataType.UnsignedLong => "0x" + BinaryPrimitives.ReadUInt64LittleEndian(s).ToString("X16"),
        RscDataType.Float_XYZW => string.Join(", ", ReadFloats(s, 4).Select(Fmt.Float)),
        RscDataType.ByteEnum => _names.EnumValue(EnumValues(elem.ReferenceKey), s[0]),
        RscDataType.IntEnum => _names.EnumValue(EnumValues(elem.ReferenceKey), BinaryPrimitives.ReadInt32LittleEndian(s)),
        _ => "?",
    };

    /// <summary>XSD element tag and whether it may contain plain text, for primitive array data.</summary>
    private static (string? Tag, bool CharList) ContentType(RscDataType t) => t switch
    {
        RscDataType.Boolean or RscDataType.SignedByte or RscDataType.UnsignedByte => ("char_array", true),
        RscDataType.SignedShort or RscDataType.UnsignedShort => ("short_array", true),
        RscDataType.SignedInt or RscDataType.UnsignedInt => ("int_array", true),
        RscDataType.Float => ("float_array", true),
        RscDataType.Float_XYZ => ("vector3_array", true),
        RscDataType.Float_XYZW => ("vector4_array", true),
        RscDataType.ByteEnum or RscDataType.IntEnum => ("enum_array", false),
        RscDataType.Guid64 or RscDataType.UnsignedLong => ("long_array", false),
        _ => (null, false),
    };

    /// <summary>
    /// This is the stride between array elements. Float_XYZ takes 16 bytes here, while FixedSize
    /// needs only 12 for a single field. A result of 0 marks a type that cannot be a primitive
    /// array element.
    /// </summary>
    private static int ElementSize(RscDataType t) => t switch
    {
        RscDataType.Boolean or RscDataType.SignedByte or RscDataType.UnsignedByte or RscDataType.ByteEnum => 1,
        RscDataType.SignedShort or RscDataType.UnsignedShort => 2,
        RscDataType.SignedInt or RscDataType.UnsignedInt or RscDataType.Float or RscDataType.Hash or RscDataType.IntEnum => 4,
        RscDataType.Float_XYZ or RscDataType.Float_XYZW => 16,
        RscDataType.Guid64 or RscDataType.UnsignedLong => 8,
        _ => 0,
    };

    /// <summary>
    /// The number of bytes WriteMember needs at an entry's offset before reading it. A result of 0
    /// leaves the bounds check to the case itself.
    /// </summary>
    private static int FixedSize(RscDataType t) => t switch
    {
        RscDataType.Boolean or RscDataType.SignedByte or RscDataType.UnsignedByte or RscDataType.ByteEnum => 1,
        RscDataType.SignedShort or RscDataType.UnsignedShort or RscDataType.ShortFlags or RscDataType.Float16 => 2,
        RscDataType.SignedInt or RscDataType.UnsignedInt or RscDataType.Float or RscDataType.Hash or
            RscDataType.IntEnum or RscDataType.IntFlags1 or RscDataType.IntFlags2 => 4,
        RscDataType.Float_XYZ => 12,
        RscDataType.Matrix => 48,
        RscDataType.Float_XYZW => 16,
        RscDataType.Float_XY or RscDataType.Guid64 or RscDataType.UnsignedLong or
            RscDataType.StructurePointer or RscDataType.DataBlockPointer => 8,
        RscDataType.CharPointer or RscDataType.Array => 0x10,
        _ => 0,
    };
}
