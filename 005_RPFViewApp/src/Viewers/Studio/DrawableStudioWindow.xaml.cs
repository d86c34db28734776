using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using RPFView.Core;
using RPFView.Models;

namespace RPFView.App.Viewers.Studio;

public partial class DrawableStudioWindow : Window, IThemeAwareViewer
{
    private Task? _openTask;
    private int _busyLoads;
    private string? _initialPath;
    private bool _closeConfirmed;
    private readonly ObservableCollection<StudioSceneItem> _items = [];
    private readonly Dictionary<string, Task<PedFolderCatalog>> _catalogs = [];
    private bool _closed;
    private bool _opening;
    private readonly HashSet<string> _announcedCopies = [];
    private readonly List<(string, string)> _archivePairs = [];

    private const string DefaultHint =
        "Drag: orbit · Shift+drag or middle: pan · Wheel: zoom · F: frame · Click a mesh to select its texture";

    private const string PedHint =
        "←/→ model · ↑/↓ texture · Ctrl+↑/↓ slot · Drag: orbit · Shift+drag: pan · Wheel: zoom · F: frame";

    /// <summary>Set while ped mode is being set up: the pedmeta load and the initial component
    /// load race each other, whichever finishes second adopts the work already done
    /// (<see cref="AdoptPedItems"/>).</summary>
    private TaskCompletionSource? _pedModeReady;
    private PedFolderCatalog? _pedCatalog;
    /// <summary>The ped panel's slot rows, ordered by pedmeta order. One per clothing slot;
    /// rebuilt when the ped changes.</summary>
    private readonly ObservableCollection<PedSlotViewModel> _slotViewModels = [];
    /// <summary>The variation a slot was switched to before its drawable item finished
    /// loading. Keyed by the item, not the slot: if the drawable changes while it loads, its
    /// variations are gone with it and the pick is dropped.</summary>
    private readonly Dictionary<StudioSceneItem, PedVariationEntry> _pendingVariations = [];
    /// <summary>Bumped on every switch, so a variation applied off a slow decode still loses to
    /// a later switch.</summary>
    private readonly Dictionary<StudioSceneItem, int> _variationVersions = [];
    /// <summary>The variation each applying load is already waiting on.</summary>
    private readonly Dictionary<StudioSceneItem, PedVariationEntry> _inflightVariations = [];
    /// <summary>Don't slurp a whole folder just to populate a dropdown: a folder can hold
    /// hundreds of dictionaries, and one header read each is enough even then.</summary>
    private const long MaxSearchedDictionarySize = 64L * 1024 * 1024;
    /// <summary>
    /// Caps how many dictionaries one search reads, alongside the per-file size limit above.
    /// </summary>
    private const int MaxSearchedDictionaries = 32;
    /// <summary>Cancels the committed browse scan once its results are adopted (or once a
    /// newer scan supersedes it), so its opener/textures stop with it instead of racing the
    /// ones the built model holds.</summary>
    private CancellationTokenSource? _busyCts;
    /// <summary>Host saves run on the task pool (<see cref="PrepareSaveDataAsync"/>),
    /// so they are awaited rather than undone synchronously; one in flight keeps the buttons
    /// off and stands the busy overlay up, so a slow encode cannot queue a second save.</summary>
    private int _hostSaves;
    /// <summary>Saves deferred while a texture is still building onto a previous save; they
    /// run when <see cref="PrepareSaveOptionsAsync"/>'s wait finds the model idle.</summary>
    private bool _preparingSave;

    private const int SlotThumbnailSize = 64;

    /// <summary>The scene item the side tabs show (mode rows, selected texture).</summary>
    private StudioSceneItem? _selectedItem;

    private bool _syncingSelection;

    /// <summary>Every resource key that resolved to its canonical form, both directions. A
    /// model's dictionary reference is cased as the archive's directory (<c>pb_REDNECK_11</c>)
    /// while the build returns the RPF entry name (<c>pb_redneck_11.ydd</c>) of the same
    /// stream; with ordinal keys that named one resource twice and showed it stuttering.</summary>
    private readonly ConcurrentDictionary<string, string> _resolvedFrom =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One dictionary scan per item at a time: many thumbnails complete together and
    /// each re-requests it, and nothing should re-scan a model whose archive did not change.</summary>
    private readonly Dictionary<StudioSceneItem, int> _lastBuiltDrawable = [];
    /// <summary>Window-lifetime jobs (dictionary scans); windows cancel themselves on close.</summary>
    private readonly CancellationTokenSource _windowCts = new();

    private readonly StudioDictionaryCache _dictionaries;
    /// <summary>Serializes the tile thumbnail decodes.</summary>
    private readonly StudioWorkQueue _thumbnailQueue;
    /// <summary>Ped slot loupe size, the other tab's tile size, and the archive grid's.</summary>
    private const int TileThumbnailSize = 96;
    private const int BrowserThumbnailSize = 48;
    private const int MaxTexturesPerDictionary = 256;
    private StudioTextureSlot? _selectedSlot;
    private readonly ObservableCollection<TextureTileItem> _variationTiles = [];
    private readonly ObservableCollection<TextureTileItem> _browserItems = [];
    /// <summary>Extra dictionaries picked into the browser, kept across folder changes.</summary>
    private readonly List<string> _extraDictionaries = [];
    /// <summary><see cref="_browserItems"/>' search filter. It stays put across rebuilds, so
    /// picking an article never rewrites the query the user is typing.</summary>
    private System.Windows.Data.ListCollectionView? _browserView;
    /// <summary>The folder <see cref="_browserView"/> lists, keyed by the selection so only a
    /// changed selection rebuilds the grid.</summary>
    private string? _browserFolder;
    private string? _browserQuery;
    private System.Windows.Threading.DispatcherTimer? _searchTimer;
    private string? _lastImageFolder;
    /// <summary>Bumps on every folder change: a rebuild that raced one throws its work away.</summary>
    private int _browserVersion;
    // Models and meshes above this skip the wireframe overlay: building a large map
    // into 3D lines stalls the UI badly.

    private const int MaxWireEdges = 200_000;

    private readonly Model3DGroup _opaqueGroup = new();
    private readonly Model3DGroup _cutoutGroup = new();
    private readonly Model3DGroup _blendGroup = new();
    private readonly ModelVisual3D _sceneVisual = new();
    private readonly ModelVisual3D _lightsVisual = new();
    private readonly DirectionalLight _headLight = new();
    private readonly GridLinesVisual3D _grid = new();
    private readonly CoordinateSystemVisual3D _axes = new();
    private readonly BoundingBoxWireFrameVisual3D _bounds = new();
    private readonly LinesVisual3D _wire = new();
    /// <summary>
    /// Resolves a built GeometryModel3D back to the scene item and mesh it came from.
    /// </summary>
    private readonly Dictionary<GeometryModel3D, (StudioSceneItem Item, StudioMesh Mesh)> _modelMap = [];
    private CancellationTokenSource? _wireCts;
    private RenderMode _mode = RenderMode.Textured;
    private Rect3D? _pendingCameraBounds;
    private bool _cameraFramed;
    private Point _clickStart;
    private bool _clickTracking;
    private GridLength _leftWidth;
    private GridLength _rightWidth;
    private PedWardrobe? _wardrobe;
    private bool _settingWardrobePed;
    /// <summary>Identifies a wardrobe switch against one still filtering.</summary>
    private int _wardrobeVersion;

    internal IReadOnlyList<StudioSceneItem> SceneItems => _items;

    internal IReadOnlyList<PedSlotViewModel> PedSlots => _slotViewModels;

    internal PedFolderCatalog? PedCatalog => _pedCatalog;

    internal StudioTextureSlot? SelectedTextureSlot => _selectedSlot;

    internal string InfoMessage => InfoBar.Message;

    internal Task StartOpen(string modelVirtualPath)
    {
        // The call must be made on the window's dispatcher thread. The task is kept so IsIdle can
        // see when the open finishes.
        ViewerUtil.EnsureDispatcherContext(Dispatcher);
        _openTask = OpenInitialAsync(modelVirtualPath);
        return _openTask;
    }

    internal Task SaveSelectedTextureAsync() => SaveSelectedAsync();

    internal void SelectTextureSlotForTest(StudioTextureSlot slot) => SelectTextureSlot(slot);

    internal Task ApplyTileForTestAsync(TextureTileItem tile) => ApplyTileAsync(tile);

    internal PedSlotViewModel? SelectedPedSlot => SlotList.SelectedItem as PedSlotViewModel;

    internal StudioSceneItem? SelectedItem => _selectedItem;

    internal void CancelBusyForTest() => _busyCts?.Cancel();

    internal void SelectItemForTest(StudioSceneItem item) => SelectItem(item);

    internal void CycleAlternateForTest(string key)
    {
        if (FindSlotViewModel(key) is { } vm)
        {
            CycleAlternate(vm);
        }
    }

    internal IReadOnlyList<TextureTileItem> VariationTiles => _variationTiles;

    /// <summary>
    /// Idle means the initial open has finished, no counted load is running, no scene item is
    /// loading and no thumbnail decode is queued. All four must hold at once.
    /// </summary>
    internal bool IsIdle =>
        _openTask.IsCompleted
        && _busyLoads == 0
        && !_items.Any(i => i.IsLoading)
        && _thumbnailQueue.PendingCount == 0;

    /// <summary>Returns once the window has been idle for three polls in a row, or on timeout
    /// or close.</summary>
    internal async Task WaitIdleAsync(TimeSpan timeout)
    {
        DateTime until = DateTime.UtcNow + timeout;
        int idleRounds = 0;
        // A zero or negative timeout skips the loop and returns at once. A timeout returns the
        // same way as success, so callers cannot tell the two apart.
        while (DateTime.UtcNow < until && !_closed)
        {
            // Any busy poll resets the count, so the window must stay idle through three polls
            // about 100 ms apart. A single idle poll could fall in the gap between one load ending
            // and the next starting.
            idleRounds = IsIdle ? idleRounds + 1 : 0;
            if (idleRounds >= 3)
            {
                return;
            }

            await Task.Delay(100);
        }
    }

    internal void HarnessSelectSlot(string key)
    {
        if (FindSlotViewModel(key) is { } vm)
        {
            SlotList.SelectedItem = vm;
            SlotList.ScrollIntoView(vm);
            if (vm.Item is { } item)
            {
                SelectItem(item);
            }
        }
        else if (_items.FirstOrDefault(i => i.Name.StartsWith(key, StringComparison.OrdinalIgnoreCase)) is { } match)
        {
            SelectItem(match);
        }
    }

    internal void HarnessStep(bool drawable, int direction)
    {
        // Stepping needs a selected slot row and does nothing otherwise.
        if (SlotList.SelectedItem is not PedSlotViewModel vm)
        {
            return;
        }

        if (drawable)
        {
            StepDrawable(vm, direction);
        }
        else
        {
            StepVariation(vm, direction);
        }
    }

    internal void HarnessTab(string tab)
    {
        // Unknown tab names are ignored.
        switch (tab.ToLowerInvariant())
        {
            case "browser":
                BrowserTab.IsChecked = true;
                break;
            case "variations":
                VariationsTab.IsChecked = true;
                break;
            case "scene":
                SceneTab.IsChecked = true;
                break;
            case "components":
                ComponentsTab.IsChecked = true;
                break;
        }
    }

    internal void HarnessSearch(string text)
    {
        BrowserSearch.Text = text;
    }

    internal Task HarnessApplyImageAsync(string path)
    {
        if (_selectedSlot is not { } slot)
        {
            return Task.CompletedTask;
        }

        return ApplyImageFileAsync(slot, path);
    }

    internal void HarnessSelectTexture(int index)
    {
        // Out-of-range indexes are ignored.
        if (_selectedItem is { } item && index >= 0 && index < item.TextureSlots.Count)
        {
            SlotsList.SelectedItem = item.TextureSlots[index];
        }
    }

    internal void HarnessMode(string mode)
    {
        // Any unrecognised mode selects the first entry.
        ModeCombo.SelectedIndex = mode.ToLowerInvariant() switch
        {
            "solid" => 1,
            "wireframe" => 2,
            _ => 0,
        };
    }

    /// <summary>
    /// This is async void, so every exception must be caught here. An escaping one would surface on
    /// the dispatcher unhandled.
    /// </summary>
    internal async void HarnessSave()
    {
        try
        {
            // Saving needs a pending override on the selected texture slot.
            if (_selectedSlot is not { } slot || slot.Override is not { } pending)
            {
                return;
            }

            SaveTextureDialogOptions? options = await PrepareSaveOptionsAsync(slot, pending);
            if (options is not null)
            {
                // The dialog opens modeless and without taking focus, so the harness call returns
                // while it is open.
                new SaveTextureDialog(options) { Owner = this, ShowActivated = false }.Show();
            }
        }
        catch (Exception ex)
        {
            ReportUnexpected(ex);
        }
    }

    internal async void HarnessAddModel()
    {
        try
        {
            // With nothing selected, the catalog comes from the path the window opened with.
            string? path = _selectedItem?.Path ?? _initialPath;
            PedFolderCatalog? catalog = path is null ? null : await GetCatalogAsync(path);
            // Paths already in the scene, compared case-insensitively.
            HashSet<string> loaded = _items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            new ModelPickerDialog(catalog?.Models ?? Array.Empty<HostFile>(), loaded, catalog?.FolderName ?? "")
            {
                Owner = this,
                ShowActivated = false,
            }.Show();
        }
        catch (Exception ex)
        {
            ReportUnexpected(ex);
        }
    }

    /// <summary>Switches the left panel between the ped slot rows and the plain scene list,
    /// building one row per slot of a ped component folder.</summary>
    private void SetPedMode(PedFolderCatalog? catalog)
    {
        // Rows are rebuilt from scratch for every catalog. A non-ped folder leaves the list empty.
        _slotViewModels.Clear();
        _pedCatalog = catalog is { IsPedComponentFolder: true } ? catalog : null;
        if (_pedCatalog is null)
        {
            LeftSwitch.Visibility = Visibility.Collapsed;
            SceneTab.IsChecked = true;
            DefaultOutfitButton.Visibility = Visibility.Collapsed;
            HintText.Text = DefaultHint;
        }
        else
        {
            foreach (PedSlotInfo info in _pedCatalog.Slots)
            {
                PedSlotViewModel vm = new(info, _pedCatalog.GetDrawableIndexes(info.Key).Count,
                    OnSlotEnabledChanged, StepDrawable, StepVariation, CycleAlternate);
                if (_pedCatalog.GetDrawables(info.Key).FirstOrDefault() is { } first)
                {
                    SetSlotDrawable(vm, first);
                }

                _slotViewModels.Add(vm);
            }

            SlotList.ItemsSource = _slotViewModels;
            LeftSwitch.Visibility = Visibility.Visible;
            ComponentsTab.IsChecked = true;
            ComponentsTabText.Text = _pedCatalog.IsMerged ? "Clothing"
                : _pedCatalog.IsPropFolder ? "Ped props"
                : "Ped components";
            // The default outfit button appears only when the catalog defines a non-empty outfit.
            DefaultOutfitButton.Visibility = _pedCatalog.GetDefaultOutfit().Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            HintText.Text = PedHint;
            // Adopt after the rows exist, so items opened before ped mode can find their slot.
            AdoptPedItems();
        }

        // Setting IsChecked to a value it already holds raises no Checked event. Apply the panels
        // explicitly so a change of catalog alone still takes effect.
        ApplyLeftTab();
        UpdateEmptyOverlay();
    }

    /// <summary>Binds scene items that were opened before ped mode to their slot rows, moving
    /// each into slot order.</summary>
    private void AdoptPedItems()
    {
        PedFolderCatalog? catalog = _pedCatalog;
        if (catalog is null)
        {
            return;
        }

        // Iterate over a snapshot, because the loop body moves items within the live collection.
        foreach (StudioSceneItem item in _items.ToList())
        {
            // Skip items that are already bound, that come from another folder, that the catalog
            // does not know, or whose slot row is missing or already holds an item. This keeps
            // each slot row to at most one item.
            if (item.PedDrawable is not null
                || !StudioPaths.AreEqual(StudioPaths.GetCatalogFolder(item.Path), catalog.Folder)
                || catalog.FindDrawable(item.Path) is not { } entry
                || FindSlotViewModel(entry.Slot) is not { } vm
                || vm.Item is not null)
            {
                continue;
            }

            item.PedDrawable = entry;
            vm.Item = item;
            SetSlotDrawable(vm, entry);
            vm.SetEnabledSilently(item.IsVisible);
            vm.IsLoading = item.IsLoading;
            vm.Error = item.Error;
            // This handler is never detached. MirrorItemState ignores it once the row points at a
            // different item.
            item.PropertyChanged += (_, e) => MirrorItemState(vm, item, e);

            // SlotInsertIndex skips this item, but its result is a position in the list that still
            // contains it. When the item sits before that position, removing it shifts the target
            // down by one. For example, with [item, B, C] and C the first later slot, the target
            // is 2 and the move is Move(0, 1).
            int from = _items.IndexOf(item);
            int to = SlotInsertIndex(vm, item);
            if (to > from)
            {
                to--;
            }

            if (from >= 0 && to != from)
            {
                _items.Move(from, to);
            }

            // A variation can only be synced onto a model that has finished loading.
            if (item.Model is not null)
            {
                SyncPedVariation(item);
            }

            // Reselect so the side tabs pick up the ped binding the item just gained.
            if (ReferenceEquals(_selectedItem, item))
            {
                SelectItem(item);
            }
        }
    }

    /// <summary>Where a slot's item goes in the scene list: before the first item of a later
    /// slot.</summary>
    private int SlotInsertIndex(PedSlotViewModel vm, StudioSceneItem? exclude = null)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (ReferenceEquals(_items[i], exclude) || _items[i].PedDrawable is not { } drawable)
            {
                continue;
            }

            // Equal orders keep scanning, so an item goes after others of its own order. Items
            // whose slot has no known order never set the insertion point, because a null order
            // compares false.
            if (PedNaming.GetSlot(drawable.Slot)?.Order > vm.Info.Order)
            {
                return i;
            }
        }

        // If no item belongs to a later slot, the item goes at the end.
        return _items.Count;
    }

    private PedSlotViewModel? FindSlotViewModel(string slot) =>
        _slotViewModels.FirstOrDefault(s => s.Key.Equals(slot, StringComparison.OrdinalIgnoreCase));

    private void OnLeftTabChanged(object sender, RoutedEventArgs e)
    {
        ApplyLeftTab();
    }

    private void ApplyLeftTab()
    {
        // The tab's Checked handler can fire while the XAML is still loading, before these panels
        // are assigned.
        if (ComponentsPanel is null || ScenePanel is null)
        {
            return;
        }

        bool components = _pedCatalog is not null && ComponentsTab.IsChecked == true;
        ComponentsPanel.Visibility = components ? Visibility.Visible : Visibility.Collapsed;
        ScenePanel.Visibility = components ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Points a slot's derived state at a drawable: position, count, and the default
    /// variation — the file's letter-a entry, falling back to the first one.</summary>
    private void SetSlotDrawable(PedSlotViewModel vm, PedDrawableEntry entry)
    {
        PedFolderCatalog? catalog = _pedCatalog;
        if (catalog is null)
        {
            return;
        }

        IReadOnlyList<int> indexes = catalog.GetDrawableIndexes(vm.Key);
        // Remember which file was current before switching away: if the user pops back to
        // it, the letter they had selected should be restored.
        bool wasCurrentFile = vm.Drawable is { } prev
            && prev.Slot.Equals(entry.Slot, StringComparison.OrdinalIgnoreCase)
            && prev.Index == entry.Index;
        PedVariationEntry? previousVariation = vm.Variation;

        // A drawable index the slot does not list gives -1, which clamps to the first position.
        vm.Position = Math.Max(0, IndexOf(indexes, entry.Index));
        // A drawable with no listed alternates still counts as one.
        vm.AlternateCount = Math.Max(1, catalog.GetAlternates(vm.Key, entry.Index).Count);
        vm.Drawable = entry;

        // Universal drawables take only universal variations. Other drawables are not filtered by
        // race.
        string? race = entry.Name.IsUniversal ? "uni" : null;
        IReadOnlyList<PedVariationEntry> variations = catalog.GetVariationsFor(vm.Key, entry.Index, race);
        vm.Variations = variations;
        // Order of precedence: first the previously chosen variation if this is the same file,
        // then letter 'a', then the first variation. The result is null when the drawable has no
        // variations.
        vm.Variation = (wasCurrentFile && previousVariation is not null
                ? variations.FirstOrDefault(v =>
                    StudioPaths.AreEqual(v.File.VirtualPath, previousVariation.File.VirtualPath))
                : null)
            ?? variations.FirstOrDefault(v => v.Letter == 'a'
                && (race is null || v.Name.IsUniversal))
            ?? variations.FirstOrDefault();
        vm.RefreshLabels();
    }

    private static int IndexOf(IReadOnlyList<int> list, int value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == value)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Puts a drawable on a slot's item, creating it if the slot was off, and selects
    /// the row. An existing item swaps its model in place (<see cref="ReplaceItemModelAsync"/>).</summary>
    private Task ShowPedComponent(PedSlotViewModel vm, PedDrawableEntry entry, bool select = true)
    {
        // Set the slot state first, so the row's variation is already chosen when the load below
        // starts.
        SetSlotDrawable(vm, entry);
        Task loaded;
        if (vm.Item is { } item)
        {
            loaded = ReplaceItemModelAsync(item, entry);
            item.IsVisible = true;
            vm.SetEnabledSilently(true);
        }
        else
        {
            // Enable silently, so OnSlotEnabledChanged does not fire and create a second item for
            // this row.
            vm.SetEnabledSilently(true);
            loaded = CreateSlotItemAsync(vm, entry, select);
        }

        if (select)
        {
            SlotList.SelectedItem = vm;
            SlotList.ScrollIntoView(vm);
            // In the creation branch, vm.Item is the item just made.
            if (vm.Item is { } selected)
            {
                SelectItem(selected);
            }
        }

        return loaded;
    }

    /// <summary>The row's item is created here rather than by the scene list's addition: the
    /// slot checkbox off really means no item, and the selected drawable is what creates one
    /// back.</summary>
    private Task CreateSlotItemAsync(PedSlotViewModel vm, PedDrawableEntry entry, bool select)
    {
        StudioSceneItem item = new(entry.File.VirtualPath, entry);
        vm.Item = item;
        vm.Error = null;
        // Every mirrored property: a row recreated after its checkbox cycled off must not
        // keep showing a load that already finished.
        item.PropertyChanged += (_, e) => MirrorItemState(vm, item, e);
        // Compute the index before inserting, so the new item lands ahead of the first later slot.
        int insertAt = SlotInsertIndex(vm);
        item.SelectionChanged += OnItemSelectionChanged;
        item.VisibilityChanged += OnItemVisibilityChanged;
        _items.Insert(insertAt, item);
        // Even without select, the first item in the scene becomes selected so the side tabs have
        // something to show.
        if (select || _selectedItem is null)
        {
            SelectItem(item);
        }

        Task loaded = LoadItemAsync(item);
        // The load is reported on failure here and also returned, so callers that want to can
        // await it.
        ViewerUtil.Forget(loaded, ReportUnexpected);
        return loaded;
    }

    private static void MirrorItemState(PedSlotViewModel vm, StudioSceneItem item, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Events from an item that is no longer this row's item are dropped.
        if (!ReferenceEquals(vm.Item, item))
        {
            return;
        }

        if (e.PropertyName == nameof(StudioSceneItem.IsLoading))
        {
            vm.IsLoading = item.IsLoading;
        }
        else if (e.PropertyName == nameof(StudioSceneItem.Error))
        {
            vm.Error = item.Error;
        }
    }

    /// <summary>Swaps an item's model for another drawable and reloads it.</summary>
    private Task ReplaceItemModelAsync(StudioSceneItem item, PedDrawableEntry entry)
    {
        // Only a loaded item with the same path is left alone. An item with no model yet, for
        // example one that failed, reloads.
        if (StudioPaths.AreEqual(item.Path, entry.File.VirtualPath) && item.Model is not null)
        {
            return Task.CompletedTask;
        }

        PedDrawableEntry? previous = item.PedDrawable;
        bool sameLogicalFile = previous is not null
            && previous.Slot.Equals(entry.Slot, StringComparison.OrdinalIgnoreCase)
            && previous.Index == entry.Index;

        item.Path = entry.File.VirtualPath;
        item.PedDrawable = entry;
        // Switching alternates keeps the overrides. Any other drawable drops them.
        if (!sameLogicalFile)
        {
            // A different drawable: the overrides and queued variations belonged to the old one.
            item.Overrides.Clear();
            _pendingVariations.Remove(item);
            _inflightVariations.Remove(item);
        }
        else if (!_pendingVariations.ContainsKey(item)
            && _inflightVariations.Remove(item, out PedVariationEntry carried))
        {
            // Move the variation a load was waiting on onto the queue the reload applies.
            _pendingVariations[item] = carried;
            _variationVersions[item] = _variationVersions.GetValueOrDefault(item) + 1;
        }

        Task loaded = LoadItemAsync(item);
        ViewerUtil.Forget(loaded, ReportUnexpected);
        return loaded;
    }

    /// <summary>Turning a row off removes its item; turning back on creates one from the
    /// remembered drawable.</summary>
    private void OnSlotEnabledChanged(PedSlotViewModel vm, bool enabled)
    {
        if (enabled)
        {
            PedDrawableEntry? entry = vm.Drawable
                ?? _pedCatalog?.GetDrawables(vm.Key).FirstOrDefault();
            if (entry is null)
            {
                // With nothing to show, the checkbox is put back off without raising the change
                // again.
                vm.SetEnabledSilently(false);
                return;
            }
            ViewerUtil.Forget(ShowPedComponent(vm, entry), ReportUnexpected);
        }
        else if (vm.Item is { } item)
        {
            // Keep the drawable selected: that is the slot's component now, and turning it
            // back on is what the checkbox does — forgetting it would need a fresh pick.
            vm.Item = null;
            vm.IsLoading = false;
            vm.Error = null;
            _pendingVariations.Remove(item);
            _inflightVariations.Remove(item);
            RemoveItem(item);
        }
    }

    /// <summary>Steps a slot's drawable through its existing order.</summary>
    private void StepDrawable(PedSlotViewModel vm, int direction)
    {
        // -1 stands for no current drawable, letting the catalog choose where stepping starts.
        if (_pedCatalog?.StepDrawable(vm.Key, vm.Drawable?.Index ?? -1, direction) is { } next)
        {
            ViewerUtil.Forget(ShowPedComponent(vm, next), ReportUnexpected);
        }
    }

    /// <summary>Moves a slot to the next alternate of its current drawable, wrapping around.</summary>
    private void CycleAlternate(PedSlotViewModel vm)
    {
        if (_pedCatalog is null || vm.Drawable is not { } current)
        {
            return;
        }

        IReadOnlyList<PedDrawableEntry> alternates = _pedCatalog.GetAlternates(vm.Key, current.Index);
        // With fewer than two alternates there is nothing to cycle.
        if (alternates.Count < 2)
        {
            return;
        }

        // An unmatched alternate gives -1, and the next index is then 0. With three alternates,
        // index 2 wraps to 0.
        int index = alternates.ToList().FindIndex(a => a.Alternate == current.Alternate);
        ViewerUtil.Forget(ShowPedComponent(vm, alternates[(index + 1) % alternates.Count]), ReportUnexpected);
    }

    /// <summary>Steps a slot's texture variation; an off slot is turned back on at its
    /// remembered drawable.</summary>
    private void StepVariation(PedSlotViewModel vm, int direction)
    {
        // The row is selected first, even when the step does nothing else.
        SlotList.SelectedItem = vm;
        if (vm.Item is not { } item)
        {
            // Off: re-enable at the remembered drawable.
            if (vm.Drawable is { } off)
            {
                ViewerUtil.Forget(ShowPedComponent(vm, off), ReportUnexpected);
            }
            return;
        }

        if (!ReferenceEquals(_selectedItem, item))
        {
            SelectItem(item);
        }

        if (vm.StepVariation(direction) is not { } next)
        {
            InfoBar.Show(ViewerMessageSeverity.Informational,
                vm.DrawableLabel + " has no texture variation dictionaries in this folder.", true);
            return;
        }

        // Picking a set turns the slot on the way it was turned off: the pick is the
        // statement the checkbox was reaching for.
        item.IsVisible = true;
        vm.SetEnabledSilently(true);
        vm.Variation = next;
        // An item still loading or without a model cannot take the variation yet. Only the last
        // queued pick survives.
        if (item.IsLoading || item.Model is null)
        {
            // Still opening (fresh, or the drawable just switched): the load picks the last
            // choice up once the clothing is on the item.
            _pendingVariations[item] = next;
        }
        else
        {
            ViewerUtil.Forget(ApplyVariationAsync(item, next), ReportUnexpected);
        }
    }
}
