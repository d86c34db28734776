using RPFView.App.Services;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// A byte-weighted least-recently-used cache of decoded texture dictionaries.
/// <para>
/// Streamed asset scenarios address individual objects inside shared <c>.ytd</c> dictionaries.
/// Decoding a dictionary means reading it from the archive and decompressing every surface, so
/// reopening one must not redo that work. The cache is bounded by bytes as well as entry count
/// because shared dictionaries hold very large atlases and their sizes differ widely.
/// </para>
/// <para>
/// <b>Borrowed instances.</b> A dictionary returned here is owned by the cache and must not be
/// disposed or mutated. Any code that intentionally recolours or strips textures must copy first.
/// </para>
/// </summary>
internal sealed class StudioDictionaryCache : IDisposable
{
    private readonly IViewerHost _host;
    private readonly long _maxBytes;
    private readonly int _maxCount;
    private readonly IDisposable _memoryRelief;
    private readonly object _lock = new();
    /// <summary>
    /// Both maps compare keys case-insensitively, so paths that differ only in letter case share
    /// one entry and one load.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<Entry> _lru = new();
    private readonly Dictionary<string, Task<TextureDictionary>> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Invalidation generation. Incremented whenever <see cref="Invalidate"/> or <see cref="Clear"/>
    /// runs, so a load that started against an older archive content snapshot cannot publish its
    /// stale dictionary afterwards.
    /// </summary>
    private int _generation;

    public StudioDictionaryCache(IViewerHost host, long? maxBytes = null, int maxCount = 96)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // The default budget comes from MemoryStatus.ShareOfMemory with .04, 128 MiB (128 << 20 =
        // 134,217,728) and 384 MiB. Math.Max keeps any budget at least one byte.
        _maxBytes = Math.Max(1, maxBytes ?? MemoryStatus.ShareOfMemory(.04, 128 << 20, 384 << 20));
        _maxCount = Math.Max(1, maxCount);
        // Under memory pressure the whole cache is dropped through Clear. Dispose unregisters
        // this.
        _memoryRelief = MemoryRelief.Register(Clear);
    }

    /// <summary>Number of cached dictionaries. For tests and diagnostics.</summary>
    public int Count
    { get { lock (_lock) return _entries.Count; } }

    /// <summary>Bytes currently charged to cached dictionaries. For tests and diagnostics.</summary>
    public long CachedBytes
    { get { lock (_lock) return _bytes; } }

    /// <summary>
    /// Synchronously returns a cached dictionary when one is present and does not start a load.
    /// This lets UI reuse already-decoded model state where doing so has no visible UI-thread cost.
    /// </summary>
    public bool TryGet(string path, out TextureDictionary dictionary)
    {
        lock (_lock)
        {
            if (_entries.TryGetValue(path, out var node))
            {
                // The list front is the most recently used entry and eviction takes from the back,
                // so a hit moves its node to the front.
                _lru.Remove(node);
                _lru.AddFirst(node);
                dictionary = node.Value.Dictionary;
                return true;
            }
        }

        // A miss yields TextureDictionary.Empty rather than null, so the out value is never null.
        dictionary = TextureDictionary.Empty;
        return false;
    }

    /// <summary>
    /// Returns the dictionary at <paramref name="path"/>, loading and caching it on a miss.
    /// Concurrent misses for the same path share one load.
    /// </summary>
    /// <remarks>
    /// The awaitable completes on a thread-pool thread; call <c>.ConfigureAwait(false)</c> from UI
    /// code. The returned dictionary is borrowed from the cache and must not be disposed.
    /// </remarks>
    /// <exception cref="ArgumentException"> For an empty path.</exception>
    public Task<TextureDictionary> GetAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A "file|entry" path is cut to its file, so every entry of one dictionary shares a single
        // cache slot.
        path = StudioPaths.SplitEntry(path).File;

        Task<TextureDictionary> task;
        lock (_lock)
        {
            // Reject calls after disposal immediately. Tasks already returned are unaffected.
            ObjectDisposedException.ThrowIf(_cts.IsCancellationRequested, this);

            if (_entries.TryGetValue(path, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                return Task.FromResult(node.Value.Dictionary);
            }

            // A faulted or cancelled load is never shared. The next caller starts a fresh one, so
            // one failure does not stick.
            if (!_inFlight.TryGetValue(path, out task) || task.IsFaulted || task.IsCanceled)
            {
                // The generation is read under the lock, so an Invalidate or Clear after this
                // point keeps the result from being published.
                task = LoadAsync(path, _generation);
                _inFlight[path] = task;
                task.ContinueWith(_ =>
                {
                    lock (_lock)
                    {
                        // Only this exact task is unregistered. After Invalidate, a newer load may
                        // already hold the slot and must stay.
                        if (_inFlight.TryGetValue(path, out var current) && ReferenceEquals(current, task))
                            _inFlight.Remove(path);
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        // The caller's token abandons waiting without disturbing the shared in-flight load.
        return ct.CanBeCanceled ? task.WaitAsync(ct) : task;
    }

    /// <summary>
    /// Like <see cref="GetAsync"/> but blocks; for callers already off a continuation context
    /// (background workers). Never call from the WPF dispatcher thread.
    /// </summary>
    /// <returns>
    /// The dictionary, or <b>null</b> when it could not be loaded (missing archive member,
    /// unreadable format). Callers treat null as "no shared textures" and degrade gracefully.
    /// </returns>
    public TextureDictionary? GetBlocking(string path, CancellationToken ct = default)
    {
        try
        {
            // GetResult rethrows the original exception rather than an AggregateException, so the
            // filters below see its real type.
            return GetAsync(path, ct).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates, including loads cancelled by Dispose. Every other
            // failure becomes null, including ObjectDisposedException and a blank path.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Loads on the thread pool. The dictionary is published only when its generation snapshot
    /// is still current, and an in-flight registration belongs to the exact task instance. A
    /// stale result can still be returned to its callers, but is never retained.
    /// </summary>
    private async Task<TextureDictionary> LoadAsync(string path, int generation)
    {
        // The host load can be slow; Task.Run keeps it off whatever thread awaits. After
        // disposal a finished load is no longer published.
        var dictionary = await Task.Run(() => _host.LoadTextureDictionaryAsync(path, _cts.Token), _cts.Token)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("The texture dictionary could not be loaded.");

        // A null from the host has already become a fault, so no null is ever cached. A result is
        // kept only if no Invalidate, Clear or Dispose ran since the load began.
        lock (_lock)
        {
            if (generation == _generation && !_cts.IsCancellationRequested)
                AddLocked(path, dictionary);
        }

        return dictionary;
    }

    /// <summary>
    /// Inserts or refreshes an entry, then evicts least-recently-used entries until the budget is
    /// met. The most recently inserted entry is never evicted by its own insertion.
    /// </summary>
    private void AddLocked(string path, TextureDictionary dictionary)
    {
        var bytes = Weigh(dictionary);

        // A refresh refunds the old entry's bytes before the new ones are charged, so _bytes stays
        // the sum over cached entries.
        if (_entries.TryGetValue(path, out var existing))
        {
            _bytes -= existing.Value.Bytes;
            _lru.Remove(existing);
            _entries.Remove(path);
        }

        // A dictionary larger than the whole budget is returned without being retained; caching it
        // would displace everything else and then be evicted on the next insertion anyway.
        if (bytes > _maxBytes)
            return;

        var node = _lru.AddFirst(new Entry(path, dictionary, bytes));
        _entries[path] = node;
        _bytes += bytes;

        // Evicts from the least recent end. Example: a budget of 100 holds 40 (oldest) and 30.
        // Inserting 50 gives 120, so the 40 goes and 80 remains.
        while (_bytes > _maxBytes || _entries.Count > _maxCount)
        {
            var last = _lru.Last;
            // The new node alone fits both limits, because its bytes are within the budget and the
            // count limit is at least one. The loop therefore stops at it.
            if (last is null || ReferenceEquals(last, node))
                break;

            _lru.RemoveLast();
            _entries.Remove(last.Value.Path);
            _bytes -= last.Value.Bytes;
        }
    }

    /// <summary>
    /// Bytes a dictionary will actually hold: per-surface metadata plus the decoded pixel data,
    /// which dominates. Counts <see cref="GameTexture.Data"/>, not raw file bytes.
    /// </summary>
    public static long Weigh(TextureDictionary dictionary)
    {
        // A flat 256 per dictionary plus 128 per texture slot, null slots included. Example: two
        // textures of 1,048,576 bytes weigh 256 + 2 × 1,048,704 = 2,097,664.
        long bytes = 256;
        foreach (var texture in dictionary.Textures)
            bytes += 128 + (texture?.Data?.Length ?? 0);
        return bytes;
    }

    /// <summary>
    /// Drops one dictionary because its archive content was written. Bumps the generation so a
    /// load already in flight for it cannot republish the stale decode when it finishes.
    /// </summary>
    public void Invalidate(string path)
    {
        lock (_lock)
        {
            // The generation is shared by all paths, so this also stops in-flight loads of other
            // paths from publishing. Those paths simply load again on their next request.
            _generation++;
            // Dropping the registration makes the next request start a fresh load instead of
            // joining the stale one.
            _inFlight.Remove(path);
            if (_entries.TryGetValue(path, out var node))
            {
                _lru.Remove(node);
                _entries.Remove(path);
                _bytes -= node.Value.Bytes;
            }
        }
    }

    /// <summary>Drops everything, e.g. when the archive these dictionaries came from is closed.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _generation++;
            _inFlight.Clear();
            _entries.Clear();
            _lru.Clear();
            _bytes = 0;
        }
    }

    /// <summary>
    /// Guarded by _lock. It is the sum of Bytes over the entries in _lru.
    /// </summary>
    private long _bytes;

    /// <summary>
    /// Cancels loads that have not yet published a result and releases the cache.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            // Repeated Dispose calls return here.
            if (_cts.IsCancellationRequested)
                return;

            // Because cancelling happens under the lock, a concurrent GetAsync either throws or
            // registered its load before this point.
            _cts.Cancel();
        }

        // Clear runs after cancellation, so loads finishing now see the cancelled token and do not
        // republish.
        _memoryRelief.Dispose();
        Clear();
    }

    /// <summary>An LRU record of the cached dictionary and the byte weight charged against the cache budget.</summary>
    /// <param name="Path">The cached dictionary's full archive path, used as the cache key.</param>
    /// <param name="Dictionary">The cached dictionary retained for reuse.</param>
    /// <param name="Bytes">The byte weight of the retained dictionary charged against the budget.</param>
    private sealed record Entry(string Path, TextureDictionary Dictionary, long Bytes);
}
