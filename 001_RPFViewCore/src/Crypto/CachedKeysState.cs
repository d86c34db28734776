namespace RPFView.Core.Crypto;

/// <summary>State of the cached key files.</summary>
public enum CachedKeysState
{
    /// <summary>No key folder was found.</summary>
    Missing,

    /// <summary>The folder exists but at least one key file is missing.</summary>
    Incomplete,

    /// <summary>At least one key file could not be read.</summary>
    Unreadable,

    /// <summary>At least one key file does not match the archives.</summary>
    Mismatch,

    /// <summary>The folder was read and the keys match this game's archives.</summary>
    Valid,

    /// <summary>The key files were read, but there was no encrypted archive to test them against.</summary>
    Unverified,
}
