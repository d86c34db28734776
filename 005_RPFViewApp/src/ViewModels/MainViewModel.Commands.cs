/*
 * Handles the main window's commands for recent archives, exporting, drag and drop, and the path
 * and Explorer context-menu actions. Both export commands build a list of ItemInfo from
 * SelectedItems and ask a dialog for a destination, and each remembers its choices in
 * _settings.Current. A single file is saved directly; every other export goes through
 * RunExportAsync. RunExportAsync first looks for existing outputs, then asks whether to replace or
 * skip them, runs the export through Tasks.RunAsync, and reports the result in the status line, in
 * telemetry and, if anything failed, in a dialog. Drag preparation returns on-disk paths unchanged
 * and extracts archive entries before they are dragged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

public sealed partial class MainViewModel
{
    [RelayCommand]
    private async Task OpenRecentAsync(string? path)
    {
        // A null or empty command parameter does nothing.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        if (!File.Exists(path))
        {
            // A file that is gone is removed from both the saved settings list and the bound
            // RecentArchives collection, so the menu and the settings stay the same. The settings
            // list is matched with VirtualPaths.AreEqual rather than plain string equality.
            _settings.Current.RecentArchives.RemoveAll(p => VirtualPaths.AreEqual(p, path));
            RecentArchives.Remove(path);
            SetStatus($"{path} no longer exists.", isError: true);
            return;
        }

        await NavigateAsync(path, null, addToHistory: true).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ClearRecent()
    {
        // Both lists are cleared before saving so the persisted settings match what the menu
        // shows.
        _settings.Current.RecentArchives.Clear();
        RecentArchives.Clear();
        _settings.Save();
    }

    /// <summary>
    /// Exit only raises CloseRequested; the subscribing host decides how to close.
    /// </summary>
    [RelayCommand]
    private void Exit() => CloseRequested?.Invoke(this, EventArgs.Empty);

    private bool CanExport() => SelectedItems.Count > 0;

    /// <summary>
    /// One file → a file dialog offering just that item (format filter from its extension); anything else → pick a folder.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        var items = SelectedItems.Select(i => i.Info).ToList();
        // Guards against an empty selection even if the command is run without its CanExport
        // check.
        if (items.Count == 0)
        {
            return;
        }

        // The list pattern matches exactly one non-directory item; a single folder or several
        // items fall through to the folder export below.
        if (items is [{ IsDirectory: false } single])
        {
            var extension = FileTypes.GetExtension(single.Name);
            // For example, "x.ytd" gives ".ytd" and the filter "YTD file|*.ytd|All files|*.*"; a
            // name without an extension gets only "All files".
            var filter = extension.Length > 0
                ? $"{extension.TrimStart('.').ToUpperInvariant()} file|*{extension}|All files|*.*"
                : "All files|*.*";
            var destination = _dialogs.SaveFile($"Export {single.Name}", filter, single.Name, _settings.Current.LastExportFolder);
            if (destination is null)
            {
                return;
            }

            // Remembers the folder of the chosen file so the next export dialog starts there.
            _settings.Current.LastExportFolder = Path.GetDirectoryName(destination);
            try
            {
                // Tasks.RunAsync supplies the task object whose Token is passed on; a cancel
                // surfaces as OperationCanceledException, caught below.
                await Tasks.RunAsync($"Exporting {single.Name}", t => _services.Export.ExportRawFileAsync(single, destination, t.Token))
                    .ConfigureAwait(true);
                SetStatus($"Exported {single.Name} to {destination}.");
                UserMilestones.Succeeded();
                UsageStatistics.Capture("files exported", new Dictionary<string, object?>
                {
                    ["mode"] = "raw",
                    ["files"] = 1,
                });
            }
            catch (OperationCanceledException)
            {
                SetStatus("Export cancelled.");
            }
            catch (Exception ex)
            {
                AppLog.Warn("Export failed.", ex);
                UsageStatistics.ErrorShown("export", ex, null);
                _dialogs.ShowError("Export failed", DescribeEditError(ex));
            }
            // Stops here so the single-file path never reaches the folder picker.
            return;
        }

        // A whole folder prefix (or several entries) → export every item into a chosen folder.
        var folder = _dialogs.PickFolder("Export to folder", _settings.Current.LastExportFolder);
        if (folder is null)
        {
            return;
        }
        _settings.Current.LastExportFolder = folder;
        // Raw options mean no conversion; collision handling and the summary are left to
        // RunExportAsync.
        await RunExportAsync(items, folder, ExportOptions.Raw).ConfigureAwait(true);
    }

    /// <summary>Export… — options for converting textures / models / meta while exporting.</summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsAsync()
    {
        var items = SelectedItems.Select(i => i.Info).ToList();
        if (items.Count == 0)
        {
            return;
        }

        // Seed the dialog's conversion toggles from what the selection actually contains.
        var hasFolder = items.Any(i => i.IsDirectory);
        // A folder's contents are not inspected, so any folder in the selection turns on all three
        // conversion toggles.
        var options = new ExportOptionsViewModel(_dialogs, _settings.Current,
            summary: items.Count == 1 ? items[0].Name : $"{items.Count} items",
            hasTextures: hasFolder || items.Any(i => FileTypes.IsTextureDictionary(i.Name)),
            hasModels: hasFolder || items.Any(i => FileTypes.IsModel(i.Name)),
            hasMeta: hasFolder || items.Any(i => FileTypes.IsMetaCandidate(i.Name)));

        var result = _dialogs.ShowExportOptions(options);
        if (result is null)
        {
            return;
        }

        // Stores the chosen formats and folder so the dialog opens with them next time.
        _settings.Current.TextureExportFormat = result.Options.TextureFormat;
        _settings.Current.ModelExportFormat = result.Options.ModelFormat;
        _settings.Current.ExportMetaAsXml = result.Options.MetaToXml;
        _settings.Current.LastExportFolder = result.DestinationFolder;
        await RunExportAsync(items, result.DestinationFolder, result.Options).ConfigureAwait(true);
    }

    /// <summary>Exports <paramref name="items"/> into <paramref name="folder"/> as a background task with live progress and Cancel, then summarises the result.</summary>
    private async Task RunExportAsync(IReadOnlyList<ItemInfo> items, string folder, ExportOptions options)
    {
        try
        {
            // Check for name collisions up front so the user can replace or keep them.
            var existing = await Tasks.RunAsync("Checking the destination",
                t => _services.Export.FindExistingOutputsAsync(items, folder, options, limit: 1000, t.Token)).ConfigureAwait(true);
            // FindExistingOutputsAsync was capped at 1000, so a count of 1000 means the real
            // number is unknown.
            if (existing.Count > 0)
            {
                var list = string.Join("\n", existing.Take(10).Select(p => "• " + Path.GetRelativePath(folder, p)));
                if (existing.Count > 10)
                {
                    // For example, 25 collisions list 10 paths and then "… and 15 more"; at the
                    // 1000 cap it says "… and more" and the header says "1,000+".
                    list += "\n… and " + (existing.Count >= 1000 ? "more" : $"{existing.Count - 10} more");
                }
                var answer = _dialogs.ShowMessage(
                    "Replace existing files?",
                    $"{(existing.Count < 1000 ? existing.Count.ToString("N0") : "1,000+")} file(s) or folder(s) already exist in {folder}:\n{list}\n\nReplace them?",
                    MessageKind.Question,
                    "Replace",
                    "Skip existing",
                    "Cancel");
                // Button 0 is Replace and 1 is Skip existing; Cancel or any other result ends the
                // export.
                if (answer is not (0 or 1))
                {
                    SetStatus("Export cancelled.");
                    return;
                }
                // The with-expression copies the options record with only Conflicts changed.
                options = options with { Conflicts = answer == 0 ? ExportConflictMode.Overwrite : ExportConflictMode.Skip };
            }

            // The task object is passed both as progress reporter and through its token, so the
            // export shows progress and can be cancelled.
            var summary = await Tasks.RunAsync(options.Convert ? "Exporting (converted)" : "Exporting",
                t => _services.Export.ExportAsync(items, folder, options, t, t.Token)).ConfigureAwait(true);

            var text = $"Exported {summary.Files:N0} file(s)";
            if (options.Convert)
            {
                text += $" ({summary.Converted:N0} converted)";
            }
            text += $" to {folder}";
            if (summary.Skipped > 0)
            {
                text += $", {summary.Skipped:N0} existing file(s) kept";
            }
            // A cancelled batch still reports the counts finished so far, with a cancellation
            // prefix.
            if (summary.Cancelled)
            {
                text = "Export cancelled. " + text;
            }
            // The status is shown as an error whenever at least one item failed, even if others
            // succeeded.
            SetStatus(text + ".", isError: summary.Errors.Count > 0);
            CaptureExport(options, summary);

            if (summary.Errors.Count > 0)
            {
                // Lists at most 20 errors; for example, 35 errors show 20 lines and "… and 15
                // more".
                var detail = string.Join("\n", summary.Errors.Take(20)) + (summary.Errors.Count > 20 ? $"\n… and {summary.Errors.Count - 20} more" : "");
                // Button 0 is "Open folder", which opens the destination without selecting
                // anything.
                if (_dialogs.ShowMessage("Export finished with problems", text + ".\n\n" + detail, MessageKind.Warning, "Open folder", "Close") == 0)
                {
                    OpenInExplorer(folder, select: false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("Export cancelled.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Export failed.", ex);
            UsageStatistics.ErrorShown("export", ex, null);
            _dialogs.ShowError("Export failed", DescribeEditError(ex));
        }
    }

    /// <summary>One telemetry event per batch export — conversion choices plus the outcome of the batch.</summary>
    private static void CaptureExport(ExportOptions options, ExportSummary summary)
    {
        // These four keys are always sent; the conversion details are added only for converted
        // exports.
        var extra = new Dictionary<string, object?>
        {
            ["mode"] = options.Convert ? "converted" : "raw",
            ["files"] = summary.Files,
            ["failed"] = summary.Errors.Count,
            ["cancelled"] = summary.Cancelled,
        };
        if (options.Convert)
        {
            extra["converted"] = summary.Converted;
            extra["texture_format"] = options.TextureFormat.ToString().ToLowerInvariant();
            extra["model_format"] = options.ModelFormat.ToString().ToLowerInvariant();
            extra["meta_to_xml"] = options.MetaToXml;
        }
        // Only a batch that actually produced a file counts as a success – a batch whose every export failed is still an error.
        if (summary.Files > summary.Errors.Count && !summary.Cancelled)
        {
            UserMilestones.Succeeded();
        }
        UsageStatistics.Capture("files exported", extra);
    }

    /// <summary>
    /// Drag source: returns the real paths for the rows when everything is already on disk,
    /// otherwise extracts the rows into the temp folder so they can be dragged.
    /// </summary>
    public async Task<IReadOnlyList<string>?> PrepareDragAsync(IReadOnlyList<EntryItemViewModel> rows)
    {
        if (rows.Count == 0)
        {
            return null;
        }
        // Rows that already live on disk are dragged by their own paths, with no extraction.
        if (rows.All(r => r.Info.Kind is ItemKind.DiskFolder or ItemKind.DiskFile))
        {
            return rows.Select(r => r.VirtualPath).ToList();
        }

        // Extracting a huge selection would stall the drag gesture and fill the temp folder – keep it to 2 GB.
        if (rows.Where(r => r.Info.Size > 0).Sum(r => r.Info.Size) is > MaxDragBytes)
        {
            // Returning null tells the caller not to start a drag.
            SetStatus("The selection is too large to drag; use Export… instead.", isError: true);
            return null;
        }

        try
        {
            SetStatus("Preparing files for drag and drop…");
            // No token is available during a drag gesture, so the extraction cannot be cancelled.
            var files = await _services.Export.ExportForDragAsync(rows.Select(r => r.Info).ToList(), CancellationToken.None).ConfigureAwait(true);
            SetStatus(files.Count > 0 ? $"Dragging {files.Count} item(s)." : "Nothing to drag.");
            if (files.Count > 0)
            {
                UserMilestones.Succeeded();
                UsageStatistics.Capture("files exported", new Dictionary<string, object?> { ["mode"] = "drag", ["files"] = files.Count });
            }
            // An empty extraction result is turned into null, the same "no drag" signal as above.
            return files.Count > 0 ? files : null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Drag export failed.", ex);
            SetStatus("Drag and drop failed: " + ex.Message, isError: true);
            return null;
        }
    }

    // ---------------- context menus ----------------

    /// <summary>Copies <paramref name="item"/>'s path, or the selected paths, or the current folder path when nothing is selected.</summary>
    [RelayCommand]
    private void CopyPath(EntryItemViewModel? item)
    {
        // Order of precedence: the row the menu was opened on, then every selected path on its own
        // line, then the current folder.
        var text = item?.VirtualPath ?? (SelectedItems.Count > 0
            ? string.Join(Environment.NewLine, SelectedItems.Select(i => i.VirtualPath))
            : CurrentPath);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        try
        {
            // WPF's Clipboard throws ExternalException when another process holds the clipboard;
            // that case and InvalidOperationException only change the status.
            System.Windows.Clipboard.SetText(text);
            SetStatus("Path copied to the clipboard.");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            SetStatus("The clipboard is not available.", isError: true);
        }
    }

    /// <summary>Reveals the item in Explorer: native entries as files, entries inside archives as the archive (and the folder for an empty click).</summary>
    [RelayCommand]
    private void ShowInExplorer(EntryItemViewModel? item)
    {
        // Same order as CopyPath, but only the first selected item is used.
        var path = item?.VirtualPath ?? SelectedItems.FirstOrDefault()?.VirtualPath ?? CurrentPath;
        if (path is null)
        {
            return;
        }
        // Inside an archive → the archive itself is the closest real file.
        if (ArchiveSessionManager.TrySplitArchivePath(path, out var archive, out _, out _, out _))
        {
            // Explorer cannot show an entry inside an archive, so the archive file is selected
            // instead.
            path = archive;
        }
        OpenInExplorer(path, select: true);
    }

    /// <summary>
    /// Selects the item in its parent window only when it exists on disk; otherwise Explorer just
    /// opens the path, for example a folder when select is false.
    /// </summary>
    private void OpenInExplorer(string path, bool select)
    {
        try
        {
            // explorer needs the path as one argument together with /select, so it is built by hand.
            var argument = select && (File.Exists(path) || Directory.Exists(path))
                ? $"/select,\"{path}\""
                : $"\"{path}\"";
            // For example, an existing "C:\g\a.rpf" with select true gives the argument
            // /select,"C:\g\a.rpf".
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", argument) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any start failure except running out of memory is logged and shown in the status
            // line instead of being thrown.
            AppLog.Warn("Explorer could not be started.", ex);
            SetStatus("Explorer could not be opened.", isError: true);
        }
    }
}
