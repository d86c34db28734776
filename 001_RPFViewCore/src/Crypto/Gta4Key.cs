namespace RPFView.Core.Crypto;

/// <summary>The 32-byte AES key that GTA IV archives are encrypted with, as found in the game's executable.</summary>
public sealed class Gta4Key
{
    /// <summary>Length of the key in bytes.</summary>
    public const int Length = 32;

    private readonly byte[] _key;

    internal Gta4Key(byte[] key)
    {
        if (key.Length != Length)
            throw new ArgumentException($"The GTA IV key must be {Length} bytes (got {key.Length}).", nameof(key));
        _key = (byte[])key.Clone();
    }

    internal ReadOnlySpan<byte> KeySpan => _key;

    /// <summary>Searches the executable for the key; null when it is not found.</summary>
    public static Gta4Key? FindInExecutable(string executablePath, CancellationToken ct)
    {
        // Written by the GTA IV archive work.
        throw new NotImplementedException();
    }
}
