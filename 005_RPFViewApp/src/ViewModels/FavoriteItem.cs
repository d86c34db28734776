namespace RPFView.App.ViewModels;

/// <summary>
/// A pinned archive shortcut: display name, archive path and an
/// optional folder inside the archive.
/// </summary>
public sealed record FavoriteItem(string Name, string Path, string? Folder = null);
