using CommunityToolkit.Mvvm.ComponentModel;

namespace RPFView.App.ViewModels;

/// <summary>
/// The "Add to favorites" dialog: the name the favorite is shown under and the folder it is
/// filed in (one of the existing folders, a new one typed in, or none).
/// </summary>
public sealed partial class AddFavoriteDialogViewModel : ObservableObject
{
    private readonly string _defaultName;

    public AddFavoriteDialogViewModel(string path, string defaultName, IReadOnlyList<string> folderNames, string? lastFolder)
    {
        Path = path;
        _defaultName = defaultName;
        Folders = folderNames;
        Name = defaultName;
        Folder = lastFolder ?? string.Empty;
    }

    /// <summary>The location being added.</summary>
    public string Path { get; }

    /// <summary>The existing favorite folders to choose from.</summary>
    public IReadOnlyList<string> Folders { get; }

    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>The folder text: an existing folder, a new name, or empty for none.</summary>
    [ObservableProperty]
    public partial string Folder { get; set; }

    /// <summary>The name to save: the trimmed entry, or the proposed name when it was emptied.</summary>
    public string ChosenName => string.IsNullOrWhiteSpace(Name) ? _defaultName : Name.Trim();

    /// <summary>The folder to file the favorite in, or null for none.</summary>
    public string? ChosenFolder => FavoriteFolders.Clean(Folder);
}
