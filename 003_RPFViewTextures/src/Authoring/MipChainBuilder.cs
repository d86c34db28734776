namespace RPFView.Textures.Authoring;

/// <summary>
/// Generates a texture's mip chain, with a type-appropriate filter per level.
/// </summary>
/// <remarks>
/// <para>Every level below the first is filtered in <see cref="FloatImage"/> space.
/// A colour texture is converted to linear light, filtered, and converted back
/// to sRGB when the level is written. A normal map has its Z rebuilt from X and
/// Y, and each level is renormalised after filtering.</para>
///
/// <para>When an alpha test reference is given, the alpha of each level is scaled
/// so that its coverage matches the base image:</para>
/// <list type="number">
///   <item>The coverage target is captured once, from the base image.</item>
///   <item>The scale is found by bisection over a continuous range.</item>
///   <item>Each candidate scale is measured in the 8-bit alpha the level is
///         written at.</item>
/// </list>
/// </remarks>
internal static class MipChainBuilder
{
    /// <summary>
    /// Builds the full chain from a level already fitted to the size the texture class wants.
    /// </summary>
    /// <param name="levels">Total chain length; level 0 is <paramref name="source"/>.</param>
    /// <param name="alphaTestReference">
    /// Reference for the coverage target, or <c>null</c> when the format carries
    /// no usable alpha, in which case the alpha is left unscaled.
    /// </param>
    public static BgraImage[] Build(
        BgraImage source,
        int levels,
        PixelSpace space,
        float? alphaTestReference,
        CancellationToken ct)
    {
        // The chain always has exactly levels entries with level 0 as the caller's own instance,
        // not a copy; levels must be at least 1.
        BgraImage[] chain = new BgraImage[levels];
        chain[0] = source;
        if (levels == 1)
            return chain;

        // A normal map whose blue channel is 255 everywhere keeps it at 255 in
        // every level.
        bool blueMax = space == PixelSpace.Normal && IsBlueMax(source);

        // The coverage target is measured once, on level 0, and held for every
        // level below it.
        float? target = alphaTestReference is { } r ? Coverage(source, r) : null;

        FloatImage? previous = null;
        for (int level = 1; level < levels; level++)
        {
            ct.ThrowIfCancellationRequested();

            // Each level's size comes from the base size, not from halving the previous level, so
            // odd sizes round the same way at every level.
            int width = TextureFormats.MipDimension(source.Width, level);
            int height = TextureFormats.MipDimension(source.Height, level);

            // Level 1 loads from the bytes and every deeper level reuses the previous float level,
            // so the sRGB decode and the normal Z rebuild happen only once and no 8-bit rounding
            // builds up down the chain.
            FloatImage mip = previous is null
                ? ImageResampler.Resample(source.Width, source.Height, ByteLoader(source, space), width, height, ct)
                : ImageResampler.Resample(previous.Width, previous.Height, FloatLoader(previous), width, height, ct);

            // Filtering shortens averaged normals, for example (1,0,0) and (0,1,0) average to
            // length about 0.707, so each level is brought back to unit length before it is
            // written or filtered again.
            if (space == PixelSpace.Normal)
                Renormalize(mip);

            // target is non-null whenever alphaTestReference is, since both come from the same
            // check above.
            float alphaScale = alphaTestReference is { } reference
                ? FindAlphaScale(mip, reference, target!.Value)
                : 1;

            chain[level] = ToBytes(mip, space, alphaScale, blueMax);
            // The float level is kept unscaled; the alpha scale is applied only to the bytes, so
            // one level's scale never carries into the next.
            previous = mip;
        }

        return chain;
    }

    /// <summary>
    /// Resamples a single image to <paramref name="width"/> x <paramref name="height"/>,
    /// with no mip chain. Returns <paramref name="source"/> itself when it already
    /// has that size.
    /// </summary>
    public static BgraImage Resize(BgraImage source, int width, int height, PixelSpace space, CancellationToken ct)
    {
        // Same size returns the caller's instance itself, so a caller that edits the result also
        // edits its input.
        if (source.Width == width && source.Height == height)
            return source;

        bool blueMax = space == PixelSpace.Normal && IsBlueMax(source);
        FloatImage mip = ImageResampler.Resample(source.Width, source.Height, ByteLoader(source, space), width, height, ct);
        if (space == PixelSpace.Normal)
            Renormalize(mip);
        return ToBytes(mip, space, 1, blueMax);
    }

    // ---------------------------------------------------------------------

    /// <summary>Blue 255 everywhere - a blue-max normal map.</summary>
    private static bool IsBlueMax(BgraImage image)
    {
        byte[] pixels = image.Pixels;
        // Index 0 of each BGRA pixel is blue, and this is the channel the normal loader reads as
        // Z.
        for (int i = 0, n = image.Width * image.Height * 4; i < n; i += 4)
            if (pixels[i] != 0xFF)
                return false;
        return true;
    }

    private static RowLoader ByteLoader(BgraImage source, PixelSpace space) => (y, row) =>
    {
        Span<byte> src = source.Pixels.AsSpan(y * source.Width * 4, source.Width * 4);
        switch (space)
        {
            case PixelSpace.Normal:
                // Z is rebuilt from X and Y, so every loaded normal has unit length.
                for (int i = 0; i < src.Length; i += 4)
                {
                    // Red holds X and green holds Y, mapped from 0..255 to -1..1; 255 gives 1 and
                    // 0 gives -1.
                    float x = src[i + 2] / 127.5F - 1;
                    float y0 = src[i + 1] / 127.5F - 1;
                    float len2 = x * x + y0 * y0;
                    // X and Y past the unit circle, such as (1,1) with length squared 2, are
                    // scaled back onto it so the square root below never takes a negative number
                    // and Z becomes 0.
                    if (len2 > 1)
                    {
                        float k = 1 / MathF.Sqrt(len2);
                        x *= k;
                        y0 *= k;
                        len2 = 1;
                    }
                    // The float row keeps BGRA order, so Z lands in the blue slot and X in the red
                    // slot.
                    row[i] = MathF.Sqrt(1 - len2);
                    row[i + 1] = y0;
                    row[i + 2] = x;
                    row[i + 3] = src[i + 3] / 255F;
                }
                break;

            case PixelSpace.Linear:
                // Alpha is treated like the other channels here, because Linear divides every byte
                // by 255.
                for (int i = 0; i < src.Length; i++)
                    row[i] = src[i] / 255F;
                break;

            default:
                // Only the colour channels go through the sRGB table; alpha is always stored
                // linearly.
                float[] lut = s_srgbToLinear;
                for (int i = 0; i < src.Length; i += 4)
                {
                    row[i] = lut[src[i]];
                    row[i + 1] = lut[src[i + 1]];
                    row[i + 2] = lut[src[i + 2]];
                    row[i + 3] = src[i + 3] / 255F;
                }
                break;
        }
    };

    private static RowLoader FloatLoader(FloatImage image) => (y, row) => image.Row(y).CopyTo(row);

    /// <summary>
    /// Scales every filtered normal back to unit length. Only ever applied in normal space.
    /// </summary>
    private static void Renormalize(FloatImage image)
    {
        float[] p = image.Pixels;
        Parallel.For(0, image.Height, y =>
        {
            int rowStart = y * image.Width * 4;
            int rowEnd = rowStart + image.Width * 4;
            for (int i = rowStart; i < rowEnd; i += 4)
            {
                float z = p[i], yy = p[i + 1], x = p[i + 2];
                float len = MathF.Sqrt(x * x + yy * yy + z * z);
                // A zero-length vector cannot be divided by its length; slot 0 is blue, which
                // holds Z, so 1 there means straight up.
                if (len < 1e-6F)
                {
                    // A vector that filtered down to nothing becomes straight up.
                    p[i] = 1;
                    p[i + 1] = 0;
                    p[i + 2] = 0;
                }
                else
                {
                    p[i] = z / len;
                    p[i + 1] = yy / len;
                    p[i + 2] = x / len;
                }
            }
        });
    }

    private static BgraImage ToBytes(FloatImage image, PixelSpace space, float alphaScale, bool blueMax = false)
    {
        byte[] bytes = new byte[image.Width * image.Height * 4];
        float[] p = image.Pixels;
        Parallel.For(0, image.Height, y =>
        {
            int rowStart = y * image.Width * 4;
            int rowEnd = rowStart + image.Width * 4;
            for (int i = rowStart; i < rowEnd; i += 4)
            {
                if (space == PixelSpace.Normal)
                {
                    // A blue channel that is 255 throughout the source stays
                    // 255. Re-putting it through x*0.5+0.5 could round a
                    // filtered 255 down to 254.
                    bytes[i] = blueMax ? (byte)0xFF : UnitToByte((p[i] * 0.5F) + 0.5F);
                    bytes[i + 1] = UnitToByte((p[i + 1] * 0.5F) + 0.5F);
                    bytes[i + 2] = UnitToByte((p[i + 2] * 0.5F) + 0.5F);
                }
                else if (space == PixelSpace.Linear)
                {
                    bytes[i] = UnitToByte(p[i]);
                    bytes[i + 1] = UnitToByte(p[i + 1]);
                    bytes[i + 2] = UnitToByte(p[i + 2]);
                }
                else
                {
                    bytes[i] = LinearToSrgbByte(p[i]);
                    bytes[i + 1] = LinearToSrgbByte(p[i + 1]);
                    bytes[i + 2] = LinearToSrgbByte(p[i + 2]);
                }

                // The scaled alpha is clamped to 0..255 by UnitToByte, so a scale above 1
                // saturates rather than wrapping.
                bytes[i + 3] = UnitToByte(p[i + 3] * alphaScale);
            }
        });
        return new BgraImage(bytes, image.Width, image.Height);
    }

    /// <summary>
    /// The share of pixels the alpha test keeps: those whose alpha is at least
    /// the reference, rounded up to the next 8-bit value.
    /// </summary>
    internal static float Coverage(BgraImage image, float reference)
    {
        // The reference is rounded up so a pixel passes only at or above it; 0.5 gives 127.5,
        // which becomes a cutoff of 128.
        int cutoff = (int)MathF.Ceiling(Math.Clamp(reference, 0, 1) * 0xFF);
        long n = 0;
        byte[] p = image.Pixels;
        for (int i = 3; i < p.Length; i += 4)
            if (p[i] >= cutoff)
                n++;
        // An empty image has coverage 0, which avoids dividing by zero.
        return p.Length == 0 ? 0 : (float)n / (p.Length >> 2);
    }

    /// <summary>
    /// As <see cref="Coverage(BgraImage,float)"/>, with the alpha first scaled
    /// and quantised back to 8 bits - so it measures the level that will be
    /// written, in the precision it will be written at.
    /// </summary>
    private static float Coverage(FloatImage image, float reference, float scale)
    {
        int cutoff = (int)MathF.Ceiling(Math.Clamp(reference, 0, 1) * 0xFF);
        long n = 0;
        float[] p = image.Pixels;
        for (int i = 3; i < p.Length; i += 4)
            if (UnitToByte(p[i] * scale) >= cutoff)
                n++;
        // There is no empty guard here, so an empty level would divide 0 by 0 and give NaN.
        return (float)n / (p.Length >> 2);
    }

    /// <summary>
    /// Finds the alpha scale whose coverage best matches the base image.
    /// </summary>
    /// <remarks>
    /// The upper bound starts at 4 and doubles until coverage reaches the target
    /// or the bound reaches 1024; the scale is then bisected between 0 and that
    /// bound. The unscaled alpha is kept when its coverage is at least as close
    /// to the target as the scale found.
    /// </remarks>
    private static float FindAlphaScale(FloatImage mip, float reference, float target)
    {
        const int iterations = 16;
        const float ceiling = 1024;

        float lo = 0, hi = 4;
        // Coverage only rises with the scale, so doubling up to 1024 finds a bound that reaches
        // the target if any scale can.
        while (Coverage(mip, reference, hi) < target && hi < ceiling)
            hi *= 2;

        // Sixteen halvings of a bound of 4 leave a gap of about 0.00006; hi always stays at a
        // scale whose coverage is at least the target, or at the cap.
        for (int i = 0; i < iterations; i++)
        {
            float mid = (lo + hi) / 2;
            if (Coverage(mip, reference, mid) < target)
                lo = mid;
            else
                hi = mid;
        }

        // A tie keeps 1, so a level that already matches is written with its filtered alpha
        // unchanged.
        return Math.Abs(Coverage(mip, reference, 1F) - target) <= Math.Abs(Coverage(mip, reference, hi) - target) ? 1F : hi;
    }

    internal static byte UnitToByte(float v)
    {
        // Written as !(v > 0) so that NaN also maps to 0.
        if (!(v > 0))
            return 0;
        if (v >= 1)
            return 255;

        // Rounds half up; 0.5 gives 128.
        return (byte)(v * 255 + 0.5F);
    }

    // A lookup table for the 256 sRGB codes, so loading a colour row does not
    // call the transfer function per channel.

    private static readonly float[] s_srgbToLinear = CreateSrgbToLinear();

    private static float[] CreateSrgbToLinear()
    {
        float[] lut = new float[256];
        for (int i = 0; i < 256; i++)
        {
            double v = i / 255.0;
            // The standard sRGB decode: a linear segment below 0.04045 and a 2.4 power curve above
            // it.
            lut[i] = (float)(v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4));
        }
        return lut;
    }

    internal static float SrgbToLinear(byte v) => s_srgbToLinear[v];

    internal static byte LinearToSrgbByte(float linear)
    {
        if (!(linear > 0))
            return 0;
        if (linear >= 1)
            return 255;

        // Inverse of the table above; the linear segment ends at 0.0031308, and below it the value
        // is 12.92 times the input.
        float v = linear <= 0.0031308F ? linear * 12.92F : 1.055F * MathF.Pow(linear, 1F / 2.4F) - 0.055F;
        return UnitToByte(v);
    }
}
