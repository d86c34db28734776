using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

/// <summary>
/// Live state for one unit of long-running work. Reports from the worker are coalesced
/// and marshalled onto the UI thread in one batch.
/// </summary>
public sealed partial class BackgroundTask : ObservableObject, IProgress<OperationProgress>, IProgress<double>,
    IProgress<string>
{
    private readonly CancellationTokenSource _cts;

    private readonly SynchronizationContext? _context;

    // Coalescing: at most one applied update per message-loop turn, so a slow consumer
    // never sees a stale value and a fast worker never floods the dispatcher queue.
    private readonly object _pendingGate = new();

    /// <summary>
    /// NaN means "no fraction known" and makes Apply show an indeterminate bar. A status-only
    /// report also sends NaN, so it switches the bar back to indeterminate.
    /// </summary>
    private double _pendingFraction = double.NaN;

    private string? _pendingStatus;

    /// <summary>
    /// True while one Apply is queued. Later reports only overwrite the pending values and ride
    /// along with that Apply.
    /// </summary>
    private bool _updatePosted;

    internal BackgroundTask(string title, bool canCancel, SynchronizationContext? context, CancellationToken linkedToken)
    {
        Title = title;
        CanCancel = canCancel;
        _context = context;
        // Cancelling the outer token also cancels this task. Complete disposes the source.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(linkedToken);
        Status = title;
    }

    public string Title { get; }

    public bool CanCancel { get; }

    /// <summary>Cancelled by the user's button, or by the linked token.</summary>
    public CancellationToken Token => _cts.Token;

    [ObservableProperty]
    public partial string Status { get; private set; }

    [ObservableProperty]
    public partial double Progress { get; private set; }

    [ObservableProperty]
    public partial bool IsIndeterminate { get; private set; } = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool IsCancelling { get; private set; }

    // IProgress implementations. Safe to call from any thread.
    public void Report(double fraction, string? status)
    {
        lock (_pendingGate)
        {
            // The fraction is always replaced, but the status only when one is given. A
            // fraction-only report therefore keeps a status that is still queued.
            _pendingFraction = fraction;
            if (status is not null)
            {
                _pendingStatus = status;
            }

            if (_updatePosted)
            {
                return;
            }

            _updatePosted = true;
        }

        // With no context, Apply runs at once on the reporting thread.
        if (_context is null)
        {
            Apply();
        }
        else
        {
            // Posted after the lock is released, so the gate is never held while queuing.
            _context.Post(_ => Apply(), null);
        }
    }

    public void Report(OperationProgress value)
    {
        Report(value.Fraction, value.Status);
    }

    public void Report(double value)
    {
        Report(value, null);
    }

    public void Report(string value)
    {
        Report(double.NaN, value);
    }

    private void Apply()
    {
        double fraction;
        string? status;
        lock (_pendingGate)
        {
            fraction = _pendingFraction;
            status = _pendingStatus;
            // Clearing the status means the next batch applies a status only if a newer one
            // arrives.
            _pendingStatus = null;
            // Reset inside the lock before the properties change. A report that arrives during
            // Apply then posts a new batch and is not lost.
            _updatePosted = false;
        }

        if (double.IsNaN(fraction))
        {
            IsIndeterminate = true;
        }
        else
        {
            IsIndeterminate = false;
            // Out-of-range input is pinned, e.g. 1.2 shows as 1.0 and -0.1 as 0.0.
            Progress = Math.Clamp(fraction, 0.0, 1.0);
        }

        // Never let a worker's late report overwrite the "cancelling…" the user asked for.
        if (status is not null && !IsCancelling)
        {
            Status = Title + ": " + status;
        }
    }

    private bool CanCancelNow()
    {
        return CanCancel && !IsCancelling;
    }

    [RelayCommand(CanExecute = nameof(CanCancelNow))]
    public void Cancel()
    {
        if (!CanCancel)
        {
            return;
        }

        // Set before cancelling so Apply stops overwriting the status. It also disables
        // CancelCommand through CanCancelNow.
        IsCancelling = true;
        Status = Title + ": cancelling…";
        try
        {
            // A click that arrives after Complete finds the source disposed. The exception is
            // swallowed and the click does nothing.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal void Complete()
    {
        _cts.Dispose();
    }
}
