using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.Core.Crypto;
using RPFView.Core.Indexing;

namespace RPFView.App.Services;

/// <summary>
/// Owns the search index of the game folder: builds it as a background task (a new build replaces
/// the one running), answers searches, and tells when an index is ready.
/// </summary>
public sealed partial class GameIndexService : ObservableObject
{
    private readonly TaskManager _tasks;

    /// <summary>The running build's cancellation; a build whose source is no longer this one was superseded.</summary>
    private CancellationTokenSource? _build;

    public GameIndexService(TaskManager tasks) => _tasks = tasks;

    [ObservableProperty] public partial GameIndex? Index { get; private set; }

    [ObservableProperty] public partial IndexState State { get; private set; }

    [ObservableProperty] public partial string StatusText { get; private set; } = "Search index not built";

    /// <summary>Raised on the caller's context when an index became available.</summary>
    public event EventHandler? IndexReady;

    /// <summary>Takes an index that is already built or loaded.</summary>
    public void Use(GameIndex index)
    {
        _build?.Cancel();
        _build = null;
        Index = index;
        State = IndexState.Ready;
        StatusText = index.Errors.Count == 0
            ? $"{index.Entries.Count:N0} files indexed"
            : $"{index.Entries.Count:N0} files indexed; {index.Errors.Count:N0} archive(s) could not be read";
        IndexReady?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Builds the index of <paramref name="folder"/>, cancelling a build that is still running.</summary>
    public async Task BuildAsync(string folder, GtaKeys keys, Rdr2Keys? rdr2Keys, Gta4Key? gta4Key)
    {
        _build?.Cancel();
        var build = new CancellationTokenSource();
        _build = build;
        State = IndexState.Building;
        StatusText = "Building search index…";
        try
        {
            var index = await _tasks.RunAsync("Building search index",
                t => GameIndex.BuildAsync(folder, keys, rdr2Keys, gta4Key, t, t.Token), ct: build.Token).ConfigureAwait(true);
            // A build cancelled after its last check (by Reset) installs nothing.
            build.Token.ThrowIfCancellationRequested();
            if (_build == build)
                Use(index);
        }
        catch (OperationCanceledException)
        {
            // A cancelled build that was not replaced leaves no index.
            if (_build == build)
            {
                State = IndexState.NotBuilt;
                StatusText = "Search index not built";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (_build == build)
            {
                State = IndexState.Failed;
                StatusText = "Search index failed: " + ex.Message;
                AppLog.Warn($"Search index of '{folder}' failed.", ex);
            }
        }
        finally
        {
            if (_build == build) _build = null;
            build.Dispose();
        }
    }

    /// <summary>Drops the index (the game folder changed); a running build is cancelled.</summary>
    public void Reset()
    {
        Index = null;
        if (_build is { } build)
        {
            // The build winds down in the background and then reports NotBuilt.
            build.Cancel();
            State = IndexState.Cancelling;
            StatusText = "Cancelling search index…";
            return;
        }
        State = IndexState.NotBuilt;
        StatusText = "Search index not built";
    }

    /// <summary>Up to <paramref name="maxResults"/> entries matching <paramref name="query"/>; empty without an index.</summary>
    public Task<IReadOnlyList<IndexedEntry>> SearchAsync(string query, int maxResults, CancellationToken ct)
    {
        var index = Index;
        return Task.Run(() => index?.Search(query, maxResults) ?? [], ct);
    }
}
