using System;
using RPFView.Models;

namespace RPFView.App.Viewers.Weapons;

/// <summary>The tint-palette sampler and per-texture palette kinds of a weapon shader.</summary>
internal static class WeaponTint
{
    /// <summary>RDR2 parameter carrying the weapon's tint palette.</summary>
    public const string PaletteParameter = "TextureSamplerDiffPal";

    /// <summary>Parameter carrying the tint palette of shaders whose name ends in <c>_tnt</c>.</summary>
    public const string TintPaletteParameter = "TintPaletteSampler";

    /// <summary>Finds how a material is tinted.</summary>
    /// <returns>The material's palette kind and the tint-palette image it names.</returns>
    public static (WeaponPaletteKind Kind, string? Map) PaletteOf(ModelMaterial? material)
    {
        if (material is null) {
            return (WeaponPaletteKind.None, null);
        }

        // the palette column is picked per pixel from the texture's alpha
        if (Parameter(material, PaletteParameter, "hash_AB98831E") is { } palette) {
            // This is checked first, so Palette wins when a material names both palettes.
            return (WeaponPaletteKind.Palette, palette);
        }

        // _tnt shaders take their tint from the palette's first column
        if (Parameter(material, TintPaletteParameter) is { } tint
         && material.ShaderName.EndsWith("_tnt", StringComparison.OrdinalIgnoreCase)) {
            return (WeaponPaletteKind.TintPalette, tint);
        }

        return (WeaponPaletteKind.None, null);
    }

    /// <summary>Tints a decoded pixel buffer in place: each pixel's colour is multiplied by an entry of
    /// the tint's palette row; <see cref="WeaponPaletteKind.Palette"/> picks the column from the pixel's
    /// alpha, <see cref="WeaponPaletteKind.TintPalette"/> uses the first column.</summary>
    public static void Apply(byte[] pixels, WeaponPaletteKind kind, DecodedImage palette, int tint)
    {
        if (kind == WeaponPaletteKind.None || palette.Width < 1 || palette.Height < 1) {
            return;
        }

        // Tints outside the palette's rows clamp to the first or last row. Each row is Width * 4
        // BGRA bytes, so tint 2 on a 16-wide palette starts at byte 128.
        int rowOffset = Math.Clamp(tint, 0, palette.Height - 1) * palette.Width * 4;
        var bgra = palette.Bgra;

        // the palette column for each alpha value
        var columns = new int[256];
        // TintPalette leaves every entry zero, so all pixels take the first column.
        if (kind == WeaponPaletteKind.Palette) {
            for (int alpha = 0; alpha < 256; alpha++) {
                columns[alpha] = PaletteColumn((byte)alpha, palette.Width);
            }
        }

        // A trailing partial pixel is skipped. Alpha stays as read; only B, G and R change.
        for (int i = 0; i + 3 < pixels.Length; i += 4) {
            int c = rowOffset + columns[pixels[i + 3]] * 4;
            // Rounded multiply by palette/255: 200 × 128 gives (25600 + 127) / 255 = 100, and a
            // palette byte of 255 keeps the pixel's value.
            pixels[i + 0] = (byte)((pixels[i + 0] * bgra[c + 0] + 127) / 255);
            pixels[i + 1] = (byte)((pixels[i + 1] * bgra[c + 1] + 127) / 255);
            pixels[i + 2] = (byte)((pixels[i + 2] * bgra[c + 2] + 127) / 255);
        }
    }

    /// <summary>The palette column a texture alpha value selects: alpha 32 picks the first column and
    /// each 128 steps above it span the palette's width.</summary>
    public static int PaletteColumn(byte alpha, int width)
        => Math.Clamp((int)Math.Floor((alpha - 32) * width / 128d), 0, Math.Max(0, width - 1));

    private static string? Parameter(ModelMaterial material, params string[] names)
    {
        foreach (string name in names) {
            // Blank values count as absent. Names are tried in order and the first set one wins.
            if (material.TextureParameters.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) {
                return value;
            }
        }

        return null;
    }
}
