namespace RPFView.Core.Crypto;

/// <summary>The settings for resolving a game folder's encryption key.</summary>
public sealed class KeySetupRequest
{
    /// <summary>The game folder whose key is wanted.</summary>
    public required string GameFolder { get; init; }

    /// <summary>The game's reference bytes, or null when none are available.</summary>
    public byte[] MagicDat { get; init; }

    /// <summary>Where keys are cached; null for the default location.</summary>
    public string CacheFolder { get; init; }

    /// <summary>Hook for sources beyond the game folder: asks the caller for extra executables.</summary>
    public Func<IEnumerable<string>> OtherExecutables { get; init; }

    /// <summary>A specific executable path that goes first among the candidates.</summary>
    public string PreferredExecutable { get; init; }

    /// <summary>A key hash given directly instead of one derived.</summary>
    public byte[] AesKeySha1Override { get; init; }

    /// <summary>Consult the cache first.</summary>
    public bool UseCache { get; init; } = true;

    /// <summary>Progress messages.</summary>
    public IProgress<string> Progress { get; init; }

    /// <summary>Where the key setup writes its log, or null for none.</summary>
    public KeySetupLog Log { get; init; }
}
