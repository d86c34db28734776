using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace RPFView.Textures;

/// <summary>
/// The rendering metadata a texture manager attaches to a texture: its usage hint, the compression and
/// processing flags that produced it, a spare field and the Gen9 header values.
/// </summary>
public sealed partial record TextureMetadata
{
    /// <summary>The default usage flags.</summary>
    public const uint StandardUsageFlags = 0x01000000;

    /// <summary>The default conversion flags.</summary>
    public const ushort StandardConversionFlags = 128;

    /// <summary>The default Gen9 flags word.</summary>
    public const uint StandardGen9Flags = 2490888;

    /// <summary>The default Gen9 view-flags byte.</summary>
    public const byte StandardGen9ViewFlags = 65;

    /// <summary>The usage hint, stored in bits 0-4 of the usage dword.</summary>
    public TextureUsage Usage { get; init; } = TextureUsage.Diffuse;

    /// <summary>The bits above the usage tag in the usage dword.</summary>
    public uint UsageFlags { get; init; } = StandardUsageFlags;

    /// <summary>The conversion flags word at header offset 50.</summary>
    public ushort ConversionFlags { get; init; } = StandardConversionFlags;

    /// <summary>The spare dword at header offset 72.</summary>
    public uint ExtraFlags { get; init; }

    /// <summary>Raw usage dword: the usage tag in bits 0-4, the usage flags above it.</summary>
    public uint UsageData => (uint)Usage & 0x1F | UsageFlags << 5;

    /// <summary>The Gen9 flags word at header offset 16.</summary>
    public uint Gen9Flags { get; init; } = StandardGen9Flags;

    /// <summary>The byte behind the <c>fiTexturePC::m_Tag</c> accessor, at header offset 35.</summary>
    public byte Gen9Tag { get; init; }

    /// <summary>The byte at header offset 104.</summary>
    public byte Gen9ViewFlags { get; init; } = StandardGen9ViewFlags;

    /// <summary>
    /// Whether the DXGI format at header offset 31 is an sRGB encoding, which separates the colour
    /// formats from their sRGB variants.
    /// </summary>
    public bool Gen9Srgb { get; init; }

    /// <summary>
    /// Builds the usage metadata for a texture name, used when no metadata chunk was written. The
    /// usage comes from <see cref="InferUsage"/> unless <paramref name="isNormalMap"/> is set.
    /// </summary>
    /// <param name="name">File name of the texture, with or without extension.</param>
    public static TextureMetadata ForName(string name, bool isNormalMap = false) => new()
    {
        // An explicit normal-map request takes precedence over the name's own hint.
        Usage = isNormalMap ? TextureUsage.Normal : InferUsage(Path.GetFileNameWithoutExtension(name)),
    };

    /// <summary>
    /// The usage a texture name implies from its suffix and infix conventions: <c>_n</c> or a name
    /// containing <c>normal</c>, <c>_nrm</c> or <c>_bump</c> marks a normal map, <c>_s</c> or a name
    /// containing <c>spec</c> a specular map. Names not matching any of those are assumed to be diffuse.
    /// </summary>
    public static TextureUsage InferUsage(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return TextureUsage.Diffuse;
        }

        var lower = name.ToLowerInvariant();

        // Variation textures (`_diff_001_a`, `_diff_007_c_uni`) are always diffuse.
        if (VariationNameRegex().IsMatch(lower))
        {
            return TextureUsage.Diffuse;
        }

        // Normal-map suffixes and infixes are tried before the specular ones.
        if (lower.EndsWith("_n", StringComparison.Ordinal)
            || lower.Contains("normal", StringComparison.Ordinal)
            || lower.Contains("_nrm", StringComparison.Ordinal)
            || lower.Contains("_bump", StringComparison.Ordinal))
        {
            return TextureUsage.Normal;
        }

        if (lower.EndsWith("_s", StringComparison.Ordinal)
            || lower.Contains("spec", StringComparison.Ordinal))
        {
            return TextureUsage.Specular;
        }

        return TextureUsage.Diffuse;
    }

    /// <summary>
    /// Unpacks the usage dword at offset 64, the conversion flags at 50 and the spare dword at 72
    /// from a version-155 header.
    /// </summary>
    internal static TextureMetadata FromHeader(ReadOnlySpan<byte> header)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header[64..]);

        return new TextureMetadata
        {
            Usage = (TextureUsage)(byte)(flags & 0x1F),
            UsageFlags = flags >> 5,
            ConversionFlags = BinaryPrimitives.ReadUInt16LittleEndian(header[50..]),
            ExtraFlags = BinaryPrimitives.ReadUInt32LittleEndian(header[72..]),
        };
    }

    /// <summary>
    /// Unpacks the usage dword at offset 64, the flags word at 16, the tag byte at 35, the byte at 104
    /// and the sRGB state of the DXGI byte at 31 from a Gen9 header.
    /// </summary>
    internal static TextureMetadata FromGen9Header(ReadOnlySpan<byte> header)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header[64..]);

        return new TextureMetadata
        {
            Usage = (TextureUsage)(byte)(flags & 0x1F),
            UsageFlags = flags >> 5,
            Gen9Flags = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]),
            Gen9Tag = header[35],
            Gen9ViewFlags = header[104],
            Gen9Srgb = TextureFormats.IsSrgbDxgi(header[31]),
        };
    }

    [GeneratedRegex(@"_diff_[0-9]{3}_[a-z](?:_|$)", RegexOptions.CultureInvariant)]
    private static partial Regex VariationNameRegex();
}
