/*
 * A WPF window that makes thumbnail images of ped clothing and weapons and previews each image
 * before it is saved. The clothing source is chosen first: a wardrobe found in or scanned from the
 * game folder (GTA V or GTA IV), a folder of clothing files, or a Red Dead Redemption 2 wardrobe.
 * That source becomes a catalog, and the options panels turn it into preview plans and generation
 * jobs. Each slow load or export runs behind a busy overlay with its own linked cancellation
 * source. A shared `_sourceVersion` counter lets each awaited load drop its result when a newer
 * source was chosen in the meantime. The `_settingSource` and `_settingPage` flags keep change
 * handlers quiet while code sets the controls itself, and the Closed handler cancels the window
 * token and frees the render resources.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using RPFView.App.Services;
using RPFView.App.Viewers.Studio;
using RPFView.App.Viewers.Weapons;
using RPFView.App.Views;
using RPFView.Core.Crypto;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// Makes thumbnail images of the clothing of a game's peds (every item of the game or a
/// folder of clothing files) and of its weapons, with a preview of each image as it will
/// be saved.
/// </summary>
public partial class ThumbnailGeneratorWindow : Window
{
    /// <summary>
    /// Gives file listing and reading to the folder loads, the previewers, the exporters and the
    /// dictionary cache built from it in the constructor.
    /// </summary>
    private readonly IViewerHost _host;
    /// <summary>
    /// May be null; `HasGame` also needs `_keys` or `_rdr2Keys` before any game scan is tried, so a
    /// GTA IV key alone does not enable the game sources.
    /// </summary>
    private readonly string? _gameFolder;
    private readonly GtaKeys? _keys;
    /// <summary>
    /// When set, the window works in GTA IV mode: it scans with the GTA IV routines, and the GTA IV
    /// texts and subtitles are used.
    /// </summary>
    private readonly Gta4Key? _gta4Key;
    /// <summary>
    /// When set, the window works in Red Dead Redemption 2 mode: the folder source is hidden,
    /// `Rdr2Options` replaces `ClothingOptions`, and the weapons page stays disabled.
    /// </summary>
    private readonly Rdr2Keys? _rdr2Keys;
    /// <summary>
    /// Called again each time it is needed, because the index may still be missing and show up
    /// later; the previewer and exporter get the function, not its result.
    /// </summary>
    private readonly Func<RPFView.App.Services.Rdr2TextureIndex?> _rdr2TextureIndex;
    /// <summary>
    /// Sorted catalogs of the current wardrobe's peds, keyed case-insensitively by ped name;
    /// `ShowWardrobe` clears it so catalogs of an older wardrobe are never shown.
    /// </summary>
    private readonly Dictionary<string, PedFolderCatalog> _pedCatalogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unpacked dictionaries shared by every clothing previewer, exporter and weapon assembler of
    /// this window; disposed only when the window closes.
    /// </summary>
    private readonly StudioDictionaryCache _dictionaries;
    /// <summary>
    /// Cancelled in `OnClosed`; each busy run links to it, and the preview draws get its token as
    /// their lifetime, so closing stops all of them.
    /// </summary>
    private readonly CancellationTokenSource _windowCts = new();
    /// <summary>
    /// The output folder of the last finished run of each page, used by the Open folder button and
    /// by its visibility in `UpdateFooter`.
    /// </summary>
    private readonly Dictionary<ThumbnailPage, string> _outputFolders = new();
    /// <summary>
    /// Source of the busy run now behind the overlay; `RunBusyAsync` replaces it for each run and
    /// the Cancel button cancels it.
    /// </summary>
    private CancellationTokenSource? _busyCts;
    /// <summary>
    /// Made from the weapon catalog now shown and replaced (with the old one disposed) when
    /// `ShowWeapons` gets another catalog.
    /// </summary>
    private WeaponAssembler? _assembler;
    /// <summary>
    /// Found or scanned once per window; it stays null after a cancelled or failed scan, so
    /// choosing All clothing again tries again.
    /// </summary>
    private IPedWardrobe? _wardrobe;
    /// <summary>
    /// `_settingSource` and `_settingPage` mute the change handlers while code changes the controls
    /// itself. `_exporting` is true only during a generation run and is what makes closing ask
    /// first. `_closed` is set by `OnClosed`, and every awaited continuation checks it before
    /// touching the window.
    /// </summary>
    private bool _settingSource, _settingPage, _exporting, _closed, _closeConfirmed;
    /// <summary>
    /// Raised by each source change. A load keeps the value it started with and drops its result if
    /// the counter has moved on. For example, a scan started at 5 is ignored once choosing a folder
    /// has raised it to 6.
    /// </summary>
    private int _sourceVersion;
    private Rdr2Wardrobe? _rdr2Wardrobe;
    /// <summary>
    /// Made lazily by the `PreviewPool` property on first use and disposed on close.
    /// </summary>
    private StaRenderPool? _previewPool;
    /// <summary>
    /// Reused while `_clothingPreviewCatalog` is the same catalog instance, so its own cache keeps
    /// serving slider ticks and redraws.
    /// </summary>
    private PedShotExporter? _clothingPreviewer;
    private PedFolderCatalog? _clothingPreviewCatalog;
    /// <summary>
    /// The last plan put in the preview, compared through `SameAs` to skip rebuilding identical
    /// tiles; null while a no-preview text is shown.
    /// </summary>
    private object? _previewShown;
    private Rdr2ClothingExporter? _rdr2Previewer;
    /// <summary>
    /// The latest load or source task, so `WaitIdleAsync` can wait for it; started tasks replace it
    /// but are not awaited here.
    /// </summary>
    private Task _loadTask = Task.CompletedTask;

    /// <summary>What the last clothing run left in the folders, for the tests.</summary>
    internal PedShotResult? LastClothingResult { get; private set; }

    /// <summary>What the last weapon run left in the folders, for the tests.</summary>
    internal WeaponShotResult? LastWeaponResult { get; private set; }

    /// <summary>A test's answer to the close confirmation, instead of the box.</summary>
    internal Func<string, bool>? ConfirmCloseOverride { get; set; }

    /// <summary>
    /// Sets up the fields and adapts the controls to the game (no game, GTA IV or Red Dead
    /// Redemption 2), then hooks the option panels. It starts no loading; `Open` and `ShowPage` do
    /// that after the window is shown.
    /// </summary>
    internal ThumbnailGeneratorWindow(IViewerHost host, string? gameFolder,
        GtaKeys? keys, Gta4Key? gta4Key = null, Rdr2Keys? rdr2Keys = null,
        Func<RPFView.App.Services.Rdr2TextureIndex?>? rdr2TextureIndex = null)
    {
        // The host is the only required argument; every other argument may be null and narrows
        // what the window offers.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _gameFolder = gameFolder;
        _keys = keys;
        _gta4Key = gta4Key;
        _rdr2Keys = rdr2Keys;
        // A function returning null stands in when none is given, so callers can always invoke it.
        _rdr2TextureIndex = rdr2TextureIndex ?? (() => null);
        _dictionaries = new StudioDictionaryCache(host, null, 96);
        // Must come before the code below, which reads and changes the named controls that the
        // XAML creates.
        InitializeComponent();

        // Without a game folder and keys, only a folder of clothing files can be a source, so the
        // all-clothing choice, the ped list and the weapons tab are switched off.
        if (!HasGame)
        {
            AllClothingRadio.IsEnabled = PedCombo.IsEnabled = WeaponsTab.IsEnabled = false;
            AllClothingNote.Text = "Needs the game folder and its keys " +
                "(Tools → Game folder & keys in the main window).";
            WeaponsTab.ToolTip = AllClothingNote.Text;
        }
        // GTA IV keeps both sources; only the explanations change to name its peds and to say how
        // to reach clothing inside its archives.
        if (IsGta4)
        {
            AllClothingNote.Text =
                "Niko, Johnny (The Lost and Damned), Luis (The Ballad of Gay Tony) and every " +
                "other ped of the three games, with their props, numbered like the game.";
            FolderNote.Text = "A folder with ped clothing files, such as playerped.rpf. To use " +
                "a folder inside the game's archives, open it in the main window, then choose " +
                "Thumbnails → Clothing…";
        }
        if (IsRdr2)
        {
            AllClothingNote.Text =
                "Every clothing item of the game for that ped list, one image per item in its " +
                "own colours.";
            // Red Dead Redemption 2 clothing comes only from the game, so the folder choice and
            // its browse controls are hidden.
            FolderRadio.Visibility = SourceFolderBox.Visibility = BrowseSourceButton.Visibility =
                FolderNote.Visibility = Visibility.Collapsed;
            ClothingOptions.Visibility = Visibility.Collapsed;
            Rdr2Options.Visibility = Visibility.Visible;
            // No weapon model of Red Dead Redemption 2 is understood yet.
            WeaponsTab.IsEnabled = false;
            WeaponsTab.ToolTip = "Red Dead Redemption 2 weapons are not supported yet.";
            // A disabled tab shows no tooltip by default; this lets the reason for the disabled
            // weapons tab still show.
            ToolTipService.SetShowOnDisabled(WeaponsTab, true);
        }

        // The last tick of a slider redraws one sample with the options as they are then.
        ClothingOptions.SampleDrawer = DrawClothingSampleAsync;
        // Each change in any options panel refreshes the footer and the preview through
        // `OnOptionsChanged`.
        ClothingOptions.StateChanged += (_, _) => OnOptionsChanged();
        Rdr2Options.StateChanged += (_, _) => OnOptionsChanged();
        WeaponOptions.StateChanged += (_, _) => OnOptionsChanged();
        Closed += OnClosed;
        // Fills the footer and the empty preview text once before any source is loaded.
        OnOptionsChanged();
    }

    /// <summary>Opens the thumbnail generator for a game folder.</summary>
    public static ThumbnailGeneratorWindow Open(IViewerHost host, string? gameFolder,
        GtaKeys? keys, ThumbnailPage page, string? folder, Window? owner = null,
        Gta4Key? gta4Key = null, Rdr2Keys? rdr2Keys = null,
        Func<RPFView.App.Services.Rdr2TextureIndex?>? rdr2TextureIndex = null)
    {
        // The window is shown before `ShowPage` runs, because `ShowPage` activates the window and
        // starts loads that report into its controls.
        var window = new ThumbnailGeneratorWindow(host, gameFolder, keys, gta4Key, rdr2Keys,
            rdr2TextureIndex);
        // An owner that is not loaded yet is not used; the window is centred on the screen
        // instead.
        if (owner is not null && owner.IsLoaded) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
        window.ShowPage(page, folder);
        return window;
    }

    /// <summary>
    /// True only with a folder and either GTA V keys or Red Dead Redemption 2 keys.
    /// </summary>
    private bool HasGame => _gameFolder is not null && (_keys is not null || _rdr2Keys is not null);
    private bool IsGta4 => _gta4Key is not null;
    private bool IsRdr2 => _rdr2Keys is not null;
    /// <summary>
    /// The overlay's visibility is the single busy flag: `RunBusyAsync` shows it and the last busy
    /// run hides it.
    /// </summary>
    private bool IsBusy => BusyOverlay.Visibility == Visibility.Visible;
    /// <summary>
    /// The page is read from the tab's check state, so any state other than a checked weapons tab
    /// counts as clothing.
    /// </summary>
    private ThumbnailPage Page => WeaponsTab.IsChecked == true ? ThumbnailPage.Weapons
        : ThumbnailPage.Clothing;

    /// <summary>Whether this window is for the given game folder and game.</summary>
    internal bool IsFor(string gameFolder, bool gta4, bool rdr2) =>
        string.Equals(_gameFolder, gameFolder, StringComparison.OrdinalIgnoreCase) &&
        IsGta4 == gta4 && IsRdr2 == rdr2;

    // -------------------------------------------------------------------------
    // Pages
    // -------------------------------------------------------------------------

    /// <summary>Shows a page, opening the given folder as the clothing source when there is one.</summary>
    public void ShowPage(ThumbnailPage page, string? folder = null)
    {
        // The window comes forward even when it is busy; only the page change and the load below
        // are skipped then.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (IsBusy || _closed) return;
        // The weapons page cannot work without a game or for Red Dead Redemption 2, so the
        // clothing page is shown instead.
        if (page == ThumbnailPage.Weapons && (!HasGame || IsRdr2)) page = ThumbnailPage.Clothing;
        // Checking the tab raises `OnPageChanged`; the flag stops it from starting the page a
        // second time before `StartPage` runs here with the folder.
        _settingPage = true;
        (page == ThumbnailPage.Weapons ? WeaponsTab : ClothingTab).IsChecked = true;
        _settingPage = false;
        StartPage(folder);
    }

    private void OnPageChanged(object _, RoutedEventArgs e)
    {
        // XAML can check a tab during `InitializeComponent`, before the other controls exist, so
        // such early events are ignored.
        if (_settingPage || !IsInitialized) return;
        StartPage(null);
    }

    /// <summary>
    /// Shows the page's panel, refreshes subtitle, footer and preview, then starts that page's
    /// load; errors the load does not handle go to `ReportUnexpected`.
    /// </summary>
    private void StartPage(string? folder)
    {
        bool weapons = Page == ThumbnailPage.Weapons;
        ClothingPage.Visibility = weapons ? Visibility.Collapsed : Visibility.Visible;
        WeaponsPage.Visibility = weapons ? Visibility.Visible : Visibility.Collapsed;
        UpdateSubtitle();
        OnOptionsChanged();
        _loadTask = weapons ? StartWeaponsAsync() : StartClothingAsync(folder);
        ViewerUtil.Forget(_loadTask, ReportUnexpected);
    }

    private void UpdateSubtitle()
    {
        if (Page == ThumbnailPage.Weapons)
        {
            // Three cases: a GTA IV catalog gives the weapon count, any other catalog also counts
            // all parts of all weapons, and no catalog gives just "Weapons".
            SubtitleText.Text = WeaponOptions.Catalog is { IsGta4: true } four
                ? $"Weapons · GTA IV and its episodes · {four.Weapons.Count} weapons"
                : WeaponOptions.Catalog is { } found
                    ? $"Weapons · base game and all DLC packs · {found.Weapons.Count} weapons · " +
                        $"{found.Weapons.Sum(w => w.Parts.Count()):N0} components, camos and finishes"
                : "Weapons";
            return;
        }

        if (IsRdr2)
        {
            // Counts the items in every category of the chosen ped list; without a wardrobe or a
            // ped the text falls back to "Clothing".
            SubtitleText.Text = Rdr2Options.Wardrobe is { } rdr2 && Rdr2Options.Ped is { } ped
                ? $"Red Dead Redemption 2 · {ped} · " +
                        $"{rdr2.CategoriesOf(ped).Sum(c => c.Items.Count):N0} items"
                : "Clothing";
            return;
        }

        var catalog = ClothingOptions.Catalog;
        if (catalog is null) { SubtitleText.Text = "Clothing"; return; }

        // Adds up the drawables of every slot in the catalog, for the count shown at the end of
        // the subtitle.
        int drawables = catalog.Slots.Sum(s => catalog.GetDrawableIndexes(s.Key).Count);
        string what;
        // A catalog that is not merged came from one folder and is named by its kind. A merged one
        // is all DLC packs, with their collection count (1 gives "collection", 3 gives
        // "collections"), or for GTA IV the game of its first collection's pack.
        if (!catalog.IsMerged) what = catalog.IsStream ? "FiveM stream files"
            : catalog.IsPropFolder ? "ped props" : "ped components";
        else if (!IsGta4) what = $"all DLC packs · {catalog.Collections.Count} " +
            $"collection{(catalog.Collections.Count == 1 ? "" : "s")}";
        else what = Gta4GameName(catalog.Collections.FirstOrDefault()?.Pack ?? "");
        SubtitleText.Text = $"{catalog.FolderName} · {what} · {drawables:N0} " +
            $"drawable{(drawables == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Any pack other than the two episodes, including an empty one, counts as the base game.
    /// </summary>
    private static string Gta4GameName(string pack) => pack switch
    {
        "tlad" => "The Lost and Damned",
        "tbogt" => "The Ballad of Gay Tony",
        _ => "GTA IV",
    };

    // -------------------------------------------------------------------------
    // Sources: every clothing item of the game, or a folder
    // -------------------------------------------------------------------------

    private async Task StartClothingAsync(string? folder)
    {
        // Red Dead Redemption 2 loads its wardrobe only the first time; after that, returning to
        // the page keeps the list as it was.
        if (IsRdr2)
        {
            if (Rdr2Options.Wardrobe is null && !_closed)
            {
                SetSourceRadio(AllClothingRadio);
                await ShowRdr2ClothingAsync();
            }
            return;
        }
        // A given folder is tried quietly, so a folder without clothing shows no warning and the
        // default source loads instead.
        if (folder is not null && await LoadFolderAsync(folder, quiet: true)) return;
        // A catalog already shown (from an earlier visit or from the folder just loaded) is kept
        // as it is.
        if (ClothingOptions.Catalog is not null || _closed) return;

        // The default source is the whole game when there is one, else the folder choice.
        SetSourceRadio(HasGame ? AllClothingRadio : FolderRadio);
        await ShowSourceAsync();
    }

    /// <summary>
    /// Sets a source radio without `OnSourceChanged` starting a second load for it.
    /// </summary>
    private void SetSourceRadio(RadioButton radio)
    {
        _settingSource = true;
        radio.IsChecked = true;
        _settingSource = false;
    }

    private void OnSourceChanged(object _, RoutedEventArgs e)
    {
        // Only changes made by the user reach here; code-driven ones are filtered by
        // `_settingSource`.
        if (_settingSource || !IsInitialized) return;
        _loadTask = ShowSourceAsync();
        ViewerUtil.Forget(_loadTask, ReportUnexpected);
    }

    /// <summary>
    /// Picks the load that matches the game and the checked source radio; the folder source needs
    /// no waiting, as its catalog is already in the collection list.
    /// </summary>
    private Task ShowSourceAsync()
    {
        if (IsRdr2) return ShowRdr2ClothingAsync();
        if (AllClothingRadio.IsChecked == true) return ShowAllClothingAsync();
        ShowFolderCatalog();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hands the catalog (null clears it) to the options panel and refreshes the texts; the panel's
    /// own change event then updates the preview.
    /// </summary>
    private void ShowCatalog(PedFolderCatalog? catalog)
    {
        ClothingOptions.ShowCatalog(catalog);
        UpdateSubtitle();
        UpdateFooter();
    }

    /// <summary>Finds every ped of the game (once) and shows the one in the list.</summary>
    private async Task ShowAllClothingAsync()
    {
        // Takes a new version before any await. The wardrobe is looked up first among finished
        // scans and only then scanned on a worker thread behind the overlay, with progress and
        // cancellation.
        int version = ++_sourceVersion;
        if (_wardrobe is null)
        {
            if (!HasGame) return;
            var wardrobe = IsGta4 ? GameFolderScans.FindGta4Wardrobe(_gameFolder!) as IPedWardrobe
                : GameFolderScans.FindWardrobe(_gameFolder!);
            if (wardrobe is null)
            {
                // Clears the options while the slow scan runs, so nothing of an older source stays
                // selectable.
                ShowCatalog(null);
                try
                {
                    wardrobe = await RunBusyAsync<IPedWardrobe>(
                        IsGta4 ? "Finding the clothing of GTA IV and its episodes"
                            : "Finding the clothing of all DLC packs",
                        (progress, ct) => Task.Run<IPedWardrobe>(() => IsGta4
                            ? GameFolderScans.ScanGta4Wardrobe(_gameFolder!, _gta4Key!, progress, ct)
                            : GameFolderScans.ScanWardrobe(_gameFolder!, _keys!, progress, ct), ct));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled or failed scan leaves `_wardrobe` null, so the next choice of
                    // All clothing scans again.
                    if (!_closed)
                        InfoBar.Show(ViewerMessageSeverity.Informational,
                            "Cancelled. Choose “All clothing” again to search the game folder.");
                    return;
                }
                catch (Exception ex)
                {
                    if (!_closed)
                        InfoBar.Show(ViewerMessageSeverity.Error,
                            "The game folder could not be searched: " + ViewerUtil.Describe(ex));
                    return;
                }
            }
            // A result that arrives after closing, or after another source was chosen, is thrown
            // away and not kept as the wardrobe.
            if (_closed || version != _sourceVersion) return;
            ShowWardrobe(wardrobe);
        }

        // Works both right after finding the wardrobe and when it was already known; without a
        // selected ped the options are cleared.
        if (PedCombo.SelectedItem is string ped) await ShowPedAsync(ped);
        else ShowCatalog(null);
    }

    /// <summary>
    /// Puts a new wardrobe in place, drops the catalogs sorted for the old one, and selects the
    /// first ped without triggering `OnPedChanged`.
    /// </summary>
    private void ShowWardrobe(IPedWardrobe wardrobe)
    {
        _wardrobe = wardrobe;
        _pedCatalogs.Clear();
        _settingSource = true;
        try
        {
            // The assignments happen under `_settingSource`, and the finally block resets the flag
            // even if the combo box throws.
            PedCombo.ItemsSource = wardrobe.Peds;
            PedCombo.SelectedIndex = wardrobe.Peds.Count > 0 ? 0 : -1;
        }
        finally { _settingSource = false; }
        // An empty wardrobe is still kept, so the scan is not repeated; the user is told that
        // nothing was found.
        if (wardrobe.Peds.Count == 0)
            InfoBar.Show(ViewerMessageSeverity.Error,
                "No ped clothing was found in the game folder.");
    }

    /// <summary>
    /// Shows a wardrobe found elsewhere. It must be called on the window's dispatcher, and it
    /// selects the given ped quietly before the all-clothing load sorts and shows that ped.
    /// </summary>
    internal Task ShowWardrobeAsync(IPedWardrobe wardrobe, string? ped = null)
    {
        ViewerUtil.EnsureDispatcherContext(Dispatcher);
        ShowWardrobe(wardrobe);
        if (ped is not null)
        {
            _settingSource = true;
            PedCombo.SelectedItem = ped;
            _settingSource = false;
        }
        SetSourceRadio(AllClothingRadio);
        _loadTask = ShowAllClothingAsync();
        return _loadTask;
    }

    /// <summary>Every clothing item of a Red Dead Redemption 2 ped list, found once.</summary>
    private async Task ShowRdr2ClothingAsync()
    {
        // Works like `ShowAllClothingAsync`, but the Red Dead Redemption 2 wardrobe holds every
        // ped list, so after it is found only the list shown changes.
        int version = ++_sourceVersion;
        if (_rdr2Wardrobe is null)
        {
            if (!HasGame) return;
            var wardrobe = GameFolderScans.FindRdr2Wardrobe(_gameFolder!);
            if (wardrobe is null)
            {
                try
                {
                    wardrobe = await RunBusyAsync("Finding the clothing of Red Dead Redemption 2",
                        (progress, ct) => Task.Run(
                            () => GameFolderScans.ScanRdr2Wardrobe(_gameFolder!, _rdr2Keys!, progress, ct), ct));
                }
                catch (OperationCanceledException)
                {
                    if (!_closed)
                        InfoBar.Show(ViewerMessageSeverity.Informational,
                            "Cancelled. Choose a list again to search the game folder.");
                    return;
                }
                catch (Exception ex)
                {
                    if (!_closed)
                        InfoBar.Show(ViewerMessageSeverity.Error,
                            "The game folder could not be searched: " + ViewerUtil.Describe(ex));
                    return;
                }
            }
            if (_closed || version != _sourceVersion) return;
            _rdr2Wardrobe = wardrobe;
            _settingSource = true;
            try
            {
                PedCombo.ItemsSource = wardrobe.Peds;
                PedCombo.SelectedIndex = wardrobe.Peds.Count > 0 ? 0 : -1;
            }
            finally { _settingSource = false; }
            // An empty wardrobe is an error; otherwise a missing texture index is a warning, since
            // items would be drawn without colours until it is ready.
            if (wardrobe.Peds.Count == 0)
                InfoBar.Show(ViewerMessageSeverity.Error, "No clothing was found in the game folder.");
            else if (_rdr2TextureIndex() is null)
                InfoBar.Show(ViewerMessageSeverity.Warning,
                    "RPFView is still indexing the game's textures (see the status bar of the " +
                    "main window). Until it is done, clothing is drawn without its colours.");
        }
        // The combo box was filled quietly above, so the first list is shown here directly.
        ShowRdr2List(PedCombo.SelectedItem as string);
    }

    private void ShowRdr2List(string? ped)
    {
        // A null ped gives a null wardrobe to the panel, which clears the list.
        Rdr2Options.ShowList(ped is null ? null : _rdr2Wardrobe, ped);
        UpdateSubtitle();
        UpdateFooter();
    }

    /// <summary>
    /// Puts a given wardrobe in place with no scan; it must run on the window's dispatcher, and the
    /// selected ped is either the given one or the first.
    /// </summary>
    internal Task ShowRdr2WardrobeAsync(Rdr2Wardrobe wardrobe, string? ped = null)
    {
        ViewerUtil.EnsureDispatcherContext(Dispatcher);
        _rdr2Wardrobe = wardrobe;
        _settingSource = true;
        PedCombo.ItemsSource = wardrobe.Peds;
        PedCombo.SelectedItem = ped ?? wardrobe.Peds.FirstOrDefault();
        _settingSource = false;
        ShowRdr2List(PedCombo.SelectedItem as string);
        _loadTask = Task.CompletedTask;
        return _loadTask;
    }

    /// <summary>
    /// Code-driven selections and a cleared selection are ignored. In Red Dead Redemption 2 only
    /// the shown list changes. Otherwise picking a ped also picks the All clothing source and sorts
    /// that ped.
    /// </summary>
    private void OnPedChanged(object _, SelectionChangedEventArgs e)
    {
        if (_settingSource || PedCombo.SelectedItem is not string ped) return;
        if (IsRdr2)
        {
            ShowRdr2List(ped);
            return;
        }
        SetSourceRadio(AllClothingRadio);
        _loadTask = ShowPedAsync(ped);
        ViewerUtil.Forget(_loadTask, ReportUnexpected);
    }

    /// <summary>Sorts one ped of the game's wardrobe, cached until the wardrobe changes.</summary>
    private async Task ShowPedAsync(string ped)
    {
        // Does nothing before a wardrobe exists. A sorted catalog is cached per ped, so going back
        // to a ped is instant; the sorting runs on a worker thread behind the overlay.
        if (_wardrobe is not { } wardrobe) return;
        int version = ++_sourceVersion;
        if (!_pedCatalogs.TryGetValue(ped, out var catalog))
        {
            try
            {
                catalog = await RunBusyAsync("Sorting the clothing of " + ped,
                    (_, ct) => Task.Run(() => wardrobe.BuildCatalog(ped), ct));
            }
            catch (OperationCanceledException) { return; }
            // Cached even when the version has moved on, so the finished work serves the next
            // choice of this ped.
            _pedCatalogs[ped] = catalog;
        }
        if (_closed || version != _sourceVersion) return;
        // A ped whose catalog is not a ped component folder is reported, and the options are
        // cleared instead of showing it.
        if (!catalog.IsPedComponentFolder)
            InfoBar.Show(ViewerMessageSeverity.Informational, ped + " has no clothing.");
        ShowCatalog(catalog.IsPedComponentFolder ? catalog : null);
    }

    private void OnBrowseSourceClick(object _, RoutedEventArgs e)
    {
        string? path = ThumbnailFiles.BrowseFolder(this, SourceFolderBox.Text,
            "Folder with ped clothing");
        // Null means the folder dialog was cancelled.
        if (path is null) return;
        _loadTask = LoadFolderAsync(path);
        ViewerUtil.Forget(_loadTask, ReportUnexpected);
    }

    /// <summary>Reads a folder (or the folder of a .ydd/.ytd/.rpf/... file) from disk or RPF.</summary>
    internal async Task<bool> LoadFolderAsync(string path, bool quiet = false)
    {
        // A file inside a collection stands for its collection: the clothing of the whole
        // collection is found and sorted as one.
        string folder = path;
        // For a model or texture dictionary file, its folder is read and its own collection
        // becomes the preferred choice in the collection list.
        string? preferred = null;
        if (StudioPaths.IsModel(path) || StudioPaths.IsTextureDictionary(path))
        {
            folder = StudioPaths.GetFolder(path);
            preferred = StudioPaths.GetCatalogFolder(path);
        }
        // A path that leaves no folder fails at once, without a busy overlay.
        if (folder.Length == 0) return false;

        int version = ++_sourceVersion;
        IReadOnlyList<HostFile> files;
        try
        {
            // `ofFile` is true only when a file was given, which changes how a stream folder is
            // listed.
            files = await RunBusyAsync("Reading the folder",
                (_, ct) => ListClothingFilesAsync(folder, ofFile: preferred is not null, ct));
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            // The quiet mode used by `StartClothingAsync` hides read errors as well as empty
            // folders; a cancelled read returns false silently in both modes.
            if (!quiet && !_closed)
                InfoBar.Show(ViewerMessageSeverity.Error,
                    StudioPaths.GetFileName(folder) + " could not be read: " + ViewerUtil.Describe(ex));
            return false;
        }
        if (_closed || version != _sourceVersion) return false;

        // Files are grouped by the collection folder each belongs to, and each group becomes one
        // catalog. Groups that are not ped component folders are dropped. The rest are sorted by
        // name and then by full folder, so equal names keep a stable order.
        var collections = files
            .GroupBy(f => StudioPaths.GetCatalogFolder(f.VirtualPath), StringComparer.OrdinalIgnoreCase)
            .Select(group => PedFolderCatalog.Build(group.Key, group))
            .Where(c => c.IsPedComponentFolder)
            .OrderBy(c => c.FolderName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (collections.Count == 0)
        {
            if (!quiet)
                InfoBar.Show(ViewerMessageSeverity.Warning,
                    StudioPaths.GetFileName(folder) + " holds no ped clothing. Choose a ped " +
                    "folder (such as mp_m_freemode_01), a FiveM resource or its stream folder.");
            return false;
        }

        // The collection list is filled under `_settingSource`, so `OnCollectionChanged` does not
        // show a catalog halfway; the preferred collection is selected if it is in the list, else
        // the first one.
        SourceFolderBox.Text = folder;
        _settingSource = true;
        CollectionCombo.ItemsSource = collections;
        CollectionCombo.SelectedItem = collections.FirstOrDefault(
            c => StudioPaths.AreEqual(c.Folder, preferred)) ?? collections[0];
        _settingSource = false;
        // The collection chooser appears only when the folder held more than one collection.
        CollectionRow.Visibility = collections.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        SetSourceRadio(FolderRadio);
        InfoBar.Hide();
        // Showing the catalog also raises `_sourceVersion`, so a slower load still running cannot
        // replace it.
        ShowFolderCatalog();
        return true;
    }

    /// <summary>
    /// Has three cases: inside a stream folder, a given file lists the whole stream folder while a
    /// chosen folder lists everything below itself. Elsewhere only the folder's own files are
    /// listed, or everything below it when it holds a resource manifest.
    /// </summary>
    private async Task<IReadOnlyList<HostFile>> ListClothingFilesAsync(string folder, bool ofFile,
        CancellationToken ct)
    {
        if (StudioPaths.GetStreamFolder(folder) is { } stream)
            return await _host.ListFilesBelowAsync(ofFile ? stream : folder, ct);
        // The files of the folder itself, or everything below it when a chosen folder is a
        // FiveM resource (it holds a manifest).
        var siblings = await _host.ListSiblingsAsync(StudioPaths.Combine(folder, "_"), ct);
        // The manifest check applies only to a chosen folder; a given file keeps to its own
        // folder.
        return !ofFile && siblings.Any(f => IsResourceManifest(f.Name))
            ? await _host.ListFilesBelowAsync(folder, ct)
            : siblings;
    }

    /// <summary>
    /// Compares with the two file names ignoring case.
    /// </summary>
    private static bool IsResourceManifest(string name) =>
        name.Equals("fxmanifest.lua", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("__resource.lua", StringComparison.OrdinalIgnoreCase);

    private void OnCollectionChanged(object _, SelectionChangedEventArgs e)
    {
        // Filling the list in `LoadFolderAsync` is ignored here; a choice by the user switches to
        // the folder source and shows that collection.
        if (_settingSource) return;
        SetSourceRadio(FolderRadio);
        ShowFolderCatalog();
    }

    private void ShowFolderCatalog()
    {
        // Raising the version drops any game scan or ped sort still running, so its result cannot
        // replace the folder catalog chosen here.
        _sourceVersion++;
        ShowCatalog(CollectionCombo.SelectedItem as PedFolderCatalog);
    }

    // -------------------------------------------------------------------------
    // Preview: each clothing slot and the weapons, drawn the way they will be saved
    // -------------------------------------------------------------------------

    private StaRenderPool PreviewPool => _previewPool ??= new StaRenderPool(2);

    /// <summary>
    /// Rebuilds the preview for the page and game shown, from the plan of the matching options
    /// panel. An unchanged plan is skipped, and the view returns to the start only when the
    /// catalog, wardrobe or ped changed.
    /// </summary>
    private void UpdatePreview()
    {
        if (!IsInitialized || _closed) return;
        if (Page == ThumbnailPage.Weapons)
        {
            // A weapon plan alone is not enough; tiles are drawn by the assembler, which exists
            // only after `ShowWeapons`.
            var plan = WeaponOptions.PreviewPlan;
            if (plan is null || _assembler is null)
            {
                ShowNoPreview(HasGame ? "The weapons show here once they are found."
                    : "Weapons need the game folder and its keys.");
                return;
            }
            if (plan.SameAs(_previewShown as WeaponPreviewPlan)) return;
            // Changing only the options keeps the scroll position; a new catalog jumps back to the
            // first tile.
            bool jumped = _previewShown is not WeaponPreviewPlan good ||
                !ReferenceEquals(good.Catalog, plan.Catalog);
            _previewShown = plan;

            var tiles = WeaponTiles(plan, _assembler);
            Preview.Show(tiles, Summary(tiles.Count, "faded ones are left out"),
                "Nothing selected: tick weapons and the images to make of them.", jumped,
                stable: plan.Format == PedShotFormat.Jpeg);
            return;
        }
        if (IsRdr2)
        {
            var plan = Rdr2Options.PreviewPlan;
            if (plan is null)
            {
                ShowNoPreview("The items show here once the clothing is found.");
                return;
            }
            if (plan.SameAs(_previewShown as Rdr2ClothingPreviewPlan)) return;
            // For Red Dead Redemption 2, another wardrobe or another ped list also counts as a
            // jump to the start.
            bool jumped = _previewShown is not Rdr2ClothingPreviewPlan good ||
                !ReferenceEquals(good.Wardrobe, plan.Wardrobe) || good.Ped != plan.Ped;
            _previewShown = plan;

            var rdr2Tiles = Rdr2ClothingTiles(plan);
            Preview.Show(rdr2Tiles,
                Summary(rdr2Tiles.Count, plan.SkipPlaceholders ? "faded ones are placeholders, left out" : null),
                "Nothing selected: tick the categories to make images of.", jumped,
                stable: plan.Format == PedShotFormat.Jpeg);
            return;
        }
        {
            // The GTA V and GTA IV clothing branch, used for both the all-clothing and folder
            // sources.
            var plan = ClothingOptions.PreviewPlan;
            if (plan is null)
            {
                // The empty text depends on the source radio, telling the user which choice is
                // still missing.
                ShowNoPreview(FolderRadio.IsChecked == true
                    ? "Choose a folder with ped clothing to see its pieces."
                    : "The pieces show here once the clothing is chosen.");
                return;
            }
            if (plan.SameAs(_previewShown as ClothingPreviewPlan)) return;
            bool jumped = _previewShown is not ClothingPreviewPlan good ||
                !ReferenceEquals(good.Catalog, plan.Catalog);
            _previewShown = plan;

            // One exporter per catalog, so its own small cache of unpacked dictionaries
            // serves the last pieces and every slider tick.
            var tiles = ClothingTiles(plan);
            Preview.Show(tiles,
                Summary(tiles.Count, plan.SkipPlaceholders ? "faded ones are placeholders, left out" : null),
                "Nothing selected: tick the slots to make images of.", jumped,
                stable: plan.Format == PedShotFormat.Jpeg);
        }
    }

    /// <summary>
    /// Counts with separators and a plural, and adds the note on faded tiles when there is one; for
    /// example 1 with no note gives "1 image as they will be saved".
    /// </summary>
    private static string Summary(int count, string? faded) =>
        $"{count:N0} image{(count == 1 ? "" : "s")} as they will be saved" +
        (faded is null ? "" : " · " + faded);

    /// <summary>
    /// Does nothing if the same empty text is already shown with no tiles, so repeated option
    /// changes without a source do not redraw the preview.
    /// </summary>
    private void ShowNoPreview(string text)
    {
        if (_previewShown is null && Preview.Tiles.Count == 0 &&
            Preview.EmptyText.Text == text) return;
        _previewShown = null;
        Preview.Show(Array.Empty<ThumbnailPreviewTile>(), "", text, jumpToStart: true,
            stable: false);
    }

    /// <summary>
    /// Makes a new exporter only when the catalog instance changes. Only a merged catalog is passed
    /// to the texture resolver as the catalog of all clothing.
    /// </summary>
    private PedShotExporter ClothingPreviewer(PedFolderCatalog catalog)
    {
        if (_clothingPreviewer is null || !ReferenceEquals(_clothingPreviewCatalog, catalog))
        {
            var allClothing = catalog.IsMerged ? catalog : null;
            _clothingPreviewer = new PedShotExporter(_host, catalog, _dictionaries,
                (path, ct) => ClothingTextureResolver.Create(_host, _dictionaries, path, catalog,
                    allClothing, ct));
            _clothingPreviewCatalog = catalog;
        }
        return _clothingPreviewer;
    }

    private Task<PedShotPreview> DrawClothingSampleAsync(PedFolderCatalog catalog,
        PedShotJob job, PedVariationEntry? variation, PedShotAngle angle, double turn, int size,
        CancellationToken ct)
    {
        // After closing, it returns a cancelled task and starts no drawing.
        if (_closed) return Task.FromCanceled<PedShotPreview>(new CancellationToken(true));
        return ClothingPreviewer(catalog).PreviewAsync(job, variation, angle, turn, size,
            PreviewPool, _windowCts.Token, ct);
    }

    /// <summary>
    /// Makes one tile for each variation of each job, in job order. The file name and the image are
    /// both built only when the preview asks for them, so long plans cost nothing until scrolled
    /// into view.
    /// </summary>
    private List<ThumbnailPreviewTile> ClothingTiles(ClothingPreviewPlan plan)
    {
        var catalog = plan.Catalog;
        var previewer = ClothingPreviewer(catalog);
        var lifetime = _windowCts.Token;
        string extension = PedShotEncoder.ExtensionOf(plan.Format);
        var tiles = new List<ThumbnailPreviewTile>(PedShotExporter.CountImages(plan.Jobs));
        foreach (var job in plan.Jobs)
        {
            // Each slot may have its own turn, taken from the plan by the slot's key.
            double turn = plan.TurnOf(job.Slot.Key);
            foreach (var variation in job.Variations)
            {
                // The identity holds everything that changes the image, formatted with the
                // invariant culture, so the same tile gives the same text (including the turn) and
                // can be matched across rebuilds.
                string identity = string.Create(CultureInfo.InvariantCulture,
                    $"c|{job.Drawable.File.VirtualPath}|" +
                    $"{variation?.File.VirtualPath}|{plan.Angle}|{turn}|{plan.SkipPlaceholders}");
                // Without a name pattern, the name falls back to the drawable's short label and
                // the variation's letter.
                tiles.Add(new ThumbnailPreviewTile(identity, job.Slot.Title,
                    () => plan.Pattern?.Format(new PedShotSubject(catalog.FolderName,
                        job.Slot, job.Drawable, variation), extension)
                        ?? $"{job.Drawable.ShortLabel} {variation?.Letter}",
                    async (size, ct) =>
                    {
                        // Draws on the shared preview pool, cancelled either by the tile's own
                        // token or by closing the window.
                        var preview = await previewer.PreviewAsync(job, variation, plan.Angle, turn,
                            size, PreviewPool, lifetime, ct);
                        // A tile counts as left out when nothing could be drawn, or when it is a
                        // placeholder and placeholders are skipped.
                        bool skipped = preview.Image is null ||
                            (preview.IsPlaceholder && plan.SkipPlaceholders);
                        // Only one note is shown, in order: nothing drawn, then placeholder, then
                        // missing textures drawn grey.
                        string? note = preview.Image is null ? "Nothing to draw"
                            : preview.IsPlaceholder
                                ? (plan.SkipPlaceholders ? "Placeholder · left out" : "Placeholder")
                                : preview.MissingTextures.Count > 0
                                    ? "Texture not found (drawn grey)" : null;
                        return new ThumbnailPreviewImage(preview.Image, note, skipped);
                    }));
            }
        }
        return tiles;
    }

    private List<ThumbnailPreviewTile> Rdr2ClothingTiles(Rdr2ClothingPreviewPlan plan)
    {
        // The previewer is made again when the plan's wardrobe is not the window's current one.
        if (_rdr2Previewer is null || !ReferenceEquals(_rdr2Wardrobe, plan.Wardrobe))
            _rdr2Previewer = new Rdr2ClothingExporter(_host, plan.Wardrobe, _dictionaries,
                _rdr2TextureIndex);
        var previewer = _rdr2Previewer;
        var lifetime = _windowCts.Token;
        string extension = PedShotEncoder.ExtensionOf(plan.Format);
        var tiles = new List<ThumbnailPreviewTile>(plan.Items.Count);
        foreach (var item in plan.Items)
        {
            // The item's name is written as eight hex digits, followed by its ped and online flag,
            // then the angle and placeholder choice that change its image.
            string identity = $"r|{item.Item.Name:X8}|{item.Item.Ped}|" +
                $"{item.Item.Online}|{plan.Angle}|{plan.SkipPlaceholders}";
            // Without a name pattern, the tile is named by the item's name.
            tiles.Add(new ThumbnailPreviewTile(identity, item.CategoryTitle,
                () => plan.Pattern?.Format(new Rdr2ShotSubject(item), extension)
                    ?? item.Name,
                async (size, ct) =>
                {
                    var preview = await previewer.PreviewAsync(item, plan.Angle, size, PreviewPool,
                        lifetime, ct);
                    // The same rules for left-out tiles and notes as in `ClothingTiles`.
                    bool skipped = preview.Image is null ||
                        (preview.IsPlaceholder && plan.SkipPlaceholders);
                    string? note = preview.Image is null ? "Nothing to draw"
                        : preview.IsPlaceholder
                            ? (plan.SkipPlaceholders ? "Placeholder · left out" : "Placeholder")
                            : preview.MissingTextures.Count > 0
                                ? "Texture not found (drawn grey)" : null;
                    return new ThumbnailPreviewImage(preview.Image, note, skipped);
                }));
        }
        return tiles;
    }

    private List<ThumbnailPreviewTile> WeaponTiles(WeaponPreviewPlan plan,
        WeaponAssembler assembler)
    {
        // The camera direction depends only on the plan's angle, so it is worked out once for all
        // tiles.
        var (look, up) = WeaponShotExporter.Direction(plan.Angle);
        var tiles = new List<ThumbnailPreviewTile>(plan.Jobs.Count);
        foreach (var job in plan.Jobs)
        {
            var subject = job.Subject;
            // The identity holds the weapon, the kind of shot, the part, the tint, whether it
            // stands alone, the livery colour, the angle and the lay-flat choice, since each of
            // them changes the image.
            string identity = $"w|{subject.Weapon.Model.VirtualPath}|{subject.Weapon.Name}|" +
                $"{subject.Kind}|{subject.Part?.Name}|{subject.Tint}|{subject.Alone}|" +
                $"{job.Look?.LiveryColour}|{plan.Angle}|{plan.LayFlat}";
            // GTA IV tiles are grouped under the weapon's group title, other games under the
            // weapon's name.
            string title = plan.Catalog.IsGta4 ? subject.Weapon.GroupTitle : subject.Weapon.Name;
            tiles.Add(new ThumbnailPreviewTile(identity, title,
                () => plan.NameOf(subject) ?? WeaponShotExporter.Label(subject),
                async (size, ct) =>
                {
                    // A job with a configured look builds the whole weapon; otherwise the part is
                    // built alone with the tint and that tint's shine.
                    WeaponMeshes meshes = job.Look is { } configured
                        ? await assembler.BuildAsync(configured, ct)
                        : await assembler.BuildAloneAsync(subject.Part, subject.Tint,
                            subject.Weapon.ShineOf(subject.Tint), ct);
                    // Placeholder models are left out with no image drawn.
                    if (meshes.IsPlaceholder)
                        return new ThumbnailPreviewImage(null, "Placeholder model · left out", true);
                    // A tint shot past the model's tint rows is left out; tint 0 never is. For
                    // example, tint 3 on a model with 2 rows is dropped, and tint 1 is kept.
                    bool noSuchTint = subject.Kind == WeaponShotKind.Tint && subject.Tint > 0 &&
                        subject.Tint >= meshes.TintRows;
                    // Lay-flat turns the meshes with an orientation worked out from them;
                    // otherwise none is given.
                    Matrix3D? orientation = plan.LayFlat
                        ? WeaponShotExporter.OrientationFor(meshes.Meshes) : null;
                    // Rendering runs on the preview pool with 2x supersampling and weapon
                    // lighting.
                    var bitmap = await PreviewPool.RunAsync(() => PedShotRenderer.Render(
                        meshes.Meshes, size, look, up, orientation, supersample: 2,
                        lighting: ShotLighting.Weapon), ct);
                    // Notes in order: tint not in the model, nothing drawn, missing textures, then
                    // components that could not be placed.
                    string? note = noSuchTint ? "Tint not in the model · left out"
                        : bitmap is null ? "Nothing to draw"
                        : meshes.MissingTextures.Count > 0 ? "Texture not found (drawn grey)"
                        : meshes.Warnings.Count > 0 ? "A component could not be placed" : null;
                    return new ThumbnailPreviewImage(bitmap, note, noSuchTint || bitmap is null);
                }));
        }
        return tiles;
    }

    // -------------------------------------------------------------------------
    // Weapons
    // -------------------------------------------------------------------------

    private async Task StartWeaponsAsync()
    {
        // Weapons are found at most once per window; a catalog already shown, no game, or a closed
        // window ends it at once.
        if (WeaponOptions.Catalog is not null || !HasGame || _closed) return;
        // A finished scan for the folder is used first; the game is scanned only when there is
        // none.
        var catalog = GameFolderScans.FindWeapons(_gameFolder!);
        if (catalog is null)
        {
            try
            {
                catalog = await RunBusyAsync(
                    IsGta4 ? "Finding the weapons of GTA IV and its episodes"
                        : "Finding the weapons of all DLC packs",
                    (progress, ct) => Task.Run(() => IsGta4
                        ? GameFolderScans.ScanGta4Weapons(_gameFolder!, _gta4Key!, progress, ct)
                        : GameFolderScans.ScanWeapons(_gameFolder!, _keys!, progress, ct), ct));
            }
            catch (OperationCanceledException)
            {
                if (!_closed)
                    InfoBar.Show(ViewerMessageSeverity.Informational,
                        "Cancelled. Switch to Clothing and back to search the game folder.");
                return;
            }
            catch (Exception ex)
            {
                if (!_closed)
                    InfoBar.Show(ViewerMessageSeverity.Error,
                        "The game folder could not be searched: " + ViewerUtil.Describe(ex));
                return;
            }
        }
        // The catalog is shown unless the window closed during the scan.
        if (!_closed) ShowWeapons(catalog);
    }

    /// <summary>
    /// Showing the same catalog instance again does nothing, so the assembler and the options are
    /// not reset.
    /// </summary>
    internal void ShowWeapons(WeaponCatalog catalog)
    {
        if (ReferenceEquals(catalog, WeaponOptions.Catalog)) return;
        // The old assembler is disposed before it is replaced, so only one holds meshes at a time.
        _assembler?.Dispose();
        _assembler = new WeaponAssembler(_host, catalog, _dictionaries);
        if (catalog.IsGta4)
        {
            WeaponsIntro.Text = "Weapons of GTA IV, The Lost and Damned and The Ballad of Gay " +
                "Tony, each image framed on its own.";
            WeaponsTab.ToolTip = "Every weapon of GTA IV and its episodes";
        }
        WeaponOptions.ShowCatalog(catalog);
        // An empty catalog is still shown, so the options panel ends up in its empty state.
        if (catalog.Weapons.Count == 0)
            InfoBar.Show(ViewerMessageSeverity.Error, "No weapons were found in the game folder.");
        UpdateSubtitle();
        UpdateFooter();
    }

    // -------------------------------------------------------------------------
    // Making the pictures
    // -------------------------------------------------------------------------

    private void OnOptionsChanged()
    {
        // Footer first, then preview; both read the options panels as they are now.
        UpdateFooter();
        UpdatePreview();
    }

    /// <summary>
    /// Refreshes the count line, the Generate button, which panels are enabled, and the Open folder
    /// button, all from the current page.
    /// </summary>
    private void UpdateFooter()
    {
        if (!IsInitialized) return;
        bool weapons = Page == ThumbnailPage.Weapons;
        string? summary = weapons ? WeaponOptions.Summary
            : IsRdr2 ? Rdr2Options.Summary : ClothingOptions.Summary;
        // An empty summary means nothing is loaded yet, so a hint names the next step.
        if (summary.Length == 0)
            summary = weapons ? "The weapons have not been found yet."
                : FolderRadio.IsChecked == true ? "Choose a folder with ped clothing."
                : "Choose the clothing above.";
        CountText.Text = summary;
        // Generate stays off while busy. Weapons also need an assembler; the clothing pages need
        // their panel to say it can create.
        GenerateButton.IsEnabled = !IsBusy && (weapons
            ? WeaponOptions.CanCreate && _assembler is not null
            : IsRdr2 ? Rdr2Options.CanCreate : ClothingOptions.CanCreate);
        // Each panel is enabled only once it has something to work on.
        ClothingOptions.IsEnabled = ClothingOptions.Catalog is not null;
        Rdr2Options.IsEnabled = Rdr2Options.Wardrobe is not null;
        WeaponOptions.IsEnabled = WeaponOptions.Catalog is not null;
        // The button appears only after a run of this page, and only while its output folder still
        // exists.
        OpenFolderButton.Visibility =
            _outputFolders.TryGetValue(Page, out string? folder) && Directory.Exists(folder)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOpenFolderClick(object _, RoutedEventArgs e)
    {
        if (!_outputFolders.TryGetValue(Page, out string? folder)) return;
        // The folder is passed in quotes, so paths with spaces reach Explorer whole; a failure to
        // start it is shown in the info bar.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "The folder could not be opened: " +
                ViewerUtil.Describe(ex));
        }
    }

    /// <summary>Waits until loading is done and nothing is busy, for the tests.</summary>
    internal async Task WaitIdleAsync(TimeSpan timeout)
    {
        // Polls every 100 ms until the current load is done and nothing is busy. It returns
        // without error on timeout or when the window closes.
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until && !_closed)
        {
            // `_loadTask` is read again on each pass, because a load can start the next one.
            await Task.WhenAny(_loadTask, Task.Delay(100));
            if (_loadTask.IsCompleted && !IsBusy) return;
        }
    }

    /// <summary>
    /// Errors not handled inside `GenerateAsync` go to the info bar through `ReportUnexpected`.
    /// </summary>
    private void OnGenerateClick(object _, RoutedEventArgs e) =>
        ViewerUtil.Forget(GenerateAsync(), ReportUnexpected);

    /// <summary>Makes the thumbnails of the options as they are now.</summary>
    internal async Task GenerateAsync()
    {
        // Nothing happens while busy or after closing, or when the panel of the page shown cannot
        // create options and jobs.
        if (IsBusy || _closed) return;
        if (Page == ThumbnailPage.Weapons)
        {
            if (WeaponOptions.TryCreate(out var options, out var jobs))
                await GenerateWeaponsAsync(options, jobs);
            return;
        }
        if (IsRdr2)
        {
            if (Rdr2Options.Wardrobe is { } wardrobe &&
                Rdr2Options.TryCreate(out var rdr2Options, out var rdr2Items))
                await GenerateRdr2ClothingAsync(wardrobe, rdr2Options, rdr2Items);
            return;
        }
        if (ClothingOptions.Catalog is { } catalog &&
            ClothingOptions.TryCreate(out var clothingOptions, out var clothingJobs))
            await GenerateClothingAsync(catalog, clothingOptions, clothingJobs);
    }

    /// <summary>Every chosen clothing item of Red Dead Redemption 2, one image each.</summary>
    internal async Task GenerateRdr2ClothingAsync(Rdr2Wardrobe wardrobe, Rdr2ClothingOptions options,
        IReadOnlyList<Rdr2ClothingItem> items)
    {
        // A new exporter is made for each run, apart from the preview's.
        var exporter = new Rdr2ClothingExporter(_host, wardrobe, _dictionaries, _rdr2TextureIndex);
        // A null result means the run was cancelled or failed; the failure has already been shown.
        var result = await RunGenerationAsync((p, ct) => exporter.RunAsync(items, options, p, ct));
        if (result is null) return;
        LastClothingResult = result;
        // Statistics are recorded even if the window closed during the run.
        CaptureGenerated(ThumbnailPage.Clothing, result.Written, result.Errors.Count,
            result.Cancelled, options.Format, options.Size);
        if (_closed) return;

        // Remembers the folder for the Open folder button; the Red Dead Redemption 2 run and the
        // clothing run share the Clothing page's entry.
        _outputFolders[ThumbnailPage.Clothing] = options.OutputFolder;
        ShowClothingResult(result, options.OutputFolder, Rdr2Options.Ped ?? "Red Dead Redemption 2");
    }

    /// <summary>Every chosen slot of the folder, one image each.</summary>
    internal async Task GenerateClothingAsync(PedFolderCatalog catalog, PedShotOptions options,
        IReadOnlyList<PedShotJob> jobs)
    {
        // The exporter is built just as the previewer is, with a merged catalog also serving as
        // the catalog of all clothing.
        var allClothing = catalog.IsMerged ? catalog : null;
        var exporter = new PedShotExporter(_host, catalog, _dictionaries,
            (path, ct) => ClothingTextureResolver.Create(_host, _dictionaries, path, catalog,
                allClothing, ct));
        // The run's result carries the counts used by the statistics and by the result message.
        var result = await RunGenerationAsync((p, ct) => exporter.RunAsync(jobs, options, p, ct));
        if (result is null) return;
        LastClothingResult = result;
        CaptureGenerated(ThumbnailPage.Clothing, result.Written, result.Errors.Count,
            result.Cancelled, options.Format, options.Size);
        if (_closed) return;

        _outputFolders[ThumbnailPage.Clothing] = options.OutputFolder;
        ShowClothingResult(result, options.OutputFolder, catalog.FolderName);
    }

    /// <summary>What the finished clothing run says at the bottom of the window.</summary>
    private void ShowClothingResult(PedShotResult result, string outputFolder, string what)
    {
        // Builds the message from the counts that are above zero, joined with " · ". For example,
        // 1 image written, nothing else, and not cancelled gives "1 image saved to" the folder,
        // with a full stop.
        var parts = new List<string> { StoppedPrefix(result.Cancelled, result.OutOfMemory) +
            $"{result.Written:N0} image{(result.Written == 1 ? "" : "s")} saved to {outputFolder}" };
        if (result.Skipped > 0) parts.Add($"{result.Skipped:N0} already existed");
        if (result.Placeholders > 0)
            parts.Add($"{result.Placeholders:N0} placeholder{(result.Placeholders == 1 ? "" : "s")} " +
                "left out");
        if (result.Renamed > 0)
            parts.Add($"{result.Renamed:N0} renamed with “-2” … because the name pattern repeated");
        if (result.MissingTextures > 0)
            parts.Add($"{result.MissingTextures:N0} with a texture that was not found (drawn grey; " +
                $"first: {result.MissingTextureNames.FirstOrDefault()})");
        if (result.Errors.Count > 0) parts.Add($"{result.Errors.Count:N0} failed (first: " +
            $"{result.Errors[0]})");
        if (result.OutOfMemory) parts.Add(OutOfMemoryHint);
        // Errors, missing textures or running out of memory make a warning; otherwise a cancelled
        // run is informational and a full run is a success.
        var severity = result.Errors.Count > 0 || result.MissingTextures > 0 || result.OutOfMemory
            ? ViewerMessageSeverity.Warning
            : result.Cancelled ? ViewerMessageSeverity.Informational : ViewerMessageSeverity.Success;
        InfoBar.Show(severity, string.Join(" · ", parts) + ".");
        UpdateFooter();

        // The message names only the first failure and the first missing texture; the full lists
        // go to the log.
        if (result.Errors.Count > 0)
            AppLog.Warn($"Clothing thumbnails of {what}: {result.Errors.Count} failed:\n" +
                string.Join("\n", result.Errors));
        if (result.MissingTextureNames.Count > 0)
            AppLog.Warn("Clothing thumbnails of " + what + ": textures not found:\n" +
                string.Join("\n", result.MissingTextureNames));
    }

    /// <summary>Every chosen configuration, one image each.</summary>
    internal async Task GenerateWeaponsAsync(WeaponShotOptions options,
        IReadOnlyList<WeaponShotJob> jobs)
    {
        // Without an assembler there is no weapon catalog, so nothing is done.
        if (_assembler is not { } assembler) return;
        // The exporter uses the same assembler as the preview, so built meshes are shared with it.
        var exporter = new WeaponShotExporter(assembler);
        var result = await RunGenerationAsync((p, ct) => exporter.RunAsync(jobs, options, p, ct));
        if (result is null) return;
        LastWeaponResult = result;
        CaptureGenerated(ThumbnailPage.Weapons, result.Written, result.Errors.Count,
            result.Cancelled, options.Format, options.Size);
        if (_closed) return;

        _outputFolders[ThumbnailPage.Weapons] = options.OutputFolder;
        var parts = new List<string> { StoppedPrefix(result.Cancelled, result.OutOfMemory) +
            $"{result.Written:N0} image{(result.Written == 1 ? "" : "s")} " +
            $"saved to {options.OutputFolder}" };
        if (result.Skipped > 0) parts.Add($"{result.Skipped:N0} already existed");
        // Besides the clothing counts, a weapon run reports placeholder models, tints the model
        // lacks, and components that could not be placed.
        if (result.Placeholders > 0) parts.Add($"{result.Placeholders:N0} left out that only have " +
            "a placeholder model in this game version");
        if (result.NoSuchTint > 0) parts.Add($"{result.NoSuchTint:N0} tint" +
            (result.NoSuchTint == 1 ? "" : "s") + " left out that the model does not have");
        if (result.Renamed > 0)
            parts.Add($"{result.Renamed:N0} renamed with “-2” … because the name pattern repeated");
        if (result.MissingTextures > 0)
            parts.Add($"{result.MissingTextures:N0} with a texture that was not found (drawn grey; " +
                $"first: {result.MissingTextureNames.FirstOrDefault()})");
        if (result.Warnings.Count > 0) parts.Add($"{result.Warnings.Count:N0} component" +
            (result.Warnings.Count == 1 ? "" : "s") + $" could not be placed (first: " +
            $"{result.Warnings[0]})");
        if (result.Errors.Count > 0) parts.Add($"{result.Errors.Count:N0} failed (first: " +
            $"{result.Errors[0]})");
        if (result.OutOfMemory) parts.Add(OutOfMemoryHint);
        // The same severity rule as for clothing; warnings about components alone do not turn it
        // into a warning.
        var severity = result.Errors.Count > 0 || result.MissingTextures > 0 || result.OutOfMemory
            ? ViewerMessageSeverity.Warning
            : result.Cancelled ? ViewerMessageSeverity.Informational : ViewerMessageSeverity.Success;
        InfoBar.Show(severity, string.Join(" · ", parts) + ".");
        UpdateFooter();

        if (result.Errors.Count > 0)
            AppLog.Warn($"Weapon thumbnails: {result.Errors.Count} failed:\n" +
                string.Join("\n", result.Errors));
        if (result.MissingTextureNames.Count > 0)
            AppLog.Warn("Weapon thumbnails: textures not found:\n" +
                string.Join("\n", result.MissingTextureNames));
        // Each list goes to the log in full, while the message names only the first item.
        if (result.Warnings.Count > 0)
            AppLog.Warn("Weapon thumbnails: components not placed:\n" +
                string.Join("\n", result.Warnings));
    }

    /// <summary>What to do when a run stopped because memory ran out.</summary>
    internal const string OutOfMemoryHint = "To make the rest, close other programs, turn off " +
        "“Faster” or choose a smaller size, then generate again with " +
        "“Skip images that already exist”";

    /// <summary>How the message of a run starts when it stopped early.</summary>
    private static string StoppedPrefix(bool cancelled, bool outOfMemory) => outOfMemory
        ? "Stopped because your PC ran out of memory: " : cancelled ? "Stopped: " : "";

    /// <summary>Records what a run of thumbnails was in the usage statistics, never the
    /// names of the game's files or of the peds and clothing made of them.</summary>
    private static void CaptureGenerated(ThumbnailPage page, int images, int failed,
        bool cancelled, PedShotFormat format, int size)
    {
        // A milestone counts only a run that wrote at least one image and was not cancelled.
        if (images > 0 && !cancelled) UserMilestones.Succeeded();
        // Only the page, the counts, the cancelled flag, the format and the size are recorded.
        UsageStatistics.Capture("thumbnails generated", new Dictionary<string, object?>
        {
            ["page"] = page.ToString().ToLowerInvariant(), ["images"] = images,
            ["failed"] = failed, ["cancelled"] = cancelled,
            ["format"] = format.ToString().ToLowerInvariant(), ["size"] = size,
        });
    }

    /// <summary>Runs a generation run behind the progress overlay, with an ETA once the
    /// first images are through, and explains a failure instead of dying silently.</summary>
    private async Task<T?> RunGenerationAsync<T>(
        Func<IProgress<PedShotProgress>, CancellationToken, Task<T>> run) where T : class
    {
        // The stopwatch starts before the overlay, and the time left is estimated from its elapsed
        // time.
        var watch = Stopwatch.StartNew();
        // Set for the whole run and reset in the finally block, so `ConfirmClose` asks only while
        // images are being made.
        _exporting = true;
        try
        {
            return await RunBusyAsync("Generating thumbnails",
                async (text, ct) =>
                {
                    // A generation run shows real progress; the finally block below returns the
                    // bar to indeterminate for the scans that follow.
                    BusyProgress.IsIndeterminate = false;
                    BusyProgress.Value = 0;
                    var progress = new Progress<PedShotProgress>(p =>
                    {
                        // Progress reports are posted to the UI thread and can arrive after the
                        // overlay is hidden; those are ignored.
                        if (!IsBusy) return;
                        // A maximum of at least 1 keeps the bar valid when the total is 0.
                        BusyProgress.Maximum = Math.Max(1, p.Total);
                        BusyProgress.Value = p.Done;
                        string eta = "";
                        // The time left is estimated only after 8 images and before the last one,
                        // as elapsed ÷ done × (total − done). For example, 8 done in 40 s out of
                        // 100 gives 460 s, shown as about 8 min.
                        if (p.Done >= 8 && p.Done < p.Total)
                        {
                            var remaining = TimeSpan.FromSeconds(
                                watch.Elapsed.TotalSeconds / p.Done * (p.Total - p.Done));
                            eta = remaining.TotalMinutes >= 1
                                ? $" · about {Math.Ceiling(remaining.TotalMinutes):0} min left"
                                : " · less than a minute left";
                        }
                        // The second line names the file being made, when the report has one.
                        text.Report($"{p.Done:N0} of {p.Total:N0}{eta}" +
                            (p.Current.Length > 0 ? "\n" + p.Current : ""));
                    });
                    // Cancellation gives null and any other failure is shown, then also gives
                    // null, so callers only need to check for null.
                    try { return await run(progress, ct); }
                    finally { BusyProgress.IsIndeterminate = true; }
                });
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            if (!_closed)
                InfoBar.Show(ViewerMessageSeverity.Error, "Generating the thumbnails failed: " +
                    ViewerUtil.Describe(ex));
            return null;
        }
        finally { _exporting = false; }
    }

    /// <summary>
    /// Runs work behind the progress overlay, with a cancel button.
    /// </summary>
    private async Task<T> RunBusyAsync<T>(string title,
        Func<IProgress<string>, CancellationToken, Task<T>> work)
    {
        // Each busy run gets a new source linked to the window's token, so both Cancel and closing
        // the window stop it.
        _busyCts?.Dispose();
        _busyCts = CancellationTokenSource.CreateLinkedTokenSource(_windowCts.Token);
        // The local copy tells this run apart from any run started after it.
        var cts = _busyCts;
        BusyTitle.Text = title;
        BusyText.Text = "";
        BusyCancelButton.IsEnabled = true;
        BusyOverlay.Visibility = Visibility.Visible;
        UpdateFooter();
        var text = new Progress<string>(t =>
        {
            // Only the newest run writes progress text, so a late report from an older run cannot
            // overwrite it.
            if (ReferenceEquals(cts, _busyCts)) BusyText.Text = t;
        });
        try { return await work(text, cts.Token); }
        finally
        {
            // Only the newest run hides the overlay, so an older run that ends late cannot reveal
            // the controls while a newer one is still working.
            if (ReferenceEquals(cts, _busyCts))
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
                UpdateFooter();
            }
        }
    }

    /// <summary>
    /// Requests cancellation and disables the button; the overlay stays until the work itself
    /// returns.
    /// </summary>
    private void OnBusyCancelClick(object _, RoutedEventArgs e)
    {
        _busyCts?.Cancel();
        BusyCancelButton.IsEnabled = false;
        BusyText.Text = "Cancelling…";
    }

    private void ReportUnexpected(Exception ex)
    {
        // After closing there is no window to report in, so the error is dropped.
        if (_closed) return;
        InfoBar.Show(ViewerMessageSeverity.Error, "Unexpected error: " + ViewerUtil.Describe(ex));
    }

    // -------------------------------------------------------------------------
    // Closing
    // -------------------------------------------------------------------------

    /// <summary>
    /// Asks to stop the thumbnails being generated, before the window closes. Closing cancels
    /// the run at the next image; the files already written stay.
    /// </summary>
    internal bool ConfirmClose()
    {
        // Asks only during a generation run; scans and loads close without a question, and so does
        // a close already confirmed.
        if (_closeConfirmed || _closed || !_exporting) return true;
        // A test gets the same text and returns the answer in place of the dialog.
        if (ConfirmCloseOverride is { } test)
            return test("Thumbnails are still being generated; closing stops it. The images saved " +
                "so far are kept, and “Skip images that already exist” continues where it stopped." +
                "\n\nClose the Thumbnail Generator anyway?");
        // The window may be minimised or behind others: bring it forward before asking, so
        // the question is not asked out of sight.
        if (IsVisible)
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
        // The dialog belongs to this window when it is visible, else to the owner; index 0 is the
        // first button, "Stop and close".
        return MessageDialog.Show(IsVisible ? this : Owner,
            "Stop generating thumbnails?",
            "Thumbnails are still being generated; closing stops it. The images saved so far are " +
            "kept, and “Skip images that already exist” continues where it stopped.\n\n" +
            "Close the Thumbnail Generator anyway?",
            MessageKind.Warning, "Stop and close", "Cancel") == 0;
    }

    internal void CloseWithoutPrompt()
    {
        // Marks the close as confirmed, so `OnClosing` does not ask.
        _closeConfirmed = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The base handlers run first; if one of them cancels the close, there is no question.
        base.OnClosing(e);
        if (!e.Cancel && !_closeConfirmed)
        {
            // Once the close is confirmed, later closing attempts do not ask again.
            if (ConfirmClose()) _closeConfirmed = true;
            else e.Cancel = true;
        }
        // The owner window comes forward again once this one is gone.
        if (!e.Cancel) ViewerUtil.ActivateOwnerOnClose(this);
    }

    private void OnClosed(object? _, EventArgs e)
    {
        // Set first, so every continuation still pending sees the window as closed before the
        // resources below go away.
        _closed = true;
        try
        {
            // Cancelling the window token stops busy runs and preview draws. Then the preview, the
            // pool, the assembler and the dictionary cache are freed; exceptions while closing are
            // ignored.
            _windowCts.Cancel();
            Preview.Stop();
            _previewPool?.Dispose();
            _assembler?.Dispose();
            _dictionaries.Dispose();
        }
        catch (Exception) { }
    }
}
