/*
 * Immutable record of texture import choices, with the format lists and labels a picker can show,
 * and conversions into TextureEncodeOptions for the encoder. Encode options come either from these
 * settings alone or, when replacing, mostly from the replaced texture, with only HighQuality and
 * IsNormalMap taken from here. TargetSize and NearestPowerOfTwo compute resized dimensions from
 * the Size choice. Changes are made through with-expressions, as ForGta4 does, so a shared
 * instance such as Default is not altered.
 */
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>Options used when importing an image file as a texture.</summary>
internal sealed record TextureImportOptions
{
    public static TextureImportOptions Default { get; } = new();

    /// <summary>
    /// The leading null stands for automatic choice, matching the null case of Format and
    /// FormatLabel.
    /// </summary>
    public static IReadOnlyList<TextureFormat?> SelectableFormats { get; } =
    [
        null, // Automatic: DXT1 / DXT5 / ATI2
        TextureFormat.DXT1,
        TextureFormat.DXT5,
        TextureFormat.ATI2,
        TextureFormat.BC7,
        TextureFormat.A8R8G8B8,
    ];

    /// <summary>
    /// The GTA IV list drops ATI2 and BC7.
    /// </summary>
    public static IReadOnlyList<TextureFormat?> SelectableGta4Formats { get; } =
    [
        null,
        TextureFormat.DXT1,
        TextureFormat.DXT5,
        TextureFormat.A8R8G8B8,
    ];

    /// <summary>The format to encode to; null picks one automatically.</summary>
    public TextureFormat? Format { get; init; }

    public bool GenerateMipmaps { get; init; } = true;

    /// <summary>Treat the image as a normal map.</summary>
    public bool IsNormalMap { get; init; }

    /// <summary>Encode with higher quality.</summary>
    public bool HighQuality { get; init; } = true;

    /// <summary>Resize the image before encoding it.</summary>
    public TextureImportSize Size { get; init; }

    /// <summary>Match the replaced texture when replacing.</summary>
    public bool MatchReplaced { get; init; } = true;

    public TextureNameConflict NameConflict { get; init; }

    public bool AskEveryTime { get; init; } = true;

    /// <summary>
    /// A format that TextureDictionaryWriter.IsGta4Format accepts is kept; otherwise normal maps
    /// fall back to DXT5 and everything else to automatic. For example, BC7 on a normal map becomes
    /// DXT5.
    /// </summary>
    public TextureImportOptions ForGta4()
    {
        TextureImportOptions copy = this with
        {
            Format = Format is { } format && TextureDictionaryWriter.IsGta4Format(format)
                ? format
                : (IsNormalMap ? TextureFormat.DXT5 : null),
        };
        return copy;
    }

    public static string FormatLabel(TextureFormat? format) => format switch
    {
        null => "Automatic (DXT1 / DXT5 / ATI2)",
        TextureFormat.DXT1 => "DXT1 (BC1) – opaque, smallest",
        TextureFormat.DXT5 => "DXT5 (BC3) – with alpha",
        TextureFormat.ATI2 => "ATI2 (BC5) – normal maps",
        TextureFormat.BC7 => "BC7 – high quality",
        TextureFormat.A8R8G8B8 => "A8R8G8B8 – uncompressed",
        _ => format.Value.ToString(),
    };

    public static string SizeLabel(TextureImportSize size) => size switch
    {
        TextureImportSize.Max512 => "Fit within 512 × 512",
        TextureImportSize.Max1024 => "Fit within 1024 × 1024",
        TextureImportSize.Max2048 => "Fit within 2048 × 2048",
        TextureImportSize.Max4096 => "Fit within 4096 × 4096",
        TextureImportSize.PowerOfTwo => "Nearest power of two",
        _ => "Keep the image size",
    };

    /// <summary>
    /// Carries only the four encoding settings; Size, MatchReplaced, NameConflict and AskEveryTime
    /// do not reach the encoder through it.
    /// </summary>
    public TextureEncodeOptions ToEncodeOptions() => new()
    {
        Format = Format,
        GenerateMipmaps = GenerateMipmaps,
        HighQuality = HighQuality,
        IsNormalMap = IsNormalMap,
    };

    /// <summary>
    /// Encode options that reuse the replaced texture's format, mipmaps and metadata, so the new
    /// image stands in its place.
    /// </summary>
    public TextureEncodeOptions ToEncodeOptions(GameTexture replaced, Func<TextureFormat, bool> canEncode)
    {
        ArgumentNullException.ThrowIfNull(replaced);

        // Unknown or unencodable formats become null so the encoder chooses; this instance's own
        // Format and GenerateMipmaps are not consulted here.
        bool replacedEncodable = replaced.Format != TextureFormat.Unknown && canEncode(replaced.Format);
        // ATI2 sources count as normal maps even when IsNormalMap is off, which also forces Usage
        // to Normal below.
        bool normalMap = IsNormalMap || replaced.Format == TextureFormat.ATI2;
        return new()
        {
            Format = replacedEncodable ? replaced.Format : null,
            GenerateMipmaps = replaced.MipLevels > 1,
            HighQuality = HighQuality,
            IsNormalMap = normalMap,
            Metadata = replaced.Metadata,
            Usage = normalMap ? TextureUsage.Normal : (replaced.Metadata?.Usage ?? null),
        };
    }

    /// <summary>The dimensions the image is resized to.</summary>
    public static (int Width, int Height) TargetSize(int width, int height, TextureImportSize size)
    {
        // Zero or negative sizes pass through untouched, so no division by them happens below.
        if (width <= 0 || height <= 0)
        {
            return (width, height);
        }

        int maxSide = size switch
        {
            TextureImportSize.Max512 => 512,
            TextureImportSize.Max1024 => 1024,
            TextureImportSize.Max2048 => 2048,
            TextureImportSize.Max4096 => 4096,
            _ => 0,
        };

        // Each side is rounded on its own, so the aspect ratio can change; for example, 300 × 700
        // becomes 256 × 512.
        if (size == TextureImportSize.PowerOfTwo)
        {
            return (NearestPowerOfTwo(width), NearestPowerOfTwo(height));
        }

        // Images already within the bound are never enlarged, and Keep gives maxSide 0.
        if (maxSide == 0 || Math.Max(width, height) <= maxSide)
        {
            return (width, height);
        }

        double scale = (double)maxSide / Math.Max(width, height);
        // For example, 3000 × 1500 with Max1024 gives a scale of about 0.341 and a height of 512,
        // so the result is 1024 × 512. The short side is rounded to a multiple of 4, kept at least
        // 4 and capped at maxSide.
        return width >= height
            ? (maxSide, Math.Min(maxSide, Round4(height * scale)))
            : (Math.Min(maxSide, Round4(width * scale)), maxSide);
    }

    public static int NearestPowerOfTwo(int value)
    {
        if (value <= 1)
        {
            return 1;
        }

        int lower = 1;
        // Doubles lower while it stays at most value / 2, ending with the largest power of two not
        // above value. For 300 that is 256, and 300 is nearer 256 than 512. Ties such as 384 go to
        // the upper power.
        while (lower <= value / 2)
        {
            lower <<= 1;
        }

        int upper = lower << 1;
        return value - lower < upper - value ? lower : upper;
    }

    /// <summary>
    /// Rounds to the nearest multiple of 4 with a floor of 4, so 2.0 gives 4.
    /// </summary>
    private static int Round4(double value) { return Math.Max(4, (int)Math.Round(value / 4) * 4); }
}
