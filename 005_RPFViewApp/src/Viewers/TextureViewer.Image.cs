using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using RPFView.Textures;
using SkiaSharp;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RPFView.App.Viewers;

/// <summary>
/// A texture decoded to flat 32-bit BGRA pixels.
/// </summary>
internal sealed record DecodedImage(byte[] Bgra, int Width, int Height, int MipLevel = 0, TextureValueRange? Stretched = null);

/// <summary>
/// Decodes game textures to BGRA pixels and picks, scales and filters mips for display.
/// </summary>
internal static class TextureImaging
{
    /// <summary>The largest image dimension the decoder accepts.</summary>
    public const int MaxDimension = 16384;

    /// <summary>
    /// This is kept separately so Decode can tell by reference whether Decoder has been replaced.
    /// </summary>
    private static readonly Func<GameTexture, int, byte[]> DefaultDecoder = TextureDecoder.DecodeToBgra;

    /// <summary>
    /// Decodes a mip of a texture to BGRA pixels. Replaceable so tests can substitute a fake decoder.
    /// </summary>
    internal static Func<GameTexture, int, byte[]> Decoder { get; set; } = DefaultDecoder;

    /// <summary>The texture's format name, falling back to raw values when Core gives nothing.</summary>
    public static string FormatName(GameTexture texture)
    {
        // Any exception from the format name is treated the same as an empty name.
        try
        {
            string? name = texture.FormatName;
            if (!string.IsNullOrWhiteSpace(name)) { return name; }
        }
        catch (Exception)
        {
            // Fall through to the raw values.
        }

        return texture.Format != TextureFormat.Unknown
            ? texture.Format.ToString()
            : string.Create(CultureInfo.InvariantCulture, $"Unknown (0x{texture.RawFormat:X8})");
    }

    /// <summary>How many mips a texture has (always at least 1).</summary>
    public static int MipCount(GameTexture texture)
    {
        // The mip count is the smaller of the declared count (clamped to 1–16) and the number of
        // halvings until the longest side reaches 0. A 256-pixel side gives 9.
        int declared = Math.Clamp(texture.MipLevels, 1, 16);
        int span = Math.Max(1, Math.Max(texture.Width, texture.Height));
        int computed = 1;
        while ((span >> computed) > 0 && computed < 16)
        {
            computed++;
        }

        return Math.Min(declared, computed);
    }

    /// <summary>The width of a mip level, derived from the base width.</summary>
    public static int MipWidth(GameTexture texture, int level)
    {
        try
        {
            int width = texture.GetMipWidth(level);
            if (width > 0)
            {
                return width;
            }
        }
        catch (Exception)
        {
            // Fall back to halving.
        }

        // This falls back to halving per level, never below 1. A width of 100 at level 3 gives 12.
        return Math.Max(1, texture.Width >> level);
    }

    /// <summary>The height of a mip level, derived from the base height.</summary>
    public static int MipHeight(GameTexture texture, int level)
    {
        try
        {
            int height = texture.GetMipHeight(level);
            if (height > 0)
            {
                return height;
            }
        }
        catch (Exception)
        {
            // Fall back to halving.
        }

        return Math.Max(1, texture.Height >> level);
    }

    /// <summary>The smallest mip whose longest side still gives at least <paramref name="minSize"/>.</summary>
    public static int PickMipAtLeast(GameTexture texture, int minSize)
    {
        int result = 0;
        int count = MipCount(texture);
        // Mips are assumed not to grow with level, so the first level below minSize ends the
        // search. If level 0 is already smaller, 0 is returned.
        for (int level = 0; level < count; level++)
        {
            if (Math.Max(MipWidth(texture, level), MipHeight(texture, level)) < minSize) { break; }
            result = level;
        }

        return result;
    }

    /// <summary>The largest mip whose longest side is at most <paramref name="maxSize"/> (the smallest mip otherwise).</summary>
    public static int PickMipAtMost(GameTexture texture, int maxSize)
    {
        int count = MipCount(texture);
        for (int level = 0; level < count; level++)
        {
            if (Math.Max(MipWidth(texture, level), MipHeight(texture, level)) <= maxSize)
            {
                return level;
            }
        }

        // When no mip fits, the smallest one is used.
        return count - 1;
    }

    /// <summary>
    /// Decodes a mip to flat BGRA pixels.
    /// </summary>
    /// <param name="forViewing">When set and the default decoder is in use, decodes for viewing and reports the stretched value range.</param>
    public static DecodedImage Decode(GameTexture texture, int level = 0, bool forViewing = false)
    {
        if (!texture.HasData)
        {
            throw new InvalidOperationException("The texture has no pixel data (it is only a reference by name).");
        }

        // An out-of-range level is clamped rather than rejected.
        level = Math.Clamp(level, 0, MipCount(texture) - 1);
        int width = MipWidth(texture, level);
        int height = MipHeight(texture, level);
        if (width > MaxDimension || height > MaxDimension)
        {
            throw new InvalidOperationException(
                string.Create(CultureInfo.InvariantCulture, $"The texture size {width}x{height} is not supported."));
        }

        TextureValueRange? stretched = null;
        // The viewing decode runs only while Decoder is still the default. A substituted decoder
        // is always called directly, and stretched stays null.
        byte[]? pixels = forViewing && ReferenceEquals(Decoder, DefaultDecoder)
            ? TextureDecoder.DecodeForViewing(texture, level, out stretched)
            : Decoder(texture, level);
        if (pixels is null)
        {
            throw new InvalidOperationException("The decoder returned no data.");
        }

        byte[] bgra = pixels;
        // The length is checked before the pixels are used, so a short array from the decoder
        // cannot be indexed past its end later on.
        if (bgra.Length != (long)width * height * 4)
        {
            throw new InvalidOperationException(
                string.Create(CultureInfo.InvariantCulture, $"The decoder returned {bgra.Length:N0} bytes for a {width}x{height} image (expected {(long)width * height * 4:N0})."));
        }

        return new DecodedImage(bgra, width, height, level, stretched);
    }

    /// <summary>
    /// Decodes a mip and builds a bounded-size preview image (for the texture list), using the
    /// smallest mip that is still at least as large as the preview.
    /// </summary>
    public static BitmapSource DecodeThumbnail(GameTexture texture, int maxSize)
    {
        // Starting from a mip at least maxSize on its longest side lets Downscale only shrink. It
        // also decodes fewer texels than level 0.
        DecodedImage image = Decode(texture, PickMipAtLeast(texture, maxSize), forViewing: true);
        (byte[] pixels, int width, int height) preview = Downscale(image.Bgra, image.Width, image.Height, maxSize);
        return ViewerUtil.CreateBgraBitmap(preview.pixels, preview.width, preview.height);
    }

    /// <summary>
    /// Downscales BGRA pixels so the longest side is at most <paramref name="maxSize"/> (no
    /// upscaling), with a box filter. Colour is weighted by alpha (premultiplied box filter),
    /// so transparent texels never bleed their stored RGB into mixed pixels.
    /// </summary>
    public static (byte[] pixels, int width, int height) Downscale(byte[] bgra, int width, int height, int maxSize)
    {
        int longest = Math.Max(width, height);
        // This returns the caller's own array, not a copy.
        if (longest <= maxSize)
        {
            return (bgra, width, height);
        }

        // For 1024×256 and maxSize 128 the scale is 0.125, giving 128×32. The Max(1) keeps very
        // thin images at least one pixel, so 4096×1 becomes 128×1.
        double scale = maxSize / (double)longest;
        int outWidth = Math.Max(1, (int)Math.Round(width * scale));
        int outHeight = Math.Max(1, (int)Math.Round(height * scale));
        byte[] output = new byte[outWidth * outHeight * 4];

        for (int y = 0; y < outHeight; y++)
        {
            // Each output row covers source rows [sy0, sy1). The long cast keeps y * height from
            // overflowing. For height 10 and outHeight 4 the spans are 0–2, 2–5, 5–7 and 7–10. The
            // Max keeps every span at least one texel wide.
            int sy0 = (int)((long)y * height / outHeight);
            int sy1 = Math.Max(sy0 + 1, (int)((long)(y + 1) * height / outHeight));
            for (int x = 0; x < outWidth; x++)
            {
                int sx0 = (int)((long)x * width / outWidth);
                int sx1 = Math.Max(sx0 + 1, (int)((long)(x + 1) * width / outWidth));
                long r = 0, g = 0, b = 0, a = 0;
                for (int sy = sy0; sy < sy1; sy++)
                {
                    int row = sy * width * 4;
                    for (int sx = sx0; sx < sx1; sx++)
                    {
                        int i = row + sx * 4;
                        int alpha = bgra[i + 3];
                        r += bgra[i] * alpha;
                        g += bgra[i + 1] * alpha;
                        b += bgra[i + 2] * alpha;
                        a += alpha;
                    }
                }

                int count = (sx1 - sx0) * (sy1 - sy0);
                int o = (y * outWidth + x) * 4;
                // When every texel in the box is transparent, the colour stays zero from the new
                // array, which also avoids dividing by zero.
                if (a > 0)
                {
                    output[o] = (byte)(r / a);
                    output[o + 1] = (byte)(g / a);
                    output[o + 2] = (byte)(b / a);
                }

                // Colour sums are weighted by alpha and divided by total alpha, while alpha itself
                // is averaged over all texels. An opaque red texel next to a fully transparent
                // green one gives red 255, green 0 and alpha 127, so the hidden green never bleeds
                // in.
                output[o + 3] = (byte)(a / count);
            }
        }

        return (output, outWidth, outHeight);
    }

    // Channel views: with alphaAsGrey the alpha channel is shown as opaque grey; a single
    // colour channel is shown as grey; otherwise unselected colour channels are zeroed and
    // alpha is forced opaque unless selected. Pixels are BGRA byte layout.
    public static byte[] ApplyChannels(byte[] bgra, ChannelMask mask, bool alphaAsGrey)
    {
        if (!alphaAsGrey && mask == ChannelMask.All)
        {
            // This returns the input array itself, not a copy.
            return bgra;
        }

        byte[] dst = new byte[bgra.Length];
        int pixelCount = bgra.Length / 4;
        if (alphaAsGrey)
        {
            // Work is split into chunks of 65536 pixels, rounded up. Each chunk writes only its
            // own pixel range, so no locking is needed. Empty input gives zero chunks.
            Parallel.For(0, (pixelCount + 65535) / 65536, chunk =>
            {
                int begin = chunk * 65536;
                int end = Math.Min(pixelCount, begin + 65536);
                for (int p = begin; p < end; p++)
                {
                    int o = p * 4;
                    byte value = bgra[o + 3];
                    dst[o] = value;
                    dst[o + 1] = value;
                    dst[o + 2] = value;
                    dst[o + 3] = 255;
                }
            });

            return dst;
        }

        bool red = mask.HasFlag(ChannelMask.Red);
        bool green = mask.HasFlag(ChannelMask.Green);
        bool blue = mask.HasFlag(ChannelMask.Blue);
        bool alpha = mask.HasFlag(ChannelMask.Alpha);
        int colourCount = (red ? 1 : 0) + (green ? 1 : 0) + (blue ? 1 : 0);
        Parallel.For(0, (pixelCount + 65535) / 65536, chunk =>
        {
            int begin = chunk * 65536;
            int end = Math.Min(pixelCount, begin + 65536);
            for (int p = begin; p < end; p++)
            {
                int o = p * 4;
                if (colourCount == 1)
                {
                    // In BGRA layout, red is at offset 2, green at 1 and blue at 0.
                    byte v = red ? bgra[o + 2] : green ? bgra[o + 1] : bgra[o];
                    dst[o] = v;
                    dst[o + 1] = v;
                    dst[o + 2] = v;
                }
                else
                {
                    dst[o] = blue ? bgra[o] : (byte)0;
                    dst[o + 1] = green ? bgra[o + 1] : (byte)0;
                    dst[o + 2] = red ? bgra[o + 2] : (byte)0;
                }

                // Alpha is applied in both branches, so a single colour channel shown as grey
                // still keeps its transparency when alpha is selected.
                dst[o + 3] = alpha ? bgra[o + 3] : (byte)255;
            }
        });

        return dst;
    }
}

/// <summary>
/// One texture in the viewer's list, paired with its lazily generated preview.
/// </summary>
internal sealed class TextureListItem : INotifyPropertyChanged
{
    private readonly ThumbnailQueue _queue;
    private ImageSource? _thumbnail;
    /// <summary>
    /// State only moves forward from 0. It is 3 when there is no data or no preview.
    /// </summary>
    private int _thumbnailState; // 0 = not started, 1 = pending, 2 = ready, 3 = failed
    private string? _thumbnailError;

    public TextureListItem(GameTexture texture, int index, ThumbnailQueue queue)
    {
        Texture = texture;
        Index = index;
        _queue = queue;
        Name = string.IsNullOrWhiteSpace(texture.Name) ? $"texture_{index}" : texture.Name;
        FormatName = TextureImaging.FormatName(texture);
        MipCount = TextureImaging.MipCount(texture);
        Dimensions = string.Create(CultureInfo.InvariantCulture, $"{texture.Width}×{texture.Height}");
        Details = string.Create(CultureInfo.CurrentCulture, $"{Dimensions} · {FormatName} · {MipCount} mip{(MipCount == 1 ? "" : "s")}");
        // A texture with no data starts as failed, so reading Thumbnail never queues it.
        if (!texture.HasData)
        {
            _thumbnailState = 3;
            _thumbnailError = "No pixel data (texture reference)";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public GameTexture Texture { get; }
    public int Index { get; }
    public string Name { get; }
    public string FormatName { get; }
    public int MipCount { get; }
    public string Dimensions { get; }
    public string Details { get; }
    public bool HasData => Texture.HasData;

    /// <summary>The preview image; requested from the queue the first time it is read.</summary>
    public ImageSource? Thumbnail
    {
        get
        {
            // Only the first read queues a request. Later reads return null until
            // CompleteThumbnail runs.
            if (_thumbnailState == 0)
            {
                _thumbnailState = 1;
                _queue.Request(this);
            }

            return _thumbnail;
        }
    }

    public bool ThumbnailFailed => _thumbnailState == 3;
    public string? ThumbnailError => _thumbnailError;

    /// <summary>Called on the UI thread with the generated preview (or an error).</summary>
    public void CompleteThumbnail(ImageSource? thumbnail, string? error)
    {
        _thumbnail = thumbnail;
        _thumbnailError = error;
        // A null preview always counts as failed, whatever error text was passed in.
        _thumbnailState = thumbnail is null ? 3 : 2;
        // All three properties are raised, because bindings for the image, the failure flag and
        // the error text all depend on this one change.
        OnPropertyChanged(nameof(Thumbnail));
        OnPropertyChanged(nameof(ThumbnailFailed));
        OnPropertyChanged(nameof(ThumbnailError));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
