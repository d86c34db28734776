namespace RPFView.Core.Resources;

/// <summary>
/// Per-segment size/version word of an RSC7 header. Bits 0-3 give the unit size <c>512 &lt;&lt; n</c>; bits 4-27
/// hold a block count in weighted fields (bit 4 ×256, bits 5-6 ×128, bits 7-10 ×64, bits 11-16 ×32,
/// bits 17-23 ×16, bits 24-27 ×8/4/2/1); bits 28-31 carry a version nibble.
/// </summary>
public static class ResourceFlags
{
    /// <summary>The segment size (block count times unit size). Clamps at int.MaxValue.</summary>
    public static int GetSize(uint flags) => (int)Math.Min(GetSizeLong(flags), int.MaxValue);

    /// <summary>The segment size without the <c>int</c> clamp — callers validate against their own limits.</summary>
    public static long GetSizeLong(uint flags)
    {
        // Example: flags 0x12 give unit 512 << 2 = 2,048 and bit 4 set, a count of 256, so 524,288
        // bytes.
        uint bit27 = (flags >> 27) & 0x01u;
        uint bit26 = ((flags >> 26) & 0x01u) << 1;
        uint bit25 = ((flags >> 25) & 0x01u) << 2;
        uint bit24 = ((flags >> 24) & 0x01u) << 3;
        uint bits17_23 = ((flags >> 17) & 0x7Fu) << 4;
        uint bits11_16 = ((flags >> 11) & 0x3Fu) << 5;
        uint bits7_10  = ((flags >> 7)  & 0x0Fu) << 6;
        uint bits5_6   = ((flags >> 5)  & 0x03u) << 7;
        uint bit4      = ((flags >> 4)  & 0x01u) << 8;
        int bits0_3 = (int)(flags & 0x0Fu);

        // The unit is shifted as a long so the product cannot wrap; the largest unit 512 << 15
        // times a count of 5,663 still fits.
        return (512L << bits0_3) * (bit27 + bit26 + bit25 + bit24 + bits17_23 + bits11_16 + bits7_10 + bits5_6 + bit4);
    }

    /// <summary>The resource version spliced across the two segments' top nibbles (system high, graphics low).</summary>
    public static int GetVersion(uint systemFlags, uint graphicsFlags)
    {
        uint systemNibble = (systemFlags >> 28) & 0x0Fu;
        uint graphicsNibble = (graphicsFlags >> 28) & 0x0Fu;
        // Example: nibbles 0xA and 0x2 give 0xA2 = 162.
        return ((int)systemNibble << 4) + (int)graphicsNibble;
    }

    /// <summary>Builds a segment flag word for a given size, with the version nibble in the top 4 bits.</summary>
    public static uint FromSize(int size, uint versionNibble)
    {
        if (size < 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        // Version nibble goes in the top 4 bits.
        uint flags = (versionNibble & 0x0Fu) << 28;

        // A zero size encodes as a zero count with unit nibble 0, leaving only the version nibble.
        if (size == 0)
            return flags;

        // Find the smallest unit size (512 << n) whose block count fits the weighted fields.
        for (int n = 0; n < 16; n++)
        {
            // The smallest fitting unit wastes the least padding. Example: 1,000 bytes at unit 512
            // is a count of 2, stored as bit 26, which decodes back to 1,024.
            long unit = 512L << n;
            long count = (size + unit - 1) / unit;
            if (count <= 5663) // largest count the fields hold: 256 + 3*128 + 15*64 + 63*32 + 127*16 + 15
            {
                long remaining = count;

                // The fields are filled greedily from the largest weight down; with a count of at
                // most 5,663, the remainder left for bits 24-27 stays below 16.
                uint bit4 = (uint)Math.Min(1, remaining / 256);
                remaining -= bit4 * 256;

                uint bits5_6 = (uint)Math.Min(3, remaining / 128);
                remaining -= bits5_6 * 128;

                uint bits7_10 = (uint)Math.Min(15, remaining / 64);
                remaining -= bits7_10 * 64;

                uint bits11_16 = (uint)Math.Min(63, remaining / 32);
                remaining -= bits11_16 * 32;

                uint bits17_23 = (uint)Math.Min(127, remaining / 16);
                remaining -= bits17_23 * 16;

                if (remaining < 16)
                {
                    // Encode bits 24-27 from the remainder (0 to 15)
                    uint bit24 = (uint)((remaining >> 3) & 1);
                    uint bit25 = (uint)((remaining >> 2) & 1);
                    uint bit26 = (uint)((remaining >> 1) & 1);
                    uint bit27 = (uint)(remaining & 1);

                    // n stays below 16, so it fits the 4-bit unit field.
                    flags |= (uint)n;
                    flags |= bit4      << 4;
                    flags |= bits5_6   << 5;
                    flags |= bits7_10  << 7;
                    flags |= bits11_16 << 11;
                    flags |= bits17_23 << 17;
                    flags |= bit24     << 24;
                    flags |= bit25     << 25;
                    flags |= bit26     << 26;
                    flags |= bit27     << 27;

                    return flags;
                }
            }
        }

        throw new ArgumentOutOfRangeException(nameof(size), "Resource segment too large to encode.");
    }

    /// <summary>The high and low nibbles of a resource version (4 bits + 4 bits across the two segments).</summary>
    public static (uint SystemNibble, uint GraphicsNibble) SplitVersion(int version) =>
        ((uint)((version >> 4) & 0x0F), (uint)(version & 0x0F));
}
