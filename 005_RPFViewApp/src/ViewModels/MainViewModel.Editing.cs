/*
 * Partial view model for editing the contents of an opened archive: creating folders, importing,
 * replacing, renaming and deleting entries, undoing those edits, and reacting to key changes, mods
 * copies and saved texture dictionaries. Each edit command first calls EnsureEditableAsync, which
 * may redirect the edit to a copy in the mods folder and navigate there. The command then runs the
 * archive-session call through RunEditAsync, so failures are reported in one place. Before each
 * edit, _pendingSelection names the entries to select once the folder lists again. After a
 * successful edit, ShowUndoNotice and RefreshUndoState keep the undo notice, menu header and tool
 * tip in line with the per-archive undo history held by _sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using RPFView.App.Services;
using RPFView.App.Viewers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RPFView.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs as an async void event handler, so every failure is caught and logged here rather than
    /// escaping to the caller. The steps run in order: the status is hidden and open sessions and
    /// thumbnails are invalidated before the tree is reloaded, and the list is re-navigated only
    /// after the tree refresh.
    /// </summary>
    async void OnKeysChanged(object? sender, EventArgs e)
    {
        try
        {
            ShowKeyStatus(false);
            _sessions.CloseCleanSessions();
            _thumbnails?.Invalidate();
            await RunTreeRefreshAsync(async () =>
            {
                // Copies RootNodes with ToList first, so the loop does not enumerate the live
                // collection while each node refreshes asynchronously.
                foreach (var node in RootNodes.ToList())
                    await node.RefreshAsync();
            });
            if (BannerNeedsKeys)
                DismissBanner();
            // A folder that is shown but failed to list, or has no resolved location, is listed
            // again with the new keys. If nothing is shown yet and startup navigation has already
            // run, the game folder is opened instead.
            if (CurrentPath is not null && (ListMessageIsError || CurrentLocation is null))
            {
                await RefreshAsync();
            }
            else if (_startupNavigationDone && CurrentPath is null && GameFolder is { } folder)
            {
                await NavigateAsync(folder);
            }
            StartIndexIfEnabled();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Refreshing after a key change failed.", ex);
        }
    }

    public void Dispose()
    {
        // Cancels any navigation still running, then detaches every handler this view model
        // attached, so later events from those publishers no longer reach a disposed instance.
        _navigationCts?.Cancel();
        _thumbnails?.Dispose();
        Preview.Reset();
        _sessions.ArchiveChanged -= OnArchiveChanged;
        Keys.KeysChanged -= OnKeysChanged;
        Index.IndexReady -= OnIndexReady;
        UserMilestones.Changed -= OnMilestonesChanged;
        _editAccess.EditModeChanged -= OnEditModeChanged;
        _editAccess.ModsCopyCreated -= OnModsCopyCreated;
        _services.ViewerHost.TextureDictionarySaved -= OnTextureDictionarySaved;
        Preview.OpenInDrawableStudioRequested -= OnPreviewOpenInDrawableStudioRequested;
    }

    // ------------------------------------------------------------------ editing

    bool CanModify()
        => IsArchiveLocation && CurrentLocation?.IsReadOnly != true && !_sessions.IsBusy;

    /// <summary>
    /// The "Selection" and "Single" variants add a selection count on top of CanModify. For
    /// example, with two items selected, CanModifySelection is true and CanModifySingle is false.
    /// </summary>
    bool CanModifySelection() => CanModify() && SelectedItems.Count > 0;

    bool CanModifySingle() => CanModify() && SelectedItems.Count == 1;

    /// <summary>
    /// Replace needs exactly one selected entry and rejects folders, because only a file can be
    /// swapped for a file on disk.
    /// </summary>
    bool CanReplace() => CanModifySingle() && !SelectedItems[0].IsDirectory;

    /// <summary>
    /// Before the first edit of an archive in this session (and only after
    /// confirmation in a game folder): flips it to read-write and switches Browse
    /// to the refreshed content. After a "Copy first" redirect, navigation has
    /// already moved to the copy.
    /// </summary>
    async Task<bool> EnsureEditableAsync()
    {
        // Reads CurrentLocation once, because the navigation further down changes it and the
        // original location is still needed to map the path into the copy.
        var location = CurrentLocation;
        if (location is not { IsArchive: true, ArchiveFilePath: { } archiveFile })
        {
            SetStatus("Open an archive to edit its contents.", true);
            return false;
        }

        EditAccessResult? access;
        // While this flag is set, OnModsCopyCreated skips its own tree refresh, since this method
        // refreshes the roots inline. The finally block clears the flag even when the edit-access
        // call throws.
        _handlingOwnEditAccess = true;
        try
        {
            access = await _editAccess.EnsureEditableAsync(archiveFile);
        }
        finally
        {
            _handlingOwnEditAccess = false;
        }
        // A null result means edit access was not granted, so the caller must not edit. An
        // unredirected result means the original archive is now editable where it stands.
        if (access is null)
            return false;
        if (!access.Redirected)
            return true;

        // A copy in mods was created: navigate there, search for equivalent
        // content and switch to editing the copy.
        await RefreshGameRootsAsync();
        // Maps the folder that was shown inside the original archive to the same folder inside the
        // copy. The names of the current selection are passed along so the equivalent entries are
        // selected there.
        string mapped = ArchiveEditAccess.MapToArchive(location.VirtualPath, archiveFile, access.ArchiveFilePath)!;
        var selectCopy = SelectedItems.Select(i => i.Name).ToList();
        await NavigateAsync(mapped, selectCopy);
        // If navigation did not land on the mapped folder, the copy exists but cannot be listed.
        // The edit is then abandoned by returning false.
        if (!VirtualPaths.AreEqual(CurrentPath, mapped))
        {
            // The copy exists at this point – a listing failure here is worth
            // telling the user directly (the status line alone goes unnoticed).
            UsageStatistics.ErrorShown("copy_to_mods", null, "copy_not_opened");
            _dialogs.ShowError("Copy to mods",
                "The copy was created, but it could not be opened:\n" + StatusText);
            return false;
        }
        // Shows the copy's path relative to the game folder when GetRelative gives one, and the
        // full archive path otherwise.
        string shown = GameFolder is { } folder
            ? VirtualPaths.GetRelative(access.ArchiveFilePath, folder) ?? access.ArchiveFilePath
            : access.ArchiveFilePath;
        SetStatus($"Now editing {shown}.");
        return true;
    }

    /// <summary>
    /// A newly created mods copy appears in List 1 right away (mods can be enabled
    /// and disabled from the context menu later on).
    /// </summary>
    Task RefreshGameRootsAsync()
        => RunTreeRefreshAsync(async () =>
        {
            // Only game-root nodes are refreshed, because that is where the new mods copy appears.
            // Other roots keep their state.
            foreach (var root in RootNodes.Where(r => r.Kind == TreeNodeKind.GameRoot).ToList())
                await root.RefreshAsync();
        });

    // The mods copy also comes into being outside the tree's own context menu
    // (texture saving); without this the copy would show up on relaunch only.
    // Our own creations (EnsureEditableAsync) refresh inline; this covers the rest.
    async void OnModsCopyCreated(object? sender, string copyPath)
    {
        // Reports the move of the content before the early return, so it is raised for this view
        // model's own redirects too. For example, with game folder G and a copy at G/mods/a/b.rpf,
        // the relative part is a/b.rpf, and the move is reported as G/a/b.rpf to G/mods/a/b.rpf.
        if (GameFolder is { } game && VirtualPaths.GetRelative(copyPath, VirtualPaths.Combine(game, "mods")) is { Length: > 0 } relative)
            StudioPathMoved?.Invoke(this, (VirtualPaths.Combine(game, relative), copyPath));
        // Skips the refresh while EnsureEditableAsync is running, since that method refreshes the
        // roots itself.
        if (_handlingOwnEditAccess)
            return;
        try
        {
            await RefreshGameRootsAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Refreshing the tree after a mods copy failed.", ex);
        }
    }

    // After a texture dictionary was saved, re-show it as it now stands.
    async void OnTextureDictionarySaved(object? sender, TextureDictionarySavedEventArgs e)
    {
        try
        {
            string fileName = VirtualPaths.GetName(e.VirtualPath);
            string? archivePath = e.ArchiveFilePath;
            // A non-null archive path means the dictionary was written into an archive as a
            // pending change. In that case the caches are not cleared and the list is not
            // refreshed here; that only happens for a file saved directly.
            if (archivePath is not null)
            {
                // Written into an archive (possibly a mods copy the edit was
                // redirected to): the change is pending there until saved.
                string archiveName = VirtualPaths.GetName(archivePath);
                SetStatus(e.RedirectedToMods
                    ? $"{fileName} was written to the mods copy {archiveName} (pending until saved – File → Save all)."
                    : $"{fileName} was written to {archiveName} (pending until saved – File → Save all).");
                if (e.RedirectedToMods)
                {
                    // The source archive taken from the requested path is reported as moved to the
                    // copy archive, so views tracking the original path can follow it.
                    if (e.RequestedPath is { } requested && ArchiveSessionManager.TrySplitArchivePath(requested, out string sourceArchive, out _, out _, out _))
                        StudioPathMoved?.Invoke(this, (sourceArchive, archivePath));
                    await FollowModsRedirectAsync(e.RequestedPath, archivePath);
                }
                return;
            }
            SetStatus($"Saved {fileName}.");
            // Texture cache and preview are invalidated before the folder is listed again, so the
            // re-shown dictionary is read as it now stands.
            _services.Textures.InvalidateCache();
            Preview.Invalidate();
            // Re-lists only when the saved file lies directly in the folder currently shown.
            if (CurrentPath is not null && VirtualPaths.AreEqual(VirtualPaths.GetParent(e.VirtualPath), CurrentPath))
                await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Refreshing after a saved texture dictionary failed.", ex);
        }
    }

    /// <summary>
    /// Saving over read-only content goes to its mods copy; when Browse shows the
    /// new copy under the same path, a single reload switches over to it — to the
    /// equivalent file when its content still exists there.
    /// </summary>
    async Task FollowModsRedirectAsync(string? requestedPath, string copyArchive)
    {
        // Does nothing while the preview holds unsaved edits, so navigating away does not discard
        // them.
        if (requestedPath is null || CurrentPath is not { } current || Preview.HasUnsavedEdits)
            return;
        if (!ArchiveSessionManager.TrySplitArchivePath(requestedPath, out string sourceArchive, out _, out _, out _))
            return;
        // Follows only when the copy is a different archive and the current folder lies inside the
        // source archive. Otherwise the shown folder is unrelated to the redirect.
        if (VirtualPaths.AreEqual(sourceArchive, copyArchive) || !VirtualPaths.IsUnder(current, sourceArchive))
            return;
        string mapped = ArchiveEditAccess.MapToArchive(current, sourceArchive, copyArchive)!;
        var select = SelectedItems.Select(i => i.Name).ToList();
        await NavigateAsync(mapped, select);
        // The status changes only when navigation actually reached the mapped folder. If it did
        // not, the status set by the navigation remains.
        if (VirtualPaths.AreEqual(CurrentPath, mapped))
        {
            string shown = GameFolder is { } folder
                ? VirtualPaths.GetRelative(copyArchive, folder) ?? copyArchive
                : copyArchive;
            SetStatus($"{VirtualPaths.GetName(requestedPath)} was written to the mods copy – now showing {shown} (pending until saved – Ctrl+S).");
        }
    }

    /// <summary>
    /// Returns true only when the operation completed. A cancellation only updates the status and
    /// keeps _pendingSelection. Any other exception clears the pending selection, so a failed edit
    /// selects nothing on the next listing, and is logged, counted and shown as a dialog.
    /// </summary>
    async Task<bool> RunEditAsync(string description, Func<Task> operation)
    {
        try
        {
            await operation();
            return true;
        }
        catch (OperationCanceledException)
        {
            SetStatus($"{description} cancelled.");
        }
        catch (Exception ex)
        {
            _pendingSelection = null;
            AppLog.Warn($"{description} failed.", ex);
            UsageStatistics.ErrorShown("edit", ex);
            _dialogs.ShowError($"{description} failed", DescribeEditError(ex));
            SetStatus($"{description} failed.", true);
        }
        return false;
    }

    /// <summary>
    /// NotImplementedException gets a fixed explanation. Every other exception shows its own
    /// message.
    /// </summary>
    static string DescribeEditError(Exception ex) => ex switch
    {
        NotImplementedException => "Archive editing is not available in this build.",
        _ => ex.Message
    };

    /// <summary>First non-existing name in "name (2)", "name (3)" … style.</summary>
    string UniqueName(string baseName)
    {
        // Compares names case-insensitively, so "New Folder" already blocks "new folder".
        var existing = new HashSet<string>(Items.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(baseName))
            return baseName;
        // Counts upward from 2. For example, if "new folder" and "new folder (2)" exist, the
        // result is "new folder (3)". The loop ends because the set of existing names is finite.
        for (int n = 2; ; n++)
        {
            string candidate = $"{baseName} ({n})";
            if (!existing.Contains(candidate))
                return candidate;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    async Task NewFolderAsync()
    {
        if (!await EnsureEditableAsync())
            return;
        // The set of existing names is built once, before the prompt opens. The validator closure
        // uses it to reject duplicates while the user types.
        var existing = new HashSet<string>(Items.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
        string? input = _dialogs.PromptText("New folder", "Folder name:", UniqueName("new folder"), n =>
        {
            string? clean = VirtualPaths.SanitizeName(n);
            if (clean is null)
                return "This is not a valid name.";
            return existing.Contains(clean) ? "An item with this name already exists." : null;
        });
        // Also stops when the edit access moved navigation somewhere with no current path.
        if (input is null || CurrentPath is not { } dir)
            return;

        // The validator already rejected input that SanitizeName turns into null, so the
        // null-forgiving operator relies on that check.
        string clean = VirtualPaths.SanitizeName(input)!;
        _pendingSelection = [clean];
        // The undo step records the parent folder and an empty selection, so undoing returns to
        // this folder without selecting anything.
        var undo = new EditUndoInfo($"new folder '{clean}'", dir, []);
        if (await RunEditAsync("Create folder", () => _sessions.CreateFolderAsync(dir, clean, default, undo)))
        {
            SetStatus($"Folder '{clean}' created (pending until saved).");
            ShowUndoNotice($"Created folder '{clean}'.");
            CaptureEdit("new folder");
        }
    }

    // Usage analytics — operation kinds only, never names or paths.
    static void CaptureEdit(string action, int items = 1) =>
        UsageStatistics.Capture("archive edited", new Dictionary<string, object>
        {
            ["action"] = action,
            ["items"] = items
        });

    /// <summary>
    /// The picker allows multiple files and opens in the last import folder. Closing it or picking
    /// nothing ends the command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanModify))]
    async Task ImportFilesAsync()
    {
        string[]? paths = _dialogs.OpenFiles("Import files", "All files|*.*", true, _settings.Current.LastImportFolder);
        if (paths is { Length: > 0 })
            await ImportPathsAsync(paths);
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    async Task ImportFolderAsync()
    {
        string[]? paths = _dialogs.PickFolders("Import folders", true, _settings.Current.LastImportFolder);
        if (paths is { Length: > 0 })
            await ImportPathsAsync(paths);
    }

    /// <summary>
    /// Its checks run in order: at least one path, an archive location, no other archive operation
    /// running, then edit access. Edit access may navigate to a mods copy, so the current path is
    /// read only after it.
    /// </summary>
    public async Task ImportPathsAsync(IReadOnlyList<string> paths, string? targetFolderName = null)
    {
        if (paths.Count == 0)
            return;
        if (!IsArchiveLocation)
        {
            SetStatus("Open an archive (or a folder inside one) to import files.", true);
            return;
        }
        if (_sessions.IsBusy)
        {
            SetStatus("Another archive operation is running.", true);
            return;
        }
        if (!await EnsureEditableAsync())
            return;
        if (CurrentPath is not { } current)
            return;

        string target = targetFolderName is null
            ? current
            : VirtualPaths.Combine(current, targetFolderName);
        // Trailing separators are trimmed first, so a picked folder such as C:\data\maps\ yields
        // the name "maps" rather than an empty string.
        var names = paths.Select(p => Path.GetFileName(Path.TrimEndingDirectorySeparator(p))).ToList();

        IReadOnlyList<string> conflicts;
        try
        {
            // Listing the target may open archives, so it runs off the UI thread.
            conflicts = await Task.Run(() => _sessions.FindExistingNames(target, names));
        }
        catch (Exception ex) // e.g. an archive that cannot be read
        {
            UsageStatistics.ErrorShown("import", ex);
            _dialogs.ShowError("Import", DescribeEditError(ex));
            return;
        }
        bool overwrite = true;
        if (conflicts.Count > 0)
        {
            // Lists at most 10 conflicts. For example, 13 conflicts show 10 lines followed by "…
            // and 3 more".
            string list = string.Join("\n", conflicts.Take(10).Select(c => $"• {c}"))
                + (conflicts.Count > 10 ? $"\n… and {conflicts.Count - 10} more" : string.Empty);
            int answer = _dialogs.ShowMessage("Replace existing items?",
                $"{conflicts.Count} item(s) already exist in the destination:\n{list}\n\nReplace them? (Folders are merged.)",
                MessageKind.Question,
                "Replace", "Skip existing", "Cancel");
            // Button indexes are 0 Replace, 1 Skip existing and 2 Cancel. Cancel, or a negative
            // answer when the dialog is closed, aborts the import.
            if (answer is > 1 or < 0)
                return;
            overwrite = answer == 0;
        }

        // The next import dialog opens in the parent folder of the first picked path.
        _settings.Current.LastImportFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(paths[0]));
        // When importing into a named subfolder, only that folder is selected afterwards;
        // otherwise every imported top-level name is.
        _pendingSelection = targetFolderName is not null ? [targetFolderName] : names;
        ImportResult? result = null;
        // The undo step records the folder shown, not the import target, and selects the target
        // subfolder when there is one.
        var undo = new EditUndoInfo(
            names.Count == 1 ? $"import of '{names[0]}'" : $"import of {CountItems(names.Count)}",
            current,
            targetFolderName is not null ? [targetFolderName] : []);
        // Result stays null when the operation throws, so the null check covers that case as well
        // as a failed run.
        if (!await RunEditAsync("Import", async () => result = await _sessions.ImportAsync(target, paths, overwrite, undo: undo))
            || result is null)
            return;

        CaptureEdit("import", result.Imported);
        // Builds the status from the counts. For example, 5 imported, 2 skipped and 1 failed gives
        // "Imported 5 item(s), skipped 2, 1 failed". At most 15 error lines are shown in the
        // dialog.
        string message = $"Imported {result.Imported} item(s)";
        if (result.Skipped.Count > 0)
            message += $", skipped {result.Skipped.Count}";
        if (result.Errors.Count > 0)
        {
            message += $", {result.Errors.Count} failed";
            _dialogs.ShowMessage("Import",
                "Some items could not be imported:\n\n" + string.Join("\n", result.Errors.Take(15)),
                MessageKind.Warning, "OK");
        }
        SetStatus(message + " (pending until saved).", result.Errors.Count > 0);
        // The undo notice appears only if something was actually imported.
        if (result.Imported > 0)
            ShowUndoNotice($"Imported {CountItems(result.Imported)}.");
    }

    [RelayCommand(CanExecute = nameof(CanReplace))]
    async Task ReplaceAsync()
    {
        // The list pattern matches exactly one selected item that is not a directory.
        if (SelectedItems is not [{ IsDirectory: false } entry])
            return;
        string extension = FileTypes.GetExtension(entry.Name);
        // Offers the entry's own type first. For example, the name "readme.txt" gives the filter
        // "TXT files|*.txt|All files|*.*".
        string filter = extension.Length > 0
            ? $"{extension.TrimStart('.').ToUpperInvariant()} files|*{extension}|All files|*.*"
            : "All files|*.*";
        string[]? picked = _dialogs.OpenFiles($"Replace {entry.Name}", filter, false, _settings.Current.LastImportFolder);
        if (picked is not { Length: > 0 })
            return;
        // The file is picked before edit access is requested, so cancelling the picker leaves the
        // archive untouched.
        string source = picked[0];
        string name = entry.Name;

        if (!await EnsureEditableAsync())
            return;
        if (CurrentPath is not { } current)
            return;

        _settings.Current.LastImportFolder = Path.GetDirectoryName(source);
        // The replaced entry keeps its name, so it is selected again after the folder re-lists.
        _pendingSelection = [name];
        var undo = new EditUndoInfo($"replacement of '{name}'", current, [name]);
        if (await RunEditAsync("Replace", () => _sessions.ReplaceFileAsync(VirtualPaths.Combine(current, name), source, default, undo)))
        {
            SetStatus($"'{name}' replaced (pending until saved).");
            ShowUndoNotice($"Replaced '{name}'.");
            CaptureEdit("replace");
        }
    }

    /// <summary>Toolbar "Rename…" — opens the inline editor; after a successful commit
    /// the item is selected again under its new name.</summary>
    [RelayCommand(CanExecute = nameof(CanModifySingle))]
    async Task RenameAsync()
    {
        // Edit access comes first, because it may redirect to a mods copy. The selection is
        // counted again afterwards, and RenameRequested asks the view to open its inline editor.
        if (!await EnsureEditableAsync())
            return;
        if (SelectedItems.Count == 1)
            RenameRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Renames an item (the grid commits this with the name typed inline).</summary>
    public async Task CommitRenameAsync(EntryItemViewModel item, string newName)
    {
        string? clean = VirtualPaths.SanitizeName(newName);
        if (clean is null)
        {
            SetStatus($"'{newName}' is not a valid name.", true);
            return;
        }
        // An identical name is a no-op. A case-only change such as "A" to "a" passes here, and the
        // duplicate check below excludes the item itself, so it goes ahead.
        if (string.Equals(clean, item.Name, StringComparison.Ordinal))
            return;
        if (Items.Any(i => i != item && string.Equals(i.Name, clean, StringComparison.OrdinalIgnoreCase)))
        {
            UsageStatistics.ErrorShown("rename", null, "name_exists");
            _dialogs.ShowError("Rename", $"An item named '{clean}' already exists.");
            return;
        }
        // The old name is captured before the edit-access call, which can navigate and replace the
        // listed items.
        string oldName = item.Name;
        if (!await EnsureEditableAsync())
            return;
        if (CurrentPath is not { } current)
            return;

        _pendingSelection = [clean];
        var undo = new EditUndoInfo($"rename of '{oldName}'", current, [oldName]);
        if (await RunEditAsync("Rename", () => _sessions.RenameAsync(VirtualPaths.Combine(current, oldName), clean, default, undo)))
        {
            // After a successful rename, views tracking the old path are told about the new one.
            StudioPathMoved?.Invoke(this, (VirtualPaths.Combine(current, oldName), VirtualPaths.Combine(current, clean)));
            SetStatus($"Renamed '{oldName}' to '{clean}' (pending until saved).");
            ShowUndoNotice($"Renamed '{oldName}' to '{clean}'.");
            CaptureEdit("rename");
        }
    }

    /// <summary>Rename through a small input box (context menu).</summary>
    public async Task RenameWithPromptAsync(EntryItemViewModel item)
    {
        // The item itself is left out of the set, so keeping the current name passes validation.
        // CommitRenameAsync then treats that case as a no-op.
        var others = new HashSet<string>(Items.Where(i => i != item).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
        string? input = _dialogs.PromptText("Rename", "New name:", item.Name, n =>
        {
            string? clean = VirtualPaths.SanitizeName(n);
            if (clean is null)
                return "This is not a valid name.";
            return others.Contains(clean) ? "An item with this name already exists." : null;
        });
        if (input is null)
            return;
        await CommitRenameAsync(item, input);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelection))]
    async Task DeleteAsync()
    {
        // A snapshot of the selection, taken before the confirmation dialog and before edit
        // access, both of which can change SelectedItems.
        var targets = SelectedItems.ToList();
        if (targets.Count == 0)
            return;
        if (_settings.Current.ConfirmDelete)
        {
            string list = string.Join("\n", targets.Take(10).Select(i => $"• {i.Name}"))
                + (targets.Count > 10 ? $"\n… and {targets.Count - 10} more" : string.Empty);
            if (!_dialogs.Confirm("Delete", $"Delete {targets.Count} item(s) from the archive?\n{list}\n\nThe change is pending until you save.",
                "Delete", "Cancel", MessageKind.Warning))
                return;
        }
        // Names are captured before EnsureEditableAsync, because a redirect navigates and the
        // selection is re-created in the copy.
        var names = targets.Select(i => i.Name).ToList();
        if (!await EnsureEditableAsync())
            return;
        if (CurrentPath is not { } current)
            return;

        // An empty pending selection clears the selection after re-listing, since the deleted
        // entries no longer exist.
        _pendingSelection = [];
        int deleted = 0;
        var undo = new EditUndoInfo(names.Count == 1 ? $"delete of '{names[0]}'" : $"delete of {CountItems(names.Count)}",
            current, names);
        // The count comes from the session call rather than from names.Count, so the status and
        // statistics report what was actually deleted.
        if (await RunEditAsync("Delete", async () => deleted = await _sessions.DeleteAsync(names.Select(n => VirtualPaths.Combine(current, n)).ToList(), default, undo)))
        {
            SetStatus($"Deleted {deleted} item(s) (pending until saved).");
            ShowUndoNotice(names.Count == 1 ? $"Deleted '{names[0]}'." : $"Deleted {CountItems(deleted)}.");
            CaptureEdit("delete", deleted);
        }
    }

    /// <summary>
    /// Uses the "N0" format with group separators. For example, 1234 becomes "1,234 items" under a
    /// culture that uses commas.
    /// </summary>
    static string CountItems(int count) => count == 1 ? "1 item" : $"{count:N0} items";

    // --- Undo: after an edit done inside Browse, a notice shows what Ctrl+Z
    // will restore, while menu and tool tip name the step. The history lives in
    // ArchiveSessionManager (per archive); dismissing the notice does not delete it.
    [ObservableProperty]
    public partial string? UndoNoticeText { get; private set; }

    void ShowUndoNotice(string text)
    {
        // Remembers which archive the notice belongs to, so RefreshUndoState can dismiss it once
        // that archive has no undo step left.
        _undoNoticeArchive = CurrentLocation?.ArchiveFilePath;
        // Announce a repeated action again (UI automation notifies screen
        // readers of every text change, but an unchanged string value is
        // announced only on the first one).
        UndoNoticeText = null;
        UndoNoticeText = text;
        RefreshUndoState();
    }

    [RelayCommand]
    void DismissUndoNotice()
    {
        UndoNoticeText = null;
        _undoNoticeArchive = null;
    }

    /// <summary>
    /// Peeks without removing anything. It is null outside an archive or when the archive's history
    /// is empty.
    /// </summary>
    EditUndoInfo? CurrentUndo
        => CurrentLocation?.ArchiveFilePath is { } archive
            ? _sessions.PeekUndo(archive)
            : null;

    bool CanUndo() => !_sessions.IsBusy && CurrentUndo is not null;

    /// <summary>
    /// The menu header and tool tip are computed on demand, so RefreshUndoState has to raise their
    /// change notifications after each edit or undo.
    /// </summary>
    public string UndoMenuHeader => CurrentUndo is { } undo
        ? "_Undo " + EscapeAccessKeys(undo.Description)
        : "_Undo";

    public string UndoToolTip => CurrentUndo is { } undo
        ? $"Undo {undo.Description} (Ctrl+Z)"
        : "Undo (Ctrl+Z): nothing to undo";

    // "_" is an access key prefix in menu headers; descriptions can contain
    // file names with underscores (doubled for a literal underscore).
    static string EscapeAccessKeys(string text) => text.Replace("_", "__", StringComparison.Ordinal);

    void RefreshUndoState()
    {
        UndoCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(UndoMenuHeader));
        OnPropertyChanged(nameof(UndoToolTip));
        // While an operation is busy the notice stays. Afterwards it is dismissed when it belongs
        // to no archive or when that archive has nothing left to undo.
        if (UndoNoticeText is not null && !_sessions.IsBusy
            && (_undoNoticeArchive is null
                || _sessions.PeekUndo(_undoNoticeArchive) is null))
        {
            DismissUndoNotice();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    async Task UndoAsync()
    {
        string? archive = CurrentLocation?.ArchiveFilePath;
        // Peeks first to learn which entries to select. The step itself is taken by
        // _sessions.UndoAsync.
        if (archive is null || _sessions.PeekUndo(archive) is not { } peeked)
            return;
        // Select the entries the undo step belongs to once the folder re-lists.
        _pendingSelection = peeked.Select;
        try
        {
            var undone = await _sessions.UndoAsync(archive);
            DismissUndoNotice();
            // The wording depends on whether the archive is still dirty after the undo, that is,
            // whether this step undid the last pending change.
            SetStatus(_sessions.IsDirty(archive)
                ? $"Undid the {undone.Description} (pending until saved)."
                : $"Undid the {undone.Description}. {VirtualPaths.GetName(archive)} has no unsaved changes now.");
            // Navigates only when the undo step belongs to another folder. In the same folder, the
            // pending selection is applied by the next listing.
            if (!VirtualPaths.AreEqual(CurrentPath, undone.FolderPath))
                await NavigateAsync(undone.FolderPath, undone.Select);
        }
        catch (UndoNotPossibleException ex)
        {
            _pendingSelection = null;
            DismissUndoNotice();
            _dialogs.ShowMessage("Undo", ex.Message, MessageKind.Warning, "OK");
            SetStatus("Nothing was undone.", true);
        }
        catch (Exception ex)
        {
            _pendingSelection = null;
            AppLog.Warn("Undo failed.", ex);
            UsageStatistics.ErrorShown("edit", ex);
            _dialogs.ShowError("Undo failed", DescribeEditError(ex));
            SetStatus("Undo failed.", true);
        }
        finally
        {
            // Runs on every path, so the command state, menu header, tool tip and notice always
            // reflect the remaining history.
            RefreshUndoState();
        }
    }

    /// <summary>
    /// Saving needs an idle session manager and an archive with pending changes. For example,
    /// outside an archive the pattern fails and the result is false.
    /// </summary>
    bool CanSave() => !_sessions.IsBusy && CurrentLocation?.ArchiveFilePath is { } a && _sessions.IsDirty(a);
}
