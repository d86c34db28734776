using System.Diagnostics;
using System.Security.Cryptography;

namespace RPFView.Core.Crypto;

/// <summary>What we could establish about a GTA executable — path, size, version resource,
/// modification time, and the reason any of those could not be read.</summary>
public sealed record ExecutableInfo(string Path, long? Size, string? FileVersion, string? ProductVersion,
    DateTime? LastWriteTime, string? Error)
{
    /// <summary>Size, the version resource and modification time — each step individually
    /// tolerant, so a locked or unreadable file still yields whatever survived.</summary>
    public static ExecutableInfo Describe(string path)
    {
        long? size = null;
        DateTime? modified = null;
        string? fileVersion = null, productVersion = null, error = null;
        try {
            var file = new FileInfo(path);
            if (file.Exists) {
                size = file.Length;
                // LastWriteTime is local time, not UTC.
                modified = file.LastWriteTime;
            } else error = "file not found";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            error = ex.Message;
        }

        // Version lookup runs only when the file was found and sized, so the first step's error is
        // kept.
        if (size is not null) {
            try {
                var versions = FileVersionInfo.GetVersionInfo(path);
                fileVersion = Clean(versions.FileVersion);
                productVersion = Clean(versions.ProductVersion);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                // With a known size, Summary shows "no version information" rather than this
                // message.
                error = "version unavailable: " + ex.Message;
            }
        }

        return new ExecutableInfo(path, size, fileVersion, productVersion, modified, error);
    }

    /// <summary>One line: path, then whatever facts were available — size and version, or the
    /// reason size could not be read.</summary>
    public string Summary
    {
        get
        {
            var facts = new List<string>();
            if (Size is { } size) facts.Add(FormatSize(size));
            if (!string.IsNullOrEmpty(FileVersion)) facts.Add("version " + FileVersion);
            // A readable file without a version resource is reported as such.
            if (Size is not null && string.IsNullOrEmpty(FileVersion)) facts.Add("no version information");
            if (Error is not null && Size is null) facts.Add(Error);
            return facts.Count == 0 ? Path : $"{Path} ({string.Join(", ", facts)})";
        }
    }

    /// <summary>Short content fingerprint — the first six bytes of the file's SHA-256 as lowercase
    /// hex. Best effort: null when the file cannot be read.</summary>
    public static string? ShortSha256(string path, CancellationToken ct = default)
    {
        try {
            // The sharing flags allow the hash to be taken even while another process holds the
            // file open for writing or deletion; the 1 MiB buffer matches the read block size.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
            using var sha = SHA256.Create();
            var buffer = new byte[1 << 20];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                // Cancellation is checked once per block read, so a cancelled call stops within
                // one more 1 MiB read.
                ct.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            // The empty final block finishes the digest so Hash is populated; an empty file still
            // yields the hash of empty input.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // First six bytes suffice to tell two repacks apart in a warning line.
            return Convert.ToHexString(sha.Hash!, 0, 6).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            return null;
        }
    }

    /// <summary>IEC byte units — these are file sizes, so 1 KB is 1024, not the SI thousand.</summary>
    internal static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? (bytes / (double)(1L << 30)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB" :
        bytes >= 1L << 20 ? (bytes / (double)(1L << 20)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB" :
        bytes >= 1L << 10 ? (bytes / (double)(1L << 10)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB" :
        bytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes";

    /// <summary>
    /// Blank or whitespace-only version strings become null so Summary reports them as missing.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>A key found *inside* an executable rather than read from its adjacent patch slot,
/// with where it came from and how the match was made.</summary>
public sealed class AesKeySearchResult
{
    internal AesKeySearchResult(byte[] key, ExecutableInfo executable, bool unaligned, bool fromOtherExecutable)
    {
        Key = key;
        Executable = executable;
        Unaligned = unaligned;
        FromOtherExecutable = fromOtherExecutable;
    }

    /// <summary>The key material.</summary>
    public byte[] Key { get; }
    /// <summary>The executable the match came from.</summary>
    public ExecutableInfo Executable { get; }
    /// <summary>The match was found by the unaligned scan.</summary>
    public bool Unaligned { get; }
    /// <summary>The match came from an executable other than the resolved game entry.</summary>
    public bool FromOtherExecutable { get; }

    public override string ToString() =>
        $"AES key found in {Executable.Path}" + (Unaligned ? " (unaligned scan)" : "");
}

/// <summary>Keys taken from the disk cache, with the outcome and a message describing it.</summary>
public sealed class CachedKeysResult
{
    internal CachedKeysResult(CachedKeysState state, string message, GtaKeys? keys)
    {
        State = state;
        Message = message;
        Keys = keys;
    }

    public CachedKeysState State { get; }
    public string Message { get; }
    public GtaKeys? Keys { get; }

    public override string ToString() => $"{State}: {Message}";
}
