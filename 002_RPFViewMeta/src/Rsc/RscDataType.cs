namespace RPFView.Meta.Rsc;

/// <summary>
/// The data type byte of a rage::Meta structure entry (byte 8 of each 16-byte entry). The high
/// nibble groups the kinds: 0x1_ integers, 0x2_ floats, 0x3_ vectors, 0x4_ strings, 0x5_ arrays,
/// 0x6_ enums and flags.
/// </summary>
internal enum RscDataType : byte
{
    Boolean = 0x01,
    Structure = 0x05,
    StructurePointer = 0x07,
    SignedByte = 0x10,
    UnsignedByte = 0x11,
    SignedShort = 0x12,
    UnsignedShort = 0x13,
    SignedInt = 0x14,
    UnsignedInt = 0x15,
    Float = 0x21,
    Float_XYZ = 0x33,
    Float_XYZW = 0x34,
    ArrayOfChars = 0x40,
    CharPointer = 0x44,
    Hash = 0x4A,
    ArrayOfBytes = 0x50,
    Array = 0x52,
    DataBlockPointer = 0x59,
    ByteEnum = 0x60,
    IntEnum = 0x62,
    IntFlags1 = 0x63,
    ShortFlags = 0x64,
    IntFlags2 = 0x65,

    // RDR2 types. Their values are placed by the grouping above and are not checked on sample files.
    UnsignedLong = 0x17,
    Float16 = 0x20,
    Float_XY = 0x32,
    Matrix = 0x35,
    Guid64 = 0x4B,
    FixedArray = 0x51,
}
