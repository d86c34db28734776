using System.Windows.Media;
using System.Windows.Media.Media3D;
using RPFView.Models;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Makes the shot material read as cloth: where the clothing's own normal and specular maps
/// exist, the shot's shading uses them instead of a flat matte coat; without them the photo
/// keeps its classic look. The maps arrive as decoded BGRA.
/// </summary>
internal static class ShotShading
{
    /// <summary>How strongly the normal map's relief darkens the diffuse (0 off, 1 full).</summary>
    internal const double ClothingRelief = 0.5;
    /// <summary>The brightest level of the clothing's specular brush.</summary>
    internal const byte ClothingSpecularLevel = 128;
    /// <summary>The specular power of the dullest cloth.</summary>
    internal const double ClothingMinPower = 8.0;
    /// <summary>The specular power of fully glossy cloth.</summary>
    internal const double ClothingMaxPower = 40.0;
    internal const byte ClothingMinShine = 40;
    /// <summary>The specular power of a blended (glass) material.</summary>
    internal const double GlassPower = 120.0;

    /// <summary>
    /// The clothing's normal and specular map names worth loading; a blended material outside
    /// the opaque bucket gets no specular map.
    /// </summary>
    public static (string Normal, string Specular) ClothingMaps(ModelMaterial material, TextureAlphaMode alpha)
    {
        if (material == null)
        {
            return (null, null);
        }
        var normal = Useful(material.NormalTexture);
        var specular = alpha == TextureAlphaMode.Blend && material.RenderBucket != RenderBucketKind.Opaque
            ? null
            : Useful(material.SpecularTexture);
        return (normal, specular);
    }

    /// <summary>
    /// Blank names and stub textures become null, so callers never load them.
    /// </summary>
    internal static string Useful(string name) =>
        string.IsNullOrWhiteSpace(name) || PedShotPlaceholder.IsStubTexture(name) ? null : name;

    /// <summary>
    /// A clothing mesh's material over its maps: the diffuse with the normal map's relief folded
    /// in (<see cref="ApplyRelief"/>), with a specular highlight from the specular map unless that
    /// map is dull. Either map may be null. The power grows with the map's gloss between
    /// <see cref="ClothingMinPower"/> and <see cref="ClothingMaxPower"/>; a blended material
    /// uses <see cref="GlassPower"/>.
    /// </summary>
    public static Material ForClothing(DecodedImage diffuse, TextureAlphaMode alpha, DecodedImage normal, DecodedImage specular = null)
    {
        ArgumentNullException.ThrowIfNull(diffuse);
        var diffuseBgra = diffuse.Bgra;
        if (normal != null)
        {
            // ApplyRelief writes in place. The copy keeps the decoded image's own bytes undarkened
            // for other users.
            diffuseBgra = (byte[])diffuseBgra.Clone();
            ApplyRelief(diffuseBgra, diffuse.Width, diffuse.Height, normal, ClothingRelief);
        }
        var diffuseMaterial = ModelTextureLoader.CreateImageMaterial(diffuseBgra, diffuse.Width, diffuse.Height, alpha, normal == null);
        // A dull map adds no highlight at all, rather than a faint one.
        if (specular == null || IsDull(specular))
        {
            return diffuseMaterial;
        }
        // Gloss 0.5 gives 8 + 0.5 × 32 = 24.
        var power = alpha == TextureAlphaMode.Blend
            ? GlassPower
            : ClothingMinPower + Gloss(specular) * (ClothingMaxPower - ClothingMinPower);
        return WithSpecular(diffuseMaterial, SpecularBrush(specular, 0, ClothingSpecularLevel), power);
    }

    /// <summary>
    /// The red channel of a map as a grey tiling brush, scaled from <paramref name="floor"/> up to
    /// <paramref name="level"/>.
    /// </summary>
    public static ImageBrush SpecularBrush(DecodedImage map, byte floor, byte level)
    {
        ArgumentNullException.ThrowIfNull(map);
        var lit = new byte[map.Width * map.Height * 4];
        for (var i = 0; i < lit.Length; i += 4)
        {
            // Integer maths, so fractions drop. With floor 0 and level 128, red 255 gives 128 and
            // red 100 gives 12800 / 255 = 50.
            var grey = (byte)(floor + map.Bgra[i + 2] * (level - floor) / 255);
            lit[i] = lit[i + 1] = lit[i + 2] = grey;
            lit[i + 3] = 255;
        }
        return ModelTextureLoader.CreateTilingBrush(lit, map.Width, map.Height);
    }

    /// <summary>
    /// The red channel of a map as a tinted tiling brush, scaled from <paramref name="floor"/> up
    /// to <paramref name="level"/>: each pixel takes the colour (one per luma) picked by the luma
    /// of <paramref name="surface"/> at that spot, or the first colour without a surface.
    /// </summary>
    public static ImageBrush SpecularBrush(DecodedImage map, byte floor, byte level,
        IReadOnlyList<(double Red, double Green, double Blue)> colours, DecodedImage surface)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(colours);
        // Luma ranges 0..255 and indexes this list directly, so all 256 entries must exist.
        if (colours.Count != 256)
        {
            throw new ArgumentException("One colour per luma (256) is needed.", nameof(colours));
        }
        var lit = new byte[map.Width * map.Height * 4];
        for (var y = 0; y < map.Height; y++)
        {
            // Nearest sample, so the surface may differ in size from the map. The long product
            // avoids int overflow on large images.
            var sy = surface == null ? 0 : (int)((long)y * surface.Height / map.Height);
            for (var x = 0; x < map.Width; x++)
            {
                var o = (y * map.Width + x) * 4;
                var luma = 0;
                if (surface != null)
                {
                    var s = (sy * surface.Width + (int)((long)x * surface.Width / map.Width)) * 4;
                    // The luma weights sum to 1, so the index never exceeds 255.
                    luma = Luma(surface.Bgra[s + 2], surface.Bgra[s + 1], surface.Bgra[s]);
                }
                // Kept as double so Tinted rounds once, at the end.
                var (red, green, blue) = Tinted(floor + map.Bgra[o + 2] * (level - floor) / 255d, colours[luma], floor);
                lit[o] = blue;
                lit[o + 1] = green;
                lit[o + 2] = red;
                lit[o + 3] = 255;
            }
        }
        return ModelTextureLoader.CreateTilingBrush(lit, map.Width, map.Height);
    }

    /// <summary>A pixel's brightness (Rec. 709 luma).</summary>
    public static byte Luma(byte r, byte g, byte b) =>
        (byte)Math.Round((0.2126 * r) + (0.7152 * g) + (0.0722 * b));

    /// <summary>
    /// An image's overall brightness: the mean of <see cref="Luma"/> over its pixels
    /// (alpha ignored).
    /// </summary>
    public static byte MeanLuma(DecodedImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var count = image.Width * image.Height;
        if (count == 0)
        {
            // An empty image returns 0 instead of dividing by zero.
            return 0;
        }
        long sum = 0;
        for (var i = 0; i < count * 4; i += 4)
        {
            sum += Luma(image.Bgra[i + 2], image.Bgra[i + 1], image.Bgra[i]);
        }
        // Truncates, so a mean of 127.9 gives 127.
        return (byte)(sum / count);
    }

    /// <summary>
    /// Tints a grey (0..255) by <paramref name="colour"/>, scaled down so no channel exceeds 255;
    /// each channel is clamped to at least <paramref name="floor"/>.
    /// </summary>
    public static (byte Red, byte Green, byte Blue) Tinted(double grey, (double Red, double Green, double Blue) colour, byte floor)
    {
        // The floor is applied after scaling, so it can lift a dark channel above its scaled
        // value.
        byte Channel(double value) => (byte)Math.Round(Math.Clamp(value, floor, 255d));

        var red = grey * colour.Red;
        var green = grey * colour.Green;
        var blue = grey * colour.Blue;
        // Scaling by the largest channel keeps the hue. Grey 200 with (1.5, 1, 0.5) gives 300,
        // 200, 100, scaled by 0.85 to 255, 170, 85.
        var scale = Math.Max(red, Math.Max(green, blue)) is var max && max > 255 ? 255 / max : 1d;
        return (Channel(red * scale), Channel(green * scale), Channel(blue * scale));
    }

    /// <summary>The red value from which a specular map pixel counts as lit.</summary>
    private const int DullThreshold = 40;

    /// <summary>Whether fewer than a tenth of a specular map's pixels are lit.</summary>
    public static bool IsDull(DecodedImage map)
    {
        ArgumentNullException.ThrowIfNull(map);
        var pixels = map.Width * map.Height;
        var lit = 0;
        for (var i = 0; i < pixels; i++)
        {
            if (map.Bgra[(i * 4) + 2] >= DullThreshold)
            {
                lit++;
            }
        }
        // With 100 pixels, 9 lit is dull and 10 is not. An empty map gives 0 < 0, which is not
        // dull.
        return lit * 10 < pixels;
    }

    /// <summary>
    /// How glossy a map is overall, 0 dull and 1 fully lit: the mean of its green channel.
    /// </summary>
    public static double Gloss(DecodedImage map)
    {
        ArgumentNullException.ThrowIfNull(map);
        var pixels = map.Width * map.Height;
        if (pixels == 0)
        {
            return 0;
        }
        long sum = 0;
        for (var i = 0; i < pixels; i++)
        {
            sum += map.Bgra[(i * 4) + 1];
        }
        // Result runs 0..1. Green is read here, while brightness and dullness use red.
        return sum / (pixels * 255.0);
    }

    /// <summary>The material with a specular component of <paramref name="brush"/> added, frozen.</summary>
    public static Material WithSpecular(Material material, Brush brush, double power)
    {
        var group = new MaterialGroup();
        group.Children.Add(material);
        group.Children.Add(new SpecularMaterial(brush, power));
        // A frozen group cannot be changed afterwards and may be used from threads other than the
        // one that built it.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Darkens the diffuse where the normal map's tangent-space normal tilts away from the
    /// viewer (strength scaling how far: 1 = the raw tilt).
    /// </summary>
    public static void ApplyRelief(byte[] bgra, int width, int height, DecodedImage normal, double strength)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentNullException.ThrowIfNull(normal);
        for (var y = 0; y < height; y++)
        {
            // Nearest sample, so the normal map may differ in size from the diffuse.
            var ny = (int)((long)y * normal.Height / height);
            for (var x = 0; x < width; x++)
            {
                var nx = (int)((long)x * normal.Width / width);
                var n = (ny * normal.Width + nx) * 4;
                // Maps 0..255 onto -1..1 around 127.5, so 128 is almost exactly flat.
                var nxv = (normal.Bgra[n + 2] / 127.5) - 1;
                var nyv = (normal.Bgra[n + 1] / 127.5) - 1;
                // Z is rebuilt from X and Y. Max(0) covers texels where X² + Y² exceeds 1. Red 255
                // with green 128 gives facing ≈ 0, so the shade is 0.5 at strength 0.5.
                var facing = Math.Sqrt(Math.Max(0, 1 - (nxv * nxv) - (nyv * nyv)));
                var shade = 1 - (strength * (1 - facing));
                var o = (y * width + x) * 4;
                bgra[o] = (byte)Math.Round(bgra[o] * shade);
                bgra[o + 1] = (byte)Math.Round(bgra[o + 1] * shade);
                // Alpha is left untouched; only colour darkens.
                bgra[o + 2] = (byte)Math.Round(bgra[o + 2] * shade);
            }
        }
    }
}
