using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.App.Viewers;
using RPFView.Meta;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.ViewModels;

/// <summary>
/// Top-level view model: the directory tree, the folder listing, search, preview, conversion,
/// extraction, rename, keys and the game index.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Editable path shown in the address box.</summary>
    [ObservableProperty] public partial string AddressText { get; set; } = "";

    /// <summary>True while the user is editing the address text, so refreshes don't overwrite it.</summary>
    [ObservableProperty] public partial bool IsAddressEditing { get; set; }

    /// <summary>The listing's focused item.</summary>
    [ObservableProperty] public partial EntryItemViewModel? SelectedItem { get; set; }

    /// <summary>The treeview selection.</summary>
    [ObservableProperty] public partial TreeNodeViewModel? SelectedTreeNode { get; set; }

    /// <summary>Whether edits are permitted.</summary>
    public bool EditMode
    {
        get => _editAccess.EditMode;
        set => _editAccess.EditMode = value;
    }

    [ObservableProperty] public partial bool IsNavigating { get; private set; }
    [ObservableProperty] public partial string? ListMessage { get; private set; }
    [ObservableProperty] public partial bool ListMessageIsError { get; private set; }

    /// <summary>Keys/setup card and its actions.</summary>
    [ObservableProperty] public partial string? BannerText { get; private set; }
    [ObservableProperty] public partial bool BannerNeedsKeys { get; private set; }

    /// <summary>Bottom status bar and tooltip text.</summary>
    [ObservableProperty] public partial string? StatusText { get; private set; }
    [ObservableProperty] public partial bool StatusIsError { get; private set; }
    [ObservableProperty] public partial string? LocationStatus { get; private set; }
    [ObservableProperty] public partial string? SelectionStatus { get; private set; }
    [ObservableProperty] public partial string? DirtyStatus { get; private set; }

    /// <summary>Drives the Save As / Reload / Close commands and the title bar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle), nameof(ShowSaveCommands))]
    public partial bool HasUnsavedChanges { get; private set; }

    /// <summary>Save As / Reload / Close: edit surfaces only (Edit mode or unsaved changes).</summary>
    public bool ShowSaveCommands => EditMode || HasUnsavedChanges;

    /// <summary>Large-icon view of the listing; kept in the settings.</summary>
    public bool IsLargeIconView
    {
        get => _settings.Current.LargeIconView;
        set
        {
            // An unchanged value returns early, so no settings write or notifications happen.
            if (_settings.Current.LargeIconView == value) return;
            _settings.Current.LargeIconView = value;
            OnPropertyChanged(nameof(IsLargeIconView));
            // IsDetailsView is derived from this value, so both are raised.
            OnPropertyChanged(nameof(IsDetailsView));
        }
    }

    /// <summary>Details view: the inverse of the large-icon view.</summary>
    public bool IsDetailsView
    {
        get => !IsLargeIconView;
        set => IsLargeIconView = !value;
    }

    /// <summary>Ask for an entry's thumbnail; the results are raised on the UI thread.</summary>
    public void RequestThumbnail(EntryItemViewModel item) => (_thumbnails ??= new FileThumbnails(
        (path, max) => _sessions.ReadFile(path, max),
        SynchronizationContext.Current)).Request(item);

    /// <summary>A new listing is about to replace the items: forget the old ones.</summary>
    public void CancelThumbnailRequests() => _thumbnails?.CancelPending();

    [RelayCommand]
    private void ShowDetailsView() => IsLargeIconView = false;

    [RelayCommand]
    private void ShowLargeIconView() => IsLargeIconView = true;

    /// <summary>
    /// Whether the preview pane is shown. Hiding it first asks whether unsaved preview
    /// edits may be discarded.
    /// </summary>
    public bool ShowPreviewPane
    {
        get => _showPreviewPane;
        set
        {
            if (_showPreviewPane == value) return;
            // Ask before touching the field. If the user keeps the edits, the field stays as it
            // was and the pane remains visible.
            if (!value && !Preview.ConfirmDiscardEdits())
            {
                OnPropertyChanged(nameof(ShowPreviewPane)); // keep the checkbox in sync
                return;
            }
            _showPreviewPane = value;
            OnPropertyChanged(nameof(ShowPreviewPane));
            OnShowPreviewPaneChanged(value);
        }
    }

    /// <summary>True while neither the game folder nor any location is open — show empty-state card.</summary>
    [ObservableProperty] public partial bool NeedsSetup { get; private set; }

    /// <summary>
    /// Title bar text: the current location, an edited mark for unsaved changes, and an
    /// "Edit mode" note while edits are permitted.
    /// </summary>
    public string WindowTitle
    {
        get
        {
            // For example, "update.rpf • – RPFView [Edit mode]" with unsaved changes in Edit mode,
            // or just "RPFView" with nothing open.
            string? location = CurrentPath != null ? VirtualPaths.GetName(CurrentPath) : null;
            string mark = HasUnsavedChanges ? " •" : string.Empty;
            string editMode = EditMode ? " [Edit mode]" : string.Empty;
            return location != null ? $"{location}{mark} – RPFView{editMode}" : $"RPFView{editMode}";
        }
    }

    public bool IsArchiveLocation => CurrentLocation?.IsArchive == true;

    public bool CanGoUp => CurrentPath != null && VirtualPaths.GetParent(CurrentPath) != null;

    private string GameRootName => _settings.Current.ActiveGame switch
    {
        GameEdition.RedDeadRedemption2 => "Red Dead Redemption 2",
        GameEdition.GtaIV => "Grand Theft Auto IV",
        _ => "Grand Theft Auto V",
    };

    /// <summary>The validated game folder, or <c>null</c> before it is known.</summary>
    public string? GameFolder
    {
        get
        {
            // The folder is validated on every read. An invalid saved folder reads as null, the
            // same as an unknown one.
            var check = GameFolderLocator.Validate(_settings.Current.ActiveGameFolder, _settings.Current.ActiveGame);
            return check is { IsValid: true } ? check.Folder : null;
        }
    }

    /// <summary>The listing's current selection.</summary>
    public IReadOnlyList<EntryItemViewModel> SelectedItems => _selectedItems;

    /// <summary>Selection requested from tree.</summary>
    public event EventHandler<IReadOnlyList<EntryItemViewModel>>? SelectionRequested;
    /// <summary>Rename requested event.</summary>
    public event EventHandler? RenameRequested;
    /// <summary>Search shortcut.</summary>
    public event EventHandler? FocusSearchRequested;
    /// <summary>Window closing event.</summary>
    public event EventHandler? CloseRequested;

    public async Task InitializeAsync(IReadOnlyList<string> args)
    {
        // The flag is set before the first await, so a second call made while startup is still
        // awaiting returns at once instead of running startup twice.
        if (_initialized) return;
        _initialized = true;
        CountLaunch();

        // First run of the app (no game choice saved yet): let the user choose the game
        // before anything else — detection, keys and the first navigation follow the choice.
        if (!_settings.Current.SelectedGame.HasValue && !await ChooseFirstGameAsync())
        {
            return; // window closed without a choice: nothing to open
        }

        // This is not awaited, so startup goes on while hash names load. Failures are logged
        // inside and never reach this method.
        _ = LoadHashNamesAsync();
        await Task.Run(() => NameDictionaryService.LoadRdr2Names(AppPaths.Rdr2NamesFile));

        // Detection has to finish before BuildRootNodes, which only adds the game root when
        // GameFolder is known.
        await DetectGameFolderIfMissingAsync();
        BuildRootNodes();

        SetStatus("Loading keys…");

        // Just load Keys
        var keysTask = Keys.TryLoadAtStartupAsync(GameFolder, _settings.Current.KeyFolderOverride);

        var studioModels = ParseStudioArguments(args);
        string? startPath = args.FirstOrDefault(a =>
                                !string.IsNullOrWhiteSpace(a) && Path.IsPathFullyQualified(a))
                            ?? GameFolder;

        if (startPath != null)
        {
            // An archive cannot be opened without keys, so wait for them only in this case. A
            // plain folder navigates right away.
            if (ArchiveSessionManager.IsArchivePath(startPath))
            {
                await keysTask;
            }
            IsSearchActive = false;
            await NavigateAsync(startPath);
        }

        // The empty-state card is decided only after the first navigation has had its chance to
        // set CurrentLocation.
        _startupNavigationDone = true;
        UpdateSetupState();

        bool ready = await keysTask;
        // Nothing was opened, for example when navigation failed before keys were ready, so try
        // the game folder once now that keys are loaded.
        if (CurrentPath == null && ready && GameFolder != null)
        {
            IsSearchActive = false;
            await NavigateAsync(GameFolder);
        }

        ShowKeyStatus(force: true);

        if (studioModels.Count > 0)
            RequestDrawableStudio(studioModels, addToOpenStudio: false, source: "command line");

        // On first run the keys dialog takes the place of the index build. Otherwise the index
        // starts only when keys loaded.
        if (!_settings.Current.FirstRunCompleted) ShowKeysDialog(isFirstRun: true);
        else if (ready) StartIndexIfEnabled();

        ShowFeedbackNotice = IsFeedbackNoticeDue(_settings.Current, CanSendFeedback);
        ShowGuideTips = _settings.Current.GuideTipsPending;
        // Removing the handler before adding it keeps it attached at most once.
        UserMilestones.Changed -= OnMilestonesChanged;
        UserMilestones.Changed += OnMilestonesChanged;
        ShowRatePromptIfDue();
    }

    /// <summary>
    /// First run of the app: the user picks the game. Closing the picker without a choice
    /// returns <c>false</c>; if the picker cannot be shown, GTA V Legacy is used.
    /// </summary>
    private async Task<bool> ChooseFirstGameAsync()
    {
        SetStatus("Choose the game to open.");
        GameEdition? picked;
        try
        {
            picked = await _dialogs.PickGameAsync(null, _settings.Current.GameFolder, canCancel: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Error("The game picker could not be shown; opening GTA V Legacy.", ex);
            CrashReporting.Capture(ex, "game picker");
            picked = GameEdition.GtaVLegacy;
        }
        // A null result means the picker was closed without a choice.
        if (picked is not GameEdition edition)
        {
            AppLog.Info("The window was closed before a game was chosen.");
            UsageStatistics.Capture("game picker closed", new Dictionary<string, object> { ["source"] = "startup" });
            return false;
        }
        SetGame(edition);
        AppLog.Info($"Game chosen: {edition}.");
        UsageStatistics.Capture("game chosen", new Dictionary<string, object>
        {
            ["game"] = UsageStatistics.GameId(edition),
            ["previous_game"] = "none",
            ["source"] = "startup",
        });
        return true;
    }

    /// <summary>Auto detection if no game folder.</summary>
    private async Task DetectGameFolderIfMissingAsync()
    {
        if (GameFolder != null) return;

        var edition = _settings.Current.ActiveGame;
        SetStatus($"Looking for {GameEditions.DisplayName(edition)}…");
        string? found = await Task.Run(() =>
        {
            try
            {
                return GameFolderLocator.AutoDetect(new GameFolderDetectionOptions { Edition = edition });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Warn("Game folder detection failed.", ex);
                return null;
            }
        });
        // The active game may have changed while detection ran. A result for an edition that is no
        // longer active is neither reported nor saved.
        if (_settings.Current.ActiveGame == edition)
            UsageStatistics.OnboardingStep("game_detected", found != null);
        if (found != null && _settings.Current.ActiveGame == edition)
        {
            _settings.Current.ActiveGameFolder = found;
            _settings.Save();
            SetStatus($"Found {GameEditions.DisplayName(edition)} in {found}");
        }
    }

    /// <summary>
    /// The paths after --studio (or /studio): only fully qualified paths of drawable model
    /// files are kept, in order.
    /// </summary>
    internal static IReadOnlyList<string> ParseStudioArguments(IReadOnlyList<string> args)
    {
        // Only the first --studio or /studio counts, compared case-insensitively. For example,
        // ["a.rpf", "--studio", "C:\m.ydr", "rel.ydr"] gives ["C:\m.ydr"] if
        // FileTypes.IsDrawableModel accepts it. Relative paths are dropped.
        int index = -1;
        for (int i = 0; i < args.Count; i++)
            if (string.Equals(args[i], "--studio", StringComparison.OrdinalIgnoreCase)
                || string.Equals(args[i], "/studio", StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        // With no flag there are no studio models, even if drawable paths are present.
        if (index < 0) return Array.Empty<string>();

        return args.Skip(index + 1)
            .Where(a => !string.IsNullOrWhiteSpace(a) && Path.IsPathFullyQualified(a) && FileTypes.IsDrawableModel(a))
            .ToList();
    }

    private async Task LoadHashNamesAsync()
    {
        await Task.Run(() =>
        {
            try
            {
                // Each load has its own try, so a failure in the built-in names does not stop the
                // user file from loading.
                LoadBuiltInMetaNames();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Info("Built-in meta names unavailable: " + ex.Message);
            }
            try
            {
                int count = LoadHashNamesFile();
                AppLog.Info($"Loaded {count:N0} hash names from {AppPaths.HashNamesFile}.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // a user-provided file, allowed to be broken
                AppLog.Warn("hashnames.txt could not be loaded.", ex);
            }
        });
    }

    /// <summary>
    /// Not inlined, so a failure to load MetaNames surfaces when this method is called inside the
    /// try, not when the caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadBuiltInMetaNames() => MetaNames.EnsureBuiltInNamesLoaded();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int LoadHashNamesFile() => MetaNames.LoadFile(AppPaths.HashNamesFile);

    /// <summary>The empty-state card shows only when neither the game folder nor any archive is open.</summary>
    private void UpdateSetupState() => NeedsSetup = GameFolder == null && CurrentLocation == null;

    /// <summary>Start the game index if enabled. Skipped while it is already building or cancelling.</summary>
    private void StartIndexIfEnabled()
    {
        // The index needs a valid game folder and NG keys. Without either, nothing starts.
        if (!_settings.Current.BuildIndexOnStartup || GameFolder == null || !Keys.HasNgKeys) return;
        // This avoids a second concurrent build while one is running or still winding down.
        if (Index.State is IndexState.Building or IndexState.Cancelling) return;
        _ = Index.BuildAsync(GameFolder, Keys.EffectiveKeys, Keys.Rdr2Keys, Keys.Gta4Key);
    }

    private Task<IReadOnlyList<ItemInfo>> LoadTreeChildrenAsync(string path, CancellationToken ct) =>
        _sessions.LoadContainersAsync(path, ct);

    /// <summary>Rebuild the single game-folder root; keep any open-archive roots.</summary>
    private void BuildRootNodes()
    {
        // Archive roots are collected before Clear so they survive the rebuild of the game root.
        var archiveRoots = RootNodes.Where(n => n.Kind == TreeNodeKind.Archive).ToList();
        RootNodes.Clear();
        if (GameFolder != null)
        {
            var game = new TreeNodeViewModel(GameRootName, GameFolder, TreeNodeKind.GameRoot, LoadTreeChildrenAsync);
            RootNodes.Add(game);
            // The game root is expanded only after it is in the collection, so its children load
            // as a visible root.
            game.IsExpanded = true;
        }

        // Archive roots inside the new game folder are dropped, since the game root already
        // reaches them. With game folder C:\Game, a root C:\Game\x.rpf goes and D:\y.rpf stays.
        foreach (var archive in archiveRoots.Where(n => GameFolder == null
                                                        || !VirtualPaths.IsUnder(n.VirtualPath, GameFolder)))
            RootNodes.Add(archive);
    }

    /// <summary>
    /// Add an archive as a root (only if no existing root already covers it). Children load
    /// lazily like any other directory node.
    /// </summary>
    private void EnsureRootForArchive(string archiveFilePath)
    {
        // If any existing root already covers the path, no second root is added for the same
        // archive.
        if (RootNodes.Any(r => VirtualPaths.IsUnder(archiveFilePath, r.VirtualPath))) return;
        RootNodes.Add(new TreeNodeViewModel(VirtualPaths.GetName(archiveFilePath), archiveFilePath,
            TreeNodeKind.Archive, LoadTreeChildrenAsync));
    }

    /// <summary>The window brings this node into view (tree scrolls to the selection).</summary>
    public event EventHandler<TreeNodeViewModel>? TreeNodeRevealRequested;

    /// <summary>Second activation of the selected node: open its folder in the list.</summary>
    public void ActivateTreeNode(TreeNodeViewModel node)
    {
        // Placeholder nodes stand in for children that are not loaded yet and cannot be activated.
        if (node.IsPlaceholder)
            return;
        // The first activation only selects the node. A second activation of the already selected
        // node opens it.
        if (!ReferenceEquals(SelectedTreeNode, node))
        {
            // Other selections are cleared before SelectedTreeNode changes, so at most one loaded
            // node is selected when change handlers run.
            SelectTreeNodeOnly(node);
            SelectedTreeNode = node;
        }
        else if (!VirtualPaths.AreEqual(node.VirtualPath, CurrentPath))
        {
            // Navigation is not awaited. Activating the folder that is already listed does
            // nothing.
            IsSearchActive = false;
            _ = NavigateAsync(node.VirtualPath);
        }
    }

    /// <summary>Model as the single selection source: every loaded node but the selected one resets.</summary>
    private void SelectTreeNodeOnly(TreeNodeViewModel keep)
    {
        // Only loaded children are visited. Nodes that were never loaded have not been created, so
        // there is nothing in them to clear.
        void Clear(IEnumerable<TreeNodeViewModel> nodes)
        {
            foreach (var n in nodes)
            {
                if (n.IsPlaceholder) continue;
                if (n.IsSelected && !ReferenceEquals(n, keep))
                    n.IsSelected = false;
                if (n.IsLoaded)
                    Clear(n.Children);
            }
        }
        Clear(RootNodes);
        // This is set last so that the clearing pass above cannot undo it.
        keep.IsSelected = true;
    }
}
