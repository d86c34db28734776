namespace RPFView.App.Services;

/// <summary>
/// Describes a texture dictionary that was just saved.
/// </summary>
/// <param name="VirtualPath">Where the dictionary was written.</param>
/// <param name="ArchiveFilePath">The archive that received it, or null for a plain disk file.</param>
/// <param name="RedirectedToMods">Whether the write went to the mods copy of the archive.</param>
public sealed record TextureDictionarySavedEventArgs(string VirtualPath,
                                                     string? ArchiveFilePath,
                                                     bool RedirectedToMods)
{
    /// <summary>
    /// Whether the save is staged in an archive rather than written to disk.
    /// </summary>
    public bool IsPendingArchiveEdit => ArchiveFilePath != null;

    /// <summary>
    /// The path the caller asked to save to.
    /// </summary>
    public string? RequestedPath { get; init; }
}
