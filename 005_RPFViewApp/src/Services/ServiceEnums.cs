/*
 * Enums shared by the services and view models. Each member has an explicit value, so reordering
 * members never changes its integer.
 */
namespace RPFView.App.Services;

public enum AppTheme
{
    System = 0,
    Light = 1,
    Dark = 2,
}

public enum ExportConflictMode
{
    Overwrite = 0,
    Skip = 1,
}

public enum GameFolderStatus
{
    Valid = 0,
    Empty = 1,
    NotFound = 2,
    MissingExecutable = 3,
    OtherEdition = 4,
}

public enum IndexState
{
    NotBuilt = 0,
    Building = 1,
    Ready = 2,
    Failed = 3,
    Cancelling = 4,
}

public enum ItemKind
{
    DiskFolder = 0,
    DiskFile = 1,
    ArchiveFolder = 2,
    ArchiveFile = 3,
}

public enum KeyState
{
    None = 0,
    Loading = 1,
    AesOnly = 2,
    Ready = 3,
    Failed = 4,
}

public enum LocationKind
{
    DiskFolder = 0,
    ArchiveFolder = 1,
}

/// <summary>
/// Info is 0, so default(MessageKind) is Info, and the converters give it the Info glyph and accent
/// brush.
/// </summary>
public enum MessageKind
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Question = 3,
}

public enum ModelExportFormat
{
    Glb = 0,
    Obj = 1,
}

public enum PreviewKind
{
    None = 0,
    Archive = 1,
    TextureDictionary = 2,
    Model = 3,
    Meta = 4,
    Text = 5,
    Binary = 6,
}

public enum TextureExportFormat
{
    Dds = 0,
    Png = 1,
}

public enum UpdateChannel
{
    Stable = 0,
    Experimental = 1,
}

public enum UpdateCheckOutcome
{
    Disabled = 0,
    NotInstalled = 1,
    UpToDate = 2,
    Downloading = 3,
    Ready = 4,
    Failed = 5,
    Cancelled = 6,
}

public enum UpdateSourceOrigin
{
    None = 0,
    Environment = 1,
    Build = 2,
}

/// <summary>
/// This is a broader state set than UpdateCheckOutcome, adding Idle, Checking and ReadyToInstall.
/// </summary>
public enum UpdateState
{
    Disabled = 0,
    NotInstalled = 1,
    Idle = 2,
    Checking = 3,
    Downloading = 4,
    ReadyToInstall = 5,
    UpToDate = 6,
    Failed = 7,
}
