using System.Globalization;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Dependency-free raster helpers used by Studio's image workflows: resampling, transparency
/// inspection and building game textures from raw pixels.
/// </summary>
internal static class StudioImaging
{
    /// <summary>Largest edge accepted for import.</summary>
    public const int MaxImageSize = 8192;

    /// <summary>
    /// Resamples a BGRA image with a separable tent filter. Returns the input array itself when the
    /// size does not change.
    /// <para>
    /// When a side shrinks, the tent is widened by the scale factor so every output pixel averages
    /// its whole source footprint; when it grows, the tent keeps a one-pixel radius, which is plain
    /// linear interpolation. Colour is filtered premultiplied by alpha, so transparent neighbours add
    /// no colour, and pixels that end up fully transparent are written as transparent black.
    /// </para>
    /// </summary>
    public static byte[] Resize(byte[] bgra, int width, int height, int newWidth, int newHeight, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (width <= 0 || height <= 0 || newWidth <= 0 || newHeight <= 0)
            throw new ArgumentException("Image dimensions must be positive.");
        // The long product keeps large dimensions from overflowing int in this check.
        if (bgra.Length < (long)width * height * 4)
            throw new ArgumentException("The pixel buffer is smaller than the image dimensions.", nameof(bgra));

        // The same array comes back, not a copy, so writing to the result also writes to the
        // input.
        if (width == newWidth && height == newHeight)
            return bgra;

        var premultiplied = new float[width * height * 4];
        for (int i = 0, pixels = width * height; i < pixels; i++)
        {
            int j = i * 4;
            // Colour is scaled to 0–255 × alpha while alpha stays on 0–255. Example: blue 200 at
            // alpha 128 becomes 200 × 0.502 ≈ 100.4.
            float a = bgra[j + 3] / 255f;

            premultiplied[j + 0] = bgra[j + 0] * a;
            premultiplied[j + 1] = bgra[j + 1] * a;
            premultiplied[j + 2] = bgra[j + 2] * a;
            premultiplied[j + 3] = bgra[j + 3];
        }

        // Rows are resampled first at the source height, then the columns of that result. An axis
        // that keeps its size is only copied.
        var intermediate = ResampleAxis(
            ResampleAxis(premultiplied, width, height, newWidth, horizontal: true, ct),
            newWidth, height, newHeight, horizontal: false, ct);

        var output = new byte[newWidth * newHeight * 4];
        for (int i = 0, pixels = newWidth * newHeight; i < pixels; i++)
        {
            int j = i * 4;
            float alpha = intermediate[j + 3];

            // Alpha at or below .5 rounds to 0. Colour is then left at the array's zero, giving
            // transparent black instead of dividing by a near-zero alpha.
            if (alpha > .5f)
            {
                // Undoes the premultiply. Example: 100.4 at alpha 128 gives 100.4 × 255 / 128 ≈
                // 200.
                float inverse = 255f / alpha;

                output[j + 0] = ToByte(intermediate[j + 0] * inverse);
                output[j + 1] = ToByte(intermediate[j + 1] * inverse);
                output[j + 2] = ToByte(intermediate[j + 2] * inverse);
            }

            output[j + 3] = ToByte(alpha);
        }

        return output;
    }

    /// <summary>
    /// MathF.Round rounds halves to even. The clamp absorbs filter results outside 0–255.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v), 0, 255);

    /// <summary>
    /// Resamples one axis into a new buffer: <paramref name="horizontal"/> resamples within each row, otherwise within
    /// each column. The pass is separable, so the caller runs it once per axis.
    /// </summary>
    private static float[] ResampleAxis(float[] src, int width, int height, int newSize, bool horizontal, CancellationToken ct)
    {
        var size = horizontal ? width : height;
        var outWidth = horizontal ? newSize : width;
        var lines = horizontal ? height : newSize;
        var dst = new float[outWidth * lines * 4];
        if (size == newSize)
        {
            System.Array.Copy(src, dst, dst.Length);
            return dst;
        }

        // Source pixels per output pixel: 512 to 256 gives 2, and 256 to 512 gives 0.5.
        var scale = (double)size / newSize;

        // Shrinking widens the tent to the scale factor so each output covers its whole footprint;
        // enlarging keeps a one-pixel radius.
        var kernelScale = Math.Max(1d, scale);

        var sampleOffsets = new int[newSize];
        var sampleWeights = new float[newSize][];

        for (var outIndex = 0; outIndex < newSize; outIndex++)
        {
            // Maps the output pixel centre into source coordinates. Example: at scale 2, output 0
            // centres on source 0.5.
            var center = (outIndex + .5) * scale - .5;
            // Only taps strictly inside the radius are taken. Example: centre 0.5 with radius 2
            // spans −1 to 2, clamped to 0 to 2, with weights .75, .75 and .25.
            var first = (int)Math.Floor(center - kernelScale) + 1;
            var last = (int)Math.Ceiling(center + kernelScale) - 1;

            first = Math.Max(first, 0);
            last = Math.Min(last, size - 1);

            // If clamping leaves no taps, the nearest in-range pixel is used alone.
            if (last < first)
                first = last = Math.Clamp((int)Math.Round(center), 0, size - 1);

            var weights = new float[last - first + 1];
            var total = 0d;

            for (var sourceIndex = first; sourceIndex <= last; sourceIndex++)
            {
                var distance = Math.Abs(sourceIndex - center) / kernelScale;
                var weight = 1d - distance;
                var value = Math.Max(0d, weight);

                weights[sourceIndex - first] = (float)value;
                total += value;
            }

            // All-zero weights fall back to the nearest pixel, so the division below never divides
            // by zero.
            if (total <= 0d)
            {
                Array.Clear(weights);
                weights[Math.Clamp((int)Math.Round(center) - first, 0, weights.Length - 1)] = 1f;
                total = 1d;
            }

            // Normalising makes the weights sum to 1, so edges with clipped taps keep their
            // brightness and opacity. Example: .75, .75, .25 over 1.75 become about .43, .43 and
            // .14.
            for (var i = 0; i < weights.Length; i++)
                weights[i] = (float)(weights[i] / total);

            sampleOffsets[outIndex] = first;
            sampleWeights[outIndex] = weights;
        }

        var outerCount = horizontal ? height : width;

        // Each line writes only its own output positions and only reads the tap tables, so lines
        // can run in parallel. Cancellation surfaces as OperationCanceledException.
        System.Threading.Tasks.Parallel.For(0, outerCount, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct }, line =>
        {
            for (var outIndex = 0; outIndex < newSize; outIndex++)
            {
                var weights = sampleWeights[outIndex];
                int first = sampleOffsets[outIndex];
                float r = 0, g = 0, b = 0, a = 0;

                for (var i = 0; i < weights.Length; i++)
                {
                    var sourceIndex = first + i;
                    // Both buffers are row-major with four floats per pixel. Source rows are width
                    // long and destination rows are outWidth long.
                    var sampleOffset = (horizontal ? line * width + sourceIndex : sourceIndex * width + line) * 4;
                    var weight = weights[i];

                    r += src[sampleOffset + 0] * weight;
                    g += src[sampleOffset + 1] * weight;
                    b += src[sampleOffset + 2] * weight;
                    a += src[sampleOffset + 3] * weight;
                }

                var offset = (horizontal ? line * outWidth + outIndex : outIndex * outWidth + line) * 4;
                dst[offset + 0] = r;
                dst[offset + 1] = g;
                dst[offset + 2] = b;
                dst[offset + 3] = a;
            }
        });
        return dst;
    }

    public static bool HasTransparency(ReadOnlySpan<byte> bgra)
    {
        // Reads every fourth byte from index 3. A trailing partial pixel is skipped, and an empty
        // span reports false.
        for (var alphaIndex = 3; alphaIndex < bgra.Length; alphaIndex += 4)
        {
            if (bgra[alphaIndex] != 255)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Creates an ordinary uncompressed A8R8G8B8 game texture with a single mip from raster pixels; the
    /// texture takes the passed array as its data without copying it.
    /// </summary>
    public static GameTexture CreateUncompressedTexture(string name, byte[] bgra, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bgra);

        if (width <= 0 || height <= 0 || bgra.Length < (long)width * height * 4)
            throw new ArgumentException("The pixel buffer does not match the image dimensions.");

        // The caller's array becomes the texture data, so it must not be changed afterwards. Rows
        // are width × 4 bytes.
        return new GameTexture
        {
            Name = name,
            NameHash = Core.Hashing.Jenkins.Hash(name),
            Width = width,
            Height = height,
            Depth = 1,
            MipLevels = 1,
            Stride = width * 4,
            Format = TextureFormat.A8R8G8B8,
            RawFormat = TextureFormats.ToRaw(TextureFormat.A8R8G8B8),
            Data = bgra,
        };
    }

    /// <summary>Returns a copy of the texture under a new name with a recomputed name hash; the pixel
    /// data is shared, and the original is returned when the name is unchanged.</summary>
    public static GameTexture Rename(GameTexture texture, string name)
    {
        ArgumentNullException.ThrowIfNull(texture);
        // The comparison is ordinal, so a change of case alone yields a new texture with a new
        // hash.
        if (string.Equals(texture.Name, name, StringComparison.Ordinal))
            return texture;

        // Data and Metadata are shared with the source texture, not copied.
        return new GameTexture
        {
            Name = name,
            NameHash = Core.Hashing.Jenkins.Hash(name),
            Width = texture.Width,
            Height = texture.Height,
            Depth = texture.Depth,
            MipLevels = texture.MipLevels,
            Stride = texture.Stride,
            Format = texture.Format,
            RawFormat = texture.RawFormat,
            IsGen9 = texture.IsGen9,
            IsRdr2 = texture.IsRdr2,
            IsGta4 = texture.IsGta4,
            Data = texture.Data,
            IsDataTruncated = texture.IsDataTruncated,
            Metadata = texture.Metadata,
        };
    }

    public static string Size(int width, int height)
    {
        // Invariant culture keeps the digits unlocalised. The separator is the multiplication
        // sign, not the letter x.
        return string.Create(CultureInfo.InvariantCulture, $"{width}×{height}");
    }

    public static bool IsPowerOfTwo(int value)
    {
        // The > 0 test excludes zero and negatives, because int.MinValue & (int.MinValue − 1) is 0
        // when unchecked. Example: 64 & 63 = 0, while 96 & 95 = 64.
        return value > 0 && (value & (value - 1)) == 0;
    }
}
