/*
 * Describes one sized, aligned block in a system or other segment, whose offset is set after
 * construction and whose bytes come from a callback.
 */
namespace RPFView.Textures.Resources;

internal sealed class ResourceBlock
{
    private readonly Action<ResourceBlock, Span<byte>> _write;

    internal ResourceBlock(ResourceSegment segment, int length, int alignment, Action<ResourceBlock, Span<byte>> write)
    {
        Segment = segment;
        Length = length;
        Alignment = alignment;
        _write = write;
    }

    public ResourceSegment Segment { get; }
    public int Length { get; internal set; }
    public int Alignment { get; }
    /// <summary>
    /// A value of -1 marks the block as not yet placed.
    /// </summary>
    public long Offset { get; internal set; } = -1;

    /// <summary>
    /// For example, a system block at offset 0x10 gives 0x5000_0010, and an empty block gives 0
    /// even when unplaced.
    /// </summary>
    public ulong Pointer => Length == 0 ? 0UL : Offset >= 0
        ? (ulong)((Segment == ResourceSegment.System ? 0x5000_0000L : 0x6000_0000L) + Offset)
        : throw new InvalidOperationException("The resource layout has not been computed yet.");

    /// <summary>
    /// Passes the block itself, so the callback can read its Offset and Length.
    /// </summary>
    internal void Write(Span<byte> target) => _write(this, target);
}
