namespace RPFView.App.ViewModels;

/// <summary>
/// One folder banner: the folder (null for the "Not in a folder" bucket) and its items, in
/// the order they were given.
/// </summary>
public sealed record FavoriteGroup<T>(string? Folder, IReadOnlyList<T> Items);

/// <summary>
/// Grouping rules for favourites: banners come from the folders the favourites are filed in,
/// one per distinct folder, ordered by name; favourites with no folder follow under one
/// shared null banner.
/// </summary>
public static class FavoriteFolders
{
    /// <summary>Cleans a folder name, or null when there isn't one.</summary>
    public static string? Clean(string? folder)
        => string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();

    /// <summary>True when two folder names are the same folder.</summary>
    public static bool Same(string? a, string? b)
        => string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Banners for <paramref name="items"/>: one per folder (<paramref name="folderOf"/>),
    /// ordered by name, followed by one unfiled (null) banner. Folders a caller wants banners
    /// for even when empty are passed as <paramref name="savedFolders"/>.
    /// </summary>
    public static IReadOnlyList<FavoriteGroup<T>> Group<T>(
        IEnumerable<T> items, Func<T, string?> folderOf, IEnumerable<string>? savedFolders = null)
    {
        List<(string Name, List<T> Items)> filed = new();
        // Saved folders are seeded first so a folder with no favourites still gets a banner with
        // an empty item list.
        foreach (string folder in savedFolders ?? [])
        {
            string? name = Clean(folder);
            // Duplicate saved folders that differ only in case or surrounding spaces collapse to
            // the first one seen.
            if (name != null && !filed.Any(f => Same(f.Name, name)))
            {
                filed.Add((name, new List<T>()));
            }
        }

        List<T> unfiled = new();
        foreach (T item in items)
        {
            string? folder = Clean(folderOf(item));
            if (folder == null)
            {
                unfiled.Add(item);
                continue;
            }

            // This matches on the already-cleaned name, so " Maps" and "maps" join the first
            // folder's entry and keep that entry's spelling as the banner name.
            int i = filed.FindIndex(f => string.Equals(f.Name, folder, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                filed.Add((folder, new List<T> { item }));
            }
            else
            {
                filed[i].Items.Add(item);
            }
        }

        // Ordering is culture-aware and case-insensitive, unlike the ordinal match used to merge
        // folders, and items keep their input order inside each folder.
        List<FavoriteGroup<T>> groups = filed
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new FavoriteGroup<T>(f.Name, f.Items))
            .ToList();
        // All unfiled favourites share one null banner after the sorted folders, in input order.
        if (unfiled.Count > 0)
        {
            groups.Add(new FavoriteGroup<T>(null, unfiled));
        }
        return groups;
    }
}

/// <summary>
/// One editable row in the Manage favorites window: a favourite by its full path, with the
/// pinned name.
/// </summary>
public sealed partial class FavoriteEditItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string? name;

    public FavoriteEditItem(string name, string path)
    {
        this.Name = name;
        this.Path = path;
        string? file = RPFView.App.Services.VirtualPaths.GetName(path);
        // When the path ends in a separator or yields no name, the whole path is shown instead.
        this.DefaultName = file is
        {
            Length: > 0,
        }
            ? file
            : path;
    }

    /// <summary>The virtual path the favourite points at. Never edited here.</summary>
    public string Path { get; }

    /// <summary>The file or folder name <see cref="Path"/> ends in, for the row's fallback text.</summary>
    public string DefaultName { get; }
}

/// <summary>
/// One banner row on the Manage favorites list. Unfiled rows carry a null <see cref="Name"/>.
/// </summary>
public sealed partial class FavoriteFolderRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Changing the name updates the title, and changing the count also updates the empty flag, so
    /// bindings on both refresh.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(FavoriteFolderRow.Title))]
    private string? name;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(FavoriteFolderRow.Title))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(FavoriteFolderRow.IsEmpty))]
    private int count;

    public FavoriteFolderRow(string? name)
    {
        this.Name = name;
    }

    /// <summary>True for a folder banner, false for the unfiled banner.</summary>
    public bool IsFolder => Name != null;

    /// <summary>True when the folder holds nothing.</summary>
    public bool IsEmpty => Count == 0;

    /// <summary>
    /// The unfiled banner shows no count.
    /// </summary>
    public string Title => Name == null ? "Not in a folder" : $"{Name} ({Count})";
}
