using RPFView.Core.Hashing;
using RPFView.Textures.Authoring;

namespace RPFView.Textures;

/// <summary>Options for a single texture operation.</summary>
public sealed class TextureEncodeOptions
{
    /// <summary>Force a GPU format. Null means a format is chosen automatically.</summary>
    public TextureFormat? Format { get; init; }

    /// <summary>Encode with full mip chains (the default); false for a single level.</summary>
    public bool GenerateMipmaps { get; init; } = true;

    /// <summary>Smallest mip edge length kept; smaller levels are not generated.</summary>
    public int MinMipSize { get; init; } = 4;

    /// <summary>Use the high-quality encoder.</summary>
    public bool HighQuality { get; init; } = true;

    /// <summary>The image is tangent-space normals.</summary>
    public bool IsNormalMap { get; init; }

    /// <summary>
    /// Refit each mip to keep about this fraction of opaque alpha coverage, for
    /// alpha-tested cutouts such as foliage and fences.
    /// </summary>
    public float? AlphaTestReference { get; init; }

    /// <summary>Override the draw-list heuristic for this texture's role.</summary>
    public TextureUsage? Usage { get; init; }

    /// <summary>Full metadata, overriding the name-based draw-list heuristics.</summary>
    public TextureMetadata? Metadata { get; init; }
}

/// <summary>Encodes and converts pc game textures.</summary>
public static class TextureEncoder
{
    /// <summary>The largest supported edge.</summary>
    public const int MaxDimension = 8192;

    /// <summary>Whether a format has a writer.</summary>
    public static bool CanEncode(TextureFormat format) => PixelEncoder.IsSupported(format);

    /// <summary>
    /// The format a texture should get: ATI2 for normal maps, DXT5 for images with
    /// real alpha, otherwise DXT1.
    /// </summary>
    public static TextureFormat ChooseFormat(ReadOnlySpan<byte> bgra, bool isNormalMap = false)
    {
        if (isNormalMap)
            return TextureFormat.ATI2;

        // Index 3 of each 4-byte pixel is alpha. One pixel below 255 is enough to need an
        // alpha-carrying format, and an empty span gives DXT1.
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] != 255)
                return TextureFormat.DXT5;
        }
        return TextureFormat.DXT1;
    }

    /// <summary>Mip levels a chain needs before hitting the minimum size.</summary>
    public static int GetMipLevelCount(int width, int height, int minMipSize = 4)
    {
        if (width <= 0 || height <= 0)
            return 0;
        // With a minimum of 1 or less, the full chain down to 1x1 is used.
        if (minMipSize <= 1)
            return TextureFormats.GetMaxMipLevels(width, height);

        // The shorter edge limits the chain, so a long thin texture stops early.
        int smallest = Math.Min(width, height);
        int levels = 1;
        // The count stops at the first level whose shorter edge would drop below the minimum. For
        // 256x64 with a minimum of 4, 64>>4 is 4 and 64>>5 is 2, so there are 5 levels. The cap of
        // 31 keeps the shift below the width of an int.
        while (levels < 31 && smallest >> levels >= minMipSize)
            levels++;
        return levels;
    }

    /// <summary>Block-compressed encodings need width and height to be multiples of 4.</summary>
    public static (int Width, int Height) GetEncodedSize(int width, int height, TextureFormat format)
    {
        if (!TextureFormats.IsBlockCompressed(format))
            return (width, height);

        // Rounds each edge up to the next multiple of 4, for example 30 becomes 32, 32 stays 32
        // and 1 becomes 4.
        return ((width + 3) & ~3, (height + 3) & ~3);
    }

    /// <summary>Encode BGRA pixel data into a new texture.</summary>
    /// <param name="name">Texture name; the base name of the hash and in-game filename.</param>
    /// <param name="bgra">Top-left origin, 4 bytes per pixel in B, G, R, A order.</param>
    /// <param name="width">Pixel width.</param>
    /// <param name="height">Pixel height.</param>
    /// <param name="options">Format and mip options; null takes the defaults.</param>
    /// <returns>The encoded texture, ready to add to a <see cref="TextureDictionaryWriter"/>.</returns>
    public static GameTexture Encode(string name, ReadOnlySpan<byte> bgra, int width, int height,
        TextureEncodeOptions? options = null, CancellationToken ct = default)
    {
        options ??= new TextureEncodeOptions();
        TextureDictionaryWriter.ValidateName(name, nameof(name));

        if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension)
            throw new ArgumentException($"Texture size {width}x{height} is not supported (1 to {MaxDimension} pixels per side).");

        // The size is computed in long so that 8192x8192x4 cannot overflow int. Larger buffers are
        // accepted, but only the first width*height*4 bytes are used.
        long required = (long)width * height * 4;
        if (bgra.Length < required)
            throw new ArgumentException($"The pixel buffer holds {bgra.Length:N0} bytes; a {width}x{height} BGRA image needs {required:N0}.", nameof(bgra));

        ValidateOptions(options);

        // The format is chosen from the trimmed span so that trailing bytes past the image cannot
        // force DXT5.
        var format = options.Format ?? ChooseFormat(bgra[..(int)required], options.IsNormalMap);
        if (!CanEncode(format))
            throw new ArgumentException($"Encoding to {TextureFormats.GetName(format)} is not supported.", nameof(options));

        ct.ThrowIfCancellationRequested();

        // The pixels are copied because the caller's span may not outlive the call.
        var image = new BgraImage(bgra[..(int)required].ToArray(), width, height);
        return EncodeCore(name, image, format, options, options.Metadata, ct);
    }

    /// <summary>Re-encode an existing texture, decoding it first when needed.</summary>
    public static GameTexture Convert(GameTexture source, TextureEncodeOptions options,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);

        if (!source.HasData || source.Format == TextureFormat.Unknown || source.Width <= 0 || source.Height <= 0)
            throw new ArgumentException($"Texture '{source.Name}' has no pixel data that can be converted.", nameof(source));
        if (source.Width > MaxDimension || source.Height > MaxDimension)
            throw new ArgumentException($"Texture size {source.Width}x{source.Height} is not supported (1 to {MaxDimension} pixels per side).", nameof(source));

        // Keep normal-map intent for ATI2 sources.
        bool isNormalMap = options.IsNormalMap || source.Format == TextureFormat.ATI2;

        // Deeper levels are generated from the decoded base level.
        byte[] bgra = TextureDecoder.DecodeToBgra(source);
        // An encodable source format is kept, and only unsupported ones fall back to choosing from
        // the pixels.
        var format = options.Format
                     ?? (CanEncode(source.Format) ? source.Format : ChooseFormat(bgra, isNormalMap));

        if (!CanEncode(format))
            throw new ArgumentException($"Encoding to {TextureFormats.GetName(format)} is not supported.", nameof(options));

        ct.ThrowIfCancellationRequested();

        // The copy carries the resolved format and normal-map flag into the encode, without
        // altering the caller's options.
        var effective = new TextureEncodeOptions
        {
            Format = format,
            GenerateMipmaps = options.GenerateMipmaps,
            MinMipSize = options.MinMipSize,
            HighQuality = options.HighQuality,
            IsNormalMap = isNormalMap,
            AlphaTestReference = options.AlphaTestReference,
            Usage = options.Usage,
            Metadata = options.Metadata
        };

        var metadata = options.Metadata ?? source.Metadata;
        if (options.Usage is { } usage)
        {
            // The `with { }` copy makes the usage change land on a fresh object rather than on
            // metadata shared with the source or the caller.
            metadata = (metadata ?? TextureMetadata.ForName(source.Name, isNormalMap)) with { Usage = usage };
        }

        var image = new BgraImage(bgra, source.Width, source.Height);

        // A straight copy keeps mip 0 as stored; anything else re-encodes it.
        byte[]? keepMip0 = null;
        // Mip 0 is kept byte-for-byte only when the target format matches the source, the source
        // is a flat texture, and its data holds at least one full level. Otherwise the decoded
        // pixels are re-encoded, which would add another round of compression loss.
        if (format == source.Format && source.Depth == 1 && source.Data.Length >= source.GetMipSize(0))
            keepMip0 = source.Data.AsSpan(0, source.GetMipSize(0)).ToArray();

        return EncodeCore(source.Name, image, format, effective, metadata, ct, keepMip0);
    }

    private static void ValidateOptions(TextureEncodeOptions options)
    {
        // The NaN check is explicit because NaN fails both range comparisons and would otherwise
        // pass.
        if (options.AlphaTestReference is { } reference && (float.IsNaN(reference) || reference <= 0 || reference > 1))
            throw new ArgumentException("The alpha-test reference must be greater than 0 and at most 1.", nameof(options));
    }

    /// <summary>
    /// The space a texture's pixels are in, decided by the normal-map flag, the
    /// format and the texture's usage.
    /// </summary>
    internal static PixelSpace GetPixelSpace(TextureFormat format, TextureUsage usage, bool isNormalMap)
    {
        // The normal-map flag takes priority over both format and usage.
        if (isNormalMap)
            return PixelSpace.Normal;

        // These single-channel or two-channel formats hold data rather than colour, so no
        // colour-space conversion applies whatever the usage.
        if (format is TextureFormat.ATI1 or TextureFormat.A8 or TextureFormat.ATI2)
            return PixelSpace.Linear;

        return usage switch
        {
            TextureUsage.Terrain or TextureUsage.CloudDensity or TextureUsage.CloudNormal
                or TextureUsage.WaterFlow or TextureUsage.FoamOpacity or TextureUsage.Detail
                or TextureUsage.Normal or TextureUsage.Specular => PixelSpace.Linear,
            _ => PixelSpace.Color
        };
    }

    internal static GameTexture EncodeCore(string name, BgraImage image, TextureFormat format,
        TextureEncodeOptions options, TextureMetadata? metadata, CancellationToken ct, byte[]? keepMip0 = null)
    {
        metadata ??= TextureMetadata.ForName(name, options.IsNormalMap);
        // An explicit usage overrides whatever the metadata carried. Here it is applied as a copy.
        if (options.Usage is { } usage)
            metadata = metadata with { Usage = usage };

        var space = GetPixelSpace(format, metadata.Usage, options.IsNormalMap);

        var (encodedWidth, encodedHeight) = GetEncodedSize(image.Width, image.Height, format);
        // A 100x60 image bound for a block format is resized to 100x60 unchanged, while 30x18
        // becomes 32x20. Only in the second case do the dimensions differ.
        if (encodedWidth != image.Width || encodedHeight != image.Height)
        {
            image = MipChainBuilder.Resize(image, encodedWidth, encodedHeight, space, ct);
            // Padding changes the base image, so stored mip 0 bytes no longer match the padded
            // size and must be re-encoded.
            keepMip0 = null;
        }

        // Levels are counted from the padded size, since that is what gets stored.
        int mipLevels = options.GenerateMipmaps
            ? GetMipLevelCount(encodedWidth, encodedHeight, options.MinMipSize)
            : 1;

        var chain = MipChainBuilder.Build(image, mipLevels, space, options.AlphaTestReference, ct);

        var encodedLevels = new byte[mipLevels][];
        long total = 0;
        // Cancellation is checked before each level, because encoding dominates the running time.
        for (int level = 0; level < mipLevels; level++)
        {
            ct.ThrowIfCancellationRequested();
            // Only level 0 may reuse stored bytes; every deeper level comes from the rebuilt
            // chain.
            encodedLevels[level] = level == 0 && keepMip0 != null
                ? keepMip0 : PixelEncoder.Encode(chain[level], format, options.HighQuality, ct);
            total += encodedLevels[level].Length;
        }

        // Levels are laid out back to back, largest first, with no padding between them.
        var data = new byte[total];
        long offset = 0;
        foreach (var level in encodedLevels)
        {
            level.CopyTo(data, offset);
            offset += level.Length;
        }

        var texture = new GameTexture
        {
            Name = name,
            NameHash = Jenkins.Hash(name),
            Width = encodedWidth,
            Height = encodedHeight,
            Depth = 1,
            MipLevels = mipLevels,
            Stride = TextureFormats.GetStride(format, encodedWidth),
            Format = format,
            RawFormat = TextureFormats.ToRaw(format),
            Data = data,
            Metadata = metadata
        };

        // This catches any disagreement between the encoder's output sizes and the per-format size
        // rules before a texture is returned.
        if (texture.ExpectedDataSize != data.Length)
            throw new InvalidOperationException($"Encoded data size {data.Length} does not match the expected {texture.ExpectedDataSize}.");

        return texture;
    }

    /// <summary>Formats a texture can be encoded to.</summary>
    public static IReadOnlyList<TextureFormat> EncodableFormats { get; } =
    [
        TextureFormat.DXT1,
        TextureFormat.DXT5,
        TextureFormat.ATI2,
        TextureFormat.BC7,
        TextureFormat.DXT3,
        TextureFormat.ATI1,
        TextureFormat.A8R8G8B8,
        TextureFormat.A8B8G8R8,
        TextureFormat.A8,
        TextureFormat.L8
    ];
}
