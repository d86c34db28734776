using System.Security.Cryptography;

namespace RPFView.Core.Crypto;

/// <summary>The 32-byte AES key that GTA IV archives are encrypted with, as found in the game's executable.</summary>
/// <remarks>
/// GTA IV runs AES-256 in ECB mode sixteen times over each 16-byte block. Only whole blocks are transformed;
/// a trailing partial block stays as it is.
/// </remarks>
public sealed class Gta4Key
{
    /// <summary>Length of the key in bytes.</summary>
    public const int Length = 32;

    /// <summary>How many times each block goes through the cipher.</summary>
    private const int Passes = 16;

    /// <summary>
    /// SHA-1s of the key as the game versions hold it. They are game key data that this project does not hold,
    /// so the list is empty and the public search finds nothing (it still checks that the file can be read).
    /// </summary>
    private static readonly byte[][] KnownKeySha1 = [];

    private readonly byte[] _key;
    private readonly Aes _aes;

    internal Gta4Key(byte[] key)
    {
        if (key.Length != Length)
            throw new ArgumentException($"The GTA IV key must be {Length} bytes (got {key.Length}).", nameof(key));
        _key = (byte[])key.Clone();
        _aes = Aes.Create();
        _aes.Key = _key;
    }

    internal ReadOnlySpan<byte> KeySpan => _key;

    /// <summary>Decrypts the whole 16-byte blocks of <paramref name="data"/> in place.</summary>
    internal void Decrypt(Span<byte> data) => Transform(data, decrypt: true);

    /// <summary>Encrypts the whole 16-byte blocks of <paramref name="data"/> in place.</summary>
    internal void Encrypt(Span<byte> data) => Transform(data, decrypt: false);

    private void Transform(Span<byte> data, bool decrypt)
    {
        var whole = data[..(data.Length & ~15)];
        if (whole.Length == 0)
            return;
        lock (_aes)
        {
            for (var pass = 0; pass < Passes; pass++)
            {
                if (decrypt)
                    _aes.DecryptEcb(whole, whole, PaddingMode.None);
                else
                    _aes.EncryptEcb(whole, whole, PaddingMode.None);
            }
        }
    }

    /// <summary>Searches the executable for the key; null when it is not found.</summary>
    /// <exception cref="IOException">The file cannot be read.</exception>
    /// <exception cref="UnauthorizedAccessException">The file may not be read.</exception>
    public static Gta4Key? FindInExecutable(string executablePath, CancellationToken ct)
        => FindInExecutable(executablePath, KnownKeySha1, ct);

    /// <summary>Searches the executable for a 32-byte window whose SHA-1 is one of <paramref name="keySha1s"/>.</summary>
    internal static Gta4Key? FindInExecutable(string executablePath, IReadOnlyCollection<byte[]> keySha1s, CancellationToken ct)
    {
        // Opening the file first surfaces read errors even when there is nothing to look for.
        using (File.OpenRead(executablePath))
        {
        }

        foreach (var sha1 in keySha1s)
        {
            foreach (var unaligned in new[] { false, true })
            {
                long offset = KeyProvisioning.FindWindowBySha1(executablePath, sha1, unaligned, ct);
                if (offset < 0)
                    continue;
                var key = new byte[Length];
                using var stream = File.OpenRead(executablePath);
                stream.Position = offset;
                stream.ReadExactly(key);
                return new Gta4Key(key);
            }
        }
        return null;
    }
}
