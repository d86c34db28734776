using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace RPFView.Models.Internal;

/// <summary>
/// The declared vertex format. It comes in one of two forms. The first is a flag mask with a 4-bit type per
/// semantic, whose components are packed one after another inside each vertex's stride. The second is a Gen9
/// declaration of per-slot offsets, sizes and DXGI formats; for RDR2 its vertices are stored planar.
/// </summary>
internal sealed class VertexLayout
{
    /// <summary>Size in bytes of one Gen9 vertex-format declaration.</summary>
    public const int Gen9DeclarationSize = 320;

    private const int SemanticCount = 16;
    private const int SlotCount = 52;
    /// <summary>
    /// The offset table takes 52 × 4 = 208 bytes, so size bytes start at 208 and format bytes at
    /// 260; 260 + 52 = 312 bytes, within the 320-byte declaration.
    /// </summary>
    private const int SizesOffset = SlotCount * sizeof(uint);
    private const int FormatsOffset = SizesOffset + SlotCount;

    private readonly int[] _offsets = new int[SemanticCount];
    private readonly VertexComponent[] _types = new VertexComponent[SemanticCount];

    /// <summary>Non-zero when the vertices are stored one whole array after another (RDR2): a plane starts at
    /// <c>component offset + vertex * <see cref="SizeOf"/>(type)</c> rather than inside the vertex's stride.</summary>
    private int _planarVertexCount;

    private VertexLayout()
    {
    }

    /// <summary>
    /// The stride the declaration measures. For a flag mask it is the sum of the known component widths. For a
    /// Gen9 declaration it is the furthest component end. For RDR2 it is the declared end over the vertex count,
    /// rounded up.
    /// </summary>
    public int DeclaredStride { get; private set; }

    /// <summary>Width in bytes of one component of the type; zero for types whose width isn't known.</summary>
    public static int SizeOf(VertexComponent type) => type switch
    {
        VertexComponent.Half2 or VertexComponent.Float => 4,
        VertexComponent.Half4 or VertexComponent.Float2 => 8,
        VertexComponent.Float3 => 12,
        VertexComponent.Float4 => 16,
        VertexComponent.UByte4 or VertexComponent.Colour or VertexComponent.Rgba8SNorm or VertexComponent.Udec3 => 4,
        _ => 0,
    };

    public static VertexLayout Create(uint flags, ulong types)
    {
        var layout = new VertexLayout();
        int offset = 0;
        bool known = true;
        for (int i = 0; i < SemanticCount; i++)
        {
            // An offset of -1 marks an absent semantic. Has, FitsIn and the Gen9 path all depend
            // on this marker.
            layout._offsets[i] = -1;
            if ((flags >> i & 1) == 0) continue;
            // Semantic i's type sits in bits 4i to 4i+3, so semantic 3 reads bits 12-15.
            var type = (VertexComponent)(types >> i * 4 & 0xF);
            int size = SizeOf(type);
            // Once an unknown type is met the offset is lost, so everything after it is unknown too.
            if (known)
            {
                // Unknown widths include FloatUnknown and any unlisted nibble. The semantic is
                // left at offset -1, so Has reports false.
                if (size == 0) { known = false; continue; }
                layout._offsets[i] = offset;
                layout._types[i] = type;
                offset += size;
            }
        }
        layout.DeclaredStride = offset;
        return layout;
    }

    /// <summary>
    /// Decodes a Gen9 format declaration. It holds 52 little-endian <c>uint</c> byte offsets, then one size byte
    /// per slot, then one <c>DXGI_FORMAT</c> byte per slot, which is zero where the slot is unused. Only the
    /// slots listed in <see cref="Gen9Slots"/> are read.
    /// </summary>
    public static VertexLayout CreateGen9(ReadOnlySpan<byte> declaration)
    {
        var layout = new VertexLayout();
        // Semantics whose slot is missing or has an unrecognised format keep -1.
        Array.Fill(layout._offsets, -1);
        int maxEnd = 0;
        foreach (var (slot, semantic) in Gen9Slots)
        {
            var type = FromDxgi(declaration[FormatsOffset + slot]);
            if (type is VertexComponent.None) continue;
            // The offset is read as unsigned and then cast to int, so a value above int.MaxValue
            // becomes negative and the semantic reads as absent.
            int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(declaration[(slot * sizeof(uint))..]);
            layout._offsets[(int)semantic] = offset;
            layout._types[(int)semantic] = type;
            // The stride is the furthest end, not a sum, so gaps and overlaps between slots are
            // allowed.
            maxEnd = Math.Max(maxEnd, offset + SizeOf(type));
        }
        layout.DeclaredStride = maxEnd;
        return layout;
    }

    /// <summary>
    /// Same declaration, planar storage. A component whose declared size byte differs from its type's width is
    /// dropped. The stride is the furthest plane end over all declared slots divided by the vertex count,
    /// rounded up.
    /// </summary>
    public static VertexLayout CreateRdr2(ReadOnlySpan<byte> declaration, int vertexCount)
    {
        var layout = CreateGen9(declaration);
        // A non-zero count switches Element and FitsIn to plane arithmetic. A zero count leaves
        // the layout interleaved.
        layout._planarVertexCount = vertexCount;

        foreach (var (slot, semantic) in Gen9Slots)
        {
            // A slot whose size byte matches its type's width is kept. A mismatched one is
            // dropped, because a plane's length is vertices × SizeOf(type) and a wrong width would
            // misplace the element.
            if (!layout.Has(semantic) || declaration[SizesOffset + slot] == SizeOf(layout._types[(int)semantic]))
                continue;
            layout._offsets[(int)semantic] = -1;
        }

        long declaredEnd = 0;
        for (int slot = 0; slot < SlotCount; slot++)
        {
            // This loop casts the raw format byte instead of mapping it through FromDxgi, so only
            // a zero byte skips a slot. Every slot with a non-zero format, listed in Gen9Slots or
            // not, counts towards the stride.
            var type = (VertexComponent)declaration[FormatsOffset + slot];
            if (type is VertexComponent.None) continue;
            // Reading the offset as unsigned and widening to long keeps offset + vertices × size
            // from overflowing. For example, offset 0x100 with 1000 vertices of size 12 ends at
            // 256 + 12000 = 12256.
            long end = BinaryPrimitives.ReadUInt32LittleEndian(declaration[(slot * sizeof(uint))..])
                + (long)vertexCount * declaration[SizesOffset + slot];
            declaredEnd = Math.Max(declaredEnd, end);
        }
        // With 1000 vertices and an end of 12256 the stride is (12256 + 999) / 1000 = 13. A zero
        // vertex count gives zero instead of dividing by zero, and very large results are capped
        // at int.MaxValue.
        layout.DeclaredStride = vertexCount is 0
            ? 0
            : (int)Math.Min(int.MaxValue, (declaredEnd + vertexCount - 1) / vertexCount);
        return layout;
    }

    /// <summary>
    /// A vertex's bytes for this component. Interleaved: <c>offset</c> inside a <c>stride</c>-long
    /// slice. Planar: the plane runs from <c>offset</c> to <c>offset + vertices * SizeOf(type)</c>, and the
    /// result is exactly one element, starting at <c>vertex * SizeOf(type)</c> into the plane.
    /// </summary>
    public ReadOnlySpan<byte> Element(ReadOnlySpan<byte> vertices, int vertex, VertexSemantic semantic, int stride) =>
        _planarVertexCount > 0
            ? vertices.Slice(_offsets[(int)semantic] + vertex * SizeOf(_types[(int)semantic]), SizeOf(_types[(int)semantic]))
            : vertices.Slice(vertex * stride + _offsets[(int)semantic], SizeOf(_types[(int)semantic]));

    private static VertexComponent FromDxgi(byte format) => format switch
    {
        2 => VertexComponent.Float4,
        6 => VertexComponent.Float3,
        10 => VertexComponent.Half4,
        16 => VertexComponent.Float2,
        24 => VertexComponent.Udec3,
        28 => VertexComponent.Colour,
        30 => VertexComponent.UByte4,
        31 => VertexComponent.Rgba8SNorm,
        34 => VertexComponent.Half2,
        41 => VertexComponent.Float,
        _ => VertexComponent.None,
    };

    public bool Has(VertexSemantic semantic) => _offsets[(int)semantic] >= 0;
    public int OffsetOf(VertexSemantic semantic) => _offsets[(int)semantic];
    public VertexComponent TypeOf(VertexSemantic semantic) => _types[(int)semantic];

    /// <summary>True when every present component ends at or before the stride's end. Planar layouts are measured
    /// over whole planes: a component's plane must end within <c>vertices * stride</c>.
    /// </summary>
    public bool FitsIn(int stride)
    {
        for (int i = 0; i < SemanticCount; i++)
            if (_offsets[i] >= 0)
            {
                // Both sides are multiplied by the vertex count in long arithmetic. A plane at
                // offset 100 holding 10 Float3 vertices ends at 100 + 120 = 220; with stride 22 it
                // fits, since 220 - 220 = 0.
                long relativeEnd = _planarVertexCount > 0
                    ? _offsets[i] + (long)_planarVertexCount * SizeOf(_types[i]) - (long)_planarVertexCount * stride
                    : _offsets[i] + SizeOf(_types[i]) - stride;
                if (relativeEnd > 0) return false;
            }
        return true;
    }

    public static bool TryReadVector3(ReadOnlySpan<byte> s, VertexComponent type, out Vector3 value)
    {
        switch (type)
        {
            case VertexComponent.Half4:
                // Only the first three halves are read, so the fourth is ignored.
                value = new Vector3((float)BinaryPrimitives.ReadHalfLittleEndian(s),
                                    (float)BinaryPrimitives.ReadHalfLittleEndian(s[2..]),
                                    (float)BinaryPrimitives.ReadHalfLittleEndian(s[4..]));
                return true;
            // Float4 data has its w component ignored.
            case VertexComponent.Float3 or VertexComponent.Float4:
                value = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(s),
                                    BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
                                    BinaryPrimitives.ReadSingleLittleEndian(s[8..]));
                return true;
            default:
                value = default;
                return false;
        }
    }

    /// <summary>Float normals are read as they are. <c>R8G8B8A8_SNORM</c> normals are divided by 127 and clamped
    /// to <c>-1</c>. Unsigned byte normals map through <c>x/127.5 - 1</c>, and <c>UDEC3</c> normals through
    /// <c>x/511.5 - 1</c>.
    /// </summary>
    public static bool TryReadNormal(ReadOnlySpan<byte> s, VertexComponent type, out Vector3 value)
    {
        switch (type)
        {
            case VertexComponent.Half4 or VertexComponent.Float3 or VertexComponent.Float4:
                return TryReadVector3(s, type, out value);
            case VertexComponent.Rgba8SNorm:
                // An SNORM byte of -128 gives -1.0079, which is clamped to -1; 127 maps to exactly
                // 1.
                value = new Vector3(MathF.Max((sbyte)s[0] / 127f, -1f),
                                    MathF.Max((sbyte)s[1] / 127f, -1f),
                                    MathF.Max((sbyte)s[2] / 127f, -1f));
                return true;
            case VertexComponent.UByte4 or VertexComponent.Colour:
                // The byte 0 maps to -1, 255 maps to 1 and 128 maps to about 0.0039.
                value = new Vector3(s[0] / 127.5f - 1f,
                                    s[1] / 127.5f - 1f,
                                    s[2] / 127.5f - 1f);
                return true;
            case VertexComponent.Udec3:
                uint q = BinaryPrimitives.ReadUInt32LittleEndian(s);
                // Each 10-bit field maps 0 to -1 and 1023 to 1. The top two bits are ignored.
                value = new Vector3((q & 0x3FF) / 511.5f - 1f,
                                    (q >> 10 & 0x3FF) / 511.5f - 1f,
                                    (q >> 20 & 0x3FF) / 511.5f - 1f);
                return true;
            default:
                value = default;
                return false;
        }
    }

    public static bool TryReadTexCoord(ReadOnlySpan<byte> s, VertexComponent type, out Vector2 value)
    {
        switch (type)
        {
            case VertexComponent.Half2 or VertexComponent.Half4:
                // Half4 texture coordinates use only their first two halves.
                value = new Vector2((float)BinaryPrimitives.ReadHalfLittleEndian(s),
                                    (float)BinaryPrimitives.ReadHalfLittleEndian(s[2..]));
                return true;
            case VertexComponent.Float2 or VertexComponent.Float3 or VertexComponent.Float4:
                value = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(s),
                                    BinaryPrimitives.ReadSingleLittleEndian(s[4..]));
                return true;
            default:
                value = default;
                return false;
        }
    }

    /// <summary>Four-byte colours are returned as stored. Float and half colours are clamped to bytes and packed
    /// as RGBA. Any other type reports <c>false</c>.</summary>
    public static bool TryReadColour(ReadOnlySpan<byte> s, VertexComponent type, out uint value)
    {
        switch (type)
        {
            // The bytes are read little-endian and returned unchanged, so the first byte lands in
            // the low 8 bits. This matches the RGBA order Pack produces.
            case VertexComponent.UByte4 or VertexComponent.Colour or VertexComponent.Rgba8SNorm:
                value = BinaryPrimitives.ReadUInt32LittleEndian(s);
                return true;
            case VertexComponent.Float4:
                value = Pack(BinaryPrimitives.ReadSingleLittleEndian(s),
                             BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
                             BinaryPrimitives.ReadSingleLittleEndian(s[8..]),
                             BinaryPrimitives.ReadSingleLittleEndian(s[12..]));
                return true;
            case VertexComponent.Half4:
                value = Pack((float)BinaryPrimitives.ReadHalfLittleEndian(s),
                             (float)BinaryPrimitives.ReadHalfLittleEndian(s[2..]),
                             (float)BinaryPrimitives.ReadHalfLittleEndian(s[4..]),
                             (float)BinaryPrimitives.ReadHalfLittleEndian(s[6..]));
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static uint Pack(float r, float g, float b, float a)
    {
        // NaN and infinities become 0. Other values are scaled, rounded and clamped, so 0.5 gives
        // 128 and 1.2 gives 255.
        static uint Byte(float f) => float.IsFinite(f) ? (uint)Math.Clamp(MathF.Round(f * 255f), 0, 255) : 0;
        return Byte(r) | Byte(g) << 8 | Byte(b) << 16 | Byte(a) << 24;
    }

    /// <summary>
    /// These pairs map declaration slots to semantics. Both CreateGen9 and CreateRdr2 take semantics
    /// only from these slots.
    /// </summary>
    private static readonly (int Slot, VertexSemantic Semantic)[] Gen9Slots =
    [
        (0, VertexSemantic.Position),
        (4, VertexSemantic.Normal),
        (8, VertexSemantic.Tangent),
        (12, VertexSemantic.Binormal),
        (16, VertexSemantic.BlendWeights),
        (20, VertexSemantic.BlendIndices),
        (24, VertexSemantic.Colour0),
        (25, VertexSemantic.Colour1),
        (28, VertexSemantic.TexCoord0),
    ];
}
