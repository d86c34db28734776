/*
 * Serializes in-memory textures into texture dictionary resources: GTA V Legacy or Enhanced (gen9)
 * dictionaries through ResourceBuilder and an RSC7 container, or GTA IV dictionaries laid out by
 * hand. Both paths first run Validate, which checks each texture with GetProblem or
 * GetGta4Problem, rejects repeated names and Jenkins hash collisions, and sorts the textures by
 * hash. The GTA V path adds blocks whose write callbacks read the pointers of blocks added after
 * them, so those callbacks must run only once BuildResource has placed every block. The GTA IV
 * path computes every offset itself, turns offsets into pointers by adding SystemBase or
 * GraphicsBase, and hands both buffers to Gta4Resource.Build.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using RPFView.Core.Archives;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Textures.Resources;

namespace RPFView.Textures;

/// <summary>
/// Builds GTA V ytd texture dictionaries from in-memory textures.
/// </summary>
public static class TextureDictionaryWriter
{
    // Virtual function table values written for these structures.
    internal const uint DictionaryVft = 0x40573510; // pgDictionary<grcTexture>
    internal const uint TextureVft = 0x40619668; // grcTextureD3D11 / grcTexturePC

    // Pixel buffers must start on a 256 byte boundary in the graphics segment.
    internal const int PixelDataAlignment = 256;

    /// <summary>
    /// GetNameProblem rejects names longer than this, counted in UTF-16 chars; the ASCII-only rule
    /// makes that also the byte count.
    /// </summary>
    public const int MaxNameLength = 0xff;

    /// <summary>
    /// The dictionary header callback fills offsets 0 to 63, and its second array header occupies
    /// bytes 48 to 63.
    /// </summary>
    private const int DictionarySize = 64;

    /// <summary>
    /// These Enhanced values replace DictionaryVft and TextureVft when gen9 is true; Gen9ViewVft is
    /// 64-bit and goes at offset 0x58 of each Enhanced texture header.
    /// </summary>
    internal const uint Gen9DictionaryVft = 0x4068C308;
    internal const uint Gen9TextureVft = 0x406B7940;
    internal const ulong Gen9ViewVft = 0x1406B77D8;

    private const uint Gta4DictionaryVft = 0x695384; // pgDictionary<grcTexturePC>
    private const uint Gta4TextureVft = 0x6B1D94;
    /// <summary>
    /// Header size and block map size together put the GTA IV hash array at offset 32 + 0x210 =
    /// 560.
    /// </summary>
    private const int Gta4DictionarySize = 32;
    private const int Gta4BlockMapSize = 0x210;
    private const int Gta4Alignment = 16;
    private const int Gta4PixelAlignment = 256;

    // Virtual address bases of the system and graphics segments in a GTA IV resource.
    private const uint SystemBase = 0x5000_0000;
    private const uint GraphicsBase = 0x6000_0000;

    /// <summary>
    /// Serializes textures into a standalone .ytd file: an RSC7 resource (version 13) with a pgDictionary root.
    /// </summary>
    public static byte[] Build(IEnumerable<GameTexture> textures)
    {
        // Writes the Legacy layout, because this overload passes gen9: false through
        // BuildResource.
        return ResourceBuilder.ToRsc7(BuildResource(textures), CompressionLevel.Optimal);
    }

    /// <summary>
    /// Serializes textures into a standalone .ytd file. Pass gen9: true to write a GTA V Enhanced dictionary.
    /// </summary>
    public static byte[] Build(IEnumerable<GameTexture> textures, bool gen9)
    {
        return ResourceBuilder.ToRsc7(BuildResource(textures, gen9), CompressionLevel.Optimal);
    }

    /// <summary>
    /// Builds the pgDictionary&lt;grcTexture&gt; resource without the RSC7 container.
    /// </summary>
    public static ResourceFile BuildResource(IEnumerable<GameTexture> textures)
    {
        return BuildResource(textures, false);
    }

    /// <summary>
    /// Builds the pgDictionary&lt;grcTexture&gt; resource without the RSC7 container.
    /// Pass gen9: true to write a GTA V Enhanced dictionary.
    /// </summary>
    public static ResourceFile BuildResource(IEnumerable<GameTexture> textures, bool gen9)
    {
        ArgumentNullException.ThrowIfNull(textures);

        List<GameTexture> list = textures.ToList();
        // Red Dead Redemption 2 textures are refused before any gen9 check, whichever dictionary
        // kind is requested.
        if (list.Any(t => t is { IsRdr2: true }))
            throw new NotSupportedException("RPFView cannot save Red Dead Redemption 2 texture dictionaries yet.");
        
        // An Enhanced dictionary accepts both kinds of texture, and GetProblem relaxes some checks
        // for Enhanced textures. A Legacy dictionary refuses Enhanced textures outright.
        if (!gen9)
            if (list.Any(t => t is { IsGen9: true }))
                throw new NotSupportedException("GTA V Enhanced textures cannot be saved into a GTA V Legacy texture dictionary.");
        
        // Validate throws on the first bad texture. The returned hash order fixes both the order
        // of the arrays and the order the blocks are laid out in.
        List<(GameTexture Texture, uint Hash)> sorted = Validate(list, gen9);
        var builder = new ResourceBuilder();

        // These locals are assigned after the callbacks that read them are registered. Each lambda
        // captures the variable rather than its current value, so it sees the final block when it
        // runs.
        ResourceBlock? hashes = null;
        ResourceBlock? pointers = null;
        var headers = new ResourceBlock[sorted.Count];
        var names = new ResourceBlock[sorted.Count];
        var pixels = new ResourceBlock[sorted.Count];
        ResourceBlock? pagesInfo = null;

        builder.Add(ResourceSegment.System, DictionarySize, ResourceBuilder.StructureAlignment, (_, span) =>
        {
            // Layout: vft at 0, 1 at +4, pages info pointer at +8, 1 at +24, hash array header at
            // +32, pointer array header at +48.
            BinaryPrimitives.WriteUInt32LittleEndian(span, gen9 ? Gen9DictionaryVft : DictionaryVft);
            BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 1);
            BinaryPrimitives.WriteUInt64LittleEndian(span[8..], pagesInfo!.Pointer);
            BinaryPrimitives.WriteUInt32LittleEndian(span[24..], 1);
            // With zero textures, hashes and pointers stay null, so both array headers get pointer
            // 0 and count 0.
            WriteArrayHeader(span[32..], hashes, sorted.Count);
            WriteArrayHeader(span[48..], pointers, sorted.Count);
        });
        
        pagesInfo = builder.AddPagesInfo();

        // No array blocks are allocated for an empty dictionary.
        if (sorted.Count > 0)
        {
            hashes = builder.Add(ResourceSegment.System, 4 * sorted.Count, ResourceBuilder.StructureAlignment, (_, span) =>
            {
                for (var i = 0; i < sorted.Count; i++)
                    BinaryPrimitives.WriteUInt32LittleEndian(span[(i * 4)..], sorted[i].Hash);
            });
            pointers = builder.Add(ResourceSegment.System, 8 * sorted.Count, ResourceBuilder.StructureAlignment, (_, span) =>
            {
                for (var i = 0; i < sorted.Count; i++)
                    BinaryPrimitives.WriteUInt64LittleEndian(span[(i * 8)..], headers[i].Pointer);
            });
        }

        for (var i = 0; i < sorted.Count; i++)
        {
            // A C# for loop has a single variable i, so lambdas capturing it would all see
            // sorted.Count at write time. The per-iteration copy gives each lambda its own index.
            var index = i;
            GameTexture texture = sorted[i].Texture;
            
            // The Enhanced header is 0x80 bytes and receives its own pointer, because it points
            // into itself at +0x58. The Legacy header is 0x90 bytes.
            headers[i] = gen9 ? builder.Add(ResourceSegment.System, 0x80, ResourceBuilder.StructureAlignment, (block, span) => WriteGen9TextureHeader(span, texture, block.Pointer, names[index].Pointer, pixels[index].Pointer))
                : builder.Add(ResourceSegment.System, 0x90, ResourceBuilder.StructureAlignment, (_, span) => WriteTextureHeader(span, texture, names[index].Pointer, pixels[index].Pointer));
            names[i] = builder.AddString(texture.Name);
            // Only the first ExpectedDataSize bytes are stored, and trailing bytes in Data are
            // dropped. GetProblem has already ensured Data is that long and that the size fits an
            // int.
            pixels[i] = builder.AddData(ResourceSegment.Graphics,texture.Data.AsMemory(0, (int)texture.ExpectedDataSize),
                PixelDataAlignment);
        }

        // The resource version follows the same gen9 choice as the vft values and header layouts.
        return builder.BuildResource(gen9 ? TextureDictionary.Gen9ResourceVersion : TextureDictionary.ResourceVersion);
    }

    /// <summary>
    /// Returns why a texture can't be written to a GTA V texture dictionary, or null when it can.
    /// </summary>
    public static string? GetProblem(GameTexture texture)
    {
        return GetProblem(texture, false);
    }

    /// <summary>
    /// Returns why a texture can't be written to a GTA V texture dictionary, or null when it can.
    /// Pass gen9: true to check Legacy uploads for GTA V Enhanced dictionaries.
    /// </summary>
    public static string? GetProblem(GameTexture texture, bool gen9)
    {
        ArgumentNullException.ThrowIfNull(texture);

        // Leading or trailing spaces are tolerated only when an Enhanced texture goes into an
        // Enhanced dictionary.
        string? nameProblem = GetNameProblem(texture.Name, gen9 && texture.IsGen9);
        if (nameProblem is not null)
            return nameProblem;

        // A format is refused when it is Unknown or maps to raw code 0: the DXGI code from
        // Gen9Format for Enhanced, or ToRaw for Legacy.
        if (texture.Format == TextureFormat.Unknown ||
            (gen9 ? Gen9Format(texture) : TextureFormats.ToRaw(texture.Format)) == 0)
            return $"Texture '{texture.Name}' uses an unsupported format ({texture.FormatName}).";

        // Each side and the depth must be between 1 and 0x4000 inclusive, so the 16-bit casts in
        // the header writers cannot overflow.
        if (texture.Width <= 0 || texture.Height <= 0 || texture.Width > 0x4000 || texture.Height > 0x4000 ||
            texture.Depth <= 0 || texture.Depth > 0x4000)
            return $"Texture '{texture.Name}' has an invalid size ({texture.Width}x{texture.Height}x{texture.Depth}).";

        // A depth of 0 or one above 0x4000 already failed with the size message, so only valid
        // depths other than 1 reach this volume-texture message.
        if (texture.Depth != 1)
            return
                $"Texture '{texture.Name}' is a volume texture (depth {texture.Depth}); texture dictionaries only hold 2D textures.";

        // For example, a 30x32 block-compressed texture is refused for a Legacy dictionary. It
        // passes for an Enhanced dictionary only when the texture is itself Enhanced.
        if (TextureFormats.IsBlockCompressed(texture.Format) && ((texture.Width % 4) != 0 || (texture.Height % 4) != 0))
        {
            // GTA V Enhanced textures may have sides that are not multiples of 4.
            if (!gen9 || !texture.IsGen9)
                return
                    $"Texture '{texture.Name}' is {texture.Width}x{texture.Height}; block-compressed textures need sides that are multiples of 4.";
        }

        int maxMips = TextureFormats.GetMaxMipLevels(texture.Width, texture.Height);
        if (texture.MipLevels < 1 || texture.MipLevels > maxMips)
            return $"Texture '{texture.Name}' has an invalid mip level count ({texture.MipLevels}; 1 to {maxMips} allowed).";

        if (!texture.HasData)
            return $"Texture '{texture.Name}' has no pixel data.";

        // The upper bound keeps the (int) casts of ExpectedDataSize in BuildResource and BuildGta4
        // in range.
        long dataSize = texture.ExpectedDataSize;
        if (dataSize <= 0 || dataSize > 0x3FFF_FFFF)
            return $"Texture '{texture.Name}' is too large.";

        // Data may be longer than needed; only the prefix is used.
        if (texture.Data.LongLength < dataSize)
            return
                $"Texture '{texture.Name}' has {texture.Data.LongLength:N0} bytes of pixel data; {dataSize:N0} are needed.";

        return null;
    }

    /// <summary>
    /// Returns why a texture name can't be stored, or null when it can.
    /// </summary>
    public static string? GetNameProblem(string? name)
    {
        return GetNameProblem(name, false);
    }

    /// <summary>
    /// Public callers always get allowOuterSpaces false; only GetProblem can pass true.
    /// </summary>
    private static string? GetNameProblem(string? name, bool allowOuterSpaces)
    {
        // This catches null, empty and whitespace-only names, so name is non-null from here on.
        if (string.IsNullOrWhiteSpace(name))
            return "The texture name is empty.";

        if (name.Length > MaxNameLength)
            return $"The texture name is longer than {MaxNameLength} characters.";

        // Only characters from space (0x20) to tilde (0x7E) pass.
        foreach (char c in name)
            if (c is < ' ' or > '~')
                return $"The texture name '{name}' contains a character that is not printable ASCII.";

        // For example, " rock" or "rock " fails, while "ro ck" passes.
        if (!allowOuterSpaces && name != name.Trim())
            return $"The texture name '{name}' starts or ends with a space.";

        return null;
    }

    /// <summary>
    /// Applies the strict rules, with outer spaces never allowed, and reports the problem as an
    /// ArgumentException naming the parameter.
    /// </summary>
    internal static void ValidateName(string? name, string parameter)
    {
        string? problem = GetNameProblem(name);
        if (problem is not null)
            throw new ArgumentException(problem, parameter);
    }

    private static List<(GameTexture Texture, uint Hash)> Validate(List<GameTexture> textures, bool gen9 = false)
    {
        // The 0xffff limit matches the ushort casts of count in WriteArrayHeader and
        // WriteGta4Array.
        if (textures.Count > 0xffff)
            throw new ArgumentException($"A texture dictionary can hold at most {ushort.MaxValue} textures.");

        // Names are compared ignoring case, so "Rock" and "rock" count as a repeat. Hashes are
        // keyed exactly, so two different names with equal Jenkins hashes are refused.
        var names = new Dictionary<string, GameTexture>(StringComparer.OrdinalIgnoreCase);
        var hashes = new Dictionary<uint, GameTexture>();
        var result = new List<(GameTexture Texture, uint Hash)>(textures.Count);

        foreach (GameTexture texture in textures)
        {
            // BuildGta4 skips nulls in its own pre-check, so a null in its list is caught here
            // instead.
            if (texture == null)
                throw new ArgumentException("The texture list contains null.");

            string? problem = GetProblem(texture, gen9);
            if (problem is not null)
                throw new ArgumentException(problem);

            if (!names.TryAdd(texture.Name, texture))
                throw new ArgumentException($"The texture name '{texture.Name}' is used more than once.");

            uint hash = Jenkins.Hash(texture.Name);
            if (!hashes.TryAdd(hash, texture))
                throw new ArgumentException(
                    $"The texture names '{hashes[hash].Name}' and '{texture.Name}' have the same hash (0x{hash:X8}); rename one of them.");

            result.Add((texture, hash));
        }

        // Hashes are unique after the checks above, so this ascending order is fully determined by
        // the names.
        result.Sort((a, b) => a.Hash.CompareTo(b.Hash));
        return result;
    }

    /// <summary>
    /// A larger stored pitch is kept only when the texture has metadata and the pitch fits 16 bits;
    /// otherwise the pitch computed from format and width is used.
    /// </summary>
    internal static int GetStride(GameTexture texture)
    {
        int calculated = TextureFormats.GetStride(texture.Format, texture.Width);

        // An imported texture's pitch can be padded (e.g. 3840 bytes for a 960 pixel DXT1 row).
        if (texture.Metadata is not null &&
            texture.Stride > calculated &&
            texture.Stride <= 0xffff)
        {
            return texture.Stride;
        }

        return calculated;
    }

    /// <summary>
    /// Writes a 12-byte array header: a 64-bit pointer (0 when block is null), then the count twice
    /// as 16-bit values.
    /// </summary>
    private static void WriteArrayHeader(Span<byte> span, ResourceBlock? block, int count)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(span, block?.Pointer ?? 0);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], (ushort)count);
    }

    private static void WriteTextureHeader(Span<byte> span, GameTexture texture, ulong namePointer, ulong dataPointer)
    {
        // Textures without metadata get values derived from their name.
        TextureMetadata metadata = texture.Metadata ?? TextureMetadata.ForName(texture.Name);

        BinaryPrimitives.WriteUInt32LittleEndian(span[0x00..], TextureVft);
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x04..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(span[40..], namePointer);
        BinaryPrimitives.WriteUInt16LittleEndian(span[48..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[50..], metadata.ConversionFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x40..], metadata.UsageData);
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x48..], metadata.ExtraFlags);
        BinaryPrimitives.WriteUInt16LittleEndian(span[80..], (ushort)texture.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[82..], (ushort)texture.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(span[84..], (ushort)texture.Depth);
        BinaryPrimitives.WriteUInt16LittleEndian(span[86..], (ushort)GetStride(texture));
        BinaryPrimitives.WriteUInt32LittleEndian(span[88..], TextureFormats.ToRaw(texture.Format));
        // MipLevels was checked against GetMaxMipLevels, so the byte cast keeps it.
        span[93] = (byte)texture.MipLevels;
        BinaryPrimitives.WriteUInt64LittleEndian(span[112..], dataPointer);
        // The rest of the header is reserved.
    }
    
    /// <summary>
    /// A raw format is kept only for an Enhanced texture whose raw code maps back to the same
    /// TextureFormat. Otherwise a DXGI code is derived, choosing the sRGB variant when metadata
    /// sets Gen9Srgb.
    /// </summary>
    internal static uint Gen9Format(GameTexture texture)
    {
        if (texture.IsGen9 && TextureFormats.FromDxgi(texture.RawFormat) == texture.Format)
            return texture.RawFormat;

        return TextureFormats.ToDxgi(texture.Format, texture.Metadata?.Gen9Srgb == true);
    }

    /// <summary>
    /// Returns the bytes per 4x4 block for block-compressed formats, or the byte size of a 1x1
    /// surface for the others.
    /// </summary>
    private static int Gen9BlockStride(TextureFormat format)
    {
        if (!TextureFormats.IsBlockCompressed(format))
            return (int)TextureFormats.GetSurfaceSize(format, 1, 1);

        return TextureFormats.GetBlockSize(format);
    }

    private static void WriteGen9TextureHeader(Span<byte> span, GameTexture texture, ulong selfPointer,
        ulong namePointer, ulong dataPointer)
    {
        TextureMetadata metadata = texture.Metadata ?? TextureMetadata.ForName(texture.Name);

        BinaryPrimitives.WriteUInt32LittleEndian(span, Gen9TextureVft);
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x04..], 1);
        // Stores the element count as data size divided by block stride; for example, 2048 bytes
        // with an 8-byte stride gives 256.
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x08..], (uint)(texture.ExpectedDataSize / Gen9BlockStride(texture.Format)));
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x0C..], (uint)Gen9BlockStride(texture.Format));
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x10..], metadata.Gen9Flags);
        BinaryPrimitives.WriteUInt16LittleEndian(span[0x18..], (ushort)texture.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[0x1A..], (ushort)texture.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(span[0x1C..], (ushort)texture.Depth);
        span[0x1E] = 1;
        // The format code is truncated to its low byte.
        span[0x1F] = (byte)Gen9Format(texture);
        span[0x20] = 0xFF;
        span[0x22] = (byte)texture.MipLevels;
        // The tag from metadata is written only for Enhanced textures or DXT1/DXT5; other formats
        // get 0 here.
        bool noStreamingTag = texture.IsGen9 ||
                              texture.Format is TextureFormat.DXT1 or TextureFormat.DXT5;
        span[0x23] = noStreamingTag ? metadata.Gen9Tag : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(span[0x26..], 1); // reference count
        BinaryPrimitives.WriteUInt64LittleEndian(span[0x28..], namePointer);
        // Points at the view structure inside this same header, whose vft sits at +0x58. A header
        // placed at P stores P + 0x58.
        BinaryPrimitives.WriteUInt64LittleEndian(span[0x30..], selfPointer + 0x58);
        BinaryPrimitives.WriteUInt64LittleEndian(span[0x38..], dataPointer);
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x40..], metadata.UsageData);
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x44..], 2);
        BinaryPrimitives.WriteUInt64LittleEndian(span[0x58..], Gen9ViewVft);
        span[0x68] = metadata.Gen9ViewFlags;
        // Fills bytes 0x6A to 0x6F with 0xFF.
        span[0x6A..0x70].Fill(0xFF);
        // The rest of the header is reserved.
    }

    // ------------------------------------------------------------------------
    // GTA IV texture dictionaries.
    // ------------------------------------------------------------------------

    /// <summary>
    /// The formats the game can read from a GTA IV texture dictionary.
    /// </summary>
    public static IReadOnlyList<TextureFormat> Gta4Formats { get; } =
        [TextureFormat.DXT1, TextureFormat.DXT3, TextureFormat.DXT5, TextureFormat.A8R8G8B8, TextureFormat.L8];

    /// <summary>
    /// Whether the game can read this format from a GTA IV texture dictionary.
    /// </summary>
    public static bool IsGta4Format(TextureFormat format)
    {
        // L8 is accepted here even though the GetGta4Problem message lists only four formats.
        return Gta4Formats.Contains(format);
    }

    /// <summary>
    /// Returns why a texture can't be saved as a GTA IV texture dictionary, or null when it can.
    /// </summary>
    public static string? GetGta4Problem(GameTexture texture)
    {
        ArgumentNullException.ThrowIfNull(texture);

        // Enhanced textures are refused before any format or size check.
        if (texture.IsGen9)
            return $"Texture '{texture.Name}' comes from another game and cannot be saved for GTA IV.";

        if (!IsGta4Format(texture.Format))
            return $"Texture '{texture.Name}' uses {texture.FormatName}, which GTA IV does not use. " +
                   "Use DXT1, DXT3, DXT5 or A8R8G8B8.";

        // The pitch and the size are 16 bit in the resource.
        if (texture.Width > 0xffff || texture.Height > 0xffff)
            return $"Texture '{texture.Name}' is too large ({texture.Width}x{texture.Height}).";

        // Passes any remaining checks to GetProblem with Legacy rules, so the GTA V limits also
        // apply here.
        return GetProblem(texture);
    }
    
    /// <summary>
    /// Lays out a raw GTA IV texture dictionary: the dictionary header, the hash and pointer arrays, the texture
    /// headers and the names in the system segment, and the pixels in the graphics segment.
    /// </summary>
    public static byte[] BuildGta4(IEnumerable<GameTexture> textures)
    {
        ArgumentNullException.ThrowIfNull(textures);

        List<GameTexture> list = textures.ToList();
        // Null entries are skipped here and rejected later by Validate.
        foreach (GameTexture texture in list.Where(texture => texture is not null))
        {
            var problem = GetGta4Problem(texture!);
            if (problem is not null)
                throw new ArgumentException(problem);
        }

        // Each GTA IV texture header is 80 bytes; headers sit back to back.
        const int textureSize = 80;

        List<(GameTexture Texture, uint Hash)> sorted = Validate(list);
        var count = sorted.Count;
        // With 3 textures: hash array at 560 to 571, pointer array at Align(572, 16) = 576,
        // headers at Align(588, 16) = 592, and names from 592 + 240 = 832.
        var hashArray = Gta4DictionarySize + Gta4BlockMapSize;
        var pointerArray = Align(hashArray + 4 * count, Gta4Alignment);
        var headersStart = Align(pointerArray + 4 * count, Gta4Alignment);

        var names = new int[count];
        var nameBytes = new byte[count][];
        var systemSize = headersStart + count * textureSize;
        // Each name starts on a 16-byte boundary after the previous one. For example, "rock" is
        // stored as "pack:/rock.dds" plus a NUL, 15 bytes in all.
        for (var i = 0; i < count; i++)
        {
            names[i] = Align(systemSize, Gta4Alignment);
            nameBytes[i] = Encoding.ASCII.GetBytes("pack:/" + sorted[i].Texture.Name + ".dds\0");
            systemSize = names[i] + nameBytes[i].Length;
        }

        long pixelsCursor = 0;
        var pixels = new int[count];
        for (var i = 0; i < count; i++)
        {
            // Each pixel block starts on a 256-byte boundary. The checked cast throws
            // OverflowException if an offset no longer fits an int.
            pixels[i] = checked((int)Align(pixelsCursor, Gta4PixelAlignment));
            pixelsCursor = pixels[i] + sorted[i].Texture.ExpectedDataSize;
        }

        // The system buffer ends exactly after the last name, and the graphics buffer after the
        // last pixel block.
        var resource = new byte[systemSize];
        var graphics = new byte[pixelsCursor];
        Span<byte> span = resource;

        BinaryPrimitives.WriteUInt32LittleEndian(span, Gta4DictionaryVft);
        // Points just past the 32-byte header, at the start of the block map area.
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], SystemBase + Gta4DictionarySize);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], 1);

        // For an empty dictionary, the array header fields at 16 and 24 are left zero.
        if (count > 0)
        {
            WriteGta4Array(span[16..], (uint)(SystemBase + hashArray), count);
            WriteGta4Array(span[24..], (uint)(SystemBase + pointerArray), count);
        }

        for (var i = 0; i < count; i++)
        {
            (GameTexture texture, uint hash) = sorted[i];
            var headerOffset = headersStart + i * textureSize;
            BinaryPrimitives.WriteUInt32LittleEndian(span[(hashArray + i * 4)..], hash);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(pointerArray + i * 4)..],
                (uint)(SystemBase + headerOffset));

            Span<byte> header = span.Slice(headerOffset, textureSize);
            BinaryPrimitives.WriteUInt32LittleEndian(header, Gta4TextureVft);
            BinaryPrimitives.WriteUInt16LittleEndian(header[0x0a..], 1); // refCount
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x14..], (uint)(SystemBase + names[i]));
            BinaryPrimitives.WriteUInt16LittleEndian(header[0x1c..], (ushort)texture.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(header[0x1e..], (ushort)texture.Height);
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x20..],
                TextureFormats.ToRaw(texture.Format));
            BinaryPrimitives.WriteUInt16LittleEndian(header[0x24..], (ushort)Gta4Stride(texture));
            header[0x27] = (byte)texture.MipLevels;
            // Writes 1.0f into the three floats at 0x28, 0x2C and 0x30.
            for (var channel = 0; channel < 3; channel++)
                BinaryPrimitives.WriteSingleLittleEndian(header[(0x28 + channel * 4)..], 1f);

            // Links headers in a ring, with the last pointing back to the first. With count 3, i =
            // 2 gives (3 % 3) = 0, which is headersStart. The loop runs only when count > 0, so
            // the modulo never divides by zero.
            var nextHeader = headersStart + (i + 1) % count * textureSize;
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x40..], (uint)(SystemBase + nextHeader));
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x48..], (uint)(GraphicsBase + pixels[i]));

            nameBytes[i].CopyTo(span[names[i]..]);
            
            // Copies only the ExpectedDataSize prefix into the 256-aligned slot computed above.
            texture.Data.AsSpan(0, (int)texture.ExpectedDataSize).CopyTo(graphics.AsSpan(pixels[i]));
        }

        return Gta4Resource.Build(TextureDictionary.Gta4ResourceType, resource, graphics);
    }

    /// <summary>
    /// Keeps a padded pitch only for textures marked IsGta4 whose pitch fits 16 bits; otherwise
    /// uses the computed pitch.
    /// </summary>
    private static int Gta4Stride(GameTexture texture)
    {
        int calculated = TextureFormats.GetStride(texture.Format, texture.Width);

        // An imported texture's pitch can be padded (e.g. 3840 bytes for a 960 pixel DXT1 row).
        return texture.IsGta4 && texture.Stride > calculated && texture.Stride <= 0xffff
            ? texture.Stride
            : calculated;
    }

    /// <summary>
    /// Writes an 8-byte GTA IV array header: a 32-bit pointer, then the count twice as 16-bit
    /// values.
    /// </summary>
    private static void WriteGta4Array(Span<byte> span, uint pointer, int count)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(span, pointer);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)count);
    }

    /// <summary>
    /// Rounds up to the next multiple: Align(572, 16) = 576, Align(576, 16) stays 576, and 0 stays
    /// 0.
    /// </summary>
    private static int Align(int value, int alignment)
    {
        return (value + alignment - 1) / alignment * alignment;
    }

    /// <summary>
    /// Long form used for the graphics cursor, so the running pixel total can pass int range before
    /// the checked cast.
    /// </summary>
    private static long Align(long value, int alignment)
    {
        return (value + alignment - 1L) / alignment * alignment;
    }
}
