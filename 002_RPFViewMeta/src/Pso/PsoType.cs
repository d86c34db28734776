namespace RPFView.Meta.Pso;

/// <summary>
/// The member type byte of a PSO schema member (<c>PSCH</c>, byte 4 of each 12-byte member).
/// The values follow the parser's member type list.
/// </summary>
internal enum PsoType : byte
{
    Bool = 0,
    S8 = 1,
    U8 = 2,
    S16 = 3,
    U16 = 4,
    S32 = 5,
    U32 = 6,
    Float = 7,
    Vec2 = 8,
    Vec3 = 9,
    Vec4 = 10,
    String = 11,
    Struct = 12,
    Array = 13,
    Enum = 14,
    Bitset = 15,
    Map = 16,
    /// <summary>Four rows of 16 bytes.</summary>
    Matrix43 = 17,
    Matrix44 = 18,
    Vec2V = 19,
    Vec3V = 20,
    Vec4V = 21,
    /// <summary>Three rows of 16 bytes.</summary>
    Matrix34 = 22,
    Matrix43Shuffled = 23,
    Matrix44Shuffled = 24,
    ScalarV = 25,
    BoolV = 26,
    VecBoolV = 27,
    /// <summary>A 32-bit value stored in 8 bytes (pointer difference).</summary>
    S32AsI64 = 28,
    /// <summary>A 32-bit value stored in 8 bytes (size).</summary>
    S32AsU64 = 29,
    Float16 = 30,
    S64 = 31,
    U64 = 32,
    Double = 33,
    /// <summary>A 16-byte quaternion; added after <see cref="Double"/> (value not checked on sample files).</summary>
    QuatV = 34,
}
