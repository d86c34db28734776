/*
 * Parses a texture header out of a resource, optionally copies its pixel bytes, and holds the
 * result as an immutable object whose mip helpers assume a tightly packed chain with level 0
 * first. Four readers handle the base 144-byte, gen9 128-byte, RDR2 176-byte and GTA IV 80/76-byte
 * layouts. Each one checks the pointer and header range and reads little-endian fields. It rejects
 * dimensions above TextureFormats.MaxDimension, resolves a name, clamps the mip count and then
 * hands pixel copying to ReadPixelData or, for RDR2, Rdr2Layout.Unpack. WithName and WithMetadata
 * produce altered copies that share the same Data array.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.InteropServices;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;

namespace RPFView.Textures;

/// <summary>
/// Name is required, so every object initializer must set it. The other properties default to zero
/// or false, except Depth and MipLevels, which default to 1.
/// </summary>
public sealed class GameTexture
{
    /// <summary>
    /// Number of header bytes ReadCore validates and spans. Its furthest field is the data pointer
    /// at 112..119, which lies inside this range.
    /// </summary>
    public const int StructureSize = 144;
    public const int BaseStructureSize = 80;

    // Shared by both the base and the gen9 header layouts.
    private const int NamePointerOffset = 40;

    /// <summary>
    /// Upper bound handed to ReadString when a name is read through TryReadString.
    /// </summary>
    private const int MaxNameLength = 256;
    /// <summary>
    /// One GiB cap on the summed mip sizes. ReadPixelData throws only when mip 0 alone exceeds it
    /// and otherwise drops the trailing mips. Unpack instead returns null with the truncated flag
    /// set.
    /// </summary>
    private const long MaxDataSize = 1024L * 1024L * 1024L;
    /// <summary>
    /// How far the expected size may exceed the bytes left in the segment before ReadPixelData
    /// gives up. Below this gap, the missing tail is left zeroed and the texture is marked
    /// truncated.
    /// </summary>
    private const long MaxPaddingSize = 16L * 1024L * 1024L;

    // Gen9 header: same leading fields as the base header, then the pointer/mip fields shift.
    public const int Gen9StructureSize = 128;
    /// <summary>
    /// ReadGen9Core copies pixel data only for this tile mode. Any other mode leaves Data null.
    /// </summary>
    private const byte Gen9LinearTileMode = 0xFF;

    /// <summary>
    /// Bytes ReadRdr2Core validates. The fields it reads all lie in the first 64 bytes.
    /// </summary>
    public const int Rdr2StructureSize = 176;

    // GTA IV header (80 bytes).
    public const int Gta4StructureSize = 80;

    /// <summary>
    /// Recomputes NameHash with Jenkins so the hash matches the new name. The name is validated
    /// first, so an invalid name throws before any copy is made.
    /// </summary>
    public GameTexture WithName(string name)
    {
        TextureDictionaryWriter.ValidateName(name, nameof(name));
        // IsGta4 is copied along with the other format flags.
        return new GameTexture
        {
            Name = name,
            NameHash = Jenkins.Hash(name),
            Width = Width,
            Height = Height,
            Depth = Depth,
            MipLevels = MipLevels,
            Stride = Stride,
            Format = Format,
            RawFormat = RawFormat,
            IsGen9 = IsGen9,
            IsRdr2 = IsRdr2,
            IsGta4 = IsGta4,
            Data = Data,
            IsDataTruncated = IsDataTruncated,
            Metadata = Metadata
        };
    }

    /// <summary>
    /// Unlike WithName, this keeps Name and NameHash unchanged and runs no validation.
    /// </summary>
    public GameTexture WithMetadata(TextureMetadata metadata)
    {
        // Data is shared with the original, not copied; IsGta4 is copied with the other format flags.
        return new GameTexture
        {
            Name = Name,
            NameHash = NameHash,
            Width = Width,
            Height = Height,
            Depth = Depth,
            MipLevels = MipLevels,
            Stride = Stride,
            Format = Format,
            RawFormat = RawFormat,
            IsGen9 = IsGen9,
            IsRdr2 = IsRdr2,
            IsGta4 = IsGta4,
            Data = Data,
            IsDataTruncated = IsDataTruncated,
            Metadata = metadata
        };
    }

    public required string Name { get; init; }
    /// <summary>
    /// Jenkins hash of the name read from the header. When that name was unusable, it is the
    /// caller's fallbackHash instead, which can be 0.
    /// </summary>
    public uint NameHash { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Depth { get; init; } = 1;
    public int MipLevels { get; init; } = 1;
    /// <summary>
    /// Read from the header for the base and GTA IV layouts. For gen9 and RDR2 it is derived from
    /// the format and width.
    /// </summary>
    public int Stride { get; init; }
    public TextureFormat Format { get; init; }
    /// <summary>
    /// The value before mapping to TextureFormat. For gen9 and RDR2 it is the single DXGI format
    /// byte, which FormatName needs to name formats that map to Unknown.
    /// </summary>
    public uint RawFormat { get; init; }
    public bool IsGen9 { get; init; }

    // Red Dead Redemption 2: gen9-style header, but the pixel data is stored tiled rather than linear.
    public bool IsRdr2 { get; init; }

    // GTA IV 80-byte texture header.
    public bool IsGta4 { get; init; }
    /// <summary>
    /// Tight mip chain, level 0 first, in the order GetMipOffset assumes. It is null when reading
    /// was skipped or abandoned.
    /// </summary>
    public byte[]? Data { get; init; }
    /// <summary>
    /// True when fewer source bytes existed than the layout needed, with the missing bytes left as
    /// zero. It can be true while Data is null.
    /// </summary>
    public bool IsDataTruncated { get; init; }
    /// <summary>
    /// The attribute lets callers use Data without a null check after HasData returns true. An
    /// empty array counts as no data.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Data))]
    public bool HasData => Data is { Length: > 0 };
    /// <summary>
    /// RDR2 textures also set IsGen9, so they get DXGI names too.
    /// </summary>
    public string FormatName => IsGen9 ? TextureFormats.GetDxgiName(Format, RawFormat) : TextureFormats.GetName(Format, RawFormat);

    /// <summary>
    /// Sums GetMipSizeLong over every level, treating a MipLevels of 0 as 1. The sum is a long so
    /// that large textures don't overflow; compare it with Data.Length to spot short buffers.
    /// </summary>
    public long ExpectedDataSize
    {
        get
        {
            long total = 0;
            int mips = Math.Max(1, MipLevels);
            for (int level = 0; level < mips; level++)
                total += GetMipSizeLong(level);
            return total;
        }
    }

    public int GetMipWidth(int level)
    {
        ValidateLevel(level);
        return TextureFormats.MipDimension(Width, level);
    }

    public int GetMipHeight(int level)
    {
        ValidateLevel(level);
        return TextureFormats.MipDimension(Height, level);
    }

    /// <summary>
    /// Adds the sizes of all lower levels, so level 2 starts at size(0)+size(1). The checked cast
    /// throws OverflowException once the offset passes int.MaxValue.
    /// </summary>
    public int GetMipOffset(int level)
    {
        ValidateLevel(level);
        long offset = 0;
        for (int i = 0; i < level; i++)
            offset += GetMipSizeLong(i);
        return checked((int)offset);
    }

    /// <summary>
    /// Also throws OverflowException from the checked cast when a single level exceeds int.MaxValue
    /// bytes.
    /// </summary>
    public int GetMipSize(int level)
    {
        ValidateLevel(level);
        return checked((int)GetMipSizeLong(level));
    }

    /// <summary>
    /// Surface size of the level's width and height, times the level's slice count. Depth is
    /// clamped to at least 1 both before and after MipDimension, so a 2D texture counts one slice
    /// at every level.
    /// </summary>
    private long GetMipSizeLong(int level)
    {
        long surface = TextureFormats.GetSurfaceSize(Format, TextureFormats.MipDimension(Width, level), TextureFormats.MipDimension(Height, level));
        int depth = Math.Max(1, TextureFormats.MipDimension(Math.Max(1, Depth), level));
        return surface * depth;
    }

    /// <summary>
    /// A MipLevels of 0 is treated as 1, so level 0 is always accepted.
    /// </summary>
    private void ValidateLevel(int level)
    {
        if (level < 0 || level >= Math.Max(1, MipLevels))
            throw new ArgumentOutOfRangeException(nameof(level), level, $"Mip level must be between 0 and {Math.Max(1, MipLevels) - 1}.");
    }

    public override string ToString() => $"{Name} ({Width}x{Height}, {FormatName}, {MipLevels} mips)";

    public TextureMetadata? Metadata { get; init; }

    /// <summary>
    /// Uses only the base 144-byte layout with fallbackHash 0, so an unreadable name becomes
    /// "texture_" plus the pointer in hex.
    /// </summary>
    public static GameTexture Read(ResourceReader reader, ulong pointer, bool readData = true)
        => ReadCore(reader, pointer, readData, 0);

    // Reads either the gen9 header layout or the base header layout.
    public static GameTexture Read(ResourceReader reader, ulong pointer, bool readData, bool gen9)
        => gen9 ? ReadGen9Core(reader, pointer, readData, 0) : ReadCore(reader, pointer, readData, 0);

    /// <summary>
    /// Just the texture's name from its header. Returns null if the name isn't present/readable.
    /// </summary>
    public static string? ReadName(ResourceReader reader, ulong pointer)
    {
        // Applies the same 32-bit pointer limit the header readers use. GTA IV headers keep a
        // 32-bit name pointer at offset 20, which this method does not read.
        if (reader is null || pointer == 0 || pointer > uint.MaxValue)
            return null;

        // Only the 8 name-pointer bytes must be readable, not a full header.
        if (!reader.IsValid(pointer + NamePointerOffset, sizeof(ulong)))
            return null;

        return TryReadString(reader, reader.ReadUInt64(pointer + NamePointerOffset));
    }

    internal static GameTexture ReadCore(ResourceReader reader, ulong pointer, bool readData, uint fallbackHash)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Validating the whole 144-byte range up front keeps every fixed-offset read below inside
        // the span.
        if (pointer > uint.MaxValue || !reader.IsValid(pointer, StructureSize))
            throw new ResourceFormatException($"Invalid texture pointer 0x{pointer:X}.");

        ReadOnlySpan<byte> header = reader.GetSpan(pointer, StructureSize);
        ulong namePointer = BinaryPrimitives.ReadUInt64LittleEndian(header[NamePointerOffset..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(header[80..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(header[82..]);
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(header[84..]);
        int stride = BinaryPrimitives.ReadUInt16LittleEndian(header[86..]);
        uint rawFormat = BinaryPrimitives.ReadUInt32LittleEndian(header[88..]);
        // The mip count is the single byte at 93.
        int levels = header[93];
        ulong dataPointer = BinaryPrimitives.ReadUInt64LittleEndian(header[112..]);

        // Fields are unsigned 16-bit, so only the upper bound needs checking. A zero width or
        // height passes here but later skips the pixel read.
        if (width > TextureFormats.MaxDimension || height > TextureFormats.MaxDimension || depth > TextureFormats.MaxDimension)
            throw new ResourceFormatException($"Texture at 0x{pointer:X} has invalid dimensions {width}x{height}x{depth}.");

        string? name = TryReadString(reader, namePointer);
        // A usable name is hashed. Otherwise the caller's fallbackHash is kept and the name is
        // resolved from it, or synthesised from the pointer when it is 0: pointer 0x1230 gives
        // "texture_00001230" with hash 0.
        uint nameHash = string.IsNullOrEmpty(name) ? fallbackHash : Jenkins.Hash(name!);
        if (string.IsNullOrEmpty(name))
            name = fallbackHash == 0 ? $"texture_{pointer:X8}" : HashNames.Shared.Resolve(fallbackHash);

        // A stored depth of 0 is treated as a single slice.
        depth = Math.Max(1, depth);
        int maximumLevels = TextureFormats.GetMaxMipLevels(width, height);
        // A stored count of 0 becomes 1, and a count above GetMaxMipLevels is lowered to it. If
        // GetMaxMipLevels returns 0, the count becomes 1.
        levels = maximumLevels == 0 ? 1 : Math.Clamp(levels, 1, maximumLevels);

        TextureFormat format = TextureFormats.FromRaw(rawFormat);
        byte[]? data = null;
        bool truncated = false;
        // ReadPixelData may lower levels by ref when the size cap is hit, so MipLevels always
        // describes what was allocated.
        if (readData && format != TextureFormat.Unknown && width > 0 && height > 0 && dataPointer != 0)
            (data, truncated) = ReadPixelData(reader, dataPointer, format, width, height, depth, ref levels);

        // Metadata is parsed from the same 144-byte header span.
        return new GameTexture
        {
            Name = name,
            NameHash = nameHash,
            Width = width,
            Height = height,
            Depth = depth,
            MipLevels = levels,
            Stride = stride,
            Format = format,
            RawFormat = rawFormat,
            Data = data,
            IsDataTruncated = truncated,
            Metadata = TextureMetadata.FromHeader(header)
        };
    }

    // Gen9 header: dimensions at 24, DXGI format byte at 31, tile mode at 32, mip count at 34,
    // name/data pointers at 40/56. Pixel data is only read when the tile mode is linear.
    internal static GameTexture ReadGen9Core(ResourceReader reader, ulong pointer, bool readData, uint fallbackHash)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (pointer > uint.MaxValue || !reader.IsValid(pointer, Gen9StructureSize))
            throw new ResourceFormatException($"Invalid texture pointer 0x{pointer:X}.");

        ReadOnlySpan<byte> header = reader.GetSpan(pointer, Gen9StructureSize);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(header[24..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(header[26..]);
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
        // Only one byte holds the format, and it is mapped with FromDxgi rather than FromRaw.
        uint rawFormat = header[31]; // DXGI format
        byte tileMode = header[32];
        int levels = header[34];
        ulong namePointer = BinaryPrimitives.ReadUInt64LittleEndian(header[NamePointerOffset..]);
        ulong dataPointer = BinaryPrimitives.ReadUInt64LittleEndian(header[56..]);

        if (width > TextureFormats.MaxDimension || height > TextureFormats.MaxDimension || depth > TextureFormats.MaxDimension)
            throw new ResourceFormatException($"Texture at 0x{pointer:X} has invalid dimensions {width}x{height}x{depth}.");

        string? name = TryReadString(reader, namePointer);
        uint nameHash = string.IsNullOrEmpty(name) ? fallbackHash : Jenkins.Hash(name!);
        if (string.IsNullOrEmpty(name))
            name = fallbackHash == 0 ? $"texture_{pointer:X8}" : HashNames.Shared.Resolve(fallbackHash);

        depth = Math.Max(1, depth);
        int maximumLevels = TextureFormats.GetMaxMipLevels(width, height);
        levels = maximumLevels == 0 ? 1 : Math.Clamp(levels, 1, maximumLevels);

        TextureFormat format = TextureFormats.FromDxgi(rawFormat);
        byte[]? data = null;
        bool truncated = false;
        // Besides the base-layout conditions, tiled (non-linear) gen9 data is skipped entirely and
        // Data stays null.
        if (readData && format != TextureFormat.Unknown && tileMode == Gen9LinearTileMode && width > 0 && height > 0 && dataPointer != 0)
            (data, truncated) = ReadPixelData(reader, dataPointer, format, width, height, depth, ref levels);

        // The gen9 header is not read for stride; it is computed from format and width.
        return new GameTexture
        {
            Name = name,
            NameHash = nameHash,
            Width = width,
            Height = height,
            Depth = depth,
            MipLevels = levels,
            Stride = TextureFormats.GetStride(format, width),
            Format = format,
            RawFormat = rawFormat,
            IsGen9 = true,
            Data = data,
            IsDataTruncated = truncated,
            Metadata = TextureMetadata.FromGen9Header(header)
        };
    }

    // RDR2 header: the fields sit at the gen9 offsets in a 176-byte header; the stored data size is
    // dword[2]*dword[3] at 8/12. The pixel data is tiled (see Rdr2Layout); when the tiled layout doesn't
    // match the stored size, only the first mip is read.
    internal static GameTexture ReadRdr2Core(ResourceReader reader, ulong pointer, bool readData, uint fallbackHash)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (pointer > uint.MaxValue || !reader.IsValid(pointer, Rdr2StructureSize))
            throw new ResourceFormatException($"Invalid texture pointer 0x{pointer:X}.");

        ReadOnlySpan<byte> header = reader.GetSpan(pointer, Rdr2StructureSize);
        // Two 32-bit dwords are multiplied as long so the product cannot overflow. The result is
        // checked against Rdr2Layout.TotalSize.
        long totalSize = (long)BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) * BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(header[24..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(header[26..]);
        // Depth is clamped before the dimension check and before Rdr2Layout sees it.
        int depth = Math.Max(1, (int)BinaryPrimitives.ReadUInt16LittleEndian(header[28..]));
        uint rawFormat = header[31];
        int levels = header[34];
        ulong namePointer = BinaryPrimitives.ReadUInt64LittleEndian(header[NamePointerOffset..]);
        ulong dataPointer = BinaryPrimitives.ReadUInt64LittleEndian(header[56..]);
        if (width > TextureFormats.MaxDimension || height > TextureFormats.MaxDimension || depth > TextureFormats.MaxDimension)
            throw new ResourceFormatException($"Texture at 0x{pointer:X} has invalid dimensions {width}x{height}x{depth}.");

        string? name = TryReadString(reader, namePointer);
        uint nameHash = string.IsNullOrEmpty(name) ? fallbackHash : Jenkins.Hash(name!);
        if (string.IsNullOrEmpty(name))
            name = fallbackHash == 0 ? $"texture_{pointer:X8}" : HashNames.Shared.Resolve(fallbackHash);

        int maximumLevels = TextureFormats.GetMaxMipLevels(width, height);
        // Clamped like the other readers. The layout below still receives the raw header byte,
        // because padding and TotalSize depend on how many mips are stored, not how many are kept.
        levels = maximumLevels == 0 ? 1 : Math.Clamp(levels, 1, maximumLevels);

        TextureFormat format = TextureFormats.FromDxgi(rawFormat);
        byte[]? data = null;
        bool truncated = false;
        if (readData && format != TextureFormat.Unknown && width > 0 && height > 0 && dataPointer != 0)
        {
            // TotalSize walks every stored mip at padded dimensions. If it disagrees with the
            // header's size, only mip 0 is copied, since its position at offset 0 does not depend
            // on the other mips' padding.
            var tiled = new Rdr2Layout(format, width, height, depth, header[34]);
            if (tiled.TotalSize != totalSize)
                levels = 1;
            (data, truncated) = tiled.Unpack(reader, dataPointer, levels);
        }

        // No Metadata is parsed here. IsGen9 is set alongside IsRdr2 so FormatName uses DXGI
        // names.
        return new GameTexture
        {
            Name = name,
            NameHash = nameHash,
            Width = width,
            Height = height,
            Depth = depth,
            MipLevels = levels,
            Stride = TextureFormats.GetStride(format, width),
            Format = format,
            RawFormat = rawFormat,
            IsGen9 = true,
            IsRdr2 = true,
            Data = data,
            IsDataTruncated = truncated
        };
    }

    /// <summary>
    /// First sizes the chain level by level. If adding a level would pass MaxDataSize, levels is
    /// cut to the count that fit; for example, mips 0 and 1 fit but 2 doesn't, so levels becomes 2.
    /// It then compares the size with the bytes left in the pointer's segment.
    /// </summary>
    private static (byte[]? data, bool dataTruncated) ReadPixelData(ResourceReader reader, ulong dataPointer, TextureFormat format, int width, int height, int depth, ref int levels)
    {
        long estimatedSize = 0;
        for (int level = 0; level < levels; level++)
        {
            long surface = TextureFormats.GetSurfaceSize(format, TextureFormats.MipDimension(width, level), TextureFormats.MipDimension(height, level));
            long mipSize = surface * TextureFormats.MipDimension(depth, level);
            if (estimatedSize + mipSize > MaxDataSize)
            {
                if (level == 0)
                    throw new ResourceFormatException($"Texture data size exceeds {MaxDataSize} bytes.");
                levels = level;
                break;
            }
            estimatedSize += mipSize;
        }

        int availableBytes = GetAvailableBytes(reader, dataPointer);
        // With no source bytes or a zero-size chain, nothing is allocated. The result counts as
        // truncated only if some data was expected.
        if (availableBytes <= 0 || estimatedSize <= 0)
            return (null, estimatedSize > 0);

        // A source more than MaxPaddingSize short of the chain is abandoned rather than
        // zero-filled.
        if (estimatedSize - availableBytes > MaxPaddingSize)
            return (null, true);

        // The full chain is allocated and whatever exists is copied. With 1000 bytes expected and
        // 600 available, the last 400 stay zero and truncated is true. The size is at most
        // MaxDataSize, so the int cast holds.
        byte[] data = new byte[estimatedSize];
        int copySize = (int)Math.Min(estimatedSize, availableBytes);
        reader.GetSpan(dataPointer, copySize).CopyTo(data);
        return (data, copySize < estimatedSize);
    }

    /// <summary>
    /// The top four bits of the pointer pick the system or graphics segment and the low 28 bits are
    /// the offset. A pointer with the SystemBase bits and offset 0x100, against a 0x1000-byte
    /// system segment, yields 0xF00. Any other base yields 0.
    /// </summary>
    private static int GetAvailableBytes(ResourceReader reader, ulong pointer)
    {
        if (pointer > uint.MaxValue)
            return 0;

        ulong @base = pointer & 0xF0000000UL;
        long offset = (long)(pointer & 0x0FFFFFFFUL);
        byte[] segment = @base switch
        {
            ResourceReader.SystemBase => reader.File.SystemData,
            ResourceReader.GraphicsBase => reader.File.GraphicsData,
            _ => []
        };
        return offset >= segment.Length ? 0 : (int)(segment.Length - offset);
    }

    /// <summary>
    /// Strings that are empty or contain control characters or U+FFFD replacement characters return
    /// null, so unreadable bytes fall back to the hash or pointer name instead of becoming a
    /// texture name.
    /// </summary>
    private static string? TryReadString(ResourceReader reader, ulong pointer)
    {
        if (pointer == 0 || pointer > uint.MaxValue || !reader.IsValid(pointer, 1))
            return null;

        string? value = reader.ReadString(pointer, MaxNameLength);
        if (string.IsNullOrEmpty(value))
            return null;

        foreach (char c in value)
            if (char.IsControl(c) || c == '\uFFFD')
                return null;

        return value;
    }

    /// <summary>
    /// Describes how RDR2 stores each mip as rows padded out to whole tiles. Unpack uses it to copy
    /// out the visible region, and TotalSize uses it to check it against the header's stored size.
    /// </summary>
    internal readonly struct Rdr2Layout
    {
        private readonly TextureFormat _format;
        private readonly int _width;
        private readonly int _height;
        private readonly int _depth;
        /// <summary>
        /// At least 1. It decides padding and how many levels TotalSize counts, independent of the
        /// level count Unpack is given.
        /// </summary>
        private readonly int _storedMips;
        private readonly int _layoutWidth;
        private readonly int _layoutHeight;
        private readonly int _layoutDepth;
        /// <summary>
        /// Bytes per 4x4 block for compressed formats, or per texel otherwise, taken as the surface
        /// size of a 1x1 image.
        /// </summary>
        private readonly int _bytesPerBlock;
        /// <summary>
        /// Tile width and height are measured in blocks, or texels when uncompressed, not in bytes.
        /// </summary>
        private readonly int _tileWidth;
        private readonly int _tileHeight;
        private readonly bool _isBlockCompressed;

        public Rdr2Layout(TextureFormat format, int width, int height, int depth, int storedMips)
        {
            _format = format;
            _width = width;
            _height = height;
            _depth = Math.Max(1, depth);
            _storedMips = Math.Max(1, storedMips);
            // Mip 0 of a multi-mip texture is padded to the next power of two in width, height and depth.
            // Single-mip textures are stored tight.
            bool padded = _storedMips > 1;
            // A multi-mip width of 300 becomes 512, while a single-mip width stays 300. The
            // Math.Max keeps a zero width from rounding to 0.
            _layoutWidth = padded ? (int)BitOperations.RoundUpToPowerOf2((uint)Math.Max(1, width)) : width;
            _layoutHeight = padded ? (int)BitOperations.RoundUpToPowerOf2((uint)Math.Max(1, height)) : height;
            _layoutDepth = padded ? (int)BitOperations.RoundUpToPowerOf2((uint)_depth) : _depth;
            _isBlockCompressed = TextureFormats.IsBlockCompressed(format);
            _bytesPerBlock = _isBlockCompressed ? TextureFormats.GetBlockSize(format) : (int)TextureFormats.GetSurfaceSize(format, 1, 1);
            if (_isBlockCompressed)
            {
                // Eight 4x4 blocks each way, so a compressed tile covers 32x32 texels.
                _tileWidth = 8;
                _tileHeight = 8;
            }
            else
            {
                // Uncompressed layouts: the fewer bytes a texel occupies, the more texels a 256-byte
                // tile spans to compensate.
                (_tileWidth, _tileHeight) = _bytesPerBlock switch { 1 => (16, 16), 2 => (16, 8), 4 => (8, 8), 8 => (8, 4), _ => (4, 4) };
            }
        }

        /// <summary>
        /// Compressed sizes round up to whole 4-texel blocks, so 10 pixels need 3 blocks. Both
        /// branches return at least 1.
        /// </summary>
        private int Blocks(int pixels) => !_isBlockCompressed ? Math.Max(1, pixels) : Math.Max(1, (pixels + 3) / 4);

        /// <summary>
        /// Rounds up to a multiple, e.g. Align(3, 8) is 8 and Align(16, 8) stays 16.
        /// </summary>
        private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

        /// <summary>Width-in-bytes and height-in-rows of mip <paramref name="level"/>, each padded to a whole number of tiles.</summary>
        private (int storedWidthInBytes, int storedHeight) Padded(int level)
        {
            // Shifts the padded layout size rather than the real size. On a 512-wide compressed
            // layout, level 8 has 2 pixels, which is 1 block, padded to a full 8-block tile.
            int rowBlocks = Blocks(Math.Max(1, _layoutWidth >> level));
            int rows = Blocks(Math.Max(1, _layoutHeight >> level));
            return (Align(rowBlocks, _tileWidth) * _bytesPerBlock, Align(rows, _tileHeight));
        }

        /// <summary>The total stored size of every mip the layout covers — used to confirm the tiled layout describes the data actually present.</summary>
        public long TotalSize
        {
            get
            {
                long total = 0;
                for (int level = 0; level < _storedMips; level++)
                {
                    var (storedWidthInBytes, storedHeight) = Padded(level);
                    // Every level is counted at the full padded layout depth, not a halved depth,
                    // and Unpack advances by the same amount.
                    total += (long)storedWidthInBytes * storedHeight * _layoutDepth;
                }
                return total;
            }
        }

        /// <summary>Copies each mip's visible (unpadded) region out of the tiled block stream into a tight, row-major buffer.</summary>
        public (byte[]? data, bool dataTruncated) Unpack(ResourceReader reader, ulong dataPointer, int levels)
        {
            // The output size is computed from the real, unpadded dimensions, giving the same
            // tight chain that GetMipOffset and GetMipSize describe.
            long required = 0;
            for (int level = 0; level < levels; level++)
                required += TextureFormats.GetSurfaceSize(_format, TextureFormats.MipDimension(_width, level), TextureFormats.MipDimension(_height, level))
                    * TextureFormats.MipDimension(_depth, level);
            if (required <= 0 || required > MaxDataSize)
                return (null, required > 0);

            int availableBytes = GetAvailableBytes(reader, dataPointer);
            if (availableBytes <= 0)
                return (null, true);
            // The source spans everything left in the segment, so rows beyond it are detected per
            // row rather than failing the whole copy.
            var source = reader.GetSpan(dataPointer, availableBytes);
            var data = new byte[required];
            bool truncated = false;
            long tiledOffset = 0, tightOffset = 0;
            for (int level = 0; level < levels; level++)
            {
                var (storedWidthInBytes, storedHeight) = Padded(level);
                int visibleRowBytes = Blocks(TextureFormats.MipDimension(_width, level)) * _bytesPerBlock;
                int visibleRows = Blocks(TextureFormats.MipDimension(_height, level));
                int depth = TextureFormats.MipDimension(_depth, level);
                for (int zIndex = 0; zIndex < depth; zIndex++)
                {
                    for (int row = 0; row < visibleRows; row++)
                    {
                        // Each slice occupies storedHeight rows of storedWidthInBytes within its
                        // level. With 1024-byte rows and 128 stored rows, slice 1 row 3 starts at
                        // tiledOffset + 131*1024.
                        long rowStart = tiledOffset + ((long)zIndex * storedHeight + row) * storedWidthInBytes;
                        // The write position still advances past a missing row, so later rows and
                        // mips keep their correct places in the tight buffer.
                        if (rowStart + visibleRowBytes > source.Length)
                            truncated = true; // leave this row zeroed
                        else
                            source.Slice((int)rowStart, visibleRowBytes).CopyTo(data.AsSpan((int)tightOffset));
                        tightOffset += visibleRowBytes;
                    }
                }
                // Skips the level's whole padded footprint, matching the amount TotalSize counts.
                tiledOffset += (long)storedWidthInBytes * storedHeight * _layoutDepth;
            }
            return (data, truncated);
        }
    }

    // GTA IV 80-byte texture header.
    internal static GameTexture ReadGta4Core(ResourceReader reader, ulong pointer, bool readData, uint fallbackHash, bool type7 = false)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // The type7 variant validates only 76 bytes and takes its data pointer from 68 instead of
        // 72. Both pointers are 32-bit here.
        int need = type7 ? 76 : Gta4StructureSize;
        if (pointer > uint.MaxValue || !reader.IsValid(pointer, need))
            throw new ResourceFormatException($"Invalid texture pointer 0x{pointer:X}.");

        ReadOnlySpan<byte> header = reader.GetSpan(pointer, need);
        ulong namePointer = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
        uint rawFormat = BinaryPrimitives.ReadUInt32LittleEndian(header[32..]);
        int stride = BinaryPrimitives.ReadUInt16LittleEndian(header[36..]);
        int levels = header[39];
        ulong dataPointer = BinaryPrimitives.ReadUInt32LittleEndian(header[(type7 ? 68 : 72)..]);

        // This layout has no depth field, so only width and height are checked and the texture is
        // always a single slice.
        if (width > TextureFormats.MaxDimension || height > TextureFormats.MaxDimension)
            throw new ResourceFormatException($"Texture at 0x{pointer:X} has invalid dimensions {width}x{height}.");

        // The stored name is cleaned by Gta4Name before hashing, so NameHash is the hash of the
        // short name.
        string? name = Gta4Name(TryReadString(reader, namePointer));
        uint nameHash = string.IsNullOrEmpty(name) ? fallbackHash : Jenkins.Hash(name!);
        if (string.IsNullOrEmpty(name))
            name = fallbackHash == 0 ? $"texture_{pointer:X8}" : HashNames.Shared.Resolve(fallbackHash);

        int maximumLevels = TextureFormats.GetMaxMipLevels(width, height);
        levels = maximumLevels == 0 ? 1 : Math.Clamp(levels, 1, maximumLevels);

        TextureFormat format = TextureFormats.FromRaw(rawFormat);
        byte[]? data = null;
        bool truncated = false;
        if (readData && format != TextureFormat.Unknown && width > 0 && height > 0 && dataPointer != 0)
            (data, truncated) = ReadPixelData(reader, dataPointer, format, width, height, 1, ref levels);

        // No Metadata is parsed for GTA IV headers.
        return new GameTexture
        {
            Name = name,
            NameHash = nameHash,
            Width = width,
            Height = height,
            Depth = 1,
            MipLevels = levels,
            Stride = stride,
            Format = format,
            RawFormat = rawFormat,
            IsGta4 = true,
            Data = data,
            IsDataTruncated = truncated
        };
    }

    /// <summary>
    /// Keeps only the text after the last colon, drops leading slashes or backslashes, then removes
    /// a ".dds" ending in any case, so "mem:/road.DDS" gives "road". If nothing is left, as with
    /// "mem:/", the stored string is returned unchanged, as are null and empty input.
    /// </summary>
    public static string? Gta4Name(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
            return stored;
        string n = stored;
        int colon = n.LastIndexOf(':');
        if (colon >= 0)
            n = n[(colon + 1)..];
        n = n.TrimStart('/', '\\');
        if (n.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            n = n[..^4];
        return n.Length > 0 ? n : stored;
    }
}
