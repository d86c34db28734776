using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.App.Viewers;
using RPFView.Models;

namespace RPFView.App.ViewModels;

/// <summary>
/// Drives the preview pane for the node selected in the explorer tree.
/// Selection arrives via <see cref="Request"/> and is debounced, so arrowing through
/// the tree doesn't decode every file along the way; stale loads are discarded,
/// so a slow decode can never overwrite the file you're now looking at.
/// </summary>
public sealed partial class PreviewViewModel : ObservableObject
{
    // Short enough to feel instant, long enough to swallow key-repeat while arrowing through the tree.
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(120);
    // Loads that beat this never show a spinner at all.
    private static readonly TimeSpan LoadingIndicatorDelay = TimeSpan.FromMilliseconds(200);

    private readonly PreviewService _service;
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Non-null only while a request is debouncing or loading. _generation identifies the latest
    /// request.
    /// </summary>
    private CancellationTokenSource? _cts;
    private int _generation;
    // The user chose to let the last edit go - don't prompt for the same file again until it's preview()d afresh.
    private bool _editsDiscarded;
    private IUnsavedEditsSource? _editsSource;

    /// <param name="host">The viewer deck the content is drawn through. Optional, which is what keeps a caller that only ever asks for the inline presentation able to construct these previews off the UI thread.</param>
    public PreviewViewModel(PreviewService service, IViewerHost? host = null, IDialogService? dialogs = null)
    {
        _service = service;
        Host = host;
        _dialogs = dialogs;
    }

    /// <summary>The deck the preview pane is drawn through, or null when it was built without one.</summary>
    public IViewerHost? Host { get; }

    /// <summary>
    /// Content drives both CanOpenInDrawableStudio and the command's CanExecute, so both are
    /// re-raised with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenInDrawableStudio))]
    [NotifyCanExecuteChangedFor(nameof(OpenInDrawableStudioCommand))]
    public partial PreviewContent? Content { get; private set; }

    /// <summary>True while a load is in flight that has outlived <see cref="LoadingIndicatorDelay"/>.</summary>
    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    /// <summary>A full sentence, already suffixed with its ellipsis: the loading overlay shows it verbatim, so it has to read on its own rather than promising an ellipsis for a caller to append.</summary>
    [ObservableProperty]
    public partial string LoadingText { get; private set; }

    /// <summary>Archive-relative path of whatever content is currently displayed. Consumers key on this rather than on object identity, since one node can yield several documents per session.</summary>
    public string? CurrentPath { get; private set; }

    // The file the live edits are to, so neither the prompt nor the "saving" verdict kidnaps an edit-free pane.
    public IUnsavedEditsSource? EditsSource
    {
        get => _editsSource;
        set
        {
            // Unhook the old source before hooking the new one, so only the current source can
            // raise HasUnsavedEdits. Setting the same instance again changes nothing.
            if (ReferenceEquals(_editsSource, value)) return;
            if (_editsSource != null) _editsSource.UnsavedEditsChanged -= OnUnsavedEditsChanged;
            _editsSource = value;
            if (_editsSource != null) _editsSource.UnsavedEditsChanged += OnUnsavedEditsChanged;
            // HasUnsavedEdits depends on the source, so a swap has to announce it even when no
            // edit event fires.
            OnPropertyChanged(nameof(HasUnsavedEdits));
        }
    }

    // Re-told rather than forwarded: a pane swap leaves the source alone, so its own notification never fires for it.
    public bool HasUnsavedEdits => EditsSource?.HasUnsavedEdits == true;

    /// <summary>
    /// Requires a host, a non-empty path, and a model that is neither IsGta4 nor a collision (Bounds).
    /// </summary>
    public bool CanOpenInDrawableStudio => Host is not null && Content is ModelPreviewContent { VirtualPath: { Length: > 0 } path, Model: { IsGta4: false, Type: not ModelFileType.Bounds } model };

    /// <summary>Asks the owner to restage <see cref="CurrentPath"/> as a session and show it in the Drawable Model Studio tab.</summary>
    public event EventHandler<string>? OpenInDrawableStudioRequested;

    [RelayCommand(CanExecute = nameof(CanOpenInDrawableStudio))]
    private void OpenInDrawableStudio()
    {
        // Read the path from the model being shown, not from CurrentPath, which follows the
        // *selected* node: the safety net behind the command is wired to the *presented* content,
        // and the two drift the moment a resolution settles after a fast selection change.
        if (Content is ModelPreviewContent { VirtualPath: { Length: > 0 } path })
            OpenInDrawableStudioRequested?.Invoke(this, path);
    }

    private void OnUnsavedEditsChanged(object? sender, EventArgs e)
    {
        // A new edit re-arms the prompt, even if the last one was let go.
        if (HasUnsavedEdits)
            _editsDiscarded = false;
        OnPropertyChanged(nameof(HasUnsavedEdits));
    }

    // Explains a refusal: toggle speed and a busy app are indistinguishable unless it says why. Only while
    // the last ask is still standing - once nothing is saving, a retry re-evaluates rather than reporting.
    public bool IsSavingEdits => HasUnsavedEdits && EditsSource?.IsSaving == true;

    /// <summary>True if it's safe to switch away. If the file has unsaved edits, asks first.</summary>
    public bool ConfirmDiscardEdits()
    {
        if (!HasUnsavedEdits)
            return true;

        // Only letting go may be asked about - saving is already doing everything it can.
        // The source keeps its edits, so the preview has to, too: reloading rebuilds it from the
        // archive and the write this was meant to wait for re-saves that stale copy.
        var name = Content?.Title ?? "The file";
        // While saving, this refuses even without a dialog service, so the caller never switches
        // away mid-save.
        if (IsSavingEdits)
        {
            _dialogs?.ShowMessage(
                "Save in progress",
                $"{name} is still being saved (for example, its archive is being copied to mods; see the status bar).\n\nWait until the save has finished, then try again.",
                MessageKind.Info, "OK");
            return false;
        }

        // One prompt per dirty spell: after a decision the preview stays dirty while the edit view reloads and re-raises
        // the source, and every one of those rebuilds has to find us still dirty - or the app drifts from the file.
        if (_editsDiscarded)
            return true;

        var choice = _dialogs?.ShowMessage(
            "Unsaved changes",
            $"{name} has changes that have not been saved.\n\nDiscard them?",
            MessageKind.Warning, "Discard changes", "Keep editing");
        // No dialog service yields null, which counts as discarding. Button 0 is "Discard
        // changes", and any other button keeps the edits.
        if (choice.HasValue && choice.Value != 0)
            return false;

        _editsDiscarded = true;
        return true;
    }

    /// <summary>Say once that the edits are wanted after all, so the reload/select this triggers doesn't ask all over again.</summary>
    public void KeepEdits()
    {
        if (HasUnsavedEdits)
            _editsDiscarded = false;
    }

    /// <summary>True when <paramref name="item"/> is the file whose edits are on offer - the re-selection that means "show me my edits", not the switch away that means losing them.</summary>
    private bool IsEditedItem(ItemInfo? item)
        => item is not null && Content?.VirtualPath is { } shown && VirtualPaths.AreEqual(shown, item.VirtualPath);

    /// <summary>Preview <paramref name="item"/> (asked-about - the explorer tree lands here on a click),
    /// or clear if null. Debounced.</summary>
    public void Request(ItemInfo? item)
        => RequestCore(item, force: false);

    /// <summary>
    /// force skips the whole unsaved-edits check. Only Reset passes it.
    /// </summary>
    private async void RequestCore(ItemInfo? item, bool force)
    {
        // Asked first and unconditionally: dividing the selections is pointless once the file already shown
        // is itself an edit session, so the "nothing is shown" shortcut below would otherwise skip the step
        // entirely and quietly keep the edits. Only the *other* destination may prompt.
        if (!force && HasUnsavedEdits)
        {
            if (IsEditedItem(item))
            {
                KeepEdits();
                // The wanted answer - but a swap still in flight re-fetches what is about to go, and asking
                // again for it is exactly how a fan-in action lost its second file. Let it go, too.
                if (_cts is { } inFlight)
                {
                    inFlight.Cancel();
                    _cts = null;
                    // Orphans the cancelled load's result. With CurrentPath null, a later request
                    // is not caught by the same-path shortcut below.
                    _generation++;
                    IsLoading = false;
                    CurrentPath = null;
                }
                return;
            }
            // Confirmed once for *this* dirty spell, not for every rebuild within it: the edit view's own reload
            // and formatting pass both land back here while the file is still unsaved, and a second ask would
            // re-decide with no user action behind it - prompting mid-edit, or silently re-showing a file the
            // user has already left while the edit is still being saved.
            if (IsSavingEdits || !_editsDiscarded)
                if (!ConfirmDiscardEdits())
                    return;
        }

        // Re-selecting the path already shown, with nothing pending, reuses the content.
        // Invalidate nulls CurrentPath so this test fails and the next request reloads.
        if (item is not null && _cts is null && Content is not null && item.VirtualPath == CurrentPath)
            return;

        _cts?.Cancel();
        _cts = null;

        // Bumped before the null check, so clearing the pane also orphans any load still in
        // flight. Its result then fails the generation test and is dropped.
        var generation = ++_generation;
        if (item is null)
        {
            CurrentPath = null;
            IsLoading = false;
            SetContent(null);
            return;
        }

        var cts = new CancellationTokenSource();
        var ct = cts.Token;
        _cts = cts;
        CurrentPath = item.VirtualPath;

        try
        {
            // A newer request cancels this token during the wait, so no load starts. For example,
            // three selections 50 ms apart load only the last one, 120 ms after it.
            await Task.Delay(Debounce, ct).ConfigureAwait(true);

            // Dispatcher-queued after the result can come back: the indicator shows only for loads
            // that outlive the window - a cached node answers first and the spinner never flickers.
            _ = ShowLoadingLaterAsync(generation, item.Name, ct);

            // ConfigureAwait(true) resumes on the captured context, so the property changes below
            // are raised there.
            var content = await _service.LoadAsync(item, ct).ConfigureAwait(true);
            // A load can finish without noticing its cancellation, so both the generation and the
            // token are checked before anything touches the pane.
            if (generation != _generation || ct.IsCancellationRequested) return;

            IsLoading = false;
            SetContent(content);
            // One event per type and outcome, not per preview - arrowing through a folder must not flood the feed.
            var fileType = UsageStatistics.FileType(item.Name);
            // CaptureOnce is keyed on the event name and file type.
            UsageStatistics.CaptureOnce("file previewed", fileType,
                new Dictionary<string, object>
                {
                    ["file_type"] = fileType,
                    ["kind"] = FileTypes.Classify(item.Name).ToString()
                });
            if (content.FailureReason is { } refusal)
                CapturePreviewFailed(item.Name, refusal);
        }
        catch (OperationCanceledException)
        {
            // Superseded. A newer request owns the pane now; leave it alone.
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Preview of '{item.VirtualPath}' failed.", ex);
            // Failures from superseded requests are still logged, but they never reach the pane.
            if (generation != _generation) return;

            IsLoading = false;
            SetContent(new MessagePreviewContent(item.Name, $"Preview failed: {ex.Message}", true, ""));
            CapturePreviewFailed(item.Name, UsageStatistics.ErrorType(ex));
        }
        finally
        {
            // Clear the field only if it still points at this request's source, because a newer
            // request may already have replaced it. Cancelling here also stops the fire-and-forget
            // spinner task, which shares this token, so the spinner can't appear after the load
            // has finished.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Cancel();
            cts.Dispose();
        }
    }

    private static void CapturePreviewFailed(string name, string reason)
    {
        var fileType = UsageStatistics.FileType(name);
        // The key joins type and reason, so each distinct pair is reported once.
        UsageStatistics.CaptureOnce("preview failed", $"{fileType}\n{reason}",
            new Dictionary<string, object>
            {
                ["file_type"] = fileType,
                ["kind"] = FileTypes.Classify(name).ToString(),
                ["reason"] = reason,
            });
    }

    /// <summary>Puts <paramref name="content"/> on the pane.</summary>
    private void SetContent(PreviewContent? content)
    {
        Content = content;
        // New content starts a fresh dirty spell, so the next set of edits prompts again.
        _editsDiscarded = false;
    }

    private async Task ShowLoadingLaterAsync(int generation, string? name, CancellationToken ct)
    {
        try
        {
            await Task.Delay(LoadingIndicatorDelay, ct).ConfigureAwait(true);
            if (generation != _generation || ct.IsCancellationRequested) return;

            LoadingText = $"Loading {name}…";
            IsLoading = true;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Forget which path the pane is on, without touching what it shows.</summary>
    public void Invalidate()
        => CurrentPath = null;

    /// <summary>Leave the pane showing nothing and forget what it was on about.</summary>
    public void Clear()
        => Request(null);

    /// <summary>Clear the pane without asking about unsaved edits.</summary>
    public void Reset()
    {
        _editsDiscarded = true;
        // force bypasses the prompt, and SetContent(null) then resets the flag.
        RequestCore(null, force: true);
    }
}
