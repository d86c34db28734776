/*
 * Describes one PMAP data block: its name hash, and its offset and length inside the PSIN data,
 * clipped to fit.
 */
namespace RPFView.Meta.Pso;

internal readonly record struct PsoBlock(uint NameHash, int Offset, int Length);
