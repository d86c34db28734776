using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RPFView.App.Viewers;
using RPFView.Textures;

namespace RPFView.App.Services;

/// <summary>
/// The decoder behind the image viewer: PNG, JPEG, BMP, GIF, TIFF frames and DDS textures all come
/// out as the same 32-bit BGRA <see cref="HostImage"/>, so the surface has one path to upload.
///
/// <para>Bitmap formats go through WIC via <c>BitmapDecoder</c>, and the first frame is converted
/// to <c>Bgra32</c>. DDS is not a WIC format, so it goes through the library's own texture
/// decoder.</para>
/// </summary>
public static class ImageFileDecoder
{
    /// <summary>Largest accepted side, in pixels.</summary>
    public const int MaxDimension = 16384;

    /// <summary>Largest accepted file, in bytes (512 MB), checked before the bytes are read.</summary>
    public const long MaxFileBytes = 512L * 1024 * 1024;

    /// <summary>The extensions WIC is relied on for.</summary>
    public static IReadOnlyList<string> BitmapExtensions { get; } = new[]
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff",
    };

    /// <summary>Every image that can be opened: the bitmap extensions plus DDS.</summary>
    public static IReadOnlyList<string> SupportedExtensions { get; } = new[]
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".dds",
    };

    /// <summary>The standard file dialogue filter: every image first, then everything.</summary>
    public static string DialogFilter => "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.dds)"
                                         + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.dds"
                                         + "|All files|*.*";

    /// <summary>Whether <paramref name="fileName"/> is an image by extension.</summary>
    public static bool IsSupported(string fileName) =>
        SupportedExtensions.Contains(FileTypes.GetExtension(fileName));

    /// <summary>
    /// Reads and decodes an image file into the viewing surface's format.
    /// </summary>
    /// <exception cref="FileNotFoundException"/>
    /// <exception cref="NotSupportedException">The extension is not a supported image format.</exception>
    /// <exception cref="InvalidDataException">The file is not that format, is truncated, or is larger
    /// than this viewer decodes.</exception>
    public static HostImage Decode(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        string name = Path.GetFileName(filePath);
        string extension = FileTypes.GetExtension(name);

        // The extension is checked before existence, so an unsupported name reports
        // NotSupportedException even when the file is missing.
        if (!SupportedExtensions.Contains(extension))
            throw new NotSupportedException($"'{name}' is not a supported image. Use PNG, JPEG, BMP, GIF, TIFF or DDS files.");
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"'{filePath}' does not exist.", filePath);

        // Size is checked before reading, so an oversized file is never loaded whole into memory.
        // An empty file fails here rather than inside a decoder.
        long length = new FileInfo(filePath).Length;
        if (length == 0) throw new InvalidDataException($"'{name}' is empty.");
        if (length > MaxFileBytes)
            throw new InvalidDataException($"'{name}' is too large ({FileTypes.FormatSize(length)}; limit {FileTypes.FormatSize(MaxFileBytes)}).");

        // File.ReadAllBytes cannot be interrupted, so cancellation is checked on both sides of it.
        ct.ThrowIfCancellationRequested();
        byte[] bytes = File.ReadAllBytes(filePath);
        ct.ThrowIfCancellationRequested();

        // The path is chosen by extension alone. A PNG renamed .dds goes to the DDS reader and
        // fails there.
        return extension == ".dds" ? DecodeDds(bytes, name) : DecodeBitmap(bytes, name, ct);
    }

    /// <summary>Decodes DDS bytes through the library's texture decoder.</summary>
    public static HostImage DecodeDds(byte[] bytes, string name)
    {
        GameTexture texture;
        try
        {
            texture = TextureExporter.FromDds(bytes, Path.GetFileNameWithoutExtension(name));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            throw new InvalidDataException($"'{name}' could not be read as a DDS texture: {ex.Message}", ex);
        }

        // Checked before any pixels are decoded, so an oversized texture never allocates its BGRA
        // buffer.
        CheckSize(texture.Width, texture.Height, name);

        byte[] bgra;
        try
        {
            bgra = TextureDecoder.DecodeToBgra(texture, 0);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // Name the file and the cause rather than surfacing the raw decoder message.
            throw new InvalidDataException($"'{name}' uses a texture format that cannot be decoded: {ex.Message}", ex);
        }
        return new HostImage(bgra, texture.Width, texture.Height);
    }

    /// <summary>
    /// Decodes a WIC-readable image: the first frame's EXIF orientation applied, converted to
    /// 32-bit BGRA.
    /// </summary>
    public static HostImage DecodeBitmap(byte[] bytes, string name, CancellationToken ct = default)
    {
        BitmapSource frame;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // OnLoad decodes everything while the stream is open, so the frame stays usable after
            // the using disposes it. PreservePixelFormat keeps the source format visible for the
            // premultiplied check below.
            var decoder = BitmapDecoder.Create(stream,
                                               BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                                               BitmapCacheOption.OnLoad);
            // InvalidDataException is not in the filter below, so this message leaves unchanged.
            if (decoder.Frames.Count == 0) throw new InvalidDataException($"'{name}' contains no image.");

            var first = decoder.Frames[0];
            frame = ApplyOrientation(first, ReadOrientation(first));
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
                                   or IOException or InvalidOperationException or COMException or OverflowException)
        {
            throw new InvalidDataException($"'{name}' could not be read as an image: {ex.Message}", ex);
        }

        // Orientation can swap width and height, so the bound is checked on the oriented frame —
        // which is the memory actually allocated below.
        int width = frame.PixelWidth;
        int height = frame.PixelHeight;
        CheckSize(width, height, name);
        ct.ThrowIfCancellationRequested();

        try
        {
            // Premultiplied source formats are converted to Pbgra32 and then un-premultiplied.
            var premultiplied = frame.Format == PixelFormats.Pbgra32
                                || frame.Format == PixelFormats.Prgba64
                                || frame.Format == PixelFormats.Prgba128Float;
            var target = premultiplied ? PixelFormats.Pbgra32 : PixelFormats.Bgra32;
            // Frames already in the target format skip the converter.
            BitmapSource converted = frame.Format == target
                                         ? frame
                                         : new FormatConvertedBitmap(frame, target, null, 0);

            // At the 16384 limit this is 16384·16384·4 = 1,073,741,824 bytes, still within int
            // range.
            var pixels = new byte[checked(width * height * 4)];
            // The stride is exactly width·4, so rows are packed with no padding and fill the
            // buffer.
            converted.CopyPixels(pixels, width * 4, 0);
            // Runs only on Pbgra32 output. Straight Bgra32 is left as converted.
            if (premultiplied) Unpremultiply(pixels);

            return new HostImage(pixels, width, height);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
                                   or IOException or InvalidOperationException or COMException)
        {
            throw new InvalidDataException($"'{name}' could not be converted to 32-bit colour: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The EXIF orientation of a decoded frame: 1–8, with 1 where there is none. WIC exposes it at
    /// <c>System.Photo.Orientation</c> and at the EXIF IFD0 tag 274.
    /// </summary>
    internal static int ReadOrientation(BitmapSource frame)
    {
        // Frames without BitmapMetadata, including those with no metadata, count as unrotated.
        if (frame.Metadata is not BitmapMetadata metadata) return 1;

        foreach (var path in OrientationQueries)
        {
            try
            {
                // Any value type not listed maps to 0, and a negative short falls outside 1–8.
                // Either way the next query path is tried.
                int value = metadata.GetQuery(path) switch
                {
                    ushort u => u,
                    short s => s,
                    int i => i,
                    uint u32 => (int)u32,
                    byte b => b,
                    _ => 0,
                };
                // Out-of-range values are ignored rather than returned, so a later path can still
                // supply a valid orientation.
                if (value is >= 1 and <= 8) return value;
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
                                       or ArgumentException or COMException)
            {
                // A codec that cannot expose the query just means "no orientation"; the remaining
                // query paths are still tried.
            }
        }
        return 1;
    }

    /// <summary>Metadata paths tried in order: the standard property, then the two ways WIC reports
    /// a JPEG's EXIF IFD0 orientation tag.</summary>
    private static readonly string[] OrientationQueries =
    {
        "System.Photo.Orientation",
        "/app1/ifd/{ushort=274}",
        "/ifd/{ushort=274}",
    };

    /// <summary>Applies the EXIF orientation to a decoded frame; orientation 1 or an unknown value
    /// leaves it untouched.</summary>
    internal static BitmapSource ApplyOrientation(BitmapSource frame, int orientation)
    {
        // 2–8 change the mapping and may swap width and height, which is why the callers apply
        // this before CheckSize.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(270) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(90) } },
            8 => new RotateTransform(270),
            _ => null,
        };
        if (transform is null) return frame;

        var transformed = new TransformedBitmap(frame, transform);
        // Frozen so the bitmap can be read on a thread other than the one that created it.
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Converts premultiplied BGRA in place to straight alpha.
    /// </summary>
    public static void Unpremultiply(Span<byte> bgra)
    {
        // Only whole 4-byte pixels are visited. Trailing bytes of a short span are left as they
        // are.
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int a = bgra[i + 3];
            // Alpha 0 would divide by zero, and 255 is already straight. Both keep their stored
            // channels.
            if (a == 0 || a == 255) continue;
            // Rounds to nearest rather than truncating. For a = 128 and a channel of 64: (64·255 +
            // 64) / 128 = 128. Math.Min caps channels larger than alpha, which valid premultiplied
            // data never has: 200 at a = 100 gives 510, stored as 255.
            bgra[i] = (byte)Math.Min(255, (bgra[i] * 255 + a / 2) / a);
            bgra[i + 1] = (byte)Math.Min(255, (bgra[i + 1] * 255 + a / 2) / a);
            bgra[i + 2] = (byte)Math.Min(255, (bgra[i + 2] * 255 + a / 2) / a);
        }
    }

    private static void CheckSize(int width, int height, string name)
    {
        // Zero or negative sides are rejected before the upper bound.
        if (width <= 0 || height <= 0)
            throw new InvalidDataException($"'{name}' has no pixels.");
        if (width > MaxDimension || height > MaxDimension)
            throw new InvalidDataException($"'{name}' is {width}×{height} pixels; the largest supported size is "
                                           + $"{MaxDimension}×{MaxDimension}.");
    }
}
