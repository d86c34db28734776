using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace RPFView.App.Viewers.Studio;

/// <summary>One candidate model, pre-computed for fuzzy name search.</summary>
internal sealed class ModelPickerItem {
    public ModelPickerItem(HostFile file, bool inScene) {
        File = file;
        InScene = inScene;

        // A drawable lives under its slot folder ("head/000.ydd"), so the
        // name alone says little — a slot + drawable line is what the user
        // actually wants to search by.
        string? detail;
        if (PedNaming.ParseDrawable(file.Name) is { } drawable) {
            PedSlotInfo? slot = PedNaming.GetSlot(drawable.Slot);
            // For example, index 7 with alternate 2 gives "<slot> · drawable 007 alt 2". Alternate
            // 0 adds nothing, and an unknown slot falls back to its raw name.
            detail = (slot?.DisplayName ?? drawable.Slot) + " · drawable "
                     + drawable.Index.ToString("D3")
                     + (drawable.Alternate > 0 ? " alt " + drawable.Alternate : "");
        }
        else {
            detail = StudioPaths.GetExtension(file.Name) switch {
                ".ydd" => "Drawable dictionary",
                ".yft" => "Fragment",
                _ => "Drawable",
            };
        }

        // A zero size is left out of the description.
        Description = file.Size > 0
            ? detail + " · " + ViewerUtil.FormatBytes(file.Size)
            : detail;
        SearchText = (file.Name + " " + detail).ToLowerInvariant();
    }

    public HostFile File { get; }

    /// <summary>The file's own name — highlighted, because it's the handle
    /// the user types to find a prop.</summary>
    public string Name => File.Name;

    public string Description { get; }

    /// <summary>True when this exact file is already placed somewhere in
    /// the model.</summary>
    public bool InScene { get; }

    /// <summary>Name + details, lower-cased once so filtering stays cheap
    /// while the user types.</summary>
    public string SearchText { get; }
}

/// <summary>
/// File-explorer-style picker for models in the current folder, with a
/// type-ahead filter box.
/// </summary>
internal partial class ModelPickerDialog : System.Windows.Window {
    private readonly List<ModelPickerItem> _items;
    private readonly ListCollectionView _view;
    private string _query = "";

    /// <summary>Paths of the chosen models; several when the user
    /// ctrl+clicked more than one. Disk paths when browsed. Empty when
    /// cancelled.</summary>
    public IReadOnlyList<string> SelectedPaths { get; private set; } = Array.Empty<string>();

    public ModelPickerDialog(IReadOnlyList<HostFile> models,
                             ISet<string> inScene, string folderName) {
        InitializeComponent();
        ViewerTheme.EnsureBrushes(this);

        // Scene membership is matched by VirtualPath, so a model counts as in scene only by exact
        // path.
        _items = models.Select(m => new ModelPickerItem(m, inScene.Contains(m.VirtualPath))).ToList();
        _view = new ListCollectionView(_items);
        // The filter reads _query when it runs, so changing the field and calling Refresh
        // re-filters without replacing the predicate. Ordinal Contains works because SearchText
        // and the query are both lower-cased invariantly.
        _view.Filter = o => _query.Length == 0 || ((ModelPickerItem)o).SearchText.Contains(_query, StringComparison.Ordinal);
        ModelList.ItemsSource = _view;

        SubtitleText.Text = models.Count == 0
            ? "No other models were found in this folder. Use “Browse disk…” to pick a file."
            : $"{models.Count} model{(models.Count == 1 ? "" : "s")} in {(string.IsNullOrEmpty(folderName) ? "this folder" : folderName)} · Ctrl+click to pick several";
        UpdateEmpty();

        Loaded += (_, _) => SearchBox.Focus();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // Set the query before Refresh, because the filter reads it. Trimming means a query of
        // only spaces shows every row.
        _query = SearchBox.Text.Trim().ToLowerInvariant();
        _view.Refresh();
        UpdateEmpty();

        // Keep the selection on a visible row so Enter always has a target.
        if (ModelList.SelectedItem == null && _view.Count > 0) {
            ModelList.SelectedIndex = 0;
        }
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e) {
        // Down moves into the list, where the arrow keys navigate natively.
        if (e.Key == Key.Down && _view.Count > 0) {
            ModelList.Focus();
            if (ModelList.SelectedIndex < 0) {
                ModelList.SelectedIndex = 0;
            }
            (ModelList.ItemContainerGenerator.ContainerFromIndex(ModelList.SelectedIndex) as ListBoxItem)?.Focus();
            // This stops Down from also reaching the text box.
            e.Handled = true;
        }
    }

    private void UpdateEmpty() {
        // This shows only when the filter hides every row. When the folder has no models at all,
        // the subtitle explains that instead.
        var empty = _view.Count == 0 && _items.Count > 0;
        EmptyText.Text = "No model matches “" + SearchBox.Text.Trim() + "”.";
        EmptyText.Visibility = empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
        AddButton.IsEnabled = ModelList.SelectedItems.Count > 0;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e) {
        // Only a double-click on a row confirms; empty space is ignored.
        if ((e.OriginalSource as System.Windows.FrameworkElement)?.DataContext is ModelPickerItem item) {
            // A double-click returns only the clicked row, even when other rows are selected.
            SelectedPaths = [item.File.VirtualPath];
            DialogResult = true;
        }
    }

    private void OnAdd(object sender, System.Windows.RoutedEventArgs e) {
        var chosen = ModelList.SelectedItems.OfType<ModelPickerItem>()
            .Select(i => i.File.VirtualPath).ToList();
        if (chosen.Count == 0) {
            return;
        }
        SelectedPaths = chosen;
        DialogResult = true;
    }

    private void OnBrowse(object sender, System.Windows.RoutedEventArgs e) {
        var dialog = new OpenFileDialog {
            Title = "Add model",
            Filter = "Models (*.ydr;*.ydd;*.yft)|*.ydr;*.ydd;*.yft|All files (*.*)|*.*",
            Multiselect = true,
        };
        // If the file dialog is cancelled, this picker stays open.
        if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0) {
            SelectedPaths = dialog.FileNames;
            DialogResult = true;
        }
    }
}
