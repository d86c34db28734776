using RPFView.App.Services;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Why image export never soaks the PC. Exports had two ways to swallow a machine –
/// a worker that rolls a 3840 frame concurrently with the UI, and a loader that keeps
/// decoding thumbnails for panes the viewer has already closed – so neither of them
/// backs off until the PC is nearly breathless. This pauses workers *between* frames,
/// sets more parallelism aside before the fan-out is built, and gives up if memory is
/// still gone.
/// </summary>
internal sealed class ShotMemoryGuard
{
    internal const double HighLoad = 0.88, CriticalLoad = 0.95;
    // Held back for the UI and whatever else is using the machine's memory.
    internal const long Reserve = 1536L << 20;
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);
    private readonly Func<MemoryStatus> _read;
    private readonly Func<string, bool> _release;
    private int _stopped;

    public ShotMemoryGuard(Func<MemoryStatus>? read = null,
                           Func<string, bool>? release = null)
    {
        _read = read ?? MemoryStatus.Current;
        _release = release ?? MemoryRelief.Release;
    }

    public bool Stopped => Volatile.Read(ref _stopped) == 1;

    public int Pauses { get; private set; }

    public async Task<bool> WaitAsync(Func<int> running, CancellationToken ct)
    {
        if (Stopped)
            return false;
        if (_read().SystemLoad < HighLoad)
            return true;

        Pauses++;
        _release("thumbnails");
        var waited = TimeSpan.Zero;
        var step = TimeSpan.FromMilliseconds(250);
        // The wait only lasts while frames are still running, since only a finishing frame frees
        // memory here. It ends after at most 30 seconds.
        while (running() > 0 && waited < MaxWait)
        {
            if (_read().SystemLoad < HighLoad)
                return true;
            // Cancellation throws out of the wait instead of returning false, and it does not
            // latch the stop.
            await Task.Delay(step, ct);
            waited += step;
        }
        // With no frame running any more, release the thumbnails once more before
        // the final reading.
        if (running() == 0)
            _release("thumbnails");

        var load = _read().SystemLoad;
        // After the wait, any load under 95% lets work go on, even if it is still above 88%.
        if (load < CriticalLoad)
            return true;
        // Genuinely out.
        Stop($"the PC's memory is {load:P0} in use");
        return false;
    }

    /// <summary>
    /// An allocation failed. Latching stops new frames drawing.
    /// </summary>
    public void OutOfMemory(OutOfMemoryException ex)
    {
        if (Stop("out of memory"))
            AppLog.Warn("Image export ran out of memory.", ex);
        _release("out of memory");
    }

    /// <returns>True for exactly one caller per export, so the state is reported once.</returns>
    private bool Stop(string why)
    {
        // Only the first caller flips 0 to 1, so the log line and the counter fire once, even when
        // a failed allocation and a low-memory stop race.
        if (Interlocked.Exchange(ref _stopped, 1) == 1)
            return false;
        var m = _read();
        AppLog.Warn($"Image export stopped: {why} (RPFView {m.PrivateBytes >> 20:N0} MB, "
                    + $"{m.SystemAvailableBytes >> 20:N0} MB of {m.SystemTotalBytes >> 20:N0} MB free).");
        AppMetrics.Count("thumbnails.out_of_memory", 1,
            ("why", why.StartsWith("out of memory", StringComparison.Ordinal) ? "exception" : "low memory"));
        return true;
    }

    /// <summary>How many workers can come up without breaking <see cref="Reserve"/>.</summary>
    internal static int AffordableWorkers(int wanted, int lanes, int imageSize, MemoryStatus memory)
    {
        // A request for fewer than two workers gets 0, the same as too little memory.
        if (wanted < 2)
            return 0;
        // Unreadable is not low memory.
        if (memory.SystemTotalBytes <= 0)
            return wanted;
        var spare = memory.SystemAvailableBytes - Reserve;
        var each = WorkerBytes(lanes, imageSize);
        // Pair or nothing.
        return spare / each >= 2 ? (int)Math.Min(wanted, spare / each) : 0;
    }

    /// <summary>Sizing, not truth: the estimated memory one worker needs.</summary>
    internal static long WorkerBytes(int lanes, int imageSize)
    {
        long frame = 2L * imageSize;
        // Each lane holds three 4-byte-per-pixel buffers of a frame twice imageSize on a side,
        // plus 64 MB; the worker adds 150 MB. For example, imageSize 1920 gives a 3840 frame,
        // 176,947,200 + 67,108,864 bytes per lane, so one lane is about 383 MB in all.
        return (150 << 20) + Math.Max(1, lanes) * (3 * frame * frame * 4 + (64 << 20));
    }
}
