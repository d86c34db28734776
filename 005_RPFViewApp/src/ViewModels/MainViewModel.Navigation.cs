using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.Core.Archives;
using Clipboard = System.Windows.Clipboard;

namespace RPFView.App.ViewModels;

/// <summary>
/// State of the archive browser. All archive work is asynchronous, and the latest
/// navigation wins – switching folders quickly can't pile up competing loads, and a load
/// that's been superseded simply has its result discarded.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Expands the tree through the current folder and highlights the node that shows it.
    /// </summary>
    private async Task SyncTreeAsync(string path)
    {
        // Which root owns the path; the walk below expands towards it one level at a time.
        TreeNodeViewModel? node = RootNodes.FirstOrDefault(r => VirtualPaths.IsUnder(path, r.VirtualPath));
        if (node is null)
        {
            // Nothing the tree knows about matches this place, so nothing is selected any more.
            // (Only once the place is actually arrived somewhere: a superseded walk can land here
            // after the user has moved on, and must not take the newer highlight with it.)
            TreeNodeViewModel? previous = SelectedTreeNode;
            // The selection is only dropped if the view still shows this path; otherwise a newer
            // navigation owns the highlight.
            if (previous is not null && VirtualPaths.AreEqual(CurrentPath, path))
            {
                _syncingTree = true;
                try
                {
                    previous.IsSelected = false;
                    SelectedTreeNode = null;
                }
                finally
                {
                    _syncingTree = false;
                }
            }
            return;
        }

        // The flag stays raised across the awaits of the whole walk. The finally resets it even
        // when a child load throws.
        _syncingTree = true;
        try
        {
            // Each pass descends one level. The 64 cap bounds the walk even if
            // FindChildTowardsAsync keeps returning nodes that never equal the path.
            for (int depth = 0; depth < 64 && node is not null; depth++)
            {
                if (VirtualPaths.AreEqual(node.VirtualPath, path))
                    break;

                node.IsExpanded = true;
                // Resume on the captured UI context, because tree node properties are set after
                // each await.
                TreeNodeViewModel? next = await node.FindChildTowardsAsync(path).ConfigureAwait(true);
                if (next is null)
                    break;
                node = next;
            }

            // The walk may have been overtaken (a newer navigation started); only highlight
            // where the tree actually is.
            if (node is not null && VirtualPaths.AreEqual(CurrentPath, path))
            {
                SelectTreeNodeOnly(node);
                SelectedTreeNode = node;
                TreeNodeRevealRequested?.Invoke(this, node);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The tree is navigation/selection aid – failures here must not disturb the view.
            AppLog.Info($"Tree sync failed: {ex.Message}");
        }
        finally
        {
            _syncingTree = false;
        }
    }

    /// <summary>True while a tree refresh is reloading what's shown; drives the header indicator.</summary>
    public bool IsRefreshingTree => _treeRefreshDepth > 0;

    /// <summary>
    /// Runs a tree refresh with the indicator on. Returns when the reload has finished, so callers
    /// can act on the refreshed tree.
    /// </summary>
    private async Task RunTreeRefreshAsync(Func<Task> refresh)
    {
        // This is a counter, not a flag, so overlapping refreshes keep the indicator on until the
        // last one ends. The decrement sits in finally so a failing refresh can't leave it stuck.
        _treeRefreshDepth++;
        OnPropertyChanged(nameof(IsRefreshingTree));
        try { await refresh().ConfigureAwait(true); }
        finally
        {
            _treeRefreshDepth--;
            OnPropertyChanged(nameof(IsRefreshingTree));
        }

        // The refresh may have been kicked off before a place was chosen; reconcile now so
        // the highlight doesn't stay on something else.
        if (_treeRefreshDepth == 0 && CurrentPath is { } here)
            await SyncTreeAsync(here).ConfigureAwait(true);
    }

    /// <summary>
    /// Refreshes the expanded subtrees under an archive – folders inside it and any nested
    /// archives – after it was saved.
    /// </summary>
    private Task RefreshTreeUnderAsync(string archiveFilePath)
    {
        return RunTreeRefreshAsync(() => RefreshTreeUnderCoreAsync(archiveFilePath));
    }

    /// <summary>
    /// Refreshes each loaded node that is the archive or lies inside it, descending only through
    /// loaded nodes on the way to it.
    /// </summary>
    private async Task RefreshTreeUnderCoreAsync(string archiveFilePath)
    {
        async Task VisitAsync(IEnumerable<TreeNodeViewModel> nodes)
        {
            // A snapshot, since a refresh may replace the children being walked.
            foreach (var node in nodes.Where(n => !n.IsPlaceholder).ToList())
            {
                if (VirtualPaths.IsUnder(node.VirtualPath, archiveFilePath))
                    await node.RefreshAsync().ConfigureAwait(true);
                else if (node.IsLoaded && VirtualPaths.IsUnder(archiveFilePath, node.VirtualPath))
                    await VisitAsync(node.Children).ConfigureAwait(true);
            }
        }
        await VisitAsync(RootNodes).ConfigureAwait(true);
    }

    /// <summary>Navigates to a folder, or to a file (selecting it, or opening its contents).</summary>
    public async Task NavigateAsync(string path, IReadOnlyCollection<string>? select = null, bool addToHistory = true)
    {
        string target = VirtualPaths.Normalize(path);
        if (target.Length == 0)
            return;

        // Reloading the current place never prompts, because ConfirmLeaveFor accepts a target
        // equal to CurrentPath.
        if (!ConfirmLeaveFor(target))
        {
            // The attempted target is being abandoned (the preview keeps its pending edits), so
            // restore both breadcrumbs *and* tree – the tree may already be walking this target.
            AddressText = CurrentPath ?? string.Empty;
            IsAddressEditing = false;
            if (CurrentPath is { } back)
                _ = SyncTreeAsync(back);
            return;
        }

        // Starting over on the same place while another target is still loading: the preview
        // keeps the unsaved edits it holds.
        if (_navigationCts is not null
            && VirtualPaths.AreEqual(target, CurrentPath)
            && !VirtualPaths.AreEqual(_navigationTarget, CurrentPath))
        {
            Preview.KeepEdits();
        }

        // Cancel the previous load, then install this token and target before the first await. Any
        // older call that resumes later sees its own token cancelled and drops its result.
        _navigationCts?.Cancel();
        var cts = new CancellationTokenSource();
        _navigationCts = cts;
        _navigationTarget = target;
        IsNavigating = true;
        try
        {
            LocationInfo location = await _sessions.LoadLocationAsync(target, cts.Token).ConfigureAwait(true);
            // The load can complete normally after a cancel. Without this check a superseded
            // result would overwrite the newer place.
            if (cts.IsCancellationRequested)
                return;

            // History grows only when the place actually changes. Reloads, back and forward pass
            // addToHistory false and manage the stacks themselves.
            if (addToHistory && CurrentPath is not null && !VirtualPaths.AreEqual(CurrentPath, location.VirtualPath))
            {
                _back.Push(CurrentPath);
                _forward.Clear();
            }

            // An explicit selection wins over the name the location asks to select.
            ApplyLocation(location, select ?? (location.SelectName is { } s ? new[] { s } : null));

            // An opened archive gets a tree root and a place in the recent list.
            if (location.ArchiveFilePath is { } opened)
            {
                EnsureRootForArchive(opened);
                RememberRecent(opened);
            }

            // Not awaited. SyncTreeAsync catches its own failures apart from OutOfMemoryException,
            // and it checks CurrentPath before highlighting.
            _ = SyncTreeAsync(location.VirtualPath);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer navigation; nothing to report.
        }
        catch (Exception ex)
        {
            // A cancelled load may fail with something other than OperationCanceledException, so
            // the token decides whether the error belongs to a target the user has already left.
            if (cts.IsCancellationRequested)
                return; // Superseded: the user moved on, so don't complain about the old target.

            AppLog.Info($"Navigation to '{target}' failed: {ex.Message}");
            string reason = TreeNodeViewModel.DescribeError(ex);

            // A hop vanished between enumeration and entry – typically the embedded RPF being
            // removed or repacked on disk. Stepping back up keeps the user where they were instead
            // of stranding them in an unrecoverable error location.
            if (ex is VirtualPathNotFoundException && !addToHistory && CurrentLocation is not null
                && VirtualPaths.AreEqual(target, CurrentPath))
            {
                await LeaveMissingLocationAsync(target, reason, cts.Token).ConfigureAwait(true);
                if (cts.IsCancellationRequested)
                    return;
            }

            // The target is abandoned; the preview keeps its pending edits.
            Preview.KeepEdits();
            SetStatus($"{VirtualPaths.GetName(target)}: {reason}", isError: true);
            AddressText = CurrentPath ?? string.Empty;
            BannerText = $"{VirtualPaths.GetName(target)}: {reason}";
            BannerNeedsKeys = ex is RpfKeysRequiredException;

            // If it's a favorite that went missing on disk, offer to drop it instead of leaving a
            // permanently broken entry in the user's bookmarks.
            BannerFavoritePath = null;
            OfferRemovingMissingFavorite(target, ex);

            // If the current listing was blown away (e.g. the archive itself errored), say why
            // right there too – the file list and preview areas show this text in place.
            if (CurrentLocation is null)
                ShowListMessage(reason, isError: true);

            // Key errors and targets named ".rpf" record the first-archive onboarding step as not
            // reached.
            if (ex is RpfKeysRequiredException || VirtualPaths.GetName(target).EndsWith(".rpf", StringComparison.OrdinalIgnoreCase))
                UsageStatistics.OnboardingStep("first_archive_opened", false);
        }
        finally
        {
            // Only the navigation that still owns _navigationCts clears the in-flight state. A
            // superseded call reaching here must not switch IsNavigating off under the newer load,
            // but it always disposes its own token source.
            if (ReferenceEquals(_navigationCts, cts))
            {
                _navigationCts = null;
                _navigationTarget = null; // nothing's in flight
                IsNavigating = false;
            }
            cts.Dispose();
            RefreshCommandStates();
        }
    }

    /// <summary>
    /// Moves up out of a location that can't be loaded because part of it disappeared (typically
    /// an embedded RPF that was removed or rewritten on disk), to the nearest enclosing location
    /// that still exists, selecting the name that led towards the missing one. If nothing above
    /// can be loaded, the view is cleared.
    /// Cancellation-aware: a newer navigation simply supersedes this fallback.
    /// </summary>
    private async Task LeaveMissingLocationAsync(string missing, string message, CancellationToken ct)
    {
        string child = missing;
        // The missing name may be buried several levels deep in one go.
        string? parent = VirtualPaths.GetParent(missing);
        // The walk ends when GetParent yields null at the top; the view is cleared then.
        while (parent is not null)
        {
            try
            {
                LocationInfo location = await _sessions.LoadLocationAsync(parent, ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested)
                    return;
                ApplyLocation(location, new[] { VirtualPaths.GetName(child) });
                _ = SyncTreeAsync(location.VirtualPath);
                return;
            }
            catch (OperationCanceledException)
            {
                return; // superseded; the newer navigation owns the view
            }
            catch (VirtualPathNotFoundException)
            {
                // child always names the entry to select inside parent. For example, with
                // "C:\g\a.rpf\x\y" missing and "C:\g\a.rpf\x" missing too, the next try loads
                // "C:\g\a.rpf" and selects "x".
                child = parent;
                parent = VirtualPaths.GetParent(parent); // one level further up
            }
            catch (Exception ex)
            {
                AppLog.Info($"Leaving missing location '{missing}': '{parent}' failed: {ex.Message}");
                break; // be conservative with unexpected failures: keep the error displayed
            }
        }
        // Nothing above could be loaded either (low-level paths, a deleted archive…): say so
        // instead of lying about where we are.
        CurrentLocation = null;
        Items = new ObservableCollection<EntryItemViewModel>();
        Breadcrumbs.Clear();
        Preview.Clear();
        ShowListMessage(message, isError: true);
    }

    private void ApplyLocation(LocationInfo location, IReadOnlyCollection<string>? select)
    {
        CurrentPath = location.VirtualPath;
        CurrentLocation = location;
        AddressText = location.VirtualPath;
        IsAddressEditing = false;

        // Folders sort first, then archives, then other files, each group by name ignoring case.
        var items = location.Items.OrderBy(i => i.IsDirectory ? 0 : i.IsArchive ? 1 : 2)
                                  .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                                  .Select(i => new EntryItemViewModel(i))
                                  .ToList();
        Items = new ObservableCollection<EntryItemViewModel>(items);
        // A null message clears any earlier error text from the list area.
        ShowListMessage(items.Count == 0 ? "This folder is empty." : null, isError: false);
        DismissBanner();

        // An undo notice is about the archive it's showing – leaving for another archive clears it.
        if (UndoNoticeText is not null && !VirtualPaths.AreEqual(location.ArchiveFilePath, _undoNoticeArchive))
            DismissUndoNotice();

        BuildBreadcrumbs(location.VirtualPath);
        UpdateLocationStatus();
        UpdateDirtyState();
        NeedsSetup = false;

        // Select the requested names that are listed here.
        List<EntryItemViewModel> selected = select is null
            ? new()
            : items.Where(i => select.Contains(i.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        // With none of the requested names listed here, the preview would still show the previous
        // place's entry, so it is cleared.
        if (selected.Count == 0)
            Preview.Clear();

        SelectionRequested?.Invoke(this, selected);
    }

    private void ShowListMessage(string? message, bool isError)
    {
        ListMessage = message;
        // The error styling is never set without a message, so clearing the message also clears
        // the error look.
        ListMessageIsError = isError && message is not null;
    }

    [RelayCommand]
    private void DismissBanner()
    {
        BannerText = null;
        BannerNeedsKeys = false;
        BannerFavoritePath = null;
    }

    private void BuildBreadcrumbs(string path)
    {
        Breadcrumbs.Clear();

        var crumbs = new List<BreadcrumbItem>();
        string accumulated;

        // Under the game folder, start the trail at the (shortened) game root rather than at the
        // drive.
        string? game = GameFolder;
        // A null relative path means the place is outside the game folder, and the trail then
        // starts at the drive.
        string? relative = game is null ? null : VirtualPaths.GetRelative(path, game);
        if (relative is not null)
        {
            crumbs.Add(new BreadcrumbItem(GameRootName, game!, BreadcrumbIcons.GameRoot));
            accumulated = game!;
            foreach (string segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                accumulated = VirtualPaths.Combine(accumulated, segment);
                crumbs.Add(new BreadcrumbItem(segment, accumulated,
                    FileTypes.IsArchive(segment) ? BreadcrumbIcons.Archive : null));
            }
        }
        else
        {
            IReadOnlyList<string> segments = VirtualPaths.Split(path);
            if (segments.Count == 0)
                return;
            accumulated = segments[0];
            // The root segment keeps its separator as the path but not in the label, so "C:\"
            // shows as "C:".
            crumbs.Add(new BreadcrumbItem(segments[0].TrimEnd(Path.DirectorySeparatorChar), accumulated, BreadcrumbIcons.Drive));
            foreach (string segment in segments.Skip(1))
            {
                accumulated = VirtualPaths.Combine(accumulated, segment);
                crumbs.Add(new BreadcrumbItem(segment, accumulated,
                    FileTypes.IsArchive(segment) ? BreadcrumbIcons.Archive : null));
            }
        }

        // Records are immutable, so the last crumb is replaced by a copy with IsLast set.
        for (int i = 0; i < crumbs.Count; i++)
            Breadcrumbs.Add(i == crumbs.Count - 1 ? crumbs[i] with { IsLast = true } : crumbs[i]);
    }

    // --------------------------------------------------------------------------------------
    // Navigation
    // --------------------------------------------------------------------------------------

    public async Task RefreshAsync()
    {
        if (CurrentPath is null)
            return;

        // A pending selection (set up before a reload) wins; otherwise keep whatever is selected.
        var keep = _pendingSelection ?? SelectedItems.Select(i => i.Name).ToList();
        _pendingSelection = null;
        await NavigateAsync(CurrentPath, keep, addToHistory: false).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private async Task GoBackAsync()
    {
        if (_back.Count == 0)
            return;
        // Peek rather than pop, so a declined confirmation leaves both history stacks untouched.
        string target = _back.Peek();
        if (!ConfirmLeaveFor(target))
            return;

        _back.Pop();
        if (CurrentPath is { } current)
            _forward.Push(current);

        // Select the place being left, where it is listed in the target.
        string? leaving = CurrentPath;
        await NavigateAsync(target, leaving is null ? null : new[] { VirtualPaths.GetName(leaving) }, addToHistory: false).ConfigureAwait(true);
    }

    /// <summary>Confirms abandoning unsaved edits when a navigation leaves the edited target.</summary>
    private bool ConfirmLeaveFor(string target)
    {
        target = VirtualPaths.Normalize(target);
        // Staying put is always allowed, as is moving to the file whose edits the preview holds.
        // Anything else asks only through ConfirmDiscardEdits.
        return VirtualPaths.AreEqual(target, CurrentPath)
            || (Preview.HasUnsavedEdits && VirtualPaths.AreEqual(target, Preview.Content?.VirtualPath))
            || Preview.ConfirmDiscardEdits();
    }

    private bool CanGoBack() => _back.Count > 0;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private async Task GoForwardAsync()
    {
        if (_forward.Count == 0)
            return;
        string target = _forward.Peek();
        if (!ConfirmLeaveFor(target))
            return;

        _forward.Pop();
        if (CurrentPath is { } current)
            _back.Push(current);
        await NavigateAsync(target, addToHistory: false).ConfigureAwait(true);
    }

    private bool CanGoForward() => _forward.Count > 0;

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private async Task GoUpAsync()
    {
        if (CurrentPath is { } path && VirtualPaths.GetParent(path) is { } parent)
            await NavigateAsync(parent, new[] { VirtualPaths.GetName(path) }).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task GoHomeAsync()
    {
        if (GameFolder is { } game)
            await NavigateAsync(game).ConfigureAwait(true);
        else
            ShowKeysDialog(isFirstRun: false);
    }

    [RelayCommand]
    private Task Refresh() => RefreshAsync();

    [RelayCommand]
    private void ToggleEditMode() => EditMode = !EditMode;

    [RelayCommand]
    private void TogglePreview() => ShowPreviewPane = !ShowPreviewPane;

    [RelayCommand]
    private async Task RefreshTreeNodeAsync(TreeNodeViewModel? node)
    {
        // Placeholder nodes stand in for children not loaded yet and have nothing to refresh or
        // copy.
        if (node is { IsPlaceholder: false } target)
        {
            await RunTreeRefreshAsync(target.RefreshAsync).ConfigureAwait(true);
            if (!target.IsExpanded)
                target.IsExpanded = true;
        }
    }

    [RelayCommand]
    private void CopyTreeNodePath(TreeNodeViewModel? node)
    {
        if (node is { IsPlaceholder: false } target)
        {
            try
            {
                Clipboard.SetText(target.VirtualPath);
                SetStatus("Path copied to the clipboard.");
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
            {
                SetStatus("The clipboard is not available.", isError: true);
            }
        }
    }

    [RelayCommand]
    private async Task NavigateToAddressAsync()
    {
        string? text = AddressText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            // An emptied address cancels the edit – the place itself didn't change.
            AddressText = CurrentPath ?? string.Empty;
            IsAddressEditing = false;
            return;
        }

        // Environment variables are expanded first. An unrooted result is then taken as relative
        // to the game folder, so "x64a.rpf" resolves under it.
        text = Environment.ExpandEnvironmentVariables(text);
        if (GameFolder is { } game && !Path.IsPathRooted(text))
            text = VirtualPaths.Combine(game, text);
        // Leave edit mode before navigating: the preview may hold unsaved edits and ask a
        // blocking question about them.
        IsAddressEditing = false;
        await NavigateAsync(text).ConfigureAwait(true);
    }

    [RelayCommand]
    private void BeginAddressEdit()
    {
        AddressText = CurrentPath ?? string.Empty;
        IsAddressEditing = true;
    }

    [RelayCommand]
    private void CancelAddressEdit()
    {
        AddressText = CurrentPath ?? string.Empty;
        IsAddressEditing = false;
    }

    [RelayCommand]
    private Task NavigateBreadcrumbAsync(BreadcrumbItem? crumb) =>
        crumb is null ? Task.CompletedTask : NavigateAsync(crumb.Path);

    [RelayCommand]
    private async Task OpenItemAsync(EntryItemViewModel? item)
    {
        item ??= SelectedItem;
        if (item is null)
            return;

        if (item.IsContainer)
        {
            await NavigateAsync(item.VirtualPath).ConfigureAwait(true);
        }
        else if (FileTypes.IsDrawableModel(item.Name) && SupportsDrawableStudio)
        {
            // Double-clicking a model opens it in the studio.
            RequestDrawableStudio(new[] { item.VirtualPath }, addToOpenStudio: false, source: "open item");
        }
        else if (!ShowPreviewPane)
        {
            ShowPreviewPane = true;
        }
    }

    public void UpdateSelection(IReadOnlyList<EntryItemViewModel> selected, bool updatePreview = true)
    {
        _selectedItems = selected;

        if (selected.Count == 0)
        {
            SelectionStatus = string.Empty;
        }
        else
        {
            // Entries with zero or negative size are left out of the total, and the size suffix
            // appears only when the total is positive.
            long totalSize = selected.Where(s => s.Info.Size > 0).Sum(s => s.Info.Size);
            SelectionStatus = selected.Count == 1
                ? selected[0].Name + (totalSize > 0 ? " · " + FileTypes.FormatSize(totalSize) : string.Empty)
                : $"{selected.Count:N0} selected" + (totalSize > 0 ? " · " + FileTypes.FormatSize(totalSize) : string.Empty);
        }

        if (ShowPreviewPane && updatePreview)
        {
            EntryItemViewModel? single = selected.Count == 1 ? selected[0] : null;

            // The editor holds unsaved edits for the previously previewed file: ask before
            // previewing something else.
            if (Preview.HasUnsavedEdits
                && !VirtualPaths.AreEqual(single?.Info.VirtualPath, Preview.Content?.VirtualPath)
                && !Preview.ConfirmDiscardEdits())
            {
                // Declined → re-select the edited file (without re-triggering the question).
                if (Items.FirstOrDefault(i => VirtualPaths.AreEqual(i.VirtualPath, Preview.Content?.VirtualPath)) is { } back
                    && SelectionRequested is { } reselect)
                    reselect(this, new[] { back });
            }
            else
                Preview.Request(single?.Info);
        }

        RefreshCommandStates();
    }

    private void OnShowPreviewPaneChanged(bool value)
    {
        // The pane state is persisted on every change. Showing the pane previews a single
        // selection, and hiding it clears the preview.
        _settings.Current.ShowPreviewPane = value;
        if (value && SelectedItems.Count == 1)
            Preview.Request(SelectedItems[0].Info);
        if (!value)
            Preview.Clear();
    }

    private void OnEditModeChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(EditMode));
        OnPropertyChanged(nameof(ShowSaveCommands));
        OnPropertyChanged(nameof(WindowTitle));
        SetStatus(EditMode ? "Edit mode enabled – archive changes are kept until you save." : "Edit mode disabled.");
        RefreshCommandStates();
    }

    private void UpdateLocationStatus()
    {
        LocationInfo? location = CurrentLocation;
        if (location is null)
        {
            LocationStatus = string.Empty;
            return;
        }

        int folders = location.Items.Count(i => i.IsDirectory);
        int files = location.Items.Count - folders;
        string counts = $"{folders:N0} folder(s), {files:N0} file(s)";

        if (location.IsArchive)
        {
            // RDR2 and GTA IV both display as "encrypted", and any value not listed here displays as
            // unencrypted.
            string encryption = location.ArchiveEncryption switch
            {
                RpfEncryption.Ng => "NG-encrypted",
                RpfEncryption.Aes => "AES-encrypted",
                RpfEncryption.Open => "OPEN",
                RpfEncryption.Rdr2 => "encrypted",
                RpfEncryption.Gta4 => "encrypted",
                _ => "unencrypted"
            };
            LocationStatus = location.IsReadOnly
                ? encryption + " archive (read-only) · " + counts
                : encryption + " archive · " + counts;
        }
        else
        {
            LocationStatus = counts;
        }
    }

    private void UpdateDirtyState()
    {
        IReadOnlyList<string> dirty = _sessions.DirtyArchives;
        HasUnsavedChanges = dirty.Count > 0;
        DirtyStatus = dirty.Count switch
        {
            0 => null,
            1 => $"Unsaved changes: {VirtualPaths.GetName(dirty[0])}",
            _ => $"Unsaved changes in {dirty.Count} archives"
        };
        RefreshCommandStates();
    }

    public void SetStatus(string message, bool isError = false)
    {
        StatusText = message;
        StatusIsError = isError;
    }

    private void ShowKeyStatus(bool force)
    {
        // Only replace the key status shown last – never another message the app is currently
        // showing – unless the caller insists (e.g. after keys were (re)loaded).
        if (!force && (_keyStatusText is null || !string.Equals(StatusText, _keyStatusText, StringComparison.Ordinal)))
            return;

        string text = Keys.HasNgKeys ? "Keys loaded."
            : Keys.State == KeyState.Failed ? $"Keys: {Keys.StatusText}"
            : Keys.StatusText;

        SetStatus(text);
        _keyStatusText = text;
    }

    private void RememberRecent(string archiveFile)
    {
        // Counted once per archive; only a coarse location goes along with the event.
        UsageStatistics.CaptureOnce("archive opened", VirtualPaths.Normalize(archiveFile).ToUpperInvariant(),
            new Dictionary<string, object> { ["location"] = ArchiveLocation(archiveFile) });
        // This is read before the onboarding step is recorded, so it reflects the state before
        // this archive opened.
        bool firstTime = !_settings.Current.OnboardingFinished;
        UsageStatistics.OnboardingStep("first_archive_opened", true);
        if (firstTime)
            OnFirstArchiveOpened();

        // Skip the settings write when the archive already heads the recent list.
        if (_settings.Current.RecentArchives.FirstOrDefault() is { } latest && VirtualPaths.AreEqual(latest, archiveFile))
            return;

        _settings.Current.AddRecentArchive(archiveFile);
        RecentArchives.Clear();
        foreach (string recent in _settings.Current.RecentArchives)
            RecentArchives.Add(recent);
    }

    /// <summary>Which folder an archive lives in, coarsely: the game (incl. mods), or somewhere else.</summary>
    private string ArchiveLocation(string archiveFile)
    {
        string? game = GameFolder;
        // The mods folder lies inside the game folder, so it is tested only after the archive is
        // known to be under the game.
        return game is not null && VirtualPaths.IsUnder(archiveFile, game)
            ? (VirtualPaths.IsUnder(archiveFile, Path.Combine(game, "mods")) ? "mods" : "game")
            : "other";
    }

    private void RefreshCommandStates()
    {
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();
        GoUpCommand.NotifyCanExecuteChanged();
        OpenInDrawableStudioCommand.NotifyCanExecuteChanged();
        AddToDrawableStudioCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsModelSelected));
        OnPropertyChanged(nameof(CanAddSelectionToDrawableStudio));
        OnPropertyChanged(nameof(CanOptimizeSelection));
        NewFolderCommand.NotifyCanExecuteChanged();
        ImportFilesCommand.NotifyCanExecuteChanged();
        ImportFolderCommand.NotifyCanExecuteChanged();
        ReplaceCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        SaveAllCommand.NotifyCanExecuteChanged();
        DiscardCommand.NotifyCanExecuteChanged();
        RefreshUndoState();
        ExportCommand.NotifyCanExecuteChanged();
        ExportAsCommand.NotifyCanExecuteChanged();
        RebuildIndexCommand.NotifyCanExecuteChanged();
        OpenAllClothingStudioCommand.NotifyCanExecuteChanged();
        OpenWeaponStudioCommand.NotifyCanExecuteChanged();
        OpenWeaponThumbnailsCommand.NotifyCanExecuteChanged();
        BuildNameDictionaryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The handler is async void, so the catch below keeps any failure from escaping onto the UI
    /// context.
    /// </summary>
    private async void OnArchiveChanged(object? sender, ArchiveChangedEventArgs e)
    {
        try
        {
            // Caches are invalidated before the reload so the refreshed listing and preview don't
            // reuse data from before the change.
            _services.Textures.InvalidateCache();
            _thumbnails?.Invalidate();
            Preview.Invalidate();

            UpdateDirtyState();

            // The listing reloads only when it shows the changed archive; the tree refresh below
            // runs either way.
            if (CurrentLocation?.ArchiveFilePath is { } current && VirtualPaths.AreEqual(current, e.ArchiveFilePath))
                await RefreshAsync().ConfigureAwait(true);

            // Keep the tree in step with what the user changed: an expanded subtree under the
            // saved archive reloads.
            await RefreshTreeUnderAsync(e.ArchiveFilePath).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Refreshing after an archive change failed.", ex);
        }
    }
}
