using RPFView.Core.Resources;
using RPFView.Textures.Resources;

namespace RPFView.Textures;

/// <summary>Analyses and rebuilds texture dictionaries so that no texture exceeds a size limit.</summary>
public static class TextureOptimizer
{
    /// <summary>The lowest largest texture dimension that can be asked for.</summary>
    public const int MinMaxSize = 16;

    /// <summary>
    /// Every texture's pixel data is placed on a 256-byte boundary when estimating the page layout.
    /// </summary>
    private const int PixelDataAlignment = 256;

    /// <summary>Gets the physical size recorded in an RSC7 resource's header.</summary>
    public static long GetPhysicalSize(ReadOnlySpan<byte> rsc7)
    {
        if (!ResourceFile.IsRsc7(rsc7))
            throw new ResourceFormatException("The file is not a GTA V resource (RSC7).");

        var (_, _, graphicsFlags) = ResourceFile.ReadHeader(rsc7);
        return ResourceFlags.GetSizeLong(graphicsFlags);
    }

    /// <summary>Formats a size in mebibytes.</summary>
    public static string FormatMiB(long bytes) => (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MiB";

    /// <summary>
    /// The size a texture is reduced to: the largest mip level with neither dimension above the limit, or the original
    /// size when nothing is larger than the limit.
    /// </summary>
    public static (int Width, int Height, int Halvings) GetTargetSize(int width, int height, int maxSize)
    {
        // Below this limit, block-compressed levels would shrink beneath a single block.
        if (maxSize < MinMaxSize)
            throw new ArgumentOutOfRangeException(nameof(maxSize), maxSize, $"The size limit must be at least {MinMaxSize}.");

        var halvings = 0;

        // Each pass halves both sides, rounded as mip levels are; the cap of 30 stops the loop for
        // any int size. A 4096x1024 texture with a limit of 1024 stops after two halvings at
        // 1024x256.
        while (halvings < 30 && Math.Max(TextureFormats.MipDimension(width, halvings), TextureFormats.MipDimension(height, halvings)) > maxSize)
            halvings++;

        return (TextureFormats.MipDimension(width, halvings), TextureFormats.MipDimension(height, halvings), halvings);
    }

    /// <summary>Summarises a resource-wrapped texture dictionary without rebuilding it.</summary>
    public static TextureDictionarySummary Summarize(ReadOnlySpan<byte> ytd)
    {
        var (dictionary, physical) = Read(ytd);
        return Summarize(dictionary, physical);
    }

    /// <summary>Plans a size limit without rebuilding the dictionary.</summary>
    public static TextureDictionaryOptimization Analyze(ReadOnlySpan<byte> ytd, int maxSize)
        => Analyze(Summarize(ytd), maxSize);

    /// <summary>Plans a size limit from an already-read summary.</summary>
    public static TextureDictionaryOptimization Analyze(TextureDictionarySummary summary, int maxSize)
    {
        ArgumentNullException.ThrowIfNull(summary);

        var plans = Plan(summary, maxSize, out var problem);
        var after = summary.PhysicalSize;

        // The estimate is only computed when some texture really changes; otherwise the read size
        // stands, so a dictionary already within the limit reports no change in size.
        if (problem is null && plans.Any(p => p is { Shrink.Method: not TextureShrinkMethod.None }))
            after = EstimatePhysicalSize(summary, plans);

        return Result(summary, plans, problem, after, data: null);
    }

    /// <summary>
    /// Reduces every texture in a resource-wrapped texture dictionary to at most <paramref name="maxSize"/> on each
    /// side and rebuilds the dictionary.
    /// </summary>
    public static TextureDictionaryOptimization Optimize(ReadOnlySpan<byte> ytd, int maxSize, CancellationToken ct = default)
    {
        var (dictionary, physical) = Read(ytd);
        var summary = Summarize(dictionary, physical);

        var plans = Plan(summary, maxSize, out var problem);

        // Nothing is rebuilt when a texture blocks writing or no texture changes, so the returned
        // data is null and the reported size is the one read.
        if (problem is not null || !plans.Any(p => p is { Shrink.Method: not TextureShrinkMethod.None }))
            return Result(summary, plans, problem, physical, data: null);

        var textures = new List<GameTexture>(dictionary.Count);

        for (var i = 0; i < dictionary.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            // The rebuilt list keeps the dictionary's order, because plans are indexed in step
            // with the textures; textures within the limit pass through as the same objects.
            textures.Add(plans[i] is null ? dictionary.Textures[i] : Apply(dictionary.Textures[i], plans[i]!, ct));
        }

        var resource = TextureDictionaryWriter.BuildResource(textures, dictionary.IsGen9);
        // A cancellation during the build is still honoured before the costly compression to RSC7.
        ct.ThrowIfCancellationRequested();

        return Result(
            summary,
            plans,
            problem: null,
            after: ResourceFlags.GetSizeLong(resource.GraphicsFlags),
            data: Resources.ResourceBuilder.ToRsc7(resource, System.IO.Compression.CompressionLevel.Optimal));
    }

    /// <summary>Reduces one texture so that neither dimension is larger than <paramref name="maxSize"/>.</summary>
    /// <remarks>The texture is returned unchanged when nothing has to be done or it cannot be changed.</remarks>
    public static GameTexture Shrink(GameTexture texture, int maxSize, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(texture);

        if (maxSize < MinMaxSize)
            throw new ArgumentOutOfRangeException(nameof(maxSize), maxSize, $"The size limit must be at least {MinMaxSize}.");

        var plan = PlanTexture(TextureShape.Of(texture), maxSize, texture.IsGen9);
        return plan is not null && plan.Shrink.Method != TextureShrinkMethod.None ? Apply(texture, plan, ct) : texture;
    }

    // ── Reading and planning ────────────────────────────────────────────────────

    private static (TextureDictionary Dictionary, long Physical) Read(ReadOnlySpan<byte> ytd)
    {
        // RSC8 is refused before parsing; the dictionary flag is checked again after parsing for
        // files that pass as RSC7.
        if (ResourceFile.IsRsc8(ytd))
            throw new ResourceFormatException("Red Dead Redemption 2 texture dictionaries cannot be changed yet.");

        var physical = GetPhysicalSize(ytd);
        var dictionary = TextureDictionary.FromRsc7(ytd.ToArray());

        if (dictionary.IsRdr2)
            throw new ResourceFormatException("Red Dead Redemption 2 texture dictionaries cannot be changed yet.");

        return (dictionary, physical);
    }

    private static TextureDictionarySummary Summarize(TextureDictionary dictionary, long physical)
    {
        // Only the first problem found is reported.
        string? writeProblem = null;

        foreach (var texture in dictionary.Textures)
        {
            // Scanning stops at the first texture that cannot be written, so only that one is
            // reported.
            if (texture.IsDataTruncated)
            {
                writeProblem = $"Texture '{texture.Name}' does not have all of its pixel data, so the file is left as it is.";
                break;
            }

            var shrinkProblem = TextureDictionaryWriter.GetProblem(texture, dictionary.IsGen9);

            if (shrinkProblem is not null)
            {
                writeProblem = shrinkProblem + " The file is left as it is.";
                break;
            }
        }

        return new TextureDictionarySummary
        {
            PhysicalSize = physical,
            IsGen9 = dictionary.IsGen9,
            Textures = dictionary.Textures.Select(TextureShape.Of).ToList(),
            WriteProblem = writeProblem,
        };
    }

    private static List<TexturePlan?> Plan(TextureDictionarySummary summary, int maxSize, out string? problem)
    {
        if (maxSize < MinMaxSize)
            throw new ArgumentOutOfRangeException(nameof(maxSize), maxSize, $"The size limit must be at least {MinMaxSize}.");

        var plans = summary.Textures.Select(t => PlanTexture(t, maxSize, summary.IsGen9)).ToList();
        // A write problem only matters when some texture exceeds the limit; a dictionary needing
        // no change is never reported as blocked.
        problem = plans.Any(p => p is not null) ? summary.WriteProblem : null;
        return plans;
    }

    private static TextureDictionaryOptimization Result(TextureDictionarySummary summary, List<TexturePlan?> plans, string? problem, long after, byte[]? data) => new()
    {
        TextureCount = summary.Textures.Count,
        PhysicalSize = summary.PhysicalSize,
        OptimizedPhysicalSize = after,
        Textures = plans.Where(p => p is not null).Select(p => p!.Shrink).ToList(),
        IsGen9 = summary.IsGen9,
        Problem = problem,
        Data = data,
    };

    private static TexturePlan? PlanTexture(TextureShape texture, int maxSize, bool gen9)
    {
        // Textures with no size are left out of the plan entirely, as if within the limit.
        if (texture.Width <= 0 || texture.Height <= 0)
            return null;

        var (width, height, halvings) = GetTargetSize(texture.Width, texture.Height, maxSize);

        // Zero halvings means both sides already fit.
        if (halvings == 0)
            return null;

        var format = texture.FormatName;

        TexturePlan Keep(string reason) => new(
            new TextureShrink(texture.Name, format, texture.Width, texture.Height, texture.Width, texture.Height, TextureShrinkMethod.None, reason),
            halvings,
            texture.MipLevels);

        if (!texture.HasAllData)
            return Keep("The texture does not have all of its pixel data.");

        if (texture.Depth != 1)
            return Keep("Volume textures are not changed.");

        // Dropping mip levels is free: whatever remains of the original chain is exactly what the requested size needs.
        // A block-compressed texture whose target size is not a multiple of four only has levels dropped when both the
        // texture and the dictionary are GTA V Enhanced.
        var dropMips = halvings < texture.MipLevels
                       && (!TextureFormats.IsBlockCompressed(texture.Format) || (width % 4 == 0 && height % 4 == 0)
                                                                             || gen9 && texture.IsGen9);

        if (dropMips)
        {
            return new TexturePlan(
                new TextureShrink(texture.Name, format, texture.Width, texture.Height, width, height, TextureShrinkMethod.DropMips),
                halvings,
                texture.MipLevels - halvings);
        }

        if (!TextureEncoder.CanEncode(texture.Format))
            return Keep(format + " textures without a smaller mip level cannot be resized.");

        // Replacing the top level means re-encoding a whole chain. The requested size is rounded up to a whole block
        // when that is what block compression needs, which can give a level at most a few pixels larger.
        var (encodedWidth, encodedHeight) = TextureEncoder.GetEncodedSize(width, height, texture.Format);
        // A single-level texture stays single-level; otherwise the chain is rebuilt down to 4
        // pixels on the smaller side.
        var mipLevels = texture.MipLevels > 1 ? TextureEncoder.GetMipLevelCount(encodedWidth, encodedHeight, minMipSize: 4) : 1;

        return new TexturePlan(
            new TextureShrink(texture.Name, format, texture.Width, texture.Height, encodedWidth, encodedHeight, TextureShrinkMethod.Resample),
            halvings,
            mipLevels);
    }

    /// <summary>Computes the size a dictionary will have without encoding any pixel data.</summary>
    private static long EstimatePhysicalSize(TextureDictionarySummary summary, List<TexturePlan?> plans)
    {
        var expected = new long[summary.Textures.Count];

        for (var i = 0; i < expected.Length; i++)
        {
            var texture = summary.Textures[i];

            // Unchanged textures keep their stored size; changed ones are sized from a texture
            // that has only the new dimensions, levels and format.
            expected[i] = plans[i] is { Shrink.Method: not TextureShrinkMethod.None } plan
                ? new GameTexture
                  {
                      Name = texture.Name,
                      Width = plan.Shrink.NewWidth,
                      Height = plan.Shrink.NewHeight,
                      MipLevels = plan.MipLevels,
                      Format = texture.Format,
                  }.ExpectedDataSize
                : texture.DataSize;
        }

        var alignments = Enumerable.Repeat(PixelDataAlignment, expected.Length).ToArray();
        // The estimate lays out the graphics segment, which has no root block.
        var layout = ResourcePageLayout.Compute(expected, alignments, hasRoot: false, maxPages: ResourcePageLayout.MaxTotalPages);
        return ResourceFlags.GetSizeLong(layout.Flags);
    }

    // ── Rebuilding ──────────────────────────────────────────────────────────────

    /// <summary>The plan for one texture, along with how many mip levels it ends up with.</summary>
    private sealed record TexturePlan(TextureShrink Shrink, int Halvings, int MipLevels);

    private static GameTexture Apply(GameTexture texture, TexturePlan plan, CancellationToken ct) => plan.Shrink.Method switch
    {
        TextureShrinkMethod.DropMips => DropMips(texture, plan.Halvings),
        TextureShrinkMethod.Resample => Resample(texture, plan, ct),
        _ => texture,
    };

    private static GameTexture DropMips(GameTexture texture, int levels)
    {
        // Whatever remains of the original chain *is* the smaller texture, so the pixel data is taken over unchanged.
        var offset = texture.GetMipOffset(levels);
        // The checked cast throws rather than wraps when the remaining chain exceeds int range;
        // only data up to the expected size is copied, dropping any trailing bytes.
        var data = texture.Data.AsSpan(offset, checked((int)(texture.ExpectedDataSize - offset))).ToArray();
        var width = texture.GetMipWidth(levels);

        var result = new GameTexture
        {
            Name = texture.Name,
            NameHash = texture.NameHash,
            Width = width,
            Height = texture.GetMipHeight(levels),
            Depth = 1,
            MipLevels = texture.MipLevels - levels,
            Stride = TextureFormats.GetStride(texture.Format, width),
            Format = texture.Format,
            RawFormat = texture.RawFormat,
            IsGen9 = texture.IsGen9,
            Data = data,
            Metadata = texture.Metadata,
        };

        // A mismatch means the kept levels do not form a valid chain for the new top size, so
        // failing here keeps a broken texture out of the file.
        if (result.ExpectedDataSize != data.Length)
            throw new InvalidOperationException($"Texture '{texture.Name}': the remaining mip levels hold {data.Length:N0} bytes; {result.ExpectedDataSize:N0} were expected.");

        return result;
    }

    private static GameTexture Resample(GameTexture texture, TexturePlan plan, CancellationToken ct)
    {
        // Decodes the mip level just above the target size to BGRA, so the resize works down from a larger image.
        var source = plan.Halvings - 1;
        // The clamp keeps the source level inside the chain when it is shorter than the halvings;
        // with one halving the top level itself is decoded.
        source = Math.Clamp(source, 0, texture.MipLevels - 1);

        var decoded = TextureDecoder.DecodeToBgra(texture, source);
        var image = new Authoring.BgraImage(decoded, texture.GetMipWidth(source), texture.GetMipHeight(source));

        // ATI2 is treated as a normal map even without metadata, so its resize and encoding use
        // normal-map handling.
        var isNormal = texture.Format == TextureFormat.ATI2 || texture.Metadata?.Usage == TextureUsage.Normal;
        var metadata = texture.Metadata ?? TextureMetadata.ForName(texture.Name, isNormal);
        var space = TextureEncoder.GetPixelSpace(texture.Format, metadata.Usage, isNormal);
        ct.ThrowIfCancellationRequested();

        image = Authoring.MipChainBuilder.Resize(image, plan.Shrink.NewWidth, plan.Shrink.NewHeight, space, ct);

        var options = new TextureEncodeOptions
        {
            Format = texture.Format,
            GenerateMipmaps = texture.MipLevels > 1,
            IsNormalMap = isNormal,
            HighQuality = true,
        };

        var encoded = TextureEncoder.EncodeCore(texture.Name, image, texture.Format, options, metadata, ct);

        return new GameTexture
        {
            Name = texture.Name,
            NameHash = texture.NameHash,
            Width = encoded.Width,
            Height = encoded.Height,
            Depth = 1,
            MipLevels = encoded.MipLevels,
            Stride = encoded.Stride,
            Format = encoded.Format,
            RawFormat = texture.IsGen9 ? texture.RawFormat : encoded.RawFormat,
            IsGen9 = texture.IsGen9,
            Data = encoded.Data,
            Metadata = encoded.Metadata,
        };
    }
}
