using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>
/// One row of the texture viewer's list: an edit entry, its thumbnail and details (from the
/// texture it now holds), its edit state, and the name box while it is being renamed.
/// </summary>
internal sealed class TextureRow : INotifyPropertyChanged
{
    private string _renameText = "";
    private string? _renameError;
    private bool _isRenaming;
    private bool _isDuplicateName;

    public TextureRow(TextureEditEntry entry, TextureListItem item)
    {
        Entry = entry;
        Item = item;
        // The thumbnail arrives later, from the queue's workers.
        item.PropertyChanged += (_, e) => OnPropertyChanged(e.PropertyName);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public TextureEditEntry Entry { get; }

    /// <summary>The list item of the texture the entry held when the row was made.</summary>
    public TextureListItem Item { get; }

    public string Name => Entry.Name;
    public ImageSource? Thumbnail => Item.Thumbnail;
    public bool ThumbnailFailed => Item.ThumbnailFailed;
    public string? ThumbnailError => Item.ThumbnailError;
    public string Details => Item.Details;

    /// <summary>"New", "Replaced", "Renamed", "Replaced, renamed", or "" for an unchanged texture.</summary>
    public string StateText => Entry.State switch
    {
        TextureEditState.New => "New",
        TextureEditState.Modified => Entry.IsReplaced && Entry.IsRenamed ? "Replaced, renamed"
            : Entry.IsReplaced ? "Replaced" : "Renamed",
        _ => "",
    };

    public bool IsChanged => Entry.State != TextureEditState.Unchanged;

    public bool IsRenaming
    {
        get => _isRenaming;
        set => Set(ref _isRenaming, value);
    }

    public string RenameText
    {
        get => _renameText;
        set => Set(ref _renameText, value ?? "");
    }

    /// <summary>Why <see cref="RenameText"/> cannot be used, or null.</summary>
    public string? RenameError
    {
        get => _renameError;
        set => Set(ref _renameError, value);
    }

    /// <summary>True while <see cref="RenameText"/> is taken by another texture, which the rename can replace.</summary>
    public bool IsDuplicateName
    {
        get => _isDuplicateName;
        set => Set(ref _isDuplicateName, value);
    }

    /// <summary>Re-reads the entry's name and state after the session changed it.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(IsChanged));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
