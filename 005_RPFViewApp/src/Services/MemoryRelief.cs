namespace RPFView.App.Services;

/// <summary>
/// The caches that can give memory back. When memory runs low, <see cref="Release"/> empties them
/// all and collects what they held.
/// </summary>
public static class MemoryRelief
{
    private static readonly object Gate = new();
    private static readonly List<Action> Releases = new();

    /// <summary>Registers a cache's clear action; disposing the result takes it off the list.</summary>
    public static IDisposable Register(Action release)
    {
        ArgumentNullException.ThrowIfNull(release);
        lock (Gate)
            Releases.Add(release);
        return new Registration(release);
    }

    /// <summary>
    /// Runs every registered release, then compacts the heap. True when anything was registered.
    /// </summary>
    public static bool Release(string reason)
    {
        Action[] releases;
        lock (Gate)
            releases = Releases.ToArray();
        AppLog.Info($"Freeing memory ({reason}): {releases.Length} cache(s).");
        foreach (var release in releases)
        {
            // One failing cache does not keep the others from letting go.
            try { release(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                AppLog.Warn("A cache could not free its memory.", ex);
            }
        }
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        return releases.Length > 0;
    }

    private sealed class Registration(Action release) : IDisposable
    {
        private Action? _release = release;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _release, null) is { } r)
                lock (Gate)
                    Releases.Remove(r);
        }
    }
}
