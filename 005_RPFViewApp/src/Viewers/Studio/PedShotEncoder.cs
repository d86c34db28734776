/*
 * Turns a WPF BitmapSource into PNG, JPEG or WebP bytes. Encode clamps the quality and then
 * dispatches on the format. PNG goes straight through the WPF encoder, while JPEG and WebP first
 * read the image as premultiplied BGRA through Pixels. JPEG adds each pixel's missing coverage to
 * its colour channels, which places it on white, and WebP hands a pinned copy of the buffer to
 * SkiaSharp. The extension and capability helpers follow the same fallback as Encode, so any
 * format that is not WebP or Jpeg is treated as PNG.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Encodes screenshots for every thumbnail role Ped Studio writes: PNG and
/// WebP keep the image's transparency, JPEG composites it onto white.
/// </summary>
internal static class PedShotEncoder
{
    /// <summary>The quality the format selector starts at (lossy formats only).</summary>
    public const int DefaultQuality = 90;

    /// <summary>The format new exports start with.</summary>
    public const PedShotFormat DefaultFormat = PedShotFormat.WebP;

    public static string ExtensionOf(PedShotFormat format) => format switch
    {
        PedShotFormat.WebP => ".webp",
        PedShotFormat.Jpeg => ".jpg",
        _ => ".png",
    };

    /// <summary>Whether the format has a meaningful quality setting.</summary>
    public static bool UsesQuality(PedShotFormat format) => format is not PedShotFormat.Png;

    /// <summary>Whether the image's transparent pixels survive the encoding.</summary>
    public static bool KeepsTransparency(PedShotFormat format) => format is not PedShotFormat.Jpeg;

    public static byte[] Encode(BitmapSource image, PedShotFormat format, int quality = DefaultQuality)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Out-of-range values are pulled in, so 0 becomes 1 and 150 becomes 100, which makes WebP
        // lossless.
        quality = Math.Clamp(quality, 1, 100);
        return format switch
        {
            PedShotFormat.WebP => EncodeWebP(image, quality),
            PedShotFormat.Jpeg => EncodeJpeg(image, quality),
            _ => Save(new PngBitmapEncoder(), image),
        };
    }

    private static byte[] Save(BitmapEncoder encoder, BitmapSource image)
    {
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The image's premultiplied-alpha BGRA pixels, row-major.</summary>
    private static byte[] Pixels(BitmapSource image, out int width, out int height)
    {
        // Converting to Pbgra32 gives both the JPEG loop and SkiaSharp one known byte layout of
        // premultiplied B, G, R, A.
        var source = image.Format == PixelFormats.Pbgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
        width = source.PixelWidth;
        height = source.PixelHeight;

        // Four bytes per pixel with rows packed back to back, matching the stride given to
        // CopyPixels.
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    private static byte[] EncodeJpeg(BitmapSource image, int quality)
    {
        // Composite onto white.
        var pixels = Pixels(image, out var width, out var height);
        // With premultiplied colour, drawing over white adds 255 minus alpha to each channel.
        // Example: half-transparent red stored as (0, 0, 128, 128) gets 127 added and becomes
        // (127, 127, 255), a light pink.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var missing = 255 - pixels[i + 3];
            pixels[i] = (byte)Math.Min(255, pixels[i] + missing);
            pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] + missing);
            pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] + missing);
            pixels[i + 3] = 255;
        }

        // Bgr32 ignores the fourth byte, and the image is created at 96 DPI.
        var opaque = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
        var jpeg = new JpegBitmapEncoder { QualityLevel = quality };
        return Save(jpeg, opaque);
    }

    /// <summary>WebP via SkiaSharp.</summary>
    private static byte[] EncodeWebP(BitmapSource image, int quality)
    {
        var pixels = Pixels(image, out var width, out var height);
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Pinning stops the garbage collector from moving the array while SKPixmap holds its raw
        // address. The using scope ends before finally runs, so the pixmap is disposed before the
        // handle is freed, even when encoding throws.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var pixmap = new SKPixmap(info, handle.AddrOfPinnedObject(), width * 4);
            // Only a quality of 100 selects lossless compression; lower values are lossy at that
            // quality.
            var options = new SKWebpEncoderOptions(
                quality >= 100 ? SKWebpEncoderCompression.Lossless : SKWebpEncoderCompression.Lossy, quality);
            // A null result from SkiaSharp becomes an InvalidOperationException instead of an
            // empty array.
            using var data = pixmap.Encode(options)
                ?? throw new InvalidOperationException("The image could not be encoded as WebP.");
            return data.ToArray();
        }
        finally
        {
            handle.Free();
        }
    }
}
