using System.Buffers.Binary;
using RPFView.Meta.Internal;
using RPFView.Meta.Rsc;

namespace RPFView.Meta.Pso;

/// <summary>
/// One member of a PSO structure definition.
/// </summary>
internal readonly record struct PsoMember(uint NameHash, PsoType Type, byte SubType, int Offset, uint ReferenceKey);

/// <summary>
/// A PSO structure type definition (a row of the struct table).
/// </summary>
internal sealed record PsoStructInfo(uint NameHash, byte Flags, int Size, PsoMember[] Members);

/// <summary>
/// A PSO enumeration type definition (a row of the enum table).
/// </summary>
internal sealed record PsoEnumInfo(uint NameHash, (uint NameHash, int Value)[] Values);
