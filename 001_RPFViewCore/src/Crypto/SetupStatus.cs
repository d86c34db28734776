namespace RPFView.Core.Crypto;

/// <summary>The key-resolution stage a status reports on.</summary>
public enum KeySetupStep
{
    /// <summary>Locating the game's archives.</summary>
    GameFolder,

    /// <summary>Reading and validating already-cached keys.</summary>
    CachedKeys,

    /// <summary>Opening and parsing the game executable for key material.</summary>
    ReadExecutable,

    /// <summary>Searching the executable for embedded AES keys.</summary>
    AesKeySearch,

    /// <summary>A key data file is required.</summary>
    MagicDatRequired,

    /// <summary>Downloading the key data file.</summary>
    MagicDatDownload,

    /// <summary>Reading the key data file.</summary>
    MagicDatRead,
    /// <summary>Decoding the key data file into individual keys.</summary>
    MagicDatDecode,
    /// <summary>Confirming the keys match the game's archives.</summary>
    Verify,
    /// <summary>Storing the keys in the cache folder.</summary>
    SaveCache,
    /// <summary>The key folder.</summary>
    KeyFolder,
    /// <summary>The game must be running to continue.</summary>
    GameMustRun,
    /// <summary>Reading the running game's memory for the keys.</summary>
    ReadGameMemory,
    /// <summary>The game's version is not one whose keys can be set up.</summary>
    UnknownGameVersion,
}

/// <summary>
/// Why key resolution failed, in a form callers can act on.
/// </summary>
public enum KeySetupErrorKind
{
    /// <summary>A resolution failure that fits none of the more specific kinds.</summary>
    Other,

    /// <summary>A path or resource was absent.</summary>
    NotFound,

    /// <summary>A file is locked by another process.</summary>
    FileLocked,

    /// <summary>Access to a file was refused.</summary>
    AccessDenied,

    /// <summary>A read failed for some other reason.</summary>
    ReadError,

    /// <summary>A network transfer failed.</summary>
    Network,

    /// <summary>Bytes were read but in the wrong shape.</summary>
    BadData,

    /// <summary>The key was not found in the executable.</summary>
    KeyNotInExecutable,

    /// <summary>The executable is incomplete.</summary>
    ExecutableIncomplete,

    /// <summary>The executable is larger than the reader is willing to load.</summary>
    ExecutableTooLarge,

    /// <summary>No archives were available to verify the keys with.</summary>
    NoArchives,

    /// <summary>Keys from different sources do not match.</summary>
    KeysDoNotMatch,
}
