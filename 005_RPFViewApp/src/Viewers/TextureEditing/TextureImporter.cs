using System;
using System.Threading;
using System.Threading.Tasks;
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>
/// Turns a .dds / .png / .jpg file into a texture by <b>name</b>, never by name hash.
/// </summary>
/// <remarks>
/// DDS content in a format the game can read is used as-is. Anything else is decoded and
/// encoded, in the shape of the replaced texture when one is replaced.
/// </remarks>
internal sealed class TextureImporter
{
    private readonly ITextureAuthoring _authoring;
    private readonly Func<string, CancellationToken, Task<HostImage>> _loadImage;
    private readonly Func<string, CancellationToken, Task<byte[]>> _readFile;

    public TextureImporter(ITextureAuthoring authoring,
        Func<string, CancellationToken, Task<HostImage>> loadImage,
        Func<string, CancellationToken, Task<byte[]>>? readFile = null)
    {
        _authoring = authoring ?? throw new ArgumentNullException(nameof(authoring));
        _loadImage = loadImage ?? throw new ArgumentNullException(nameof(loadImage));
        // The default reader loads the whole file into memory.
        _readFile = readFile ?? ((path, ct) => System.IO.File.ReadAllBytesAsync(path, ct));
    }

    /// <summary>True when the dictionary being authored is a GTA IV .wtd - encode for GTA IV.</summary>
    public bool Gta4 { get; init; }

    public async Task<GameTexture> ImportAsync(TextureImportRequest request, TextureImportOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(options);

        // A GTA IV dictionary is always encoded for GTA IV, whatever the host asked for.
        if (Gta4)
            options = options.ForGta4();

        // Without MatchReplaced the import ignores Replaces and is shaped by the options alone.
        var replaced = options.MatchReplaced ? request.Replaces : null;

        // The choice is made by path. A file that fails to read as DDS still goes through the
        // image loader below.
        if (TextureNameRules.IsDds(request.FilePath))
        {
            byte[] raw = await _readFile(request.FilePath, ct).ConfigureAwait(false);
            GameTexture? dds = null;
            try
            {
                // The token only stops the read from starting, since ReadDds itself gets no token.
                // Exceptions other than the three caught below propagate.
                dds = await Task.Run(() => _authoring.ReadDds(raw, request.TextureName), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FormatException or NotSupportedException or System.IO.InvalidDataException)
            {
                // Not a readable DDS - fall through and import it as an image.
            }

            if (dds != null)
            {
                // A format a GTA IV dictionary can't hold is decoded and encoded for GTA IV.
                if (Gta4 && !TextureDictionaryWriter.IsGta4Format(dds.Format))
                {
                    var rgba = await Task.Run(() => _authoring.Decode(dds, 0), ct).ConfigureAwait(false);
                    return await EncodeAsync(request.TextureName, new HostImage(rgba, dds.Width, dds.Height),
                        options, replaced, ct).ConfigureAwait(false);
                }

                // A header we recognise, in a format the game can read, is the texture as the
                // user authored it.
                if (replaced is null)
                    return dds;

                // Same size, format and single-versus-many mips means the DDS data is kept. Only
                // the header metadata comes from the replaced texture.
                if (Matches(dds, replaced))
                    return WithReplacedHeader(dds, options.ToEncodeOptions(replaced, _authoring.CanEncode));

                // The replaced texture's layout wins: re-encode the decoded image into the
                // replaced texture's own shape.
                var decoded = await Task.Run(() => _authoring.Decode(dds, 0), ct).ConfigureAwait(false);
                return await EncodeAsync(request.TextureName, new HostImage(decoded, dds.Width, dds.Height),
                    options, replaced, ct).ConfigureAwait(false);
            }
        }

        // Reached for non-DDS files and for DDS files that failed to parse.
        var image = await _loadImage(request.FilePath, ct).ConfigureAwait(false);
        return await EncodeAsync(request.TextureName, image, options, replaced, ct).ConfigureAwait(false);
    }

    /// <summary>Output size for an import: the replaced texture's own size when replacing.</summary>
    public static (int Width, int Height) TargetSize(int width, int height, TextureImportOptions options, GameTexture? replaced)
    {
        // A replaced texture with a zero size falls back to the options' size rule.
        if (replaced is not null && options.MatchReplaced && replaced.Width > 0 && replaced.Height > 0)
            return (replaced.Width, replaced.Height);
        return TextureImportOptions.TargetSize(width, height, options.Size);
    }

    private Task<GameTexture> EncodeAsync(string name, HostImage image, TextureImportOptions options, GameTexture? replaced, CancellationToken ct)
    {
        // The expected byte count is computed in long so a large size can't wrap.
        if (image is null || image.Width <= 0 || image.Height <= 0 || image.Bgra is null
            || image.Bgra.Length != (long)image.Width * image.Height * 4)
            throw new System.IO.InvalidDataException("The image could not be decoded.");
        if (image.Width > ImageResampler.MaxDimension || image.Height > ImageResampler.MaxDimension)
            throw new System.IO.InvalidDataException(
                $"The image is too large ({image.Width} × {image.Height}); the limit is {ImageResampler.MaxDimension} pixels per side.");

        var (width, height) = TargetSize(image.Width, image.Height, options, replaced);
        var encode = replaced is not null ? options.ToEncodeOptions(replaced, _authoring.CanEncode) : options.ToEncodeOptions();

        return Task.Run(() =>
        {
            // When no resize is needed, this is image.Bgra itself.
            byte[] pixels = ImageResampler.Resize(image.Bgra, image.Width, image.Height, width, height, ct);
            // Cancellation during a resize throws from Parallel.For. This check covers the gap
            // before encoding.
            ct.ThrowIfCancellationRequested();
            return _authoring.Encode(name, pixels, width, height, encode, ct);
        }, ct);
    }

    /// <summary>The import's own metadata over the replaced texture's header.</summary>
    private static GameTexture WithReplacedHeader(GameTexture dds, TextureEncodeOptions encode)
    {
        // A Usage override applies over the encode metadata, or over metadata derived from the
        // texture name when there is none. Without either, the DDS is returned unchanged.
        var metadata = (encode.Usage is { } usage
            ? (encode.Metadata ?? TextureMetadata.ForName(dds.Name, encode.IsNormalMap)) with { Usage = usage }
            : encode.Metadata);
        return metadata is { } m ? dds.WithMetadata(m) : dds;
    }

    /// <summary>
    /// Mip counts compare only as one level versus several, so 5 and 10 levels match.
    /// </summary>
    internal static bool Matches(GameTexture texture, GameTexture replaced) =>
        texture.Width == replaced.Width && texture.Height == replaced.Height
        && texture.Format == replaced.Format
        && (texture.MipLevels > 1) == (replaced.MipLevels > 1);
}
