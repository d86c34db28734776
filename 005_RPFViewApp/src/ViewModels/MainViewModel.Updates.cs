/*
 * Drives the main window's update flow, plus opening the hash tool, saving settings and following
 * tree selection with navigation. The manual command and the startup check share
 * CheckForUpdatesCoreAsync, which reuses an existing update result or starts a check. It then maps
 * the outcome to a status line and a dialog. A ready update can lead to RestartToUpdateAsync,
 * which needs CloseWindowAsync to have been wired by the window first.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.Core;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private void ShowHashTool()
    {
        // The view model is created on first use and then kept, so later openings show the same
        // instance and its state.
        _hashTool ??= new HashToolViewModel(_dialogs);
        _dialogs.ShowHashTool(_hashTool);
        
        UsageStatistics.Capture("hash tool opened");
    }
    public void SaveSettings() => _settings.Save();

    /// <summary>
    /// The updater, exposed for binding.
    /// </summary>
    public UpdateService Updates => _services.Updates;

    /// <summary>
    /// Closes the main window asynchronously. Wired by the window;
    /// <see langword="null"/> until then.
    /// </summary>
    /// <returns><see langword="true"/> when the window actually closed.</returns>
    public Func<Task<bool>>? CloseWindowAsync { get; set; }

    /// <summary>
    /// User-initiated: always reports an outcome, including "up to date".
    /// </summary>
    [RelayCommand]
    private Task CheckForUpdatesAsync() => CheckForUpdatesCoreAsync(offerRestart: true);

    /// <summary>
    /// The shared body of the startup check and the manual one.
    /// </summary>
    internal async Task CheckForUpdatesCoreAsync(bool offerRestart)
    {
        // When DescribeRunning already returns a result, that result is reported and no new check
        // is started.
        UpdateCheckResult? result = _services.Updates.DescribeRunning();
        if (result is null)
        {
            SetStatus("Checking for updates…", isError: false);
            // ConfigureAwait(true) resumes on the captured context, so the SetStatus and dialog
            // calls below run where they began.
            result = await _services.Updates.CheckAsync(manual: true)
                                            .ConfigureAwait(true);
        }
        switch (result.Outcome)
        {
            case UpdateCheckOutcome.Ready:
                SetStatus($"RPFView {result.Version} is ready to install.", isError: false);
                string notes = _services.Updates.HasReleaseNotes
                    ? "\n\nWhat's new:\n" + _services.Updates.ReleaseNotes
                    : string.Empty;
                // With offerRestart false the user only gets an informational message; with true,
                // ShowMessage returning 0 is taken as the first button, "Restart now".
                if (!offerRestart)
                {
                    _dialogs.ShowMessage(
                        "Update ready",
                        $"RPFView {result.Version} is downloaded. Use \"Restart to update\" in the main "
                        + "window, or it is installed when you close RPFView." + notes,
                        MessageKind.Info, "OK");
                }
                else if (_dialogs.ShowMessage(
                             "Update ready", result.Message + notes,
                             MessageKind.Question, "Restart now", "Later")
                         == 0)
                {
                    // If CloseWindowAsync was never wired, this returns without restarting, and
                    // the update stays pending.
                    await RestartToUpdateAsync().ConfigureAwait(true);
                }
                break;

            case UpdateCheckOutcome.Failed:
                SetStatus("The update check failed.", isError: true);
                UsageStatistics.ErrorShown("update_check", category: "check_failed");
                _dialogs.ShowMessage("Check for updates", result.Message, MessageKind.Error, "OK");
                break;

            case UpdateCheckOutcome.Disabled:
            case UpdateCheckOutcome.NotInstalled:
                SetStatus("Updates are not available for this copy.", isError: false);
                _dialogs.ShowMessage("Check for updates", result.Message, MessageKind.Info, "OK");
                break;

            case UpdateCheckOutcome.Cancelled:
                SetStatus("The update check was cancelled.", isError: false);
                break;

            // This covers UpToDate and any other outcome, such as a download still in progress.
            // Only UpToDate gets the "up to date" status; every other outcome gets the downloading
            // text with the version.
            default:
                SetStatus(result.Outcome == UpdateCheckOutcome.UpToDate
                    ? "RPFView is up to date."
                    : $"Downloading RPFView {result.Version}…", isError: false);
                _dialogs.ShowMessage("Check for updates", result.Message, MessageKind.Info, "OK");
                break;
        }
    }

    [RelayCommand]
    private async Task RestartToUpdateAsync()
    {
        // Without the window's close callback there is nothing to close, so the command quietly
        // does nothing.
        if (CloseWindowAsync is null)
        {
            return;
        }
        // A false result means the window did not close or the restart did not go ahead. The
        // status then says the update will install when RPFView is closed.
        if (!await _services.Updates.RestartToApplyAsync(CloseWindowAsync).ConfigureAwait(true))
        {
            SetStatus("Restart cancelled. The update is installed when you close RPFView.",
                isError: false);
        }
    }

    /// <summary>
    /// What the release says is new, one click away.
    /// </summary>
    [RelayCommand]
    private async Task ShowReleaseNotesAsync()
    {
        // Placeholder text stands in when the release has no notes, so the dialog is never empty.
        string notes = _services.Updates.HasReleaseNotes
            ? _services.Updates.ReleaseNotes
            : "This release has no release notes.";
        // A return of 0 is taken as the first button, "Restart to update", and hands off to the
        // same restart path as the main window command.
        if (_dialogs.ShowMessage(
                "What's new in RPFView " + _services.Updates.AvailableVersion,
                notes, MessageKind.Info, "Restart to update", "Close")
            == 0)
        {
            await RestartToUpdateAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private void DismissUpdateNotice() => _services.Updates.DismissNotice();

    partial void OnCurrentPathChanged(string value) => RefreshFavorites();

    partial void OnSelectedTreeNodeChanged(TreeNodeViewModel? value)
    {
        // Selection changes are ignored while _syncingTree is set, for a null selection and for
        // placeholder nodes, which have no location of their own.
        if (_syncingTree || value is null || value.IsPlaceholder)
        {
            return;
        }
        // Selecting the node for the location already shown does not navigate again. For example,
        // this happens when the tree is moved to match CurrentPath.
        if (VirtualPaths.AreEqual(value.VirtualPath, CurrentPath))
        {
            return;
        }
        // The navigation task is discarded, so the property setter returns at once and any failure
        // is not observed here.
        _ = NavigateAsync(value.VirtualPath, null, true);
    }
}
