using System.Buffers.Binary;
using System.IO.Compression;
using RPFView.Core.Resources;

namespace RPFView.Textures.Resources;

/// <summary>
/// Builds resource images: reserves linker blocks, lays out both segments
/// around an optional pages info block and emits the virtual segments.
/// </summary>
internal sealed class ResourceBuilder
{
    public const int StructureAlignment = 16;

    private readonly List<ResourceBlock> _system = [];
    private readonly List<ResourceBlock> _graphics = [];
    private ResourceBlock? _pagesInfo;
    private int _systemPageCount;
    private int _graphicsPageCount;

    /// <summary>
    /// Reserves a block. <paramref name="write"/> runs once the block
    /// sits in its final segment at its final offset.
    /// </summary>
    public ResourceBlock Add(ResourceSegment segment, int length, int alignment, Action<ResourceBlock, Span<byte>> write)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentNullException.ThrowIfNull(write);

        ResourceBlock block = new(segment, length, alignment, write);
        (segment == ResourceSegment.System ? _system : _graphics).Add(block);
        return block;
    }

    public ResourceBlock AddData(ResourceSegment segment, ReadOnlyMemory<byte> data, int alignment) =>
        Add(segment, data.Length, alignment, (_, span) => data.Span.CopyTo(span));

    /// <summary>
    /// Writes <paramref name="text"/> and its ASCII null terminator, as
    /// the game's resource strings are laid out.
    /// </summary>
    public ResourceBlock AddString(string text)
    {
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
        // The extra byte is the terminator; it stays zero because the segment array is freshly
        // allocated and only the text bytes are copied.
        return Add(ResourceSegment.System, bytes.Length + 1, 1, (_, span) => bytes.CopyTo(span));
    }

    /// <summary>
    /// Reserves the pages info block: bytes 8 and 9 hold the system and
    /// graphics page counts, which the writer fills once the page counts
    /// are known.
    /// </summary>
    public ResourceBlock AddPagesInfo()
    {
        if (_pagesInfo is not null)
        {
            throw new InvalidOperationException("The pages info block was already added.");
        }

        _pagesInfo = Add(
            ResourceSegment.System,
            StructureAlignment,
            StructureAlignment,
            (_, span) =>
            {
                // The counts are read here when the block is written, not when it is added.
                span[8] = (byte)_systemPageCount;
                span[9] = (byte)_graphicsPageCount;
            });

        return _pagesInfo;
    }

    /// <summary>
    /// Lays out both segments, places every block and returns the
    /// uncompressed resource.
    /// </summary>
    public ResourceFile BuildResource(int version)
    {
        // The first system block is laid out as the root.
        if (_system.Count == 0)
        {
            throw new InvalidOperationException("A resource needs a root structure.");
        }

        // The unsigned cast also rejects negative versions, so the version must be 0 to 255.
        if ((uint)version > 0xFF)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        if (_pagesInfo is not null)
        {
            // Start from the largest pages info block, 16 + 2 * 128 * 4 = 1040 bytes, so the first
            // system layout is a worst case.
            _pagesInfo.Length = StructureAlignment + (2 * 128 * 4);
        }

        // The pages info block's length depends on the page counts of both
        // segments. Lay the segments out with the largest block first, then
        // re-lay the system segment with a block sized for the assumed page
        // counts until the system page count stops growing, falling back to
        // the largest block if it never settles.
        const int MaxPageCount = 128;
        ResourceSegmentLayout systemLayout = LayoutSystem(MaxPageCount);
        // The graphics segment gets only the pages left over by the worst-case system layout.
        ResourceSegmentLayout graphicsLayout = Layout(_graphics, hasRoot: false, maxPages: MaxPageCount - systemLayout.PageCount);

        ResourceSegmentLayout adjustedSystemLayout = systemLayout;
        if (_pagesInfo is not null)
        {
            int assumedSystemPages = 1;
            int pass = 0;
            while (true)
            {
                // With one assumed system page and three graphics pages the block is 16 + 8 * 4 =
                // 48 bytes.
                _pagesInfo.Length = StructureAlignment + (8 * (assumedSystemPages + graphicsLayout.PageCount));
                adjustedSystemLayout = LayoutSystem(MaxPageCount - graphicsLayout.PageCount);
                // Stop once the assumed count covers the new layout, or after eight extra passes.
                if (adjustedSystemLayout.PageCount <= assumedSystemPages || pass >= 8)
                {
                    break;
                }

                assumedSystemPages = adjustedSystemLayout.PageCount;
                pass++;
            }

            // The first system layout was computed with the 1040 byte block, so its length must be
            // restored to match those offsets.
            if (adjustedSystemLayout.PageCount > assumedSystemPages)
            {
                _pagesInfo.Length = StructureAlignment + (2 * 128 * 4);
                adjustedSystemLayout = systemLayout;
            }
        }

        Apply(_system, adjustedSystemLayout);
        Apply(_graphics, graphicsLayout);

        // These counts must be stored before any block is written, because the pages info writer
        // reads them at write time.
        _systemPageCount = adjustedSystemLayout.PageCount;
        _graphicsPageCount = graphicsLayout.PageCount;

        byte[] systemData = new byte[adjustedSystemLayout.Size];
        byte[] graphicsData = new byte[graphicsLayout.Size];

        foreach (ResourceBlock block in _system)
        {
            WriteBlock(block, systemData);
        }

        foreach (ResourceBlock block in _graphics)
        {
            WriteBlock(block, graphicsData);
        }

        (uint extraSystem, uint extraGraphics) = ResourceFlags.SplitVersion(version);
        // Bits 28 and up carry the part of the version that SplitVersion returns.
        uint system = adjustedSystemLayout.Flags | (extraSystem << 28);
        uint graphics = graphicsLayout.Flags | (extraGraphics << 28);
        return new ResourceFile(version, system, graphics, systemData, graphicsData);
    }

    /// <summary>
    /// Serialises a resource as an RSC7 stream, deflate compressing both
    /// segments behind the fixed 16 byte header.
    /// </summary>
    public static byte[] ToRsc7(ResourceFile resource, CompressionLevel level = CompressionLevel.Optimal)
    {
        ArgumentNullException.ThrowIfNull(resource);

        using MemoryStream ms = new();
        Span<byte> header = stackalloc byte[StructureAlignment];
        // "RSC7"
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x37435352u);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)resource.Version);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], resource.SystemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], resource.GraphicsFlags);
        ms.Write(header);

        // The deflate stream must be disposed before ToArray so its final block reaches the memory
        // stream; leaveOpen keeps that stream usable.
        using (DeflateStream deflate = new(ms, level, leaveOpen: true))
        {
            deflate.Write(resource.SystemData);
            deflate.Write(resource.GraphicsData);
        }

        return ms.ToArray();
    }

    private ResourceSegmentLayout LayoutSystem(int maxPages) =>
        Layout(_system, hasRoot: true, maxPages);

    private static ResourceSegmentLayout Layout(List<ResourceBlock> blocks, bool hasRoot, int maxPages) => ResourcePageLayout.Compute(blocks.Select(b => (long)b.Length).ToArray(), blocks.Select(b => b.Alignment).ToArray(), hasRoot, maxPages);

    private static void Apply(List<ResourceBlock> blocks, ResourceSegmentLayout layout)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            // Offsets follow the block order that Layout was given.
            blocks[i].Offset = layout.Offsets[i];
        }
    }

    private static void WriteBlock(ResourceBlock block, byte[] segment)
    {
        // Zero-length blocks never run their writer.
        if (block.Length == 0)
        {
            return;
        }

        // The checked cast throws if an offset does not fit in an int.
        block.Write(segment.AsSpan(checked((int)block.Offset), block.Length));
    }
}
