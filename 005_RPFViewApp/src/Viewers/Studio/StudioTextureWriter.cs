using System;
using System.Collections.Generic;
using System.Threading;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Encodes imported textures and builds the output containers. All WPF-free.
/// </summary>
internal sealed class StudioTextureWriter
{
    private readonly ITextureAuthoring _authoring;

    /// <summary>
    /// With no authoring supplied, the writer uses the shared game authoring instance.
    /// </summary>
    public StudioTextureWriter(ITextureAuthoring? authoring = null)
        => _authoring = authoring ?? GameTextureAuthoring.Instance;

    /// <summary>
    /// The container the auto rule picks. Diffuse maps are opaque, cutout maps carry coverage.
    /// </summary>
    public static TextureFormat AutoFormat(bool hasAlpha)
        => hasAlpha ? TextureFormat.DXT5 : TextureFormat.DXT1;

    /// <summary>
    /// True when the format is one the combo offers and the authoring code can encode.
    /// </summary>
    public static bool CanReencode(TextureFormat format)
        => IsOfferedFormat(format);

    /// <summary>
    /// Estimates the compressed size so the preview can show it before the user commits.
    /// </summary>
    public static long EstimateSize(TextureFormat format, int width, int height, bool mipmaps)
    {
        // A missing or zero size estimates to zero rather than throwing, so the preview can show a
        // figure before both sizes are entered.
        if (width <= 0 || height <= 0)
        {
            return 0;
        }

        // Without mipmaps only the top level counts. The total is a long so a large BGRA8 chain
        // cannot overflow.
        int levels = mipmaps ? TextureFormats.GetMaxMipLevels(width, height) : 1;
        long total = 0;
        for (int level = 0; level < levels; level++)
        {
            total += TextureFormats.GetSurfaceSize(
                format, TextureFormats.MipDimension(width, level), TextureFormats.MipDimension(height, level));
        }

        return total;
    }

    /// <summary>
    /// Encodes one texture. The source supplies pixels, metadata and the original format. When the size
    /// and mip settings match the source the compressed payload is returned as it is.
    /// </summary>
    public GameTexture CreateTexture(
        TextureOverride source,
        TextureSaveRequest request,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(request);
        // The name becomes the dictionary entry name, so it is checked before any decoding or
        // encoding starts.
        if (string.IsNullOrWhiteSpace(request.TextureName))
        {
            throw new ArgumentException("The texture name is empty.", nameof(request));
        }

        ct.ThrowIfCancellationRequested();

        // A null resize field keeps that side at the source size.
        int width = request.ResizeWidth ?? source.Width;
        int height = request.ResizeHeight ?? source.Height;
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("The target size must be positive.", nameof(request));
        }

        // Any change in either dimension skips the fast path, because a compressed payload cannot
        // be rescaled.
        bool resizing = width != source.Width || height != source.Height;
        TextureMetadata? metadata = source.Texture?.Metadata;
        // Null keeps the source's own colour usage. A source with no metadata or a non-colour
        // usage is stamped Diffuse.
        TextureUsage? usage = metadata is { } m && IsColourUsage(m.Usage) ? null : TextureUsage.Diffuse;

        // Carries the source metadata so a replaced game texture keeps its usage, sRGB hint and embedded
        // runtime constraints. The name is passed explicitly so the saved name is what the dialog shows.
        var options = new TextureEncodeOptions
        {
            Format = request.Format,
            GenerateMipmaps = request.GenerateMipmaps,
            HighQuality = true,
            Usage = usage,
            Metadata = metadata
        };

        // Fast path. No resize, so the compressed payload under the source layout can be reused as it is.
        GameTexture? sourceTexture = source.Texture;
        if (sourceTexture is not null && !resizing)
        {
            // The payload is reused only when its mip chain already matches the request. Otherwise
            // the saved texture would carry the wrong number of levels.
            if (request.KeepSourceFormat && HasExpectedMips(sourceTexture, request.GenerateMipmaps))
            {
                GameTexture reused = StudioImaging.Rename(sourceTexture, request.TextureName);
                // The compressed data is kept unchanged. Only the metadata takes the forced usage,
                // and it is built from the name when the source has none.
                return usage is { } preserved
                    ? reused.WithMetadata((metadata ?? TextureMetadata.ForName(request.TextureName, false)) with { Usage = preserved })
                    : reused;
            }

            // Here the mip setting differs from the source, so the texture is converted in its own
            // format.
            if (request.KeepSourceFormat && IsOfferedFormat(sourceTexture.Format))
            {
                // Re-encode in the source's own format with the requested mip setting.
                options = new TextureEncodeOptions
                {
                    Format = sourceTexture.Format,
                    GenerateMipmaps = request.GenerateMipmaps,
                    HighQuality = true,
                    Usage = usage,
                    Metadata = metadata
                };
            }

            // Without KeepSourceFormat the requested format is used, and null lets the encoder
            // choose.
            progress?.Report("Encoding texture…");
            // Renamed after conversion so the saved name is the one the dialog shows, whatever
            // name the authoring assigns.
            return StudioImaging.Rename(_authoring.Convert(sourceTexture, options, ct), request.TextureName);
        }

        // Resize or a fresh encode. The pixels come from the imported image, or are decoded from the
        // source texture when there is none.
        byte[] bgra;
        int sourceWidth;
        int sourceHeight;
        // An imported image takes precedence over the source texture. When there is no image, the
        // override must carry a texture.
        if (source.Image is { } preview)
        {
            bgra = preview.Bgra;
            sourceWidth = preview.Width;
            sourceHeight = preview.Height;
        }
        else
        {
            progress?.Report("Decoding texture…");
            // Only the top level is decoded. Any mips are regenerated by the encode.
            DecodedImage decoded = TextureImaging.Decode(source.Texture!, 0, false);
            bgra = decoded.Bgra;
            sourceWidth = decoded.Width;
            sourceHeight = decoded.Height;

            // Keeping the source format is the point of the option. Only a changed size or mip chain,
            // which the compressed payload cannot carry, drops to a fresh encode.
            if (request.KeepSourceFormat && IsOfferedFormat(source.Texture!.Format))
            {
                // Only DXT1, DXT5 and BGRA8 can be re-encoded. Any other source format keeps the
                // requested format.
                options = new TextureEncodeOptions
                {
                    Format = source.Texture.Format,
                    GenerateMipmaps = request.GenerateMipmaps,
                    HighQuality = true,
                    Usage = usage,
                    Metadata = metadata
                };
            }
        }

        ct.ThrowIfCancellationRequested();

        if (resizing)
        {
            progress?.Report($"Resizing to {StudioImaging.Size(width, height)}…");
            // The source dimensions here are those of the pixels actually used, which for an
            // imported image can differ from the override's size.
            bgra = StudioImaging.Resize(bgra, sourceWidth, sourceHeight, width, height, ct);
            // Encode must receive the resized dimensions, not the pixel source's.
            sourceWidth = width;
            sourceHeight = height;
        }

        // Checked again because the resize can run long.
        ct.ThrowIfCancellationRequested();
        progress?.Report("Encoding texture…");
        return StudioImaging.Rename(_authoring.Encode(request.TextureName, bgra, sourceWidth, sourceHeight, options, ct), request.TextureName);
    }

    /// <summary>
    /// Must match the formats in OfferedFormats, apart from its null auto entry.
    /// </summary>
    private static bool IsOfferedFormat(TextureFormat format)
        => format is TextureFormat.DXT1 or TextureFormat.DXT5 or TextureFormat.A8R8G8B8;

    /// <summary>
    /// Any usage not listed here is replaced with Diffuse when the texture is encoded.
    /// </summary>
    internal static bool IsColourUsage(TextureUsage usage)
        => usage is TextureUsage.Diffuse or TextureUsage.DiffuseMipSharpen or TextureUsage.DiffuseDetail
            or TextureUsage.DiffuseDark or TextureUsage.DiffuseAlphaOpaque;

    /// <summary>
    /// True when the source already holds the mip chain the request would produce, so a compressed
    /// payload taken from it can be reused as it is.
    /// </summary>
    private static bool HasExpectedMips(GameTexture texture, bool mipmaps)
    {
        // A texture that reports zero levels counts as a single level.
        int levels = Math.Max(1, texture.MipLevels);
        if (!mipmaps)
        {
            // With mips off, a reusable source must be a single level. For example, a 256 by 256
            // texture with nine levels is re-encoded.
            return levels == 1;
        }

        // A texture no larger than one 4 by 4 block has no further levels to expect.
        return levels > 1 || Math.Max(texture.Width, texture.Height) <= 4;
    }

    /// <summary>
    /// The formats the save dialogs offer. BC7 is left out. It would need its own BPTC encoder.
    /// </summary>
    public static readonly IReadOnlyList<TextureFormat?> OfferedFormats = new TextureFormat?[]
    {
        null,
        TextureFormat.DXT1,
        TextureFormat.DXT5,
        TextureFormat.A8R8G8B8
    };

    /// <summary>
    /// Builds the ytd for a Save As or Save Dictionary write. Every existing sibling is copied when
    /// requested, and the replaced slot keeps its position so the sibling order is unchanged.
    /// </summary>
    public byte[] BuildDictionary(
        TextureSaveTarget target,
        TextureDictionary? existing,
        GameTexture texture,
        out bool replacedExisting)
        => BuildDictionary(target, existing, texture, existing?.IsGen9 ?? false, out replacedExisting);

    /// <summary>
    /// The overload without gen9 takes it from the existing dictionary, and uses false when there
    /// is none.
    /// </summary>
    public byte[] BuildDictionary(
        TextureSaveTarget target,
        TextureDictionary? existing,
        GameTexture texture,
        bool gen9,
        out bool replacedExisting)
    {
        ArgumentNullException.ThrowIfNull(texture);
        // Merging runs first, so a sibling without data throws before any bytes are built.
        IReadOnlyList<GameTexture> merged = MergeTextures(target, existing, texture, out replacedExisting);
        return _authoring.Build(merged, gen9);
    }

    /// <summary>
    /// The ordered texture list for a dictionary save. The shared merge rule for the per-texture and the
    /// dictionary write, so both keep the sibling order and keep every sibling that carries data.
    /// </summary>
    public static IReadOnlyList<GameTexture> MergeTextures(
        TextureSaveTarget target,
        TextureDictionary? existing,
        GameTexture texture,
        out bool replacedExisting)
    {
        replacedExisting = false;
        var result = new List<GameTexture>();

        // Only a replacing save into an existing dictionary copies siblings. Every other case
        // writes the new texture alone.
        if (target == TextureSaveTarget.ReplaceExisting && existing is not null)
        {
            foreach (GameTexture sibling in existing.Textures)
            {
                // Null entries are dropped, not kept as empty slots.
                if (sibling is null)
                {
                    continue;
                }

                // Only the first case-insensitive match is replaced, so "Body" is replaced by
                // "body". Later entries with the same name stay as siblings.
                if (!replacedExisting && string.Equals(sibling.Name, texture.Name, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(texture);
                    replacedExisting = true;
                    continue;
                }

                // The writer cannot rebuild a surviving texture that holds no compressed data, so failing
                // here with no file on disk is better than failing inside the factory.
                if (!sibling.HasData)
                {
                    throw new InvalidOperationException(
                        $"The dictionary contains '{sibling.Name}' without pixel data, so it cannot be rebuilt.");
                }

                result.Add(sibling);
            }
        }

        // With no match, the new texture is appended after every sibling.
        if (!replacedExisting)
        {
            result.Add(texture);
        }

        return result;
    }
}
