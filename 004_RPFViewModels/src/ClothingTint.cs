using System;

namespace RPFView.Models;

/// <summary>
/// Clothing colour variation. The greyscale albedo of a tintable texture is recoloured
/// through rows of a palette texture (the «Tint Index»): each row is resampled to 256
/// colours, and the albedo's green channel indexes into it.
/// </summary>
public static class ClothingTint
{
    /// <summary>No tint.</summary>
    public const byte None = 255;

    /// <summary>
    /// Recolours <paramref name="albedoBgra"/> (BGRA) - first by the palette row
    /// <paramref name="tint0"/>, then optionally lerped toward <paramref name="tint1"/>
    /// (weighted by the red channel) and <paramref name="tint2"/> (weighted by the blue
    /// channel). Alpha is kept. Returns null when the palette or <paramref name="tint0"/>
    /// is not usable.
    /// </summary>
    public static byte[]? Apply(ReadOnlySpan<byte> albedoBgra,
        ReadOnlySpan<byte> paletteBgra, int paletteWidth, int paletteHeight,
        byte tint0, byte tint1, byte tint2)
    {
        // A row index must be below the palette height, so 255 also fails against any palette
        // shorter than 256 rows.
        bool Valid(byte t) => t != None && t < paletteHeight;
        // The palette must hold at least width × height BGRA pixels, so every row slice taken
        // later stays in bounds.
        if (paletteWidth <= 0 || paletteBgra.Length < paletteWidth * paletteHeight * 4)
            return null;
        if (!Valid(tint0)) return null;

        var p0 = Row(paletteBgra, paletteWidth, tint0);
        // A second tint equal to the first would lerp a colour toward itself, so that row is
        // skipped.
        byte[]? p1 = Valid(tint1) && tint1 != tint0 ? Row(paletteBgra, paletteWidth, tint1) : null;
        byte[]? p2 = Valid(tint2) ? Row(paletteBgra, paletteWidth, tint2) : null;

        var result = new byte[albedoBgra.Length];
        for (int i = 0; i + 3 < albedoBgra.Length; i += 4)
        {
            // The green value picks one of 256 RGB triples in each resampled row; green 100 reads
            // bytes 300..302.
            int key = albedoBgra[i + 1] * 3;
            float m1 = albedoBgra[i + 2] / 255f, m2 = albedoBgra[i]     / 255f;
            for (int c = 0; c < 3; c++)
            {
                float v = p0[key + c];
                if (p1 is not null) v += (p1[key + c] - v) * m1;
                if (p2 is not null) v += (p2[key + c] - v) * m2;
                // The result keeps the albedo's channel order, and rounding plus clamping keep the
                // lerped value in 0..255.
                result[i + c] = (byte)Math.Clamp((int)MathF.Round(v), 0, 255);
            }
            result[i + 3] = albedoBgra[i + 3];
        }
        return result;
    }

    // Resamples one palette row to 256 colours keyed by the channel value 0..255,
    // interpolating linearly between the row's samples.
    private static byte[] Row(ReadOnlySpan<byte> paletteBgra, int width, int row)
    {
        var src = paletteBgra.Slice(row * width * 4, width * 4);
        var dst = new byte[256 * 3];
        for (int i = 0; i < 256; i++)
        {
            // Maps 0..255 onto pixel centres; with width 4, i = 255 gives 3.5, clamped to 3, the
            // last sample.
            float fx = Math.Clamp(i / 255f * width - 0.5f, 0, width - 1);
            int lo = (int)fx, hi = Math.Min(lo + 1, width - 1);
            float f = fx - lo;
            for (int c = 0; c < 3; c++)
                dst[i * 3 + c] = (byte)Math.Round(
                    src[lo * 4 + c] + (src[hi * 4 + c] - src[lo * 4 + c]) * f);
        }
        return dst;
    }
}
