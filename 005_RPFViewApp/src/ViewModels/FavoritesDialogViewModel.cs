using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

/// <summary>The model of the Favorites editor: its rows, in their real order — each
/// folder header followed by its items — with the drag reordering
/// and the folder renaming behind the manager. Held in memory: OK returns the result to
/// MainViewModel, so a Cancel changes nothing.</summary>
public sealed partial class FavoritesDialogViewModel : ObservableObject
{
    private readonly IDialogService? _dialogs;

    /// <summary>The folders in order, each with its items in order. The last group has
    /// no name: the ungrouped items.</summary>
    private readonly List<(FavoriteFolderRow Folder, List<FavoriteEditItem> Items)> _groups = [];
    /// <summary>
    /// This group has no name and stands for the ungrouped items. FolderNames and the folder-name
    /// check skip it because it is not a real folder.
    /// </summary>
    private readonly FavoriteFolderRow _loose = new(null);

    public FavoritesDialogViewModel(IEnumerable<FavoriteLocation> favorites, IDialogService? dialogs = null,
        IEnumerable<string>? folders = null)
    {
        _dialogs = dialogs;
        // The ungrouped group goes in first so every named folder is sorted in before it. From
        // here on it is always the last entry, and _groups[^1] depends on that.
        _groups.Add((_loose, []));
        foreach (var group in FavoriteFolders.Group(favorites, f => f.Folder, folders))
        {
            var items = group.Items.Select(f => new FavoriteEditItem(f.Name, f.Path));
            // A null folder means ungrouped. Every other name is merged into its folder group by
            // name, and that group is created if missing.
            if (group.Folder is null)
                _groups[^1].Items.AddRange(items); // the ungrouped ones
            else
                GroupOf(group.Folder, true).Items.AddRange(items);
        }
        Rebuild();
        // This picks the first item, not a header row. With no items, nothing is selected.
        SelectedRow = Items.FirstOrDefault();
    }

    /// <summary>Every item, in the order the list shows it — the header rows aside.</summary>
    public IEnumerable<FavoriteEditItem> Items => _groups.SelectMany(g => g.Items);

    /// <summary>The real folders, for the "New folder" name check.</summary>
    public IEnumerable<string> FolderNames => _groups.Where(g => g.Folder.IsFolder).Select(g => g.Folder.Name);

    /// <summary>The rows of the list: each folder with its count, then its items.</summary>
    public ObservableCollection<object> Rows { get; } = new();

    /// <summary>The selected row — a <see cref="FavoriteEditItem"/> or a
    /// <see cref="FavoriteFolderRow"/>.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveUpCommand), nameof(MoveDownCommand), nameof(RemoveCommand),
        nameof(RenameFolderCommand))]
    [NotifyPropertyChangedFor(nameof(SelectedItem), nameof(SelectedFolder))]
    private object? selectedRow;

    /// <summary>The selected item; the reordering buttons work on it only.</summary>
    public FavoriteEditItem? SelectedItem
    {
        get => SelectedRow as FavoriteEditItem;
        set => SelectedRow = value;
    }

    /// <summary>The selected folder; the rename button works on it only.</summary>
    public FavoriteFolderRow? SelectedFolder => SelectedRow as FavoriteFolderRow is { IsFolder: true } folder
        ? folder : null;

    /// <summary>Nothing at all in the list — no favorites, no folders: the dialog's empty state.</summary>
    public bool IsEmpty => !Items.Any() && !FolderNames.Any();

    /// <summary>The folder an item's group belongs to, the ungrouped one marked with no folder.</summary>
    public FavoriteFolderRow FolderOf(FavoriteEditItem item)
        => _groups.First(g => g.Items.Contains(item)).Folder;

    /// <summary>The group of <paramref name="folder"/>.</summary>
    private (FavoriteFolderRow Folder, List<FavoriteEditItem> Items) GroupOf(FavoriteFolderRow folder)
        => _groups.First(g => ReferenceEquals(g.Folder, folder));

    /// <summary>The group named <paramref name="name"/>, made (named) when it is missing and
    /// <paramref name="create"/>.</summary>
    private (FavoriteFolderRow Folder, List<FavoriteEditItem> Items) GroupOf(string name, bool create)
    {
        var index = _groups.FindIndex(g => FavoriteFolders.Same(g.Folder.Name, name));
        // With no match and create false, the default tuple comes back, and its Folder and Items
        // are null.
        if (index < 0 && !create) return default;
        if (index < 0)
        {
            var group = (new FavoriteFolderRow(name), new List<FavoriteEditItem>());
            // A new folder goes into its alphabetical place, always before the ungrouped group.
            _groups.Insert(SortedIndex(name), group);
            return group;
        }
        return _groups[index];
    }

    /// <summary>Where a folder sits so the named folders stay in order; the ungrouped ones after
    /// them.</summary>
    private int SortedIndex(string name)
    {
        var index = 0;
        // The loop stops at the first group that is not a real folder, which is the ungrouped one,
        // so a named folder is always placed before it. With folders "Alpha" and "Delta" and then
        // the ungrouped group, "Beta" gets index 1.
        while (index < _groups.Count && _groups[index].Folder.IsFolder
            && StringComparer.CurrentCultureIgnoreCase.Compare(_groups[index].Folder.Name, name) < 0)
            index++;
        return index;
    }

    private void Rebuild()
    {
        // Rows.Clear can reset a bound selection, so it is saved here and restored only if that
        // row is still shown.
        var selected = SelectedRow;
        var any = _groups.Any(g => g.Folder.IsFolder);
        Rows.Clear();
        foreach (var (folder, items) in _groups)
        {
            // The header count is refreshed on every rebuild, since drags and removals change the
            // group sizes.
            folder.Count = items.Count;
            // The ungrouped header appears only when a named folder exists. With no folders at
            // all, the list shows its plain items and no headers.
            if (folder.IsFolder || any) // a list of ungrouped items only keeps its old look
                Rows.Add(folder);
            foreach (var item in items) Rows.Add(item);
        }
        SelectedRow = selected is not null && Rows.Contains(selected) ? selected : null;
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(FolderNames));
        // A reorder can keep the same selected row while its position changes, so these buttons
        // have to be re-checked by hand.
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp() => Move(-1);

    private bool CanMoveUp()
        => SelectedItem is { } item && GroupOf(FolderOf(item)).Items.IndexOf(item) > 0;

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown() => Move(1);

    private bool CanMoveDown()
        => SelectedItem is { } item && GroupOf(FolderOf(item)).Items is var items
            && items.IndexOf(item) < items.Count - 1;

    private void Move(int direction)
    {
        if (SelectedItem is not { } item) return;
        var items = GroupOf(FolderOf(item)).Items; // reordering inside its folder
        var index = items.IndexOf(item);
        var target = index + direction;
        if (target < 0 || target >= items.Count) return;
        items.RemoveAt(index);
        items.Insert(target, item);
        Rebuild();
    }

    /// <summary>Drags <paramref name="item"/> in next to <paramref name="target"/> — its item rows
    /// as well as a folder one: onto a folder header puts it at the end of that folder,
    /// onto an item row right before it, or right after it when <paramref name="after"/> is
    /// set. False when the move is void.</summary>
    public bool Drop(FavoriteEditItem item, object? target, bool after = false)
    {
        if (ReferenceEquals(item, target)) return false;
        var origin = GroupOf(FolderOf(item)).Items;

        List<FavoriteEditItem> destination;
        int index;
        // A drop on an empty area, with a null target, goes to the end of the ungrouped items.
        switch (target ?? _loose) // an empty area means the ungrouped ones
        {
            case FavoriteFolderRow folder:
                destination = GroupOf(folder).Items;
                // dropped on its own folder's header, it ends up where it was
                if (ReferenceEquals(destination, origin) && ReferenceEquals(destination[^1], item))
                    return false;
                origin.Remove(item);
                index = destination.Count;
                break;
            case FavoriteEditItem position:
                destination = GroupOf(FolderOf(position)).Items;
                // dropped on itself or the row right besides, it stays put
                if (ReferenceEquals(destination, origin)
                    && destination.IndexOf(position) == destination.IndexOf(item) + (after ? -1 : 1))
                    return false;
                // The item is removed before the insert index is read. That way the index of
                // position is counted on the list without the item.
                origin.Remove(item);
                // If the item sat at 1 and position at 3, the removal moves position to 2, so
                // dropping "after" inserts at 3.
                index = destination.IndexOf(position) + (after ? 1 : 0);
                break;
            default:
                return false;
        }
        destination.Insert(index, item);
        SelectedRow = item;
        Rebuild();
        return true;
    }

    [RelayCommand]
    private void NewFolder()
    {
        var name = _dialogs?.PromptText(
            "New folder",
            "Name of the folder in the Favorites menu. Then drag favorites onto it.",
            "",
            ValidateFolderName(null));
        if (name is null) return;
        var group = GroupOf(name.Trim(), true);
        SelectedRow = group.Folder;
        Rebuild();
    }

    [RelayCommand(CanExecute = nameof(CanRenameFolder))]
    private void RenameFolder()
    {
        // The ungrouped group has no name, so it can never be renamed.
        if (SelectedFolder is not { } folder || folder.Name is not { } current) return;
        var name = _dialogs?.PromptText(
            "Rename folder",
            $"New name of the folder “{current}”.",
            current,
            ValidateFolderName(folder));
        if (name is null) return;
        // the group is taken out and reinserted where the new name belongs, so the list and the
        // menu keep showing the folders alphabetical
        var group = GroupOf(folder);
        // The group is taken out before SortedIndex runs, so the name comparison never meets the
        // folder's own old entry.
        _groups.Remove(group);
        folder.Name = name.Trim();
        _groups.Insert(SortedIndex(folder.Name), group);
        Rebuild();
    }

    /// <summary>A dialog service and a selected folder: what the rename button works on.</summary>
    private bool CanRenameFolder() => _dialogs is not null && SelectedFolder is not null;

    /// <summary>The folder-name check of the dialogs: empty, or one of the other folders. The
    /// invisible ungrouped items are never a name — that check stands apart.</summary>
    private Func<string, string?> ValidateFolderName(FavoriteFolderRow? renaming)
        => text => FavoriteFolders.Clean(text) is { } name
            ? (_groups.Any(g => g.Folder.IsFolder && !ReferenceEquals(g.Folder, renaming)
                && FavoriteFolders.Same(g.Folder.Name, name))
                ? $"There is a folder “{name}” already."
                : null)
            : "Enter a name.";

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove()
    {
        // The row index is read before Rebuild, because removing a folder or an item shifts the
        // rows after it.
        var index = SelectedRow is { } row ? Rows.IndexOf(row) : -1;
        if (SelectedFolder is { } folder)
        {
            // the items drop back to the ungrouped ones
            var group = GroupOf(folder);
            _groups.Remove(group);
            // This is still the ungrouped group, since only a named folder is ever removed here.
            // Its items go to the end of the ungrouped list.
            _groups[^1].Items.AddRange(group.Items);
        }
        else if (SelectedItem is { } item)
        {
            GroupOf(FolderOf(item)).Items.Remove(item);
        }
        else
        {
            return;
        }
        // The selection is cleared first so Rebuild does not try to keep the row that was removed.
        SelectedRow = null;
        Rebuild();
        // the row after the removed one, or the last before it; no item left, the first row
        var after = Rows.Skip(Math.Max(0, index)).OfType<FavoriteEditItem>().FirstOrDefault()
            ?? Rows.OfType<FavoriteEditItem>().LastOrDefault();
        SelectedRow = after ?? Rows.FirstOrDefault();
    }

    private bool CanRemove() => SelectedItem is not null || SelectedFolder is not null;

    /// <summary>The favorites of the list, in their new order, the folders kept, each of them
    /// given <paramref name="game"/>.</summary>
    public IReadOnlyList<FavoriteLocation> ToFavorites(GameEdition game) =>
        _groups.SelectMany(g => g.Items.Select(item => new FavoriteLocation
        {
            // an empty name falls back on the default one
            Name = item.Name.Trim() is { Length: > 0 } name ? name : item.DefaultName,
            Path = item.Path,
            Game = game,
            Folder = g.Folder.Name
        })).ToList();
}
