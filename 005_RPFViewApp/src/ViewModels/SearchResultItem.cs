using RPFView.App.Services;

namespace RPFView.App.ViewModels;

/// <summary>One hit of a game-wide search: the match plus where it lives.</summary>
public sealed class SearchResultItem
{
    public SearchResultItem(string name, string virtualPath, long size, bool isDirectory, string? gameFolder)
    {
        Name = name;
        VirtualPath = virtualPath;
        Size = size;
        IsDirectory = isDirectory;
        // Archive status is decided by the file name alone.
        Glyph = FileTypes.IsArchive(name) ? "\uE7B8" : FileTypes.GetGlyph(name, isDirectory);
        TypeText = FileTypes.Describe(name, isDirectory);
        // Directories never show a size, even when one is given.
        SizeText = size >= 0 && !isDirectory ? FileTypes.FormatSize(size) : string.Empty;

        // A match is shown at the folder that holds it.
        var folder = VirtualPaths.GetParent(virtualPath) ?? virtualPath;
        // With no game folder, no relative path is computed.
        string? relative = gameFolder is null ? null : VirtualPaths.GetRelative(folder, gameFolder);
        // A null relative path falls back to the full folder path. An empty one means the hit lies
        // directly in the game folder.
        Location = relative is null ? folder : relative.Length == 0 ? "(game folder)" : relative;
    }

    public string Name { get; }

    public string VirtualPath { get; }

    public long Size { get; }

    public bool IsDirectory { get; }

    public string Glyph { get; }

    public string TypeText { get; }

    public string SizeText { get; }

    /// <summary>Where the entry lives, relative to the game folder when one is given.</summary>
    public string Location { get; }

    public override string ToString()
    {
        return Name;
    }
}
