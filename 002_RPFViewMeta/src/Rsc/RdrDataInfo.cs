/*
 * Records for parsed resource schema data: field entries with offsets and types, structures, enums
 * with named values, and raw data blocks keyed by a structure-name hash.
 */
namespace RPFView.Meta.Rsc;

internal readonly record struct RscEntryInfo(
    uint NameHash,
    int DataOffset,
    RscDataType DataType,
    byte Unknown9,
    short ReferenceTypeIndex,
    uint ReferenceKey
);

internal sealed record RscStructureInfo(
    uint NameHash,
    uint Key,
    int StructureSize,
    RscEntryInfo[] Entries
);

internal sealed record RscEnumInfo(
    uint NameHash,
    uint Key,
    (uint NameHash, int Value)[] Entries
);

internal sealed record RscDataBlock(
    uint StructureNameHash,
    byte[] Data
);
