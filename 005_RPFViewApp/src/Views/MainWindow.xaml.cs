using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RPFView.App.Services;
using RPFView.App.ViewModels;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace RPFView.App.Views;

/// <summary>
/// The main window: the folder tree, the listing, the preview pane and everything around them,
/// bound to <see cref="MainViewModel"/>. The code here only does what bindings cannot: the
/// startup call, closing through the unsaved-changes check, selection, inline rename, drag and
/// drop, the game picker and the menus built from lists.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly string[] _args;
    private GridLength _previewWidth = new(420);
    private TaskCompletionSource<GameEdition?>? _gamePick;
    private TaskCompletionSource<bool>? _closeOutcome;
    private bool _closeConfirmed;
    private bool _confirmingClose;
    private bool _applyingSelection;
    private bool _inSelectionChanged;
    private bool _renaming;
    private bool _treeClickOnSelected;
    private Point _dragStart;
    private bool _dragCandidate;
    private bool _dragging;
    private int _fixedFavoriteItems = -1;

    public MainWindow(MainViewModel viewModel, SettingsService settings, string[] args)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _args = args ?? [];
        DataContext = viewModel;

        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.Preview.PropertyChanged += OnPreviewPropertyChanged;
        viewModel.CloseRequested += OnCloseRequested;
        viewModel.SelectionRequested += OnSelectionRequested;
        viewModel.RenameRequested += OnRenameRequested;
        viewModel.FocusSearchRequested += OnFocusSearchRequested;
        viewModel.TreeNodeRevealRequested += OnTreeNodeRevealRequested;
        AttachStudioRequests();

        // Used by "Restart to update": true once the window has really closed.
        viewModel.CloseWindowAsync = () =>
        {
            var outcome = new TaskCompletionSource<bool>();
            _closeOutcome = outcome;
            Close();
            return outcome.Task;
        };

        UpdatePreviewPane();
        // The whole startup (game choice, detection, keys, first navigation) runs once shown.
        Loaded += async (_, _) => await _viewModel.InitializeAsync(_args);
    }

    // ------------------------------------------------------------------ closing

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed || e.Cancel)
        {
            return;
        }

        // Closing waits for the unsaved-changes question, so this close is held and done again
        // once it is answered.
        e.Cancel = true;
        if (!_confirmingClose)
        {
            _ = ConfirmCloseAsync();
        }
    }

    private async Task ConfirmCloseAsync()
    {
        _confirmingClose = true;
        bool allowed;
        try
        {
            allowed = await _viewModel.ConfirmCloseAsync();
        }
        finally
        {
            _confirmingClose = false;
        }

        if (!allowed)
        {
            _closeOutcome?.TrySetResult(false);
            _closeOutcome = null;
            return;
        }

        _closeConfirmed = true;
        // Not from inside Closing: a window cannot be closed while it is closing.
        _ = Dispatcher.BeginInvoke(new Action(Close));
    }

    protected override void OnClosed(EventArgs e)
    {
        FinishGamePick(null);
        _viewModel.Tasks.CancelAll();
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.Preview.PropertyChanged -= OnPreviewPropertyChanged;
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.SelectionRequested -= OnSelectionRequested;
        _viewModel.RenameRequested -= OnRenameRequested;
        _viewModel.FocusSearchRequested -= OnFocusSearchRequested;
        _viewModel.TreeNodeRevealRequested -= OnTreeNodeRevealRequested;
        _viewModel.CloseWindowAsync = null;
        _closeOutcome?.TrySetResult(true);
        base.OnClosed(e);
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    // ------------------------------------------------------------------ game picker

    /// <summary>One game in the picker.</summary>
    private sealed record GameChoice(GameEdition Game, string Name, string? Note);

    /// <summary>
    /// Shows the game picker over the window. Resolves with the chosen game, or null when it was
    /// cancelled or the window closed.
    /// </summary>
    public Task<GameEdition?> PickGameAsync(GameEdition? current, string? legacyFolder, bool canCancel)
    {
        FinishGamePick(null);
        var pick = new TaskCompletionSource<GameEdition?>();
        _gamePick = pick;

        var choices = GameEditions.All
            .Select(g => new GameChoice(g, GameEditions.DisplayName(g), GameEditions.IsBeta(g) ? GameEditions.BetaNoteOf(g) : null))
            .ToList();
        GameList.ItemsSource = choices;
        // A GTA V folder kept by an older version means GTA V Legacy was the game.
        GameEdition? preselect = current ?? (string.IsNullOrWhiteSpace(legacyFolder) ? null : GameEdition.GtaVLegacy);
        GameList.SelectedItem = choices.FirstOrDefault(c => c.Game == preselect);
        GameCancelButton.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
        GamePicker.Visibility = Visibility.Visible;
        GameList.Focus();
        return pick.Task;
    }

    private void FinishGamePick(GameEdition? game)
    {
        GamePicker.Visibility = Visibility.Collapsed;
        var pick = _gamePick;
        _gamePick = null;
        pick?.TrySetResult(game);
    }

    private void OnGamePicked(object sender, RoutedEventArgs e)
    {
        if (GameList.SelectedItem is GameChoice choice)
        {
            FinishGamePick(choice.Game);
        }
    }

    private void OnGameListDoubleClick(object sender, MouseButtonEventArgs e) => OnGamePicked(sender, e);

    private void OnGamePickCancelled(object sender, RoutedEventArgs e) => FinishGamePick(null);

    // ------------------------------------------------------------------ view model events

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Items):
                // The rows that asked for thumbnails are gone.
                _viewModel.CancelThumbnailRequests();
                break;
            case nameof(MainViewModel.ShowPreviewPane):
                UpdatePreviewPane();
                break;
            case nameof(MainViewModel.IsAddressEditing) when _viewModel.IsAddressEditing:
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    AddressBox.Focus();
                    AddressBox.SelectAll();
                }));
                break;
        }
    }

    private void OnFocusSearchRequested(object? sender, EventArgs e)
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void UpdatePreviewPane()
    {
        bool show = _viewModel.ShowPreviewPane;
        if (!show && PreviewColumn.Width.Value > 0)
        {
            _previewWidth = PreviewColumn.Width;
        }

        PreviewColumn.Width = show ? _previewWidth : new GridLength(0);
        PreviewSplitterColumn.Width = new GridLength(show ? 5 : 0);
        PreviewPane.Visibility = PreviewSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------ preview

    private void OnPreviewPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PreviewViewModel.Content))
        {
            return;
        }

        PreviewContent? content = _viewModel.Preview.Content;
        if (content is MessagePreviewContent message)
        {
            PreviewMessageGlyph.Text = string.IsNullOrEmpty(message.Glyph) ? (message.Warning ? "\uE7BA" : "\uE946") : message.Glyph;
            PreviewMessageText.Text = message.Message;
            PreviewMessageText.SetResourceReference(TextBlock.ForegroundProperty,
                message.Warning ? "SystemFillColorCautionBrush" : "TextFillColorPrimaryBrush");
            PreviewMessage.Visibility = Visibility.Visible;
        }
        else
        {
            PreviewMessage.Visibility = Visibility.Collapsed;
        }

        ShowInViewer(content);
    }

    // ------------------------------------------------------------------ menus built from lists

    /// <summary>A menu header shows underscores as they are, not as access keys.</summary>
    private static string MenuText(string text) => text.Replace("_", "__", StringComparison.Ordinal);

    private void OnRecentMenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, RecentMenu))
        {
            return;
        }

        RecentMenu.Items.Clear();
        foreach (string path in _viewModel.RecentArchives)
        {
            RecentMenu.Items.Add(new MenuItem
            {
                Header = MenuText(path),
                Command = _viewModel.OpenRecentCommand,
                CommandParameter = path,
            });
        }

        if (RecentMenu.Items.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
        }
    }

    /// <summary>The click has already toggled the star; after the command it shows again whether the
    /// location is a favorite, also when the "Add to favorites" dialog was cancelled.</summary>
    private void OnFavoriteStarClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ToggleCurrentFavoriteCommand.Execute(null);
        FavoriteStar.SetCurrentValue(ToggleButton.IsCheckedProperty, _viewModel.IsCurrentFavorite);
    }

    private void OnFavoritesMenuOpened(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, FavoritesMenu))
        {
            return;
        }

        // The commands written in the XAML stay; the favorites after them are made anew.
        if (_fixedFavoriteItems < 0)
        {
            _fixedFavoriteItems = FavoritesMenu.Items.Count;
        }

        while (FavoritesMenu.Items.Count > _fixedFavoriteItems)
        {
            FavoritesMenu.Items.RemoveAt(FavoritesMenu.Items.Count - 1);
        }

        var groups = FavoriteFolders.Group(_viewModel.Favorites, f => f.Folder, _viewModel.FavoriteFolderNames);
        foreach (var group in groups)
        {
            if (group.Folder is null)
            {
                foreach (FavoriteItem favorite in group.Items)
                {
                    FavoritesMenu.Items.Add(FavoriteMenuItem(favorite));
                }

                continue;
            }

            var folder = new MenuItem { Header = MenuText(group.Folder) };
            foreach (FavoriteItem favorite in group.Items)
            {
                folder.Items.Add(FavoriteMenuItem(favorite));
            }

            if (folder.Items.Count == 0)
            {
                folder.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
            }

            FavoritesMenu.Items.Add(folder);
        }

        if (FavoritesMenu.Items.Count == _fixedFavoriteItems)
        {
            FavoritesMenu.Items.Add(new MenuItem { Header = "(no favorites yet)", IsEnabled = false });
        }
    }

    private MenuItem FavoriteMenuItem(FavoriteItem favorite) => new()
    {
        Header = MenuText(favorite.Name),
        ToolTip = favorite.Path,
        Command = _viewModel.OpenFavoriteCommand,
        CommandParameter = favorite,
    };

    // ------------------------------------------------------------------ address bar

    private void OnBreadcrumbBarClick(object sender, MouseButtonEventArgs e) =>
        _viewModel.BeginAddressEditCommand.Execute(null);

    private void OnAddressKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _viewModel.NavigateToAddressCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _viewModel.CancelAddressEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnAddressLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_viewModel.IsAddressEditing)
        {
            _viewModel.CancelAddressEditCommand.Execute(null);
        }
    }

    // ------------------------------------------------------------------ folder tree

    private static T? ContainerFrom<T>(object source) where T : DependencyObject
    {
        var current = source as DependencyObject;
        while (current is not null and not T)
        {
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return current as T;
    }

    private static TreeNodeViewModel? NodeFrom(object source) =>
        ContainerFrom<TreeViewItem>(source)?.DataContext as TreeNodeViewModel;

    private void OnTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeNodeViewModel { IsPlaceholder: false } node)
        {
            _viewModel.ActivateTreeNode(node);
        }
    }

    private void OnTreePreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click on the node that is already selected opens it again (the list may show
        // another place by now); the expander only expands.
        _treeClickOnSelected = ContainerFrom<ToggleButton>(e.OriginalSource) is null
                               && NodeFrom(e.OriginalSource) is { } node
                               && ReferenceEquals(node, _viewModel.SelectedTreeNode);
    }

    private void OnTreeMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_treeClickOnSelected && NodeFrom(e.OriginalSource) is { } node && ReferenceEquals(node, _viewModel.SelectedTreeNode))
        {
            _viewModel.ActivateTreeNode(node);
        }

        _treeClickOnSelected = false;
    }

    private void OnTreeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && FolderTree.SelectedItem is TreeNodeViewModel node)
        {
            _viewModel.ActivateTreeNode(node);
            e.Handled = true;
        }
    }

    private void OnTreeContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The menu acts on the node under the mouse, which need not be the selected one.
        if (NodeFrom(e.OriginalSource) is not { IsPlaceholder: false } node)
        {
            e.Handled = true;
            return;
        }

        FolderTree.Tag = node;
    }

    private void OnTreeNodeRevealRequested(object? sender, TreeNodeViewModel node)
    {
        // The nodes on the way were just expanded: their items exist once layout has run.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            var chain = new Stack<TreeNodeViewModel>();
            for (TreeNodeViewModel? n = node; n is not null; n = n.Parent)
            {
                chain.Push(n);
            }

            ItemsControl parent = FolderTree;
            TreeViewItem? item = null;
            foreach (TreeNodeViewModel n in chain)
            {
                item = parent.ItemContainerGenerator.ContainerFromItem(n) as TreeViewItem;
                if (item is null)
                {
                    parent.UpdateLayout();
                    item = parent.ItemContainerGenerator.ContainerFromItem(n) as TreeViewItem;
                }

                if (item is null)
                {
                    return;
                }

                parent = item;
            }

            item?.BringIntoView();
        }));
    }

    // ------------------------------------------------------------------ listing

    /// <summary>The listing that is shown: the details grid or the large icons.</summary>
    private Selector ActiveList => _viewModel.IsLargeIconView ? IconList : ListGrid;

    private IList ActiveSelection => _viewModel.IsLargeIconView ? IconList.SelectedItems : ListGrid.SelectedItems;

    private List<EntryItemViewModel> SelectedEntries() => ActiveSelection.OfType<EntryItemViewModel>().ToList();

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The hidden listing follows SelectedItem only; the shown one tells the selection.
        if (_applyingSelection || !ReferenceEquals(sender, ActiveList))
        {
            return;
        }

        _inSelectionChanged = true;
        try
        {
            _viewModel.UpdateSelection(SelectedEntries());
        }
        finally
        {
            _inSelectionChanged = false;
        }
    }

    private void OnSelectionRequested(object? sender, IReadOnlyList<EntryItemViewModel> items)
    {
        // Asked while a selection change is being handled: done once that one is over.
        if (_inSelectionChanged)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplySelection(items)));
            return;
        }

        ApplySelection(items);
    }

    private void ApplySelection(IReadOnlyList<EntryItemViewModel> items)
    {
        _applyingSelection = true;
        try
        {
            IList selection = ActiveSelection;
            selection.Clear();
            foreach (EntryItemViewModel item in items)
            {
                selection.Add(item);
            }
        }
        finally
        {
            _applyingSelection = false;
        }

        if (items.Count > 0)
        {
            if (_viewModel.IsLargeIconView)
            {
                IconList.ScrollIntoView(items[0]);
            }
            else
            {
                ListGrid.ScrollIntoView(items[0]);
            }
        }

        _viewModel.UpdateSelection(items);
    }

    private void OnListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the selection; while renaming it commits the new name instead.
        if (e.Key == Key.Enter && !_renaming)
        {
            _viewModel.OpenItemCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!_renaming && sender is FrameworkElement { DataContext: EntryItemViewModel item })
        {
            _viewModel.OpenItemCommand.Execute(item);
            e.Handled = true;
        }
    }

    private void OnEntryContainerLoaded(object sender, RoutedEventArgs e)
    {
        // Only rows that are shown ask for their thumbnail.
        if (sender is FrameworkElement { DataContext: EntryItemViewModel item })
        {
            _viewModel.RequestThumbnail(item);
        }
    }

    // ------------------------------------------------------------------ inline rename

    private void OnRenameRequested(object? sender, EventArgs e)
    {
        if (_viewModel.SelectedItems is not [var item])
        {
            return;
        }

        // The large icons have no name cell to edit: they ask for the name instead.
        if (_viewModel.IsLargeIconView)
        {
            _ = _viewModel.RenameWithPromptAsync(item);
            return;
        }

        item.EditName = item.Name;
        ListGrid.ScrollIntoView(item, NameColumn);
        ListGrid.CurrentCell = new DataGridCellInfo(item, NameColumn);
        ListGrid.Focus();
        _renaming = true;
        if (!ListGrid.BeginEdit())
        {
            _renaming = false;
        }
    }

    /// <summary>Only a rename the window started edits a cell; typing or clicking does not.</summary>
    private void OnListBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (!_renaming)
        {
            e.Cancel = true;
        }
    }

    private void OnListCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        _renaming = false;
        if (e.Row.Item is not EntryItemViewModel item)
        {
            return;
        }

        if (e.EditAction != DataGridEditAction.Commit)
        {
            item.EditName = item.Name;
            return;
        }

        // The rename reloads the listing, which must not happen while the grid ends its edit.
        string name = item.EditName;
        Dispatcher.BeginInvoke(new Action(async () => await _viewModel.CommitRenameAsync(item, name)));
    }

    private void OnRenameBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        box.Focus();
        // Just the name, so the extension can be kept; for ".gitignore" the whole text.
        string nameOnly = Path.GetFileNameWithoutExtension(box.Text);
        box.Select(0, nameOnly.Length > 0 ? nameOnly.Length : box.Text.Length);
    }

    // ------------------------------------------------------------------ drag out, drop in

    private void OnListPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        // Only a press on a row starts a drag; the scroll bars and headers do not.
        _dragCandidate = ContainerFrom<DataGridRow>(e.OriginalSource) is not null
                         || ContainerFrom<ListBoxItem>(e.OriginalSource) is not null;
    }

    private void OnListPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragCandidate || _dragging || _renaming || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point position = e.GetPosition(this);
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _dragCandidate = false;
        _ = DragOutAsync((DependencyObject)sender);
    }

    private async Task DragOutAsync(DependencyObject source)
    {
        List<EntryItemViewModel> rows = SelectedEntries();
        if (rows.Count == 0)
        {
            return;
        }

        _dragging = true;
        try
        {
            // Entries inside archives are written to temporary files first.
            IReadOnlyList<string>? paths = await _viewModel.PrepareDragAsync(rows);
            if (paths is null || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            DragDrop.DoDragDrop(source, new DataObject(DataFormats.FileDrop, paths.ToArray()), DragDropEffects.Copy);
        }
        finally
        {
            _dragging = false;
        }
    }

    private void OnListDragOver(object sender, DragEventArgs e)
    {
        // What is dragged out of this list is not dropped back into it.
        e.Effects = !_dragging && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnListDrop(object sender, DragEventArgs e)
    {
        if (_dragging || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }

        e.Handled = true;
        // Dropped on a folder row: into that folder.
        FrameworkElement? row = (FrameworkElement?)ContainerFrom<DataGridRow>(e.OriginalSource) ?? ContainerFrom<ListBoxItem>(e.OriginalSource);
        string? target = row?.DataContext is EntryItemViewModel { IsDirectory: true } folder ? folder.Name : null;
        await _viewModel.ImportPathsAsync(paths, target);
    }

    // ------------------------------------------------------------------ search results

    private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SearchGrid.SelectedItem is SearchResultItem item)
        {
            _viewModel.OpenSearchResultCommand.Execute(item);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _viewModel.CloseSearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnSearchResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SearchResultItem item })
        {
            _viewModel.OpenSearchResultCommand.Execute(item);
            e.Handled = true;
        }
    }
}
