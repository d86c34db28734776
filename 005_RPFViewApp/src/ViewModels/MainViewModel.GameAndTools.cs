/*
 * Wires the main window's game-specific and tool commands: the thumbnail generator and Drawable
 * Studio opened through events for a host, the keys and settings dialogs, switching game edition,
 * rebuilding the search index, building name dictionaries and the RDR2 texture index, feedback,
 * and the texture optimizer. Changes of game folder converge on OnGameFolderChangedAsync, which
 * resets favorites, the index and the root nodes, navigates to the folder, tries to load keys and
 * then starts an index build. Name building depends on Index.Index being ready. For IsRdr2Game, a
 * run that names files reopens archives so the names appear, then rebuilds the index. Shared state
 * includes _settings.Current, Keys, Index and the _autoNameBuildStarted and _rdr2TextureIndexBusy
 * flags.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.App.Viewers;
using RPFView.App.Viewers.Thumbnails;

namespace RPFView.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The two guards below stop with an error when the folder or NG keys are missing, so this
    /// command never opens the generator in the empty state that RequestThumbnailGenerator would
    /// otherwise allow.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenWeaponThumbnails))]
    private void OpenWeaponThumbnails()
    {
        if (GameFolder == null) { SetStatus("Set the game folder first (Tools → Game folder & keys).", isError: true); return; }
        if (!Keys.HasNgKeys) { SetStatus("Keys are not set up yet – open Tools → Game folder & keys to set them up once.", isError: true); return; }

        RequestThumbnailGenerator(ThumbnailPage.Weapons, folder: null);
    }

    /// <summary>
    /// Raises ThumbnailGeneratorRequested for a host to handle. With no subscriber, the request is
    /// reported as an error status and no usage event is captured.
    /// </summary>
    private void RequestThumbnailGenerator(ThumbnailPage page, string? folder)
    {
        if (ThumbnailGeneratorRequested == null)
        {
            SetStatus("The Thumbnail Generator is not available.", isError: true);
            return;
        }

        // Game data is passed only when both a folder and NG keys exist, so a partial setup opens
        // the generator with nulls rather than with a folder it cannot decrypt. Example: folder
        // set but HasNgKeys false gives ready false, so the folder and all three key arguments are
        // null.
        var ready = GameFolder != null && Keys.HasNgKeys;
        ThumbnailGeneratorRequested(this, new ThumbnailGeneratorRequest(
            page,
            ready ? GameFolder : null,
            ready ? Keys.EffectiveKeys : null,
            folder,
            ready && IsGta4Game ? Keys.Gta4Key : null,
            ready && IsRdr2Game ? Keys.Rdr2Keys : null,
            IsRdr2Game ? () => _services.Textures.Rdr2Index : null));
        // The page name is lowercased for the statistic, so Weapons is sent as "weapons".
        UsageStatistics.Capture("thumbnail generator opened",
            new Dictionary<string, object?> { ["page"] = page.ToString().ToLowerInvariant() });
    }

    /// <summary>
    /// The single path from the preview is wrapped in a one-element collection and opens a new
    /// studio instead of adding to an open one.
    /// </summary>
    private void OnPreviewOpenInDrawableStudioRequested(object? sender, string virtualPath)
    {
        RequestDrawableStudio([virtualPath], addToOpenStudio: false, source: "preview");
    }

    /// <summary>
    /// Follows the same pattern as RequestThumbnailGenerator: no subscriber means an error status
    /// and no usage event. Otherwise the event carries the model paths, and the statistic records
    /// only their count.
    /// </summary>
    private void RequestDrawableStudio(IReadOnlyList<string> models, bool addToOpenStudio, string source)
    {
        if (DrawableStudioRequested == null)
        {
            SetStatus("Drawable Studio is not available.", isError: true);
            return;
        }

        DrawableStudioRequested(this, new DrawableStudioRequest(models, addToOpenStudio));
        UsageStatistics.Capture("drawable studio opened",
            new Dictionary<string, object?> { ["source"] = source, ["models"] = models.Count });
    }

    [RelayCommand]
    private void ShowKeys()
    {
        ShowKeysDialog(isFirstRun: false);
    }

    /// <summary>
    /// The checks below read vm after ShowKeysDialog returns, so they see the folder and keys as
    /// the dialog left them.
    /// </summary>
    private void ShowKeysDialog(bool isFirstRun)
    {
        var vm = new KeysDialogViewModel(Keys, _settings, _dialogs, isFirstRun);
        _dialogs.ShowKeysDialog(vm);
        ShowKeyStatus(force: true);
        // A folder change takes the full reset path, which loads keys and starts the index on its
        // own. The index is started directly only when the folder is unchanged and keys exist. The
        // task is discarded, so UpdateSetupState below can run before navigation finishes.
        if (vm.GameFolderChanged)
        {
            _ = OnGameFolderChangedAsync();
        }
        else if (Keys.HasNgKeys)
        {
            StartIndexIfEnabled();
        }

        UpdateSetupState();
    }

    /// <summary>
    /// Order matters: favorites, the index and the tree are reset first, and keys are tried only
    /// after navigating. This way the final index build uses keys for the new folder. With a null
    /// folder, only the reset steps run.
    /// </summary>
    private async Task OnGameFolderChangedAsync()
    {
        RefreshFavorites();
        Index.Reset();
        BuildRootNodes();
        UpdateSetupState();
        var folder = GameFolder;
        if (folder != null)
        {
            await NavigateAsync(folder).ConfigureAwait(true);
            if (!Keys.HasNgKeys)
            {
                await Keys.TryLoadAtStartupAsync(folder, _settings.Current.KeyFolderOverride).ConfigureAwait(true);
                // KeysChanged is not raised when no keys were found, so the load's status is shown here.
                ShowKeyStatus(force: false);
            }

            if (Keys.HasNgKeys)
            {
                // The build's task is not awaited, so indexing continues after this method
                // returns.
                Index.BuildAsync(folder, Keys.EffectiveKeys, Keys.Rdr2Keys, Keys.Gta4Key);
            }
        }
    }

    [RelayCommand]
    private async Task ShowSettingsAsync()
    {
        // The dialog receives a callback for checking updates, so it can start a check while it is
        // open.
        var vm = new SettingsViewModel(_settings.Current, _dialogs, Updates, () => CheckForUpdatesCoreAsync(false));
        // A false result discards the dialog's edits; nothing is applied, saved or logged.
        if (!_dialogs.ShowSettings(vm))
        {
            return;
        }

        // The old folder, the old key folder and a settings snapshot are taken before ApplyTo, so
        // the comparisons below can tell what the dialog changed.
        var oldFolder = GameFolder;
        var oldKeyFolder = _settings.Current.KeyFolderOverride;
        var before = SettingsStatistics.Snapshot(_settings.Current);
        vm.ApplyTo(_settings.Current);
        _settings.Save();
        _services.ApplyTheme(_settings.Current.Theme);
        Updates.Refresh();
        // Crash reports and usage statistics stay enabled while Updates.RequiresDiagnostics is
        // true, even if the user switched them off.
        CrashReporting.SetEnabled(_settings.Current.SendCrashReports || Updates.RequiresDiagnostics);
        UsageStatistics.SetEnabled(_settings.Current.SendUsageStatistics || Updates.RequiresDiagnostics);
        // A null result means no tracked setting differs between the snapshots, so no event is
        // sent.
        var changes = SettingsStatistics.Changes(before, SettingsStatistics.Snapshot(_settings.Current));
        if (changes != null)
        {
            UsageStatistics.Capture("settings changed", changes);
        }

        // The update check's task is discarded, so saving continues without waiting for it.
        if (vm.UpdateChannelChanged && Updates.CanCheck)
        {
            AppLog.Info($"Update channel changed to {UpdateChannels.DisplayName(Updates.Channel)}.");
            _ = Updates.CheckAsync(manual: false);
        }

        // A folder change already reloads keys inside OnGameFolderChangedAsync, so the key-folder
        // comparison runs only when the folder stayed the same. That comparison ignores case, so
        // changing only letter case does not reload keys.
        if (!VirtualPaths.AreEqual(oldFolder, GameFolder))
        {
            await OnGameFolderChangedAsync().ConfigureAwait(true);
        }
        else if (!string.Equals(oldKeyFolder, _settings.Current.KeyFolderOverride, StringComparison.OrdinalIgnoreCase))
        {
            await Keys.TryLoadAtStartupAsync(GameFolder, _settings.Current.KeyFolderOverride).ConfigureAwait(true);
        }

        SetStatus("Settings saved.");
    }

    /// <summary>
    /// These edition flags are computed from _settings.Current.ActiveGame on each read, which is
    /// why SetGame raises their change notifications explicitly.
    /// </summary>
    public bool IsRdr2Game => GameEditions.IsRdr2(_settings.Current.ActiveGame);

    public bool IsGta4Game => GameEditions.IsGta4(_settings.Current.ActiveGame);

    public bool IsGtaVGame => GameEditions.IsGtaV(_settings.Current.ActiveGame);

    public bool SupportsDrawableStudio => IsGtaVGame || IsRdr2Game;

    public bool SupportsThumbnails => IsGtaVGame || IsGta4Game || IsRdr2Game;

    public bool SupportsWeaponThumbnails => IsGtaVGame || IsGta4Game;

    /// <summary>
    /// Reads SelectedGame, which can be null before a game is chosen, while the edition flags above
    /// read ActiveGame.
    /// </summary>
    public string SelectedGameName => _settings.Current.SelectedGame is { } game
        ? GameEditions.DisplayName(game) : "No game chosen";

    public bool IsSelectedGameBeta => _settings.Current.SelectedGame is { } game && GameEditions.IsBeta(game);

    public string SelectedGameToolTip => IsSelectedGameBeta
        ? "Switch game\n\n" + GameEditions.BetaNoteOf(_settings.Current.ActiveGame)
        : "Switch game";

    [RelayCommand]
    private async Task SwitchGameAsync()
    {
        var current = _settings.Current.SelectedGame;
        var chosen = await _dialogs.PickGameAsync(current, _settings.Current.GameFolder).ConfigureAwait(true);
        // Cancelling (null) or picking the same edition returns before anything is saved, reset or
        // logged.
        if (chosen == null || chosen == current)
        {
            return;
        }

        SetGame(chosen.Value);
        AppLog.Info($"Game switched to {chosen.Value}.");

        // Detection runs first so that the reset and navigation use the new edition's folder. The
        // reset runs even when the folder did not change, because the edition did.
        await DetectGameFolderIfMissingAsync().ConfigureAwait(true);
        await OnGameFolderChangedAsync().ConfigureAwait(true);
        // folder_found is read after detection and the reset, so it reports whether the new
        // edition ended up with a folder.
        UsageStatistics.Capture("game chosen", new Dictionary<string, object?>
        {
            ["game"] = UsageStatistics.GameId(chosen.Value),
            ["previous_game"] = current is { } previous ? UsageStatistics.GameId(previous) : "none",
            ["source"] = "switch",
            ["folder_found"] = GameFolder != null,
        });
        SetStatus(GameFolder == null
            ? $"Switched to {GameEditions.DisplayName(chosen.Value)}. Select its folder in Tools → Game folder & keys."
            : $"Switched to {GameEditions.DisplayName(chosen.Value)}.");
    }

    /// <summary>
    /// Saves the choice, points Keys at the new edition and clears the RDR2 texture index held by
    /// the texture service. It then raises change notifications for the edition-dependent
    /// properties and command guards listed, so bindings and CanExecute are re-read. A new property
    /// or command that depends on the edition must be added to these lists.
    /// </summary>
    private void SetGame(GameEdition game)
    {
        _settings.Current.SelectedGame = game;
        _settings.Save();
        Keys.SetGame(game);
        _services.Textures.SetRdr2Index(null);
        OnPropertyChanged(nameof(SelectedGameName));
        OnPropertyChanged(nameof(IsSelectedGameBeta));
        OnPropertyChanged(nameof(SelectedGameToolTip));
        OnPropertyChanged(nameof(IsRdr2Game));
        OnPropertyChanged(nameof(IsGta4Game));
        OnPropertyChanged(nameof(IsGtaVGame));
        OnPropertyChanged(nameof(SupportsThumbnails));
        OnPropertyChanged(nameof(SupportsWeaponThumbnails));
        OnPropertyChanged(nameof(SupportsDrawableStudio));
        OnPropertyChanged(nameof(GuideTips));
        OnPropertyChanged(nameof(CanOptimizeSelection));
        OnPropertyChanged(nameof(IsModelSelected));
        OpenAllClothingStudioCommand.NotifyCanExecuteChanged();
        OpenWeaponStudioCommand.NotifyCanExecuteChanged();
        OpenWeaponThumbnailsCommand.NotifyCanExecuteChanged();
        OpenInDrawableStudioCommand.NotifyCanExecuteChanged();
        BuildNameDictionaryCommand.NotifyCanExecuteChanged();
        OptimizeTexturesCommand.NotifyCanExecuteChanged();
    }

    private bool CanRebuildIndex()
    {
        // The Building check blocks a second rebuild from starting while one is in progress.
        return GameFolder != null && Index.State != IndexState.Building;
    }

    [RelayCommand(CanExecute = nameof(CanRebuildIndex))]
    private async Task RebuildIndexAsync()
    {
        var folder = GameFolder;
        if (folder == null)
        {
            return;
        }

        // Without NG keys, the user must confirm first; declining ends the command before the
        // statistic is captured.
        if (!Keys.HasNgKeys &&
            !_dialogs.Confirm("Rebuild search index",
                "No NG keys are loaded, so encrypted game archives will be skipped. Continue anyway?",
                "Continue", "Cancel"))
        {
            return;
        }

        UsageStatistics.Capture("search index rebuilt", new Dictionary<string, object?> { ["keys_loaded"] = Keys.HasNgKeys });
        // Unlike the background builds elsewhere in this file, this build is awaited, so command
        // states are refreshed only after it finishes.
        await Index.BuildAsync(folder, Keys.EffectiveKeys, Keys.Rdr2Keys, Keys.Gta4Key).ConfigureAwait(true);
        RefreshCommandStates();
    }

    /// <summary>
    /// Disabled for IsGta4Game, which both build methods below also skip or refuse.
    /// </summary>
    private bool CanBuildNameDictionary()
    {
        return GameFolder != null && !IsGta4Game;
    }

    /// <summary>
    /// Runs the automatic name build once an index exists. _autoNameBuildStarted is set when the
    /// build starts and is not cleared in this file, so at most one automatic build runs. For
    /// IsRdr2Game, the texture index check runs on every call even when a names file already
    /// exists. For the other editions, an existing names file skips the build.
    /// </summary>
    private async Task BuildNameDictionaryAutomaticallyAsync()
    {
        if (IsGta4Game)
        {
            return;
        }

        if (IsRdr2Game)
        {
            if (GameFolder == null || Index.Index == null)
            {
                return;
            }

            if (!_autoNameBuildStarted && !File.Exists(AppPaths.Rdr2NamesFile))
            {
                // The flag is set before the await, so a second call during the build does not
                // start another one.
                _autoNameBuildStarted = true;
                await BuildRdr2NamesAsync(showResult: false).ConfigureAwait(true);
            }

            await EnsureRdr2TextureIndexAsync().ConfigureAwait(true);
            return;
        }

        if (_autoNameBuildStarted || GameFolder == null || Index.Index == null ||
            File.Exists(AppPaths.HashNamesFile))
        {
            return;
        }

        _autoNameBuildStarted = true;
        try
        {
            // The callback receives t, which is passed to BuildAsync together with its
            // cancellation token t.Token.
            var result = await Tasks.RunAsync("Building name dictionary", t => _services.Names.BuildAsync(GameFolder, t, t.Token))
                .ConfigureAwait(true);
            SetStatus($"Name dictionary ready: {RPFView.Core.Hashing.HashNames.Shared.Count:N0} names.");
            // The preview is invalidated after the names load, so it does not keep showing what
            // was drawn with the old names.
            Preview.Invalidate();
            foreach (var warning in result.Warnings)
            {
                AppLog.Info($"Name dictionary: {warning}");
            }
        }
        catch (Exception ex)
        {
            // Failures of the automatic build are only logged, with no dialog. Because the flag
            // stays set, the build is not retried automatically.
            AppLog.Warn("Automatic name dictionary build failed.", ex);
        }
    }

    [RelayCommand(CanExecute = nameof(CanBuildNameDictionary))]
    private async Task BuildNameDictionaryAsync()
    {
        // The IsRdr2Game path refuses to run without an index. The other editions may continue
        // without one after the user confirms.
        if (IsRdr2Game)
        {
            if (Index.Index == null)
            {
                _dialogs.ShowMessage("Build name dictionary",
                    "Red Dead Redemption 2 file names are found through the search index, which is not ready yet. Wait until it is built (status bar), then try again.",
                    MessageKind.Info);
                return;
            }

            await BuildRdr2NamesAsync(showResult: true).ConfigureAwait(true);
            return;
        }

        if (Index.Index == null && !_dialogs.Confirm("Build name dictionary",
                "The search index is not ready, so only GTA5.exe will be scanned (no metadata files or file names). Continue?",
                "Continue", "Cancel"))
        {
            return;
        }

        try
        {
            // Runs the same build as the automatic path, but the counts are summarised in a
            // dialog.
            var result = await Tasks.RunAsync("Building name dictionary", t => _services.Names.BuildAsync(GameFolder, t, t.Token))
                .ConfigureAwait(true);
            var summary = $"{result.Added:N0} new name(s) – {result.NamesAfter:N0} known in total.\n\n" +
                          $"GTA5.exe strings: {result.FromExecutable:N0}\n" +
                          $"Metadata files read: {result.XmlFilesRead:N0} ({result.FromXml:N0} names)\n" +
                          $"File names: {result.FromFileNames:N0}\n\n" +
                          $"Saved to {AppPaths.HashNamesFile}";
            // A cancelled build still returns a result here; the cancellation note is placed in
            // front of the counts.
            if (result.Cancelled)
            {
                summary = "Cancelled – partial results were kept.\n\n" + summary;
            }

            if (result.Warnings.Count > 0)
            {
                summary += "\n\nNotes:\n" + string.Join("\n", result.Warnings.Select(w => "• " + w));
            }

            UsageStatistics.Capture("name dictionary built",
                new Dictionary<string, object?> { ["added"] = result.Added, ["cancelled"] = result.Cancelled });
            _dialogs.ShowMessage("Name dictionary", summary,
                result.Warnings.Count > 0 ? MessageKind.Warning : MessageKind.Info);
            SetStatus($"Name dictionary: {RPFView.Core.Hashing.HashNames.Shared.Count:N0} names.");
            Preview.Invalidate();
        }
        catch (Exception ex)
        {
            // Errors are logged, recorded under name_dictionary and shown to the user with only
            // their message.
            AppLog.Warn("Building the name dictionary failed.", ex);
            UsageStatistics.ErrorShown("name_dictionary", ex);
            _dialogs.ShowError("Name dictionary", ex.Message);
        }
    }

    /// <summary>
    /// showResult separates the command (summary dialog and error popups) from the automatic run
    /// (log only). Any run that names at least one file reopens archives so the new names appear.
    /// </summary>
    private async Task BuildRdr2NamesAsync(bool showResult)
    {
        try
        {
            var result = await Tasks.RunAsync("Finding Red Dead Redemption 2 file names", t => _services.Names.BuildRdr2Async(
                    GameFolder, AppPaths.Rdr2NamesFile, t, t.Token)).ConfigureAwait(true);

            foreach (var warning in result.Warnings)
            {
                AppLog.Info($"RDR2 names: {warning}");
            }

            AppLog.Info($"RDR2 names: {result.Named:N0} of {result.Unnamed:N0} unnamed files named from {result.FilesRead:N0} files.");
            UsageStatistics.Capture("name dictionary built",
                new Dictionary<string, object?> { ["added"] = result.Named, ["cancelled"] = result.Cancelled });

            if (showResult)
            {
                // The still-unnamed count is Unnamed minus Named. For example, 1,000 unnamed and
                // 250 named gives 750.
                var summary = $"{result.Named:N0} file name(s) found; {RPFView.Core.Hashing.HashNames.Rdr2Files.Count:N0} known in total.\n\n" +
                              $"Files read: {result.FilesRead:N0}\n" +
                              $"Files still without a name: {result.Unnamed - result.Named:N0}\n\n" +
                              $"Saved to {AppPaths.Rdr2NamesFile}";
                if (result.Cancelled)
                {
                    summary = "Cancelled – partial results were kept.\n\n" + summary;
                }

                if (result.Warnings.Count > 0)
                {
                    summary += "\n\nNotes:\n" + string.Join("\n", result.Warnings.Select(w => "• " + w));
                }

                _dialogs.ShowMessage("Name dictionary", summary,
                    result.Warnings.Count > 0 ? MessageKind.Warning : MessageKind.Info);
            }

            SetStatus($"Red Dead Redemption 2 file names: {RPFView.Core.Hashing.HashNames.Rdr2Files.Count:N0} known.");
            if (result.Named > 0)
            {
                // Reopening also restarts the index build, so indexed entries pick up the new
                // names.
                await ReopenArchivesWithNewNamesAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Finding RDR2 file names failed.", ex);
            if (showResult)
            {
                UsageStatistics.ErrorShown("name_dictionary", ex);
                _dialogs.ShowError("Name dictionary", ex.Message);
            }
        }
    }

    /// <summary>
    /// Gives the texture service an RDR2 texture index for the current folder. A fingerprint of the
    /// folder decides freshness: if the loaded index matches, the method returns early; if a saved
    /// file matches, it is loaded; otherwise a full build runs and is saved. _rdr2TextureIndexBusy
    /// prevents overlapping runs and is cleared in finally.
    /// </summary>
    private async Task EnsureRdr2TextureIndexAsync()
    {
        if (!IsRdr2Game || GameFolder is not { } folder || Keys.Rdr2Keys is not { } keys || _rdr2TextureIndexBusy)
        {
            return;
        }

        string fingerprint;
        try
        {
            fingerprint = Rdr2TextureIndex.ComputeFingerprint(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            AppLog.Info("RDR2 texture index: " + ex.Message);
            return;
        }

        if (_services.Textures.Rdr2Index?.Fingerprint == fingerprint)
        {
            return;
        }

        _rdr2TextureIndexBusy = true;
        try
        {
            // TryLoad runs on a worker thread; a null result leads to a full build.
            var index = await Task.Run(() => Rdr2TextureIndex.TryLoad(AppPaths.Rdr2TextureIndexFile, fingerprint)).ConfigureAwait(true);
            if (index == null)
            {
                var watch = Stopwatch.StartNew();
                index = await Tasks.RunAsync("Indexing Red Dead Redemption 2 textures",
                        t => Task.Run(() => Rdr2TextureIndex.Build(folder, keys, t, t.Token), t.Token))
                    .ConfigureAwait(true);
                AppLog.Info(
                    $"RDR2 texture index: {index.TextureCount:N0} textures in {index.DictionaryCount:N0} dictionaries, " +
                    $"{index.ArchetypeCount:N0} archetypes, {index.ParentCount:N0} parent dictionaries " +
                    $"({watch.Elapsed.TotalSeconds:F0} s).");
                var built = index;
                // Saving also runs on a worker thread. A save failure is logged, and the built
                // index is still installed below.
                await Task.Run(() =>
                {
                    try
                    {
                        built.Save(AppPaths.Rdr2TextureIndexFile);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        AppLog.Warn("The RDR2 texture index could not be saved.", ex);
                    }
                }).ConfigureAwait(true);
            }

            // The edition or folder may have changed during the awaits; in that case the index is
            // dropped, so an index for the old folder is not installed.
            if (!IsRdr2Game || !string.Equals(GameFolder, folder, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _services.Textures.SetRdr2Index(index, folder);
            Preview.Invalidate();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Cancellation ends silently. Other failures, except out-of-memory, are logged, and
            // the busy flag is cleared in all these cases.
            AppLog.Warn("Indexing RDR2 textures failed.", ex);
        }
        finally
        {
            _rdr2TextureIndexBusy = false;
        }
    }

    /// <summary>
    /// Closes the sessions CloseCleanSessions selects so archives are read again with the new
    /// names. It then refreshes each root and the current listing, navigates to the game folder if
    /// nothing is shown, and restarts the index build without awaiting it.
    /// </summary>
    private async Task ReopenArchivesWithNewNamesAsync()
    {
        _sessions.CloseCleanSessions();
        await RunTreeRefreshAsync(async () =>
        {
            // ToList copies the roots first, so the loop is unaffected if RootNodes changes during
            // a refresh.
            foreach (var root in RootNodes.ToList())
            {
                await root.RefreshAsync().ConfigureAwait(true);
            }
        }).ConfigureAwait(true);
        if (CurrentPath != null)
        {
            await RefreshAsync().ConfigureAwait(true);
        }

        if (CurrentLocation == null && GameFolder is { } folder)
        {
            await NavigateAsync(folder).ConfigureAwait(true);
        }

        var folderToIndex = GameFolder;
        if (folderToIndex != null)
        {
            Index.BuildAsync(folderToIndex, Keys.EffectiveKeys, Keys.Rdr2Keys, Keys.Gta4Key);
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        // The folder is created first, so it can be opened even before anything has been logged.
        Directory.CreateDirectory(AppLog.Folder);
        OpenInExplorer(AppLog.Folder, select: false);
    }

    public bool CanSendFeedback => _services.Feedback.IsAvailable;

    [ObservableProperty]
    public partial bool ShowFeedbackNotice { get; private set; }

    /// <summary>
    /// The notice is due only after first run is completed, while it has not been dismissed, and
    /// from launch FeedbackNoticeLaunch onward. For example, if FeedbackNoticeLaunch were 5, a
    /// launch count of 4 gives false and 5 gives true.
    /// </summary>
    internal static bool IsFeedbackNoticeDue(AppSettings settings, bool canSendFeedback)
    {
        return canSendFeedback && settings.FirstRunCompleted &&
               !settings.FeedbackNoticeDone && settings.LaunchCount >= FeedbackNoticeLaunch;
    }

    private void CountLaunch()
    {
        // The count stops at int.MaxValue instead of wrapping to a negative value, which would
        // fail the launch check. Settings are saved on every call either way.
        if (_settings.Current.LaunchCount < int.MaxValue)
        {
            _settings.Current.LaunchCount++;
        }

        _settings.Save();
    }

    [RelayCommand]
    private void SendFeedback()
    {
        // Opening the feedback dialog dismisses the notice permanently, whether or not feedback is
        // sent.
        DismissFeedbackNotice();
        if (_dialogs.ShowFeedback(new FeedbackDialogViewModel(_services.Feedback)))
        {
            SetStatus("Thank you! Your feedback was sent.");
        }
    }

    [RelayCommand]
    private void DismissFeedbackNotice()
    {
        ShowFeedbackNotice = false;
        // The notice is hidden every time, but settings are written only on the first dismissal.
        if (_settings.Current.FeedbackNoticeDone)
        {
            return;
        }

        _settings.Current.FeedbackNoticeDone = true;
        _settings.Save();
    }

    [RelayCommand]
    private void About()
    {
        var version = Updates.CurrentVersion;
        _dialogs.ShowMessage("About RPFView",
            $"RPFView {version}\n\n" +
            "A modern archive manager for GTA V Legacy, GTA V Enhanced, GTA IV (with The Lost and Damned and The Ballad of Gay Tony) and Red Dead Redemption 2 (PC): archives, textures, models, maps and game data.\n\n" +
            "Edit archives and textures, try clothing in Drawable Studio, see every weapon in Weapon Studio, and make images of clothing and weapons with the Thumbnail Generator.\n\n" +
            "RPFView works with your own copy of the game: no game files are included. The GTA V keys are worked out from your game and the GTA IV key is read from GTAIV.exe; the Red Dead Redemption 2 keys are included in a form that only your copy of the game can unlock.\n\n" +
            "Help → Credits & sources lists the projects RPFView builds on. Not affiliated with Rockstar Games or Take-Two.",
            MessageKind.Info);
    }

    [RelayCommand]
    private void ShowCredits()
    {
        _dialogs.ShowCredits();
    }

    private bool CanOptimizeTextures()
    {
        return IsGtaVGame;
    }

    /// <summary>
    /// True when IsGtaVGame holds and the selection contains a container or a file with a .ytd
    /// extension in any letter case.
    /// </summary>
    public bool CanOptimizeSelection => IsGtaVGame && SelectedItems.Any(i => i.IsContainer || IsYtdName(i.Name));

    private static bool IsYtdName(string name) => string.Equals(FileTypes.GetExtension(name), ".ytd", StringComparison.OrdinalIgnoreCase);

    [RelayCommand(CanExecute = nameof(CanOptimizeTextures))]
    private void OptimizeTextures()
    {
        var paths = SelectedItems.Where(i => i.IsContainer || IsYtdName(i.Name)).Select(i => i.VirtualPath).ToList();
        // Falls back to the current folder when nothing suitable is selected but the listing
        // contains at least one .ytd file.
        if (paths.Count == 0 && CurrentPath is { } current && Items.Any(i => IsYtdName(i.Name)))
        {
            paths.Add(current);
        }

        // Created once and reused, so the optimizer keeps its state between openings. GameFolder
        // is passed as a delegate, so later folder changes are seen.
        _textureOptimizer ??= new TextureOptimizerViewModel(_sessions, _services.ViewerHost, _dialogs, _settings, () => GameFolder);
        _dialogs.ShowTextureOptimizer(_textureOptimizer);
        // Paths are not loaded while the optimizer is busy, so opening it during a run only shows
        // the dialog.
        if (paths.Count > 0 && !_textureOptimizer.IsBusy)
        {
            _ = _textureOptimizer.LoadAsync(paths);
        }

        // source is "selection" whenever any path was found, including the current-folder
        // fallback.
        UsageStatistics.Capture("texture optimizer opened",
            new Dictionary<string, object?> { ["source"] = paths.Count > 0 ? "selection" : "empty" });
    }
}
