using System.Text;

namespace RPFView.Meta.Internal;

/// <summary>Decides whether a decompressed meta resource is text (XML or YAML) or binary.</summary>
internal static class TextDetector
{
    private const int SampleSize = 64 * 1024;

    /// <summary>True for XML/YAML, false for binary meta. BOM-aware.</summary>
    public static bool LooksLikeText(ReadOnlySpan<byte> data)
    {
        // An empty resource counts as text; Decode turns it into an empty string.
        if (data.Length == 0) return true;

        // Byte-order marks are conclusive.
        if (DetectBom(data, out _, out _))
            return true;
        if (LooksLikeUtf16Le(data))
            return true;

        // Otherwise: text has no NULs and few stray control bytes.
        var sample = data[..Math.Min(data.Length, SampleSize)];
        var suspicious = 0;
        foreach (var b in sample)
        {
            // Any NUL in the first 64 KiB marks the data as binary.
            if (b == 0) return false;                                    // BOM/UTF-16 were handled above
            // Tab, newline, return, form feed and 0x1A are ordinary in text and are not counted.
            if (b < 0x20 && b is not (0x09 or 0x0A or 0x0D or 0x0C or 0x1A)) suspicious++;
            else if (b == 0x7F) suspicious++;
        }
        // Example: a full 65,536-byte sample tolerates up to 655 suspicious bytes.
        return suspicious * 100 <= sample.Length;                          // allow up to 1% control bytes
    }

    /// <summary>Decodes text honouring a BOM, else UTF-8, falling back to Latin-1 for invalid bytes.</summary>
    public static string Decode(byte[] data)
    {
        if (data.Length == 0) return string.Empty;

        if (DetectBom(data, out var encoding, out var skip))
            return encoding.GetString(data, skip, data.Length - skip);

        if (LooksLikeUtf16Le(data))
            return Encoding.Unicode.GetString(data, 0, data.Length & ~1);   // odd tail byte = stray NUL

        try
        {
            return StrictUtf8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Not valid UTF-8: show it as Latin-1 rather than failing.
            return Encoding.Latin1.GetString(data);
        }
    }

    private static bool DetectBom(ReadOnlySpan<byte> d, out Encoding encoding, out int length)
    {
        // UTF-32 LE must be tested before UTF-16 LE, since both start with FF FE.
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xFE && d[2] == 0x00 && d[3] == 0x00)
        { encoding = Encoding.UTF32; length = 4; return true; }
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF)
        { encoding = Encoding.UTF8; length = 3; return true; }
        if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE)
        { encoding = Encoding.Unicode; length = 2; return true; }
        if (d.Length >= 2 && d[0] == 0xFE && d[1] == 0xFF)
        { encoding = Encoding.BigEndianUnicode; length = 2; return true; }
        encoding = Encoding.UTF8; length = 0;
        return false;
    }

    /// <summary>
    /// BOM-less UTF-16 LE. Requires a leading <c>0x3C 0x00</c> (<c>&lt;</c>) pair and a zero high
    /// byte in every character of the first 512 bytes.
    /// </summary>
    private static bool LooksLikeUtf16Le(ReadOnlySpan<byte> d)
    {
        if (d.Length < 8 || d[0] != (byte)'<' || d[1] != 0) return false;
        // Rounded down to an even length and capped at 512, so at most 256 characters are checked;
        // each high byte sits at an odd index.
        var sample = Math.Min(d.Length & ~1, 512);
        for (var i = 1; i < sample; i += 2)
            if (d[i] != 0) return false;
        return true;
    }

    // Throws on invalid bytes so Decode can fall back to Latin-1.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
