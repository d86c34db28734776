/*
 * Resizes an 8-bit, four-channel image in two separable passes, using per-axis triangle-filter
 * weight tables from Weights. The horizontal pass multiplies each color by its alpha and writes
 * float sums into a newWidth × height buffer. The vertical pass reads that buffer, divides color
 * by the summed alpha, and rounds through ToByte. Rows in each pass run in parallel, and the
 * caller's token can stop either pass.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>Premultiplied-alpha, separable triangle-filter resampling.</summary>
internal static class ImageResampler
{
    /// <summary>
    /// Caps each side. At 16384 × 16384 the buffer is 1,073,741,824 bytes, which still fits int
    /// indexing.
    /// </summary>
    public const int MaxDimension = 16384;

    /// <summary>BGRA in, BGRA out (8-bit per channel, same order as the decoder).</summary>
    public static byte[] Resize(byte[] bgra, int width, int height, int newWidth, int newHeight, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension)
            throw new ArgumentException($"Invalid source size {width}×{height}.");
        if (newWidth <= 0 || newHeight <= 0 || newWidth > MaxDimension || newHeight > MaxDimension)
            throw new ArgumentException($"Invalid target size {newWidth}×{newHeight}.");
        // The expected size is computed in long so the product can't wrap before the comparison.
        if (bgra.Length != (long)width * height * 4)
            throw new ArgumentException($"The pixel buffer has {bgra.Length:N0} bytes; {width}×{height} needs {(long)width * height * 4:N0}.");

        // When the size is unchanged, the input array itself is returned, not a copy.
        if (newWidth == width && newHeight == height)
            return bgra;

        var horizontal = Weights(width, newWidth);
        var vertical = Weights(height, newHeight);
        // Cancelling the token stops new rows from starting, and Parallel.For then throws
        // OperationCanceledException.
        var options = new ParallelOptions { CancellationToken = ct };

        // Premultiply, and keep the horizontal result in a float buffer so the vertical
        // pass doesn't re-round to 8 bits in between.
        var temp = new float[(long)newWidth * height * 4];
        Parallel.For(0, height, options, y =>
        {
            int src = y * width * 4;
            long dst = (long)y * newWidth * 4;
            for (int x = 0; x < newWidth; x++)
            {
                var (start, weights) = horizontal[x];
                float r = 0, g = 0, b = 0, a = 0;
                for (int i = 0; i < weights.Length; i++)
                {
                    int p = src + (start + i) * 4;
                    // Each tap is weighted by its alpha (0–255) so transparent pixels add no
                    // color. The variable a sums alpha times weight.
                    float w = bgra[p + 3] * weights[i];
                    r += bgra[p] * w;
                    g += bgra[p + 1] * w;
                    b += bgra[p + 2] * w;
                    a += w;
                }
                long o = dst + x * 4;
                temp[o] = r;
                temp[o + 1] = g;
                temp[o + 2] = b;
                temp[o + 3] = a;
            }
        });

        var result = new byte[(long)newWidth * newHeight * 4];
        Parallel.For(0, newHeight, options, y =>
        {
            var (start, weights) = vertical[y];
            long dst = (long)y * newWidth * 4;
            for (int x = 0; x < newWidth; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                for (int i = 0; i < weights.Length; i++)
                {
                    long p = ((long)(start + i) * newWidth + x) * 4;
                    r += temp[p] * weights[i];
                    g += temp[p + 1] * weights[i];
                    b += temp[p + 2] * weights[i];
                    a += temp[p + 3] * weights[i];
                }

                long o = dst + x * 4;
                // When the filtered alpha is at most 1e-3, the color bytes keep their allocated 0
                // rather than dividing by nearly zero.
                if (a > 1e-3f)
                {
                    result[o] = ToByte(r / a);
                    result[o + 1] = ToByte(g / a);
                    result[o + 2] = ToByte(b / a);
                }
                result[o + 3] = ToByte(a);
            }
        });
        return result;
    }

    /// <summary>
    /// Clamps to 0..255 and rounds half up, e.g. 127.5 becomes 128.
    /// </summary>
    private static byte ToByte(float v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);

    /// <summary>Contribution weights per output pixel: the first source index and normalized weights.</summary>
    private static (int Start, float[] Weights)[] Weights(int source, int target)
    {
        // Trace for source 4, target 2: scale is 2 and support is 2. Output 0 centers at 0.5, so
        // taps 0–3 get 0.75, 0.75, 0.25 and 0, normalized to about 0.43, 0.43, 0.14 and 0.
        double scale = (double)source / target;
        // >= 1 when downscaling so the kernel covers every source pixel.
        double support = Math.Max(1, scale);
        var table = new (int, float[])[target];
        for (int x = 0; x < target; x++)
        {
            // Maps the output pixel center into source coordinates, with pixel centers at
            // half-integers.
            double center = (x + 0.5) * scale - 0.5;
            int start = Math.Max(0, (int)Math.Floor(center - support + 1e-9));
            int end = Math.Min(source - 1, (int)Math.Ceiling(center + support - 1e-9));

            var w = new float[end - start + 1];
            double sum = 0;
            for (int i = start; i <= end; i++)
            {
                // The triangle weight falls linearly from 1 at the center to 0 at distance
                // support.
                double v = Math.Max(0, 1 - Math.Abs(i - center) / support);
                w[i - start] = (float)v;
                sum += v;
            }

            // With no positive weight, the output takes the nearest clamped source pixel at full
            // weight.
            if (sum <= 0)
            {
                int nearest = Math.Clamp((int)Math.Round(center), 0, source - 1);
                table[x] = (nearest, new[] { 1f });
                continue;
            }
            // Normalizing makes each table entry's weights sum to 1, so flat areas keep their
            // value.
            for (int i = 0; i < w.Length; i++)
                w[i] = (float)(w[i] / sum);
            table[x] = (start, w);
        }
        return table;
    }
}
