using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RPFView.App.Services;
using RPFView.App.Views;
using RPFView.Core.Crypto;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Opening the studio, the folder catalogues, the texture browser and closing.
/// </summary>
public partial class DrawableStudioWindow
{
    public DrawableStudioWindow(IViewerHost host)
    {
        Host = host ?? throw new ArgumentNullException(nameof(host));
        _dictionaries = new StudioDictionaryCache(host);
        _thumbnailQueue = new StudioWorkQueue();

        InitializeComponent();

        InitializeScene();
        InitializeTexturesPanel();
        SceneList.ItemsSource = _items;
        _items.CollectionChanged += (_, _) => OnSceneItemsChanged();
        HintText.Text = DefaultHint;
        Closed += OnClosed;

        ViewerTheme.Attach(this);
        OnThemeChanged();
        OnSceneItemsChanged();
    }

    internal IViewerHost Host { get; }

    /// <summary>Shows the window and opens a model in it.</summary>
    public void ShowAndOpen(string modelVirtualPath, Window? owner)
    {
        // An owner that is not loaded cannot own the window.
        if (owner is { IsLoaded: true })
            Owner = owner;
        Show();
        ViewerUtil.Forget(StartOpen(modelVirtualPath), ReportUnexpected);
    }

    /// <summary>Adds models to the scene of the open window, one after another.</summary>
    public async Task AddModelsAsync(IReadOnlyList<string> modelVirtualPaths)
    {
        foreach (string path in modelVirtualPaths)
        {
            if (_closed)
                return;
            await AddModelAsync(path);
        }
    }

    private async Task OpenInitialAsync(string path)
    {
        path = await WorkingPathAsync(path);
        if (_closed)
            return;
        _initialPath = path;
        SubtitleText.Text = StudioPaths.GetFolder(path);
        var item = new StudioSceneItem(path, null);
        AddItem(item);
        SelectItem(item);
        // The model and its folder load side by side; SetPedMode adopts the item when the
        // folder turns out to be a ped component folder, whichever finishes first.
        Task loaded = LoadItemAsync(item);
        PedFolderCatalog catalog = await GetCatalogAsync(path);
        if (_closed)
            return;
        if (catalog.IsPedComponentFolder)
            SetPedMode(catalog);
        await loaded;
    }

    private async Task AddModelAsync(string path)
    {
        path = await WorkingPathAsync(path);
        if (_closed)
            return;
        var item = new StudioSceneItem(path, null);
        AddItem(item);
        SelectItem(item);
        // A drawable of the ped folder shown takes its slot row when that row is free.
        AdoptPedItems();
        await LoadItemAsync(item);
    }

    /// <summary>
    /// The path the studio works on: a model of a game archive that has a mods copy is opened
    /// from the copy, the one the game loads and saves go to.
    /// </summary>
    private async Task<string> WorkingPathAsync(string path)
    {
        foreach (var (from, to) in _archivePairs)
        {
            if (StudioPaths.IsUnder(path, from))
                return StudioPaths.MapUnder(path, from, to);
        }
        if (Host is not IConflictCheckingViewerHost checking)
            return path;
        (string Game, string Mods)? pair;
        try
        {
            pair = await checking.GetArchivePairAsync(path, _windowCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without an answer the path is used as it is.
            return path;
        }
        if (pair is not { } found || !StudioPaths.IsUnder(path, found.Game))
            return path;
        RememberArchivePair(found.Game, found.Mods);
        // Said once per copy.
        if (_announcedCopies.Add(found.Mods) && !_closed)
            InfoBar.Show(ViewerMessageSeverity.Informational,
                $"{StudioPaths.GetFileName(found.Game)} has a mods copy, so the studio shows and saves " +
                $"{StudioPaths.GetFileName(path)} from {found.Mods}.", true);
        return StudioPaths.MapUnder(path, found.Game, found.Mods);
    }

    /// <summary>Notes that what was under <paramref name="from"/> is now under <paramref name="to"/>.</summary>
    private void RememberArchivePair(string from, string to)
    {
        // A newer move of the same place replaces the older one.
        _archivePairs.RemoveAll(p => StudioPaths.AreEqual(p.Item1, from));
        _archivePairs.Add((from, to));
    }

    // ---- All clothing ---------------------------------------------------

    /// <summary>Shows the window with the clothing of every ped of a GTA V game folder.</summary>
    public void ShowAllClothing(string gameFolder, GtaKeys keys, Window? owner)
    {
        if (owner is { IsLoaded: true })
            Owner = owner;
        Show();
        ViewerUtil.EnsureDispatcherContext(Dispatcher);
        _openTask = OpenAllClothingAsync(gameFolder, keys);
        ViewerUtil.Forget(_openTask, ReportUnexpected);
    }

    private async Task OpenAllClothingAsync(string gameFolder, GtaKeys keys)
    {
        ShowWardrobeTitle("");
        // A wardrobe found earlier this session is used without scanning.
        PedWardrobe? wardrobe = GameFolderScans.FindWardrobe(gameFolder);
        if (wardrobe is null)
        {
            try
            {
                wardrobe = await RunBusyAsync("Finding the clothing of all DLC packs",
                    (progress, ct) => Task.Run(() => GameFolderScans.ScanWardrobe(gameFolder, keys, progress, ct), ct));
            }
            catch (OperationCanceledException)
            {
                if (!_closed)
                    InfoBar.Show(ViewerMessageSeverity.Informational, "Cancelled; no clothing was found.");
                return;
            }
            catch (Exception ex)
            {
                if (!_closed)
                    InfoBar.Show(ViewerMessageSeverity.Error, "The game folder could not be searched: " + ViewerUtil.Describe(ex));
                return;
            }
        }
        if (_closed)
            return;
        _wardrobe = wardrobe;
        _settingWardrobePed = true;
        WardrobeCombo.ItemsSource = wardrobe.Peds;
        _settingWardrobePed = false;
        WardrobeCombo.Visibility = Visibility.Visible;
        if (wardrobe.Peds.Count == 0)
        {
            InfoBar.Show(ViewerMessageSeverity.Warning, "No ped clothing was found in " + gameFolder + ".");
            return;
        }
        await ShowWardrobeAsync(wardrobe.Peds[0]);
    }

    /// <summary>The ped whose clothing is shown; setting it only moves the ped list.</summary>
    internal string? WardrobePed
    {
        get => WardrobeCombo.SelectedItem as string;
        set
        {
            _settingWardrobePed = true;
            try { WardrobeCombo.SelectedItem = value; }
            finally { _settingWardrobePed = false; }
        }
    }

    private void ShowWardrobeTitle(string ped)
    {
        TitleText.Text = ped.Length == 0 ? "All clothing" : "All clothing · " + ped;
        Title = ped.Length == 0 ? "Drawable Studio – All clothing" : "Drawable Studio – " + ped;
    }

    private void OnWardrobePedChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settingWardrobePed || WardrobeCombo.SelectedItem is not string ped)
            return;
        ViewerUtil.Forget(ShowWardrobeAsync(ped), ReportUnexpected);
    }

    // ---- Catalogues -----------------------------------------------------

    /// <summary>The catalogue of the folder a model or dictionary sits in, read once.</summary>
    private Task<PedFolderCatalog> GetCatalogAsync(string path)
    {
        string folder = StudioPaths.GetCatalogFolder(path);
        lock (_catalogs)
        {
            // A cancelled read is tried again.
            if (_catalogs.TryGetValue(folder, out var cached) && !cached.IsCanceled && !cached.IsFaulted)
                return cached;
            var task = ReadCatalogAsync(folder, path);
            _catalogs[folder] = task;
            return task;
        }
    }

    private async Task<PedFolderCatalog> ReadCatalogAsync(string folder, string path)
    {
        IReadOnlyList<HostFile> files;
        try
        {
            // A streamed name lists the whole stream folder, where its catalogue's files are spread.
            files = StudioPaths.IsStreamName(path) && StudioPaths.GetStreamFolder(StudioPaths.GetFolder(path)) is { } stream
                ? await Host.ListFilesBelowAsync(stream, _windowCts.Token)
                : await Host.ListSiblingsAsync(path, _windowCts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A folder that cannot be read shows nothing; the model itself may still load.
            AppLog.Warn("Drawable Studio could not list " + folder + ".", ex);
            files = [];
        }
        return await Task.Run(() => PedFolderCatalog.Build(folder, files));
    }

    private PedFolderCatalog? TryGetLoadedCatalog(string folder)
    {
        lock (_catalogs)
            return _catalogs.TryGetValue(folder, out var task) && task.IsCompletedSuccessfully ? task.Result : null;
    }

    private void InvalidateCatalog(string folder)
    {
        lock (_catalogs)
            _catalogs.Remove(folder);
    }

    // ---- Loading state --------------------------------------------------

    private void BeginLoading(string text)
    {
        _busyLoads++;
        LoadingText.Text = text;
    }

    private void EndLoading()
    {
        _busyLoads = Math.Max(0, _busyLoads - 1);
        if (_busyLoads == 0 && !_closed)
            LoadingText.Text = "";
    }

    private void ReportUnexpected(Exception ex)
    {
        AppLog.Warn("Drawable Studio: unexpected error.", ex);
        if (!_closed)
            InfoBar.Show(ViewerMessageSeverity.Error, "Something went wrong: " + ViewerUtil.Describe(ex));
    }

    // ---- Textures -------------------------------------------------------

    private void OnLoadImageClick(object sender, RoutedEventArgs e)
    {
        if (_selectedSlot is not { } slot)
            return;
        var dialog = new OpenFileDialog
        {
            Title = "Load image for " + slot.Name,
            Filter = StudioPaths.ImageFilter,
            InitialDirectory = _lastImageFolder ?? "",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        _lastImageFolder = Path.GetDirectoryName(dialog.FileName);
        ViewerUtil.Forget(ApplyImageFileAsync(slot, dialog.FileName), ReportUnexpected);
    }

    private async Task ApplyImageFileAsync(StudioTextureSlot slot, string path)
    {
        StudioSceneItem item = slot.Owner;
        BeginLoading("Loading " + StudioPaths.GetFileName(path) + "…");
        try
        {
            HostImage image = await Host.LoadImageFileAsync(path, item.Token);
            if (_closed || !_items.Contains(item))
                return;
            var replacement = TextureOverride.FromImage(image, path);
            // As with a texture, the variation shown before stays the one saving offers to replace.
            replacement.ContextVariation = slot.Override?.EffectiveVariation;
            SetOverride(slot, replacement);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!_closed)
                InfoBar.Show(ViewerMessageSeverity.Error,
                    StudioPaths.GetFileName(path) + " could not be used: " + ViewerUtil.Describe(ex), true);
        }
        finally
        {
            EndLoading();
        }
    }

    private void OnResetAllClick(object sender, RoutedEventArgs e)
    {
        if (_selectedItem is not { } item)
            return;
        foreach (StudioTextureSlot slot in item.TextureSlots.Where(s => s.IsOverridden).ToList())
            SetOverride(slot, null);
    }

    /// <summary>The dictionary bytes to write for a save, with the texture written.</summary>
    private async Task<(byte[] Data, GameTexture Written, bool ReplacedExisting)> PrepareSaveDataAsync(
        StudioSceneItem item, TextureOverride ov, TextureSaveRequest request, IConflictCheckingViewerHost? checking,
        string? expectedStamp, IProgress<string> progress, CancellationToken ct)
    {
        var writer = new StudioTextureWriter(Authoring);
        TextureDictionary? existing = null;
        if (request.Target == TextureSaveTarget.ReplaceExisting)
        {
            // Read fresh from where the write lands (a mods copy, when there is one), so every
            // other texture of the dictionary is kept as it stands now.
            string source = checking is null ? request.DictionaryPath
                : await checking.GetEditTargetAsync(request.DictionaryPath, ct) ?? request.DictionaryPath;
            progress.Report("Reading " + StudioPaths.GetFileName(source) + "…");
            existing = await Host.LoadTextureDictionaryAsync(source, ct);
        }
        GameTexture texture = await Task.Run(() => writer.CreateTexture(ov, request, progress, ct), ct);
        // A new dictionary is made for the game the model comes from.
        bool gen9 = existing?.IsGen9 ?? (item.Model is { } model && ModelReader.IsGen9Version(model.Type, model.ResourceVersion));
        progress.Report("Building " + StudioPaths.GetFileName(request.DictionaryPath) + "…");
        return await Task.Run(() =>
        {
            byte[] data = writer.BuildDictionary(request.Target, existing, texture, gen9, out bool replaced);
            return (data, texture, replaced);
        }, ct);
    }

    // ---- Texture browser ------------------------------------------------

    private bool BrowserFilter(object value)
        => string.IsNullOrEmpty(_browserQuery)
           || value is TextureTileItem tile && tile.SearchText.Contains(_browserQuery, StringComparison.Ordinal);

    private void OnBrowserSearchChanged(object sender, TextChangedEventArgs e)
    {
        BrowserPlaceholder.Visibility = BrowserSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The list is filtered once typing pauses.
        _searchTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            OnSearchTimer, Dispatcher);
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void OnSearchTimer(object? sender, EventArgs e)
    {
        _searchTimer?.Stop();
        if (_closed)
            return;
        _browserQuery = BrowserSearch.Text.Trim().ToLowerInvariant();
        _browserView?.Refresh();
        UpdateBrowserStatus();
    }

    private void UpdateBrowserStatus()
    {
        int dictionaries = _browserItems.Count(t => t.Kind == TextureTileKind.Dictionary);
        int shown = _browserView?.Count ?? _browserItems.Count;
        BrowserStatus.Text = dictionaries == 0
            ? "No texture dictionaries were found next to the model. Use “Add dictionary…” to list one."
            : string.IsNullOrEmpty(_browserQuery)
                ? $"{dictionaries} texture dictionar{(dictionaries == 1 ? "y" : "ies")} · click a texture to put it on the selected slot"
                : $"{shown} of {_browserItems.Count} match “{_browserQuery}”";
    }

    /// <summary>
    /// Names a dictionary tile after what it holds: a single texture is the tile itself, several
    /// make it a group followed by one tile per texture.
    /// </summary>
    private void DescribeDictionaryTile(TextureTileItem tile, List<GameTexture> textures, int version)
    {
        // The browser was filled again since the tile asked.
        if (version != _browserVersion || _closed || tile.TextureCount != 0)
            return;
        tile.TextureCount = textures.Count;
        if (textures.Count == 1)
        {
            tile.TextureName = textures[0].Name;
            return;
        }
        tile.Title = $"{tile.Title} ({textures.Count})";
        int at = _browserItems.IndexOf(tile);
        if (at < 0)
            return;
        foreach (GameTexture texture in textures.Take(MaxTexturesPerDictionary))
        {
            string details = $"{texture.Name} · {StudioImaging.Size(texture.Width, texture.Height)} {TextureImaging.FormatName(texture)} · {StudioPaths.GetFileName(tile.DictionaryPath)}";
            _browserItems.Insert(++at, new TextureTileItem(TextureTileKind.Texture, texture.Name, details,
                tile.DictionaryPath, texture.Name, RequestTileThumbnail));
        }
        UpdateBrowserStatus();
        UpdateCurrentTiles();
    }

    private void OnBrowserKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space && BrowserList.SelectedItem is TextureTileItem tile)
        {
            ViewerUtil.Forget(ApplyTileAsync(tile), ReportUnexpected);
            e.Handled = true;
        }
    }

    private void OnAddDictionaryClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add texture dictionary",
            Filter = "Texture dictionaries (*.ytd)|*.ytd|All files (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;
        foreach (string file in dialog.FileNames)
        {
            if (!_extraDictionaries.Any(d => StudioPaths.AreEqual(d, file)))
                _extraDictionaries.Add(file);
        }
        // The browser is filled again with the added dictionaries first.
        _browserFolder = null;
        ViewerUtil.Forget(EnsureBrowserAsync(_selectedItem), ReportUnexpected);
    }

    // ---- Window ---------------------------------------------------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Typing, and the keys of the texture lists, are left alone.
        if (e.Handled || e.OriginalSource is TextBoxBase or ComboBox || e.OriginalSource is Visual source && RightPanel.IsAncestorOf(source))
            return;
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.None)
        {
            ZoomExtents();
            e.Handled = true;
            return;
        }
        // The arrows step the ped's clothing.
        if (_pedCatalog is null)
            return;
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        var vm = SlotList.SelectedItem as PedSlotViewModel;
        if (ctrl && e.Key is Key.Up or Key.Down)
            MoveSlotSelection(e.Key == Key.Up ? -1 : 1);
        else if (vm is not null && Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Left or Key.Right)
            StepDrawable(vm, e.Key == Key.Left ? -1 : 1);
        else if (vm is not null && Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Up or Key.Down)
            StepVariation(vm, e.Key == Key.Up ? -1 : 1);
        else
            return;
        e.Handled = true;
    }

    private void OnSidePanelToggled(object sender, RoutedEventArgs e)
    {
        // The user's widths are kept while a panel is hidden.
        bool left = LeftPanelToggle.IsChecked == true;
        if (!left && LeftColumn.Width.Value > 0)
            _leftWidth = LeftColumn.Width;
        LeftPanel.Visibility = LeftSplitter.Visibility = left ? Visibility.Visible : Visibility.Collapsed;
        LeftColumn.MinWidth = left ? 200 : 0;
        LeftColumn.Width = left ? (_leftWidth.Value > 0 ? _leftWidth : new GridLength(290)) : new GridLength(0);

        bool right = RightPanelToggle.IsChecked == true;
        if (!right && RightColumn.Width.Value > 0)
            _rightWidth = RightColumn.Width;
        RightPanel.Visibility = RightSplitter.Visibility = right ? Visibility.Visible : Visibility.Collapsed;
        RightColumn.MinWidth = right ? 240 : 0;
        RightColumn.Width = right ? (_rightWidth.Value > 0 ? _rightWidth : new GridLength(340)) : new GridLength(0);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _closeConfirmed)
            return;
        int unsaved = _items.Sum(i => i.Overrides.Values.Count(o => !o.IsSaved));
        if (unsaved > 0 || IsSaving)
        {
            string message = IsSaving
                ? "A texture is still being saved; closing stops it."
                : $"{unsaved} texture{(unsaved == 1 ? " you applied is" : "s you applied are")} not saved.";
            if (MessageDialog.Show(this, "Close the Drawable Studio?", message + "\n\nClose anyway?",
                    MessageKind.Warning, "Close", "Cancel") != 0)
            {
                e.Cancel = true;
                return;
            }
        }
        _closeConfirmed = true;
        ViewerUtil.ActivateOwnerOnClose(this);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set first, so every await still running leaves the window alone when it resumes.
        _closed = true;
        try
        {
            _windowCts.Cancel();
            _wireCts?.Cancel();
            ReleaseTexturesPanel();
            foreach (StudioSceneItem item in _items)
                item.Release();
            _thumbnailQueue.Dispose();
            _dictionaries.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Closing the Drawable Studio failed.", ex);
        }
    }

    void IThemeAwareViewer.OnThemeChanged() => OnThemeChanged();
}
