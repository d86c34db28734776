using RPFView.App.Services;
using RPFView.Core.Archives;

namespace RPFView.Cli;

/// <summary>
/// A path inside the game folder as <c>Locate</c> found it: a folder or file on disk, an archive (on disk
/// or inside another), or a folder or file inside an archive. Disposing it closes the archive it opened.
/// </summary>
internal sealed class Located : IDisposable
{
    public LocatedKind Kind { get; init; }

    /// <summary>The path relative to the game folder; "" for the game folder itself.</summary>
    public string RelativePath { get; init; } = "";

    /// <summary>The path on disk, or the entry's full path inside an archive.</summary>
    public string? FullPath { get; init; }

    public long? Size { get; init; }

    /// <summary>The archive file on disk that was opened; owned by this result.</summary>
    public RpfArchive? TopArchive { get; init; }

    /// <summary>The archive this result shows (the top one or one nested in it); null for other kinds.</summary>
    public RpfArchive? Archive { get; init; }

    /// <summary>The folder listed for an archive or a folder inside one.</summary>
    public RpfDirectoryEntry? Folder { get; init; }

    /// <summary>The archive entry, for anything inside an archive.</summary>
    public RpfEntry? Entry { get; init; }

    public string Name => RelativePath.Length > 0 ? VirtualPaths.GetName(RelativePath) : Path.GetFileName(FullPath ?? "");

    public bool IsFolder => Kind is LocatedKind.Folder or LocatedKind.ArchiveFolder;

    /// <summary>The bytes of the file (or of the archive file); a folder has none.</summary>
    public byte[] Read()
    {
        if (IsFolder)
            throw new InvalidOperationException($"'{RelativePath}' is a folder.");
        // An entry is read through the archive that holds it, which is a nested one for entries
        // below one.
        if (Entry is RpfFileEntry entry)
            return entry.Archive.ExtractFile(entry);
        return File.ReadAllBytes(FullPath!);
    }

    public void Dispose() => TopArchive?.Dispose();
}
