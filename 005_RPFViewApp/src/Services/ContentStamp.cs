using System.Security.Cryptography;

namespace RPFView.App.Services;

// SHA-256 content stamps as hex (Convert.ToHexString's alphabet). Stamps
// compare case-insensitively.
public static class ContentStamp
{
    // Sentinel recorded when nothing is stored at the path. No SHA-256 is
    // this string.
    public const string MustNotExist = "<absent>";
    public const string Unknown = "<unknown>";

    public static string Compute(ReadOnlySpan<byte> data)
    {
        // Always 64 uppercase hex characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(data));
    }

    public static bool AreEqual(string? a, string? b)
    {
        // Two nulls compare equal, but null never matches a stamp.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
