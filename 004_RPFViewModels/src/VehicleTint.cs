namespace RPFView.Models;

/// <summary>
/// A vehicle paint is a palette lookup. The model references a
/// shader that multiplies its diffuse by one row of a shared tint
/// texture, chosen per instance by that row's index. The diffuse
/// itself is the control channel. It is a grayscale ramp whose value
/// indexes along that row, and it is not a picture of anything.
/// Applying the palette's row and keeping the control's alpha gives
/// the painted colour.
/// </summary>
public static class VehicleTint
{
    public const string PaletteParameter = "vehTintPaletteTex";
    public const int DefaultRow = 76;

    /// <summary>
    /// The palette of a material, read off its named source. This is
    /// null when the material has no diffuse or names no palette.
    /// </summary>
    public static string? PaletteOf(ModelMaterial material)
    {
        // The diffuse is only checked for presence here. A material with no control image yields
        // null even when it names a palette.
        if (material?.DiffuseTexture is not { Length: > 0 } control)
            return null;
        foreach (var (slot, source) in material.TextureParameters)
        {
            // A source of "-" is treated as naming no palette, the same as an empty one.
            if (slot.Equals(PaletteParameter, StringComparison.OrdinalIgnoreCase) &&
                source is { Length: > 0 } && source != "-")
                return source;
        }
        return null;
    }

    /// <summary>
    /// The control image with the palette's row in place of the
    /// control. Both images are BGRA. The result is null when the
    /// palette width is not positive, when the row lies outside the
    /// palette, or when the palette data is shorter than its size.
    /// </summary>
    public static byte[]? Apply(
        ReadOnlySpan<byte> controlBgra,
        ReadOnlySpan<byte> paletteBgra,
        int paletteWidth, int paletteHeight, int row = DefaultRow)
    {
        if (paletteWidth <= 0 || row < 0 || row >= paletteHeight ||
            paletteBgra.Length < paletteWidth * paletteHeight * 4)
            return null;

        // Row 76 of a palette 8 wide starts at byte 76 * 8 * 4 = 2432 and spans 32 bytes.
        var line = paletteBgra.Slice(row * paletteWidth * 4, paletteWidth * 4);
        var map = new byte[256 * 3];
        for (int i = 0; i < 256; i++)
        {
            // A column is a colour, not the index it was chosen
            // by. Widths other than 256 map i onto the row with the
            // same rule the hardware uses for a texture coordinate.
            float at = i / 255f * paletteWidth - 0.5f;
            // Clamping keeps both ends on the first and last columns. For a width of 8, i = 0
            // gives -0.5, which clamps to column 0, and i = 255 gives 7.5, which clamps to column
            // 7.
            float clamped = Math.Clamp(at, 0, paletteWidth - 1);
            int low = (int)clamped;
            // On the last column, high equals low, so t blends nothing.
            int high = Math.Min(low + 1, paletteWidth - 1);
            float t = clamped - low;
            // BGRA in and BGR out.
            for (int c = 0; c < 3; c++)
                map[i * 3 + c] = (byte)Math.Round(
                    line[low * 4 + c] + (line[high * 4 + c] - line[low * 4 + c]) * t);
        }

        var output = new byte[controlBgra.Length];
        // A trailing partial pixel is left as zeros, because the output keeps the control's
        // length.
        for (int i = 0; i + 3 < controlBgra.Length; i += 4)
        {
            // Only green is read, since the ramp has equal channels. Any colour in the control is
            // ignored.
            int value = controlBgra[i + 1];       // B = G = R, a ramp
            output[i] = map[value * 3];
            output[i + 1] = map[value * 3 + 1];
            output[i + 2] = map[value * 3 + 2];
            output[i + 3] = controlBgra[i + 3];   // alpha from the control
        }
        return output;
    }
}
