/*
 * Names drawable kinds, vertex component encodings and vertex semantics; a semantic's value is its
 * bit in a layout's flag mask and its index into per-semantic arrays.
 */
namespace RPFView.Models.Internal;

internal enum DrawableKind
{
    Gta = 0,
    Fragment = 1,
}

internal enum VertexComponent : byte
{
    None = 0,
    Half2 = 1,
    Float = 2,
    Half4 = 3,
    FloatUnknown = 4,
    Float2 = 5,
    Float3 = 6,
    Float4 = 7,
    UByte4 = 8,
    Colour = 9,
    Rgba8SNorm = 10,
    Udec3 = 16,
}

internal enum VertexSemantic
{
    Position = 0,
    BlendWeights = 1,
    BlendIndices = 2,
    Normal = 3,
    Colour0 = 4,
    Colour1 = 5,
    TexCoord0 = 6,
    Tangent = 14,
    Binormal = 15,
}
