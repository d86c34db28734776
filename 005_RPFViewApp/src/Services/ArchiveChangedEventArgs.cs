namespace RPFView.App.Services;

/// <summary>
/// An open archive was edited, saved, discarded or reloaded; <see cref="IsDirty"/> tells whether it
/// now has unsaved changes.
/// </summary>
public sealed class ArchiveChangedEventArgs(string archiveFilePath, bool isDirty) : EventArgs
{
    public string ArchiveFilePath { get; } = archiveFilePath;

    public bool IsDirty { get; } = isDirty;
}
