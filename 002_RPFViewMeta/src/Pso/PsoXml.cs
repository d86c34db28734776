/*
 * Converts a parsed PSO into PSOXML text by walking struct schemas from the root block and writing
 * elements through one shared MetaXmlWriter. Convert builds an instance and WriteRoot opens the
 * root type. WriteMembers passes each member to WriteMember, which formats scalars itself and
 * hands strings, bitsets, structs, arrays and maps to dedicated writers. Those writers recurse
 * back into WriteMembers or WriteMember. Pointers are decoded by ReadPointer and turned into a
 * position and block end by TryResolve, and reads are bounded to the block they come from. Shared
 * state is the nesting depth, capped at MaxDepth, and two sets of positions still being written,
 * which stop reference cycles.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RPFView.Meta.Internal;
using RPFView.Meta.Rsc;

namespace RPFView.Meta.Pso;

#pragma warning disable CS0618

/// <summary>
/// PSO → PSOXML conversion. Walks the type schema from the root block, reading values out of the
/// PSO where they live (directly in a block, or behind block-id/offset pointers).
/// </summary>
internal sealed class PsoXml
{
    /// <summary>
    /// Members whose name hash equals this value are skipped by WriteMembers and produce no output.
    /// </summary>
    private const uint PaddingMember = 256;
    /// <summary>
    /// The low 12 bits of a pointer hold the block id, and a pointer whose block id is 0 is treated
    /// as NULL by every writer here.
    /// </summary>
    private const uint BlockOffsetMask = 0xFFF;
    /// <summary>
    /// Upper bound applied to 32-bit counts read from the data, so a corrupt count cannot ask for
    /// more than 1,048,576 items.
    /// </summary>
    private const uint MaxArrayCount = 0x100000;
    /// <summary>
    /// U32 members and U32 array elements with this subtype are formatted as hex; other subtypes
    /// are formatted as unsigned decimal.
    /// </summary>
    private const byte U32SubTypeHex = 1;

    /// <summary>
    /// Subtypes 0 and 4 hold characters inline; 1, 2 and 5 hold a pointer; 3 and 6 hold a pointer
    /// with a 16-bit length after it; 7, 8, 9, 11 and 12 hold a 32-bit hash.
    /// </summary>
    private const byte StringInline = 0;
    private const byte StringStatic = 1;
    private const byte StringStaticPtr = 2;
    private const byte StringP = 3;
    private const byte StringInlineW = 4;
    private const byte StringW = 5;
    private const byte StringWP = 6;
    private const byte StringHashA = 7;
    private const byte StringHashH = 8;
    private const byte StringHashIq = 9;
    private const byte StringHashStatic = 11;
    private const byte StringHashStaticH = 12;

    /// <summary>
    /// Any enum subtype other than these two is read as a 32-bit value.
    /// </summary>
    private const byte EnumInt16 = 1;
    private const byte EnumInt8 = 2;

    private const byte BitsetPointer = 3;

    /// <summary>
    /// Subtype 0 is embedded in place, and 3 and 4 hold a pointer; any other struct subtype is
    /// written as a resolved 32-bit hash value.
    /// </summary>
    private const byte StructInline = 0;
    private const byte StructBase = 3;
    private const byte StructBaseVirtual = 4;

    /// <summary>
    /// Subtypes 0 and 5 carry a 16-byte header of pointer plus count. Subtypes 3 and 6 hold a bare
    /// pointer whose count comes from the schema or from a sibling field. Any other subtype stores
    /// its items inline.
    /// </summary>
    private const byte ArrayPointer = 0;
    private const byte ArrayPointerH = 3;
    private const byte ArrayPointerV = 5;
    private const byte ArrayPointerVh = 6;
    /// <summary>
    /// Compared with PsoFile.ArrayKind for inline arrays, to decide whether a stored item count
    /// follows the items.
    /// </summary>
    private const int ArrayFlexWrapper = 1;

    /// <summary>
    /// Only this map subtype is written; any other produces a comment.
    /// </summary>
    private const byte MapStatic = 1;

    private readonly PsoFile _pso;
    private readonly byte[] _d;
    private readonly HashResolver _names;
    private readonly MetaXmlWriter _w;
    /// <summary>
    /// Incremented by each struct body, array and map being written, and decremented in finally
    /// blocks so that an exception cannot leave it raised.
    /// </summary>
    private int _depth;
    private const int MaxDepth = 96;
    /// <summary>
    /// Keyed by position and type, so a struct embedded at offset 0 of a struct of a different type
    /// is not mistaken for a cycle.
    /// </summary>
    private readonly HashSet<(int Pos, uint Type)> _active = new(); // reference cycles (self-referential structs)
    /// <summary>
    /// Keyed by table position and the member describing it, so one member cannot re-enter a table
    /// while that table is still being written.
    /// </summary>
    private readonly HashSet<(int Pos, PsoMember Member)> _activeContainers = new(); // aliased/malformed array/map tables

    /// <summary>
    /// Capacity example: a 10,000-byte PSO starts at 4096 + 80,000 = 84,096 characters, and inputs
    /// of about 8.4 MB or more start at the 0x4000000 cap.
    /// </summary>
    private PsoXml(PsoFile pso, HashResolver names)
    {
        _pso = pso;
        _d = pso.Data;
        _names = names;
        // Initial capacity scales with the input; the writer grows on demand up to the hard cap,
        // which stops XML amplification from hostile files.
        _w = new MetaXmlWriter(
            (int)Math.Min(0x4000000L, 4096 + (long)pso.Data.Length * 8),
            maxChars: MetaXmlWriter.DefaultMaxChars);
    }

    /// <summary>
    /// Each call builds a fresh converter, so the depth and both cycle sets start empty; the result
    /// is the whole document under the root element.
    /// </summary>
    public static string Convert(PsoFile pso, HashResolver names)
    {
        var conv = new PsoXml(pso, names);
        conv.WriteRoot();
        return conv._w.ToString();
    }

    // The root element is named after the root block's type; its members are read within the block's range.
    private void WriteRoot()
    {
        // A missing root block, or a root type without a schema, throws InvalidDataException
        // instead of producing partial output.
        var root = _pso.GetBlock(_pso.RootId);
        if (root is null)
        {
            throw new InvalidDataException($"PSO root block {_pso.RootId} does not exist ({_pso.Blocks.Length} blocks).");
        }

        if (!_pso.Structs.TryGetValue(root.Value.NameHash, out var info))
        {
            throw new InvalidDataException("PSO root type " + _names.Name(root.Value.NameHash) + " has no schema.");
        }

        _w.Open(_names.Name(info.NameHash), null);
        // The root's members are bounded by the end of the root block, not by the schema size.
        WriteMembers(info, root.Value.Offset, root.Value.Offset + root.Value.Length);
        _w.Close();
    }

    // Past MaxDepth nested levels, deeper elements are replaced by a comment (self-referential PSO
    // trees would otherwise recurse without end).
    private bool TryEnterNesting(string? name)
    {
        // A true result must be paired with a _depth decrement, as WriteMembers and the Array and
        // Map cases do in their finally blocks.
        if (_depth >= MaxDepth)
        {
            _w.Comment(name is null ? "maximum nesting depth reached" : name + ": maximum nesting depth reached");
            return false;
        }

        _depth++;
        return true;
    }

    private void WriteMembers(PsoStructInfo info, int pos, int limit)
    {
        if (!TryEnterNesting(null))
        {
            return;
        }

        try
        {
            // Clamping to the data length keeps reads in range even when a block header claims
            // more bytes than the file holds.
            limit = Math.Min(limit, _d.Length);
            for (var i = 0; i < info.Members.Length; i++)
            {
                var m = info.Members[i];
                if (m.NameHash == PaddingMember)
                {
                    continue;
                }
                // Member offsets are relative to the struct start. The start is passed as well, so
                // variable-count arrays can find their sibling count fields.
                WriteMember(info, m, _names.Name(m.NameHash), pos, pos + m.Offset, limit);
            }
        }
        finally
        {
            _depth--;
        }
    }

    private void WriteMember(PsoStructInfo owner, PsoMember m, string name, int structPos, int at, int limit)
    {
        // Example: a U32 at limit - 2 fails because at + 4 exceeds limit, and it becomes a
        // comment; a non-positive size skips the end test, so only the start is checked.
        var valueSize = ValueSize(owner, m);
        if (at < 0 || at > limit || (valueSize > 0 && at + valueSize > limit))
        {
            _w.Comment($"{name}: data at 0x{at:X} is outside its block");
            return;
        }

        // The span runs to the end of the data, not of the block; the size check above is what
        // keeps fixed-size reads inside the block.
        var s = _d.AsSpan(at);
        switch (m.Type)
        {
            case PsoType.Bool:
                _w.Value(name, Fmt.Bool(s[0] != 0));
                break;
            case PsoType.S8:
                _w.Value(name, Fmt.Int((sbyte)s[0]));
                break;
            case PsoType.U8:
                _w.Value(name, Fmt.Int(s[0]));
                break;
            case PsoType.S16:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadInt16BigEndian(s)));
                break;
            case PsoType.U16:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadUInt16BigEndian(s)));
                break;
            case PsoType.S32:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadInt32BigEndian(s)));
                break;
            case PsoType.U32:
                var u32 = BinaryPrimitives.ReadUInt32BigEndian(s);
                _w.Value(name, m.SubType == U32SubTypeHex ? Fmt.Hex32(u32) : Fmt.UInt(u32));
                break;
            case PsoType.S64:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadInt64BigEndian(s)));
                break;
            case PsoType.U64:
                _w.Value(name, Fmt.UInt(BinaryPrimitives.ReadUInt64BigEndian(s)));
                break;
            // These two types are read and formatted as full eight-byte values.
            case PsoType.S32AsI64:
                _w.Value(name, Fmt.Int(BinaryPrimitives.ReadInt64BigEndian(s)));
                break;
            case PsoType.S32AsU64:
                _w.Value(name, Fmt.UInt(BinaryPrimitives.ReadUInt64BigEndian(s)));
                break;
            // ScalarV carries a single float payload.
            case PsoType.Float:
            case PsoType.ScalarV:
                _w.Value(name, Fmt.Float(BinaryPrimitives.ReadSingleBigEndian(s)));
                break;
            case PsoType.Float16:
                // Half-precision values are widened to float before formatting.
                _w.Value(name, Fmt.Float((float)BinaryPrimitives.ReadHalfBigEndian(s)));
                break;
            case PsoType.Double:
                _w.Value(name, Fmt.Double(BinaryPrimitives.ReadDoubleBigEndian(s)));
                break;
            case PsoType.BoolV:
                // BoolV is true when its first 32-bit word is non-zero.
                _w.Value(name, Fmt.Bool(BinaryPrimitives.ReadUInt32BigEndian(s) != 0));
                break;
            case PsoType.Vec2:
            case PsoType.Vec2V:
                _w.Vector(name, Floats(s, 2));
                break;
            case PsoType.Vec3:
            case PsoType.Vec3V:
                _w.Vector(name, Floats(s, 3));
                break;
            case PsoType.Vec4:
            case PsoType.Vec4V:
            case PsoType.QuatV:
                _w.Vector(name, Floats(s, 4));
                break;
            // VecBoolV: only the x/y booleans are written.
            case PsoType.VecBoolV:
                _w.Empty(name,
                    "x", Fmt.Bool(BinaryPrimitives.ReadUInt32BigEndian(s) != 0),
                    "y", Fmt.Bool(BinaryPrimitives.ReadUInt32BigEndian(s[4..]) != 0));
                break;
            case PsoType.Matrix43Shuffled:
            case PsoType.Matrix44Shuffled:
            case PsoType.Matrix34:
            case PsoType.Matrix43:
            case PsoType.Matrix44:
                // Matrix34 is written as three rows, every other matrix type as four.
                var rows = m.Type == PsoType.Matrix34 ? 3 : 4;
                var parts = new List<string>(rows);
                for (var r = 0; r < rows; r++)
                {
                    // Each row starts 16 bytes after the previous one and holds four floats, so
                    // three Matrix34 rows cover 48 bytes.
                    parts.Add(string.Join(", ", Floats(s.Slice(r * 16), 4).Select(Fmt.Float)));
                }
                _w.ContentArray(name, "matrix", parts);
                break;
            case PsoType.String:
                // limit - at is the number of bytes left in the block, which inline strings are
                // clamped to.
                WriteString(name, m, s, limit - at);
                break;
            case PsoType.Enum:
                // An enum whose ReferenceKey is absent from the file's enum table passes a null
                // value list to the resolver.
                _w.Text(name, _names.EnumValue(EnumValues(m.ReferenceKey), ReadEnumRaw(m.SubType, s)));
                break;
            case PsoType.Bitset:
                WriteBitset(owner, m, name, s, limit - at);
                break;
            case PsoType.Struct:
                WriteStructMember(m, name, at, limit, s);
                break;
            case PsoType.Array:
                // An array or map counts as one nesting level itself, in addition to the levels of
                // the structs inside it.
                if (TryEnterNesting(name))
                {
                    try { WriteArray(owner, m, name, structPos, at, limit); }
                    finally { _depth--; }
                }
                break;
            case PsoType.Map:
                if (TryEnterNesting(name))
                {
                    try { WriteMap(owner, m, name, at); }
                    finally { _depth--; }
                }
                break;
            default:
                _w.Comment($"{name}: unsupported PSO type {(byte)m.Type}/{m.SubType}");
                break;
        }
    }

    private void WriteString(string name, PsoMember m, ReadOnlySpan<byte> s, int available)
    {
        var t = m.SubType;
        if (t is StringHashA or StringHashH or StringHashIq
            or StringHashStatic or StringHashStaticH)
        {
            // Hashed string subtypes are written as their resolved hash name.
            _w.Text(name, _names.Value(BinaryPrimitives.ReadUInt32BigEndian(s)));
            return;
        }

        // Non-hashed subtypes may produce null text when their pointer does not resolve.
        _w.Text(name, ReadStringValue(m, s, available));
    }

    private string? ReadStringValue(PsoMember m, ReadOnlySpan<byte> s, int available)
    {
        switch (m.SubType)
        {
            case StringInline:
                {
                    // Example: an inline count of 32 with only 20 bytes left in the block decodes
                    // 20 bytes.
                    var n = (int)Math.Min(PsoFile.InlineCount(m), (uint)Math.Max(0, available));
                    return RscMetaXml.DecodeString(s[..n]);
                }
            case StringStatic:
            case StringStaticPtr:
                // Static strings have no stored length, so the bytes up to the end of the target
                // block are handed to the decoder.
                return ReadPointedString(ReadPointer(s), -1, false);
            case StringP:
                // The 16-bit length sits 8 bytes in, after the pointer slot.
                return ReadPointedString(ReadPointer(s), BinaryPrimitives.ReadUInt16BigEndian(s[8..]), false);
            case StringInlineW:
                {
                    // Declared character count times two, clamped to what is left of the block.
                    var n = (int)Math.Min((uint)PsoFile.InlineCount(m) * 2u, (uint)Math.Max(0, available));
                    // n & ~1 drops a trailing odd byte, so only whole UTF-16 units are decoded.
                    return DecodeWide(s[..(n & ~1)]);
                }
            case StringW:
                return ReadPointedString(ReadPointer(s), -1, true);
            case StringWP:
                return ReadPointedString(ReadPointer(s), BinaryPrimitives.ReadUInt16BigEndian(s[8..]), true);
            default:
                // Unknown subtypes, including 10, are shown as the hex of the first dword.
                return Fmt.Hex32(BinaryPrimitives.ReadUInt32BigEndian(s));
        }
    }

    private string? ReadPointedString(ulong ptr, int length, bool wide)
    {
        // An unresolvable pointer yields null, which is passed to the writer as the element text.
        if (!TryResolve(ptr, out var at, out var limit))
        {
            return null;
        }

        var bytes = _d.AsSpan(at, limit - at);
        if (length >= 0)
        {
            // Wide lengths count characters, so they are doubled to bytes; a length past the block
            // end is clamped to the block.
            bytes = bytes[..Math.Min(bytes.Length, wide ? length * 2 : length)];
        }

        return wide ? DecodeWide(bytes[..(bytes.Length & ~1)]) : RscMetaXml.DecodeString(bytes);
    }

    private static string DecodeWide(ReadOnlySpan<byte> bytes)
    {
        var n = 0;
        // Example: the bytes 00 41 00 42 00 00 00 43 decode as "AB", and a lone final byte is
        // never read.
        while (n + 1 < bytes.Length && (bytes[n] | bytes[n + 1]) != 0)
        {
            n += 2; // stop at the first NUL character
        }

        return XmlChars.Clean(Encoding.BigEndianUnicode.GetString(bytes[..n]));
    }

    /// <summary>
    /// The lookup key is the enum's name hash; an unknown name returns null rather than throwing.
    /// </summary>
    private IReadOnlyList<(uint Name, int Value)>? EnumValues(uint enumName)
    {
        return _pso.Enums.TryGetValue(enumName, out var info) ? info.Values : null;
    }

    // Enum storage width by subtype: 16-bit, 8-bit, otherwise 32-bit.
    private static long ReadEnumRaw(byte subType, ReadOnlySpan<byte> s)
    {
        // 8-bit enum values are read unsigned, while 16- and 32-bit values are read signed.
        return subType switch
        {
            EnumInt16 => BinaryPrimitives.ReadInt16BigEndian(s),
            EnumInt8 => s[0],
            _ => BinaryPrimitives.ReadInt32BigEndian(s),
        };
    }

    private void WriteBitset(PsoStructInfo owner, PsoMember m, string name, ReadOnlySpan<byte> s, int available)
    {
        // ReferenceKey packs the bit count in the high 16 bits and, in the low 16, the index of
        // the sibling member naming the flag enum. For example, 0x00200005 gives 32 bits with
        // flags from owner member 5.
        var count = (int)m.ReferenceKey >>> 16;
        var enumIdx = (int)m.ReferenceKey & 0xFFFF;
        IReadOnlyList<(uint Name, int Value)>? flags = null;
        // An index past the member list leaves flags null.
        if (enumIdx < owner.Members.Length)
        {
            flags = EnumValues(owner.Members[enumIdx].ReferenceKey);
        }

        uint[] bits;
        if (m.SubType == BitsetPointer)
        {
            // The words live behind a pointer, with a 16-bit word count after it.
            var ptr = ReadPointer(s);
            int n = BinaryPrimitives.ReadUInt16BigEndian(s[8..]);
            // Stays empty when the stored count is zero or the pointer does not resolve.
            bits = [];
            if (n > 0 && TryResolve(ptr, out var at, out var limit))
            {
                // The word count is clamped to the whole dwords left in the target block.
                n = Math.Min(n, (limit - at) / 4);
                bits = new uint[n];
                for (var i = 0; i < n; i++)
                {
                    bits[i] = BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(at + i * 4));
                }
            }
        }
        else
        {
            // Inline words of 16, 8 or 32 bits, as many as needed to hold the declared bit count.
            int width;
            switch (m.SubType)
            {
                case 1: width = 2; break;
                case 2: width = 1; break;
                default: width = 4; break;
            }

            // Example: 40 bits in 8-bit words gives n = (40 + 7) / 8 = 5 and bits.Length = (5 + 3)
            // / 4 = 2; a declared count of zero still reads one word.
            var n = Math.Max(1, (count + (width * 8) - 1) / (width * 8));
            // Never reads more words than fit in the rest of the block, which can reduce n to
            // zero.
            n = Math.Min(n, available / width);
            bits = new uint[(n * width + 3) / 4];
            for (var i = 0; i < n; i++)
            {
                uint word = width switch
                {
                    1 => s[i],
                    2 => BinaryPrimitives.ReadUInt16BigEndian(s[(i * 2)..]),
                    _ => BinaryPrimitives.ReadUInt32BigEndian(s[(i * 4)..]),
                };
                var bit = i * width * 8;
                // Words are packed lowest first: with 8-bit words, byte 4 lands at bit 32, which
                // is bits 0 to 7 of bits[1]; with 16-bit words, word 1 lands at bit 16.
                bits[bit >> 5] |= word << (bit & 31);
            }
        }

        _w.Text(name, _names.Flags(flags, bits));
    }

    private void WriteStructMember(PsoMember m, string name, int at, int limit, ReadOnlySpan<byte> s)
    {
        switch (m.SubType)
        {
            case StructInline:
                if (!_pso.Structs.TryGetValue(m.ReferenceKey, out var info))
                {
                    _w.Comment(name + ": unknown structure " + _names.Name(m.ReferenceKey));
                    break;
                }
                // The check uses the schema size, so a struct whose tail would cross the block end
                // is skipped entirely.
                if (at + info.Size > limit)
                {
                    _w.Comment(name + ": structure exceeds its block");
                    break;
                }

                // An embedded struct with the same type at the same position as one still open is
                // reported as a cycle.
                if (!Enter(at, info.NameHash))
                {
                    _w.Comment(name + ": cyclic reference skipped");
                    break;
                }

                _w.Open(name, null);
                // Members are bounded by the enclosing block, not by info.Size.
                WriteMembers(info, at, limit);
                _w.Close();
                // Leave runs only after a successful Enter, which keeps the set balanced on a
                // normal return.
                Leave(at, info.NameHash);
                break;
            // Base and virtual-base subtypes point at the structure.
            case StructBaseVirtual:
            case StructBase:
                // ReferenceKey is the declared pointee type, used when the target block's own type
                // has no schema.
                WritePointer(name, ReadPointer(s), m.ReferenceKey);
                break;
            default:
                _w.Text(name, _names.Value(BinaryPrimitives.ReadUInt32BigEndian(s)));
                break;
        }
    }

    // A pointer to a struct: the node carries a type attribute with the struct type (the block's
    // own type if it names a known struct, else the pointer's declared type).
    private void WritePointer(string name, ulong ptr, uint declaredType)
    {
        // Only the block id decides NULL, so a pointer with block id 0 counts as NULL whatever its
        // offset.
        if ((ptr & BlockOffsetMask) == 0)
        {
            _w.Empty(name, "type", "NULL");
            return;
        }

        if (!TryResolve(ptr, out var at, out var limit, out var block))
        {
            // A non-NULL pointer that fails to resolve is written as both a comment and a NULL
            // element.
            _w.Comment($"{name}: invalid pointer 0x{ptr:X}");
            _w.Empty(name, "type", "NULL");
            return;
        }

        // The block's own type wins; the declared type is the fallback.
        if (!_pso.Structs.TryGetValue(block.NameHash, out var info)
            && !_pso.Structs.TryGetValue(declaredType, out info))
        {
            var blockTypeName = _names.Name(block.NameHash);
            _w.Comment(name + ": pointer to block of unknown type " + blockTypeName);
            _w.Empty(name, "type", blockTypeName);
            return;
        }

        // On a cycle only a comment is written, so no element appears for this member.
        if (!Enter(at, info.NameHash))
        {
            _w.Comment(name + ": cyclic reference skipped");
            return;
        }

        _w.Open(name, "type", _names.Name(info.NameHash));
        // The pointee's members may read up to the end of its block.
        WriteMembers(info, at, limit);
        _w.Close();
        Leave(at, info.NameHash);
    }

    private void WriteArray(PsoStructInfo owner, PsoMember m, string name, int structPos, int at, int limit)
    {
        // ElementOf supplies the member that describes one element, and that member's size is the
        // item stride.
        var info = PsoFile.ElementOf(owner, m);
        if (info is null)
        {
            _w.Comment($"{name}: array element info missing");
            return;
        }

        var elem = info.Value;
        var stride = ValueSize(owner, elem);

        int arrayPos;
        int arrayLimit;
        int count;
        // Only pointer-headed arrays go through the _activeContainers check below; inline items
        // lie inside the owning struct.
        var pointerHeaded = true;
        switch (m.SubType)
        {
            case ArrayPointer:
            case ArrayPointerV:
                // The header is 16 bytes: an 8-byte pointer slot, then the count at offset 8.
                if (at + 16 > limit)
                {
                    _w.Comment(name + ": truncated array header");
                    return;
                }

                var ptr = ReadPointer(_d.AsSpan(at));
                // Subtype 0 stores a 16-bit count, and subtype 5 a 32-bit count capped at
                // MaxArrayCount.
                count = (int)(m.SubType == ArrayPointer
                    ? BinaryPrimitives.ReadUInt16BigEndian(_d.AsSpan(at + 8))
                    : Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(at + 8)), MaxArrayCount));
                if (count == 0 || (ptr & BlockOffsetMask) == 0)
                {
                    _w.Empty(name); // no items, or a NULL array base
                    return;
                }

                if (!TryResolve(ptr, out arrayPos, out arrayLimit))
                {
                    _w.Comment($"{name}: invalid array pointer 0x{ptr:X}");
                    _w.Empty(name);
                    return;
                }

                break;
            case ArrayPointerH:
            case ArrayPointerVh:
                // Only the 8-byte pointer slot is stored at this position; the count comes from
                // elsewhere.
                if (at + 8 > limit)
                {
                    _w.Comment(name + ": truncated array pointer");
                    return;
                }

                var ptrH = ReadPointer(_d.AsSpan(at));
                if (m.SubType == ArrayPointerH)
                {
                    // Subtype 3 takes its count straight from the schema.
                    count = (int)PsoFile.InlineCount(m);
                }
                else
                {
                    // Subtype 6 reads a 32-bit count at this offset from the owning struct's
                    // start; an offset outside the block gives zero and an empty element.
                    var countAt = structPos + (int)PsoFile.InlineCount(m);
                    count = countAt >= 0 && countAt + 4 <= limit
                        ? (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(countAt)), MaxArrayCount)
                        : 0;
                }

                if (count == 0 || (ptrH & BlockOffsetMask) == 0)
                {
                    _w.Empty(name);
                    return;
                }

                if (!TryResolve(ptrH, out arrayPos, out arrayLimit))
                {
                    _w.Comment($"{name}: invalid array pointer 0x{ptrH:X}");
                    _w.Empty(name);
                    return;
                }

                break;
            default:
                pointerHeaded = false;
                // Inline arrays hold the declared number of items; the wrapper kind stores the
                // actual count as a dword after the items.
                var inline = (int)Math.Min(PsoFile.InlineCount(m), MaxArrayCount);
                count = inline;
                if (inline > 0 && stride <= 0)
                {
                    _w.Comment($"{name}: unsupported array element type {(byte)elem.Type}/{elem.SubType}");
                    return;
                }

                if (PsoFile.ArrayKind(m) == ArrayFlexWrapper)
                {
                    // Example: 10 inline items of 2 bytes give countAt = at + Align(20, 4) = at +
                    // 20.
                    var countAt = at + PsoFile.Align(inline * stride, 4);
                    if (countAt + 4 <= limit)
                    {
                        // A stored count larger than the declared one is ignored.
                        var actual = BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(countAt));
                        if (actual <= inline)
                        {
                            count = (int)actual;
                        }
                    }
                }

                arrayPos = at;
                arrayLimit = limit;
                if (count == 0)
                {
                    _w.Empty(name);
                    return;
                }
                break;
        }

        // Only pointer-headed arrays reach this point with an unknown element size, because inline
        // ones were already rejected above or returned as empty.
        if (stride <= 0)
        {
            _w.Comment($"{name}: unsupported array element type {(byte)elem.Type}/{elem.SubType}");
            _w.Empty(name);
            return;
        }

        // Items are clamped to the owning block.
        var readCount = (long)count;
        if ((long)arrayPos + readCount * stride > arrayLimit)
        {
            // Example: 100 items of stride 8 with 200 bytes left give fit = 25.
            var fit = Math.Max(0, (arrayLimit - arrayPos) / stride);
            _w.Comment($"{name}: array of {count} items exceeds its block; writing {fit}");
            count = fit;
        }

        if (!pointerHeaded)
        {
            WriteArrayItems(owner, elem, name, arrayPos, count, stride, arrayLimit);
            return;
        }

        // Pointer-headed arrays can alias each other; guard against walking the same table recursively.
        if (!_activeContainers.Add((arrayPos, m)))
        {
            _w.Comment(name + ": cyclic reference skipped");
            return;
        }

        // Removing the entry in finally lets a later sibling write the same table again; only
        // nested re-entry is blocked.
        try { WriteArrayItems(owner, elem, name, arrayPos, count, stride, arrayLimit); }
        finally { _activeContainers.Remove((arrayPos, m)); }
    }

    private void WriteArrayItems(PsoStructInfo owner, PsoMember elem, string name, int start, int count, int stride, int limit)
    {
        var content = PrimitiveContent(elem);
        if (content is not null)
        {
            // Primitive elements are written as one content array node.
            var items = new List<string>(count);
            for (var k = 0; k < count; k++)
            {
                // WriteArray has already clamped count, so count * stride bytes fit before the
                // array limit.
                items.Add(FormatPrimitive(elem, _d.AsSpan(start + k * stride)));
            }

            _w.ContentArray(name, content, items);
            return;
        }

        // A count clamped to zero by WriteArray gives an empty element here.
        if (count == 0)
        {
            _w.Empty(name);
            return;
        }

        // One Item element per array element.
        _w.Open(name, null);
        for (var i = 0; i < count; i++)
        {
            var at = start + i * stride;
            // Each item is bounded by its own stride as well as by the block, and its start also
            // serves as the struct position for count lookups.
            WriteMember(owner, elem, "Item", at, at, Math.Min(limit, at + stride));
        }
        _w.Close();
    }

    // Content type name for element types written as a primitive content array; null otherwise.
    private static string? PrimitiveContent(PsoMember e)
    {
        // Types not listed, such as 64-bit values, matrices and structs, are written per item
        // through WriteMember.
        return e.Type switch
        {
            PsoType.S8 or PsoType.U8 => "char_array",
            PsoType.S16 or PsoType.U16 => "short_array",
            PsoType.S32 or PsoType.U32 => "int_array",
            PsoType.Float or PsoType.Float16 => "float_array",
            PsoType.Vec2 or PsoType.Vec2V => "vector2_array",
            PsoType.Vec3 or PsoType.Vec3V => "vector3_array",
            PsoType.Vec4 or PsoType.Vec4V or PsoType.QuatV => "vector4_array",
            _ => null,
        };
    }

    private static string FormatPrimitive(PsoMember e, ReadOnlySpan<byte> s)
    {
        // Every caller checks PrimitiveContent first, so the fallback branch covers Vec4, Vec4V
        // and QuatV.
        return e.Type switch
        {
            PsoType.S8 => Fmt.Int((sbyte)s[0]),
            PsoType.U8 => Fmt.Int(s[0]),
            PsoType.S16 => Fmt.Int(BinaryPrimitives.ReadInt16BigEndian(s)),
            PsoType.U16 => Fmt.Int(BinaryPrimitives.ReadUInt16BigEndian(s)),
            PsoType.S32 => Fmt.Int(BinaryPrimitives.ReadInt32BigEndian(s)),
            PsoType.U32 => e.SubType == U32SubTypeHex
                ? Fmt.Hex32(BinaryPrimitives.ReadUInt32BigEndian(s))
                : Fmt.UInt(BinaryPrimitives.ReadUInt32BigEndian(s)),
            PsoType.Float => Fmt.Float(BinaryPrimitives.ReadSingleBigEndian(s)),
            PsoType.Float16 => Fmt.Float((float)BinaryPrimitives.ReadHalfBigEndian(s)),
            PsoType.Vec2 or PsoType.Vec2V => string.Join(", ", Floats(s, 2).Select(Fmt.Float)),
            PsoType.Vec3 or PsoType.Vec3V => string.Join(", ", Floats(s, 3).Select(Fmt.Float)),
            _ => string.Join(", ", Floats(s, 4).Select(Fmt.Float)),
        };
    }

    private void WriteMap(PsoStructInfo owner, PsoMember m, string name, int at)
    {
        if (m.SubType != MapStatic)
        {
            _w.Comment($"{name}: unsupported map subtype {m.SubType}");
            return;
        }

        var s = _d.AsSpan(at);
        // The map header holds the pointer at offset 8 and a 16-bit pair count at offset 16.
        var ptr = ReadPointer(s[8..]);
        int count = BinaryPrimitives.ReadUInt16BigEndian(s[16..]);
        if (count == 0 || (ptr & BlockOffsetMask) == 0)
        {
            _w.Empty(name);
            return;
        }

        if (!TryResolve(ptr, out var pos, out var limit, out var block))
        {
            _w.Comment($"{name}: invalid map pointer 0x{ptr:X}");
            _w.Empty(name);
            return;
        }

        // ReferenceKey: key info index in the high 16 bits, value info index in the low 16 bits.
        var keyIdx = (int)m.ReferenceKey >>> 16;
        var valIdx = (int)m.ReferenceKey & 0xFFFF;
        if (keyIdx >= owner.Members.Length || valIdx >= owner.Members.Length)
        {
            _w.Comment(name + ": map key/value infos missing");
            return;
        }

        var keyInfo = owner.Members[keyIdx];
        var valInfo = owner.Members[valIdx];

        // The pair block's type determines whether it carries a dedicated pair structure (key+value)
        // or just the bare value; the pair stride follows the matching layout.
        int keyOff, valOff, pairSize;
        var isPairBlock = _pso.Structs.TryGetValue(block.NameHash, out var pair) && pair.Members.Length >= 2 && pair.Size > 0;
        if (isPairBlock)
        {
            // A pair struct supplies the key and value offsets from its first two members, and its
            // size as the stride.
            keyOff = pair!.Members[0].Offset;
            valOff = pair.Members[1].Offset;
            pairSize = pair.Size;
        }
        else
        {
            keyOff = 0;
            // Without a pair struct, the key sits at 0 and the value at the key size rounded to 8.
            // For example, a 4-byte key and a 12-byte value give valOff 8 and pairSize 24;
            // Math.Max(1, ...) keeps an unknown size from producing a zero stride.
            valOff = PsoFile.Align(Math.Max(1, ValueSize(owner, keyInfo)), 8);
            pairSize = PsoFile.Align(valOff + Math.Max(1, ValueSize(owner, valInfo)), 8);
        }

        // pairSize is always positive here, so the division that clamps count cannot fail.
        if (pos + (long)count * pairSize > limit)
        {
            count = Math.Max(0, (limit - pos) / pairSize);
            _w.Comment($"{name}: map exceeds its block; writing {count} pairs");
        }

        if (!_activeContainers.Add((pos, m)))
        {
            _w.Comment(name + ": cyclic reference skipped");
            return;
        }

        try { WritePairs(owner, name, keyInfo, valInfo, pos, limit, count, pairSize, keyOff, valOff); }
        finally { _activeContainers.Remove((pos, m)); }
    }

    private void WritePairs(PsoStructInfo owner, string name, PsoMember keyInfo, PsoMember valInfo,
        int pos, int limit, int count, int pairSize, int keyOff, int valOff)
    {
        _w.Open(name, null);
        for (var i = 0; i < count; i++)
        {
            var pairAt = pos + i * pairSize;
            // The key is read only within the current pair's bytes.
            var key = FormatKey(keyInfo, pairAt + keyOff, pairAt + pairSize);
            var at = pairAt + valOff;

            // Pointer values become keyed Item elements carrying the pointee type.
            if (valInfo.Type == PsoType.Struct && valInfo.SubType is StructBase or StructBaseVirtual)
            {
                var ptr = ReadPointer(_d.AsSpan(at));
                WriteKeyedPointer(key, ptr, valInfo.ReferenceKey);
            }
            else if (valInfo.Type == PsoType.Struct && valInfo.SubType == StructInline
                && _pso.Structs.TryGetValue(valInfo.ReferenceKey, out var structInfo))
            {
                _w.Open("Item", "key", key);
                // Inline struct values are bounded by both the block end and their schema size.
                WriteMembers(structInfo, at, Math.Min(limit, at + structInfo.Size));
                _w.Close();
            }
            else if (PrimitiveContent(valInfo) is not null)
            {
                // Primitive values go into a value attribute.
                _w.Empty("Item", "key", key, "value", FormatPrimitive(valInfo, _d.AsSpan(at)));
            }
            else
            {
                // The writer depth is recorded before Item is opened and restored with CloseTo
                // after the nested value is written.
                var plainBase = _w.Depth;
                _w.Open("Item", "key", key);
                WriteMember(owner, valInfo, "value", at, at, pairAt + pairSize);
                _w.CloseTo(plainBase);
            }
        }
        _w.Close();
    }

    // Map keys: hashed strings as their resolved name, other strings as their text, enums as their
    // resolved value, primitives with the array writer's formatting, anything else as hex.
    private string FormatKey(PsoMember keyInfo, int at, int limit)
    {
        // Keys with fewer than four bytes left in the pair are written as an empty string.
        var s = _d.AsSpan(at, Math.Max(0, limit - at));
        if (s.Length < 4)
        {
            return string.Empty;
        }

        switch (keyInfo.Type)
        {
            case PsoType.String:
                return keyInfo.SubType is StringHashA or StringHashH or StringHashIq
                    or StringHashStatic or StringHashStaticH
                    ? _names.Value(BinaryPrimitives.ReadUInt32BigEndian(s))
                    : ReadStringValue(keyInfo, s, s.Length) ?? string.Empty;
            case PsoType.Enum:
                return _names.EnumValue(EnumValues(keyInfo.ReferenceKey), ReadEnumRaw(keyInfo.SubType, s));
            default:
                return PrimitiveContent(keyInfo) is not null
                    ? FormatPrimitive(keyInfo, s)
                    : Fmt.Hex32(BinaryPrimitives.ReadUInt32BigEndian(s));
        }
    }

    private void WriteKeyedPointer(string key, ulong ptr, uint declaredType)
    {
        // Unlike WritePointer, a pointer that fails to resolve is written as NULL without a
        // comment.
        if ((ptr & BlockOffsetMask) == 0 || !TryResolve(ptr, out var at, out var limit, out var block))
        {
            _w.Empty("Item", "key", key, "type", "NULL");
            return;
        }

        if (!_pso.Structs.TryGetValue(block.NameHash, out var info)
            && !_pso.Structs.TryGetValue(declaredType, out info))
        {
            // A target type with no schema yields an empty Item whose type is the block's type
            // name.
            _w.Empty("Item", "key", key, "type", _names.Name(block.NameHash));
            return;
        }

        if (!Enter(at, info.NameHash))
        {
            // The cycle comment does not include the key, and no Item is written for this pair.
            _w.Comment("cyclic reference skipped");
            return;
        }

        _w.Open("Item", "key", key, "type", _names.Name(info.NameHash));
        WriteMembers(info, at, limit);
        _w.Close();
        Leave(at, info.NameHash);
    }

    // Pointers: the low 12 bits are the block id, the rest (after >> 12) the byte offset within
    // that block. The RDR2 layout keeps a 20-bit block field in the first big-endian dword and
    // continues the offset in the following little-endian dword.
    private ulong ReadPointer(ReadOnlySpan<byte> s)
    {
        // Outside the alternate layout the pointer is just the first big-endian dword; for
        // example, 0x00012003 is block 3 at offset 0x12.
        var d0 = BinaryPrimitives.ReadUInt32BigEndian(s);
        if (!_pso.IsRdr2 || s.Length < 8)
        {
            return d0;
        }

        var blockId = d0 & 0xFFFFF;
        // Ids over 0xFFF do not fit the 12-bit field. The returned 0xFFF has a non-zero block id
        // and offset 0, so callers do not treat it as NULL and pass it on to TryResolve.
        if (blockId > BlockOffsetMask)
        {
            return 0xFFF; // Out-of-range block id.
        }

        var d1 = BinaryPrimitives.ReadUInt32LittleEndian(s[4..]);
        // Example: d0 = 0x00500002 and d1 = 0 give block 2 and offset 5, returned as 0x5002; d1
        // supplies the offset bits from bit 12 up.
        var high32 = (d0 >> 20) | ((ulong)d1 << 12);
        return blockId | (high32 << 12);
    }

    private bool TryResolve(ulong ptr, out int pos, out int limit)
    {
        return TryResolve(ptr, out pos, out limit, out _);
    }

    private bool TryResolve(ulong ptr, out int pos, out int limit, out PsoBlock block)
    {
        pos = limit = 0;
        block = default;
        var blockId = (int)(ptr & BlockOffsetMask);
        // Offsets beyond int range are rejected before the narrowing cast.
        if (ptr >> 12 > int.MaxValue)
        {
            return false;
        }

        var rel = (int)(ptr >> 12);
        var b = _pso.GetBlock(blockId);
        if (b is null)
        {
            return false;
        }

        block = b.Value;
        // The offset must fall inside the block. For example, a block at 0x100 of length 0x40 with
        // pointer 0x10003 gives pos 0x110 and limit 0x140.
        if (rel >= block.Length)
        {
            return false;
        }

        pos = block.Offset + rel;
        limit = block.Offset + block.Length;
        return true;
    }

    // Reference-cycle guard: PSO graphs can be self-referential, so structures are tracked per
    // (position, type) while they are being written.
    private bool Enter(int pos, uint type)
    {
        // Returns false when the pair is already open, which every caller reports as a cycle.
        return _active.Add((pos, type));
    }

    private void Leave(int pos, uint type)
    {
        _active.Remove((pos, type));
    }

    /// <summary>
    /// Reads n consecutive big-endian floats, each 4 bytes after the previous one.
    /// </summary>
    private static float[] Floats(ReadOnlySpan<byte> s, int n)
    {
        var result = new float[n];
        for (var i = 0; i < n; i++)
        {
            result[i] = BinaryPrimitives.ReadSingleBigEndian(s[(i * 4)..]);
        }

        return result;
    }

    /// <summary>
    /// A non-positive result is treated as an unknown size: WriteMember then skips its end check,
    /// and arrays reject the element type.
    /// </summary>
    private int ValueSize(PsoStructInfo owner, PsoMember m) => _pso.ValueSize(owner, m);
}
