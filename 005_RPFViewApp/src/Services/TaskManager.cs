using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.App.ViewModels;

namespace RPFView.App.Services;

/// <summary>
/// Tracks long-running jobs (Open RPF, Save, extraction) so they cannot overlap a
/// new open and cannot quietly keep running after the user has moved on. RunAsync
/// is the only way work may enter: it constructs the BackgroundTask itself, so no
/// work can reach the UI without first passing here and the task list/completion
/// invariant holds by construction. Tasks is only ever mutated on the UI thread.
/// </summary>
public sealed partial class TaskManager : ObservableObject
{
    private readonly SynchronizationContext? _context;

    public TaskManager(SynchronizationContext? context) => this._context = context;

    public ObservableCollection<BackgroundTask> Tasks { get; } = new();

    [ObservableProperty] public partial BackgroundTask? Current { get; private set; }
    [ObservableProperty] public partial string? MoreTasksText { get; private set; }
    public bool IsRunning => this.Tasks.Count > 0;

    /// <summary>
    /// Runs work that produces a value: the task appears in Current, Complete()
    /// runs EXACTLY ONCE on every exit path (cancel, exception, success), and the
    /// task disappears from the list only after it completes.
    /// </summary>
    public async Task<T> RunAsync<T>(string title, Func<BackgroundTask, Task<T>> work, bool canCancel = true, CancellationToken ct = default)
    {
        var task = new BackgroundTask(title, canCancel, this._context, ct);
        // The task is listed before work starts, so Current shows it even if work finishes
        // synchronously.
        this.Tasks.Add(task);
        this.Update();
        try
        {
            // Resuming on the captured context keeps the finally block's changes to Tasks on the
            // caller's thread.
            return await work(task).ConfigureAwait(true);
        }
        finally
        {
            this.Tasks.Remove(task);
            task.Complete();
            this.Update();
        }
    }

    public Task RunAsync(string title, Func<BackgroundTask, Task> work, bool canCancel = true, CancellationToken ct = default)
        => this.RunAsync(title, async t => { await work(t).ConfigureAwait(true); return true; }, canCancel, ct);

    /// <summary>Requests cancellation of every running task that supports it.</summary>
    public void CancelAll()
    {
        // A snapshot is iterated so that tasks removed while cancelling do not break enumeration.
        foreach (BackgroundTask task in this.Tasks.ToList())
        {
            if (task.CanCancel)
            {
                task.Cancel();
            }
        }
    }

    private void Update()
    {
        // The newest task is the last one added; with three running, Current is the third and the
        // text reads "+2 more".
        this.Current = this.Tasks.Count > 0 ? this.Tasks[^1] : null;
        this.MoreTasksText = this.Tasks.Count > 1 ? $"+{this.Tasks.Count - 1} more" : null;
        // IsRunning is computed, so its change is raised by hand.
        this.OnPropertyChanged(nameof(this.IsRunning));
    }
}
