/*
 * Times one export run from construction, logs its start with the renderer's process or thread
 * count, and at the end sends duration, per-image time and counts under one shared tag set before
 * logging a summary. Started must run before Finished, or the workers and concurrency tags stay
 * zero.
 */
using System.Diagnostics;
using RPFView.App.Services;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Instrumentation for one batch shot export, an image generator's run.
/// Reports duration, image counts, failures and memory pauses as metrics,
/// tagged with the renderer's setup and the run's outcome.
/// </summary>
internal sealed class ShotRunMetrics
{
    private readonly string _kind;
    private readonly int _size;
    /// <summary>
    /// The clock starts at construction, not in Started, so any delay before Started counts in the
    /// duration.
    /// </summary>
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private int _workers;
    private int _concurrency;

    public ShotRunMetrics(string kind, int size)
    {
        _kind = kind;
        _size = size;
    }

    public void Started(IShotRenderer renderer, int images)
    {
        _workers = renderer.Workers;
        _concurrency = renderer.Concurrency;
        AppLog.Info($"Image export ({_kind}): {images:N0} images of {_size} px, {(_workers > 0 ? $"{_workers} worker processes" : $"{_concurrency} render threads")}.");
        AppMetrics.SampleMemory("thumbnails start");
    }

    public void Finished(int written, int failed, bool cancelled, bool outOfMemory, int memoryPauses)
    {
        // Out of memory outranks cancellation, so a run with both flags set reports out_of_memory.
        string outcome = outOfMemory ? "out_of_memory" : cancelled ? "cancelled" : "completed";
        (string, object)[] tags =
        [
            ("kind", _kind),
            ("size", _size),
            ("workers", _workers),
            ("concurrency", _concurrency),
            ("outcome", outcome),
        ];

        TimeSpan elapsed = Stopwatch.GetElapsedTime(_startedAt);
        AppMetrics.Distribution("thumbnails.duration", elapsed.TotalSeconds,
            unit: Sentry.MeasurementUnit.Duration.Second, tags);
        AppMetrics.Count("thumbnails.images", written, tags);
        // Skipping zero avoids dividing by zero; for example, 12 s over 40 images gives 300 ms
        // each.
        if (written > 0)
            AppMetrics.Distribution("thumbnails.time_per_image", elapsed.TotalMilliseconds / written,
                unit: Sentry.MeasurementUnit.Duration.Millisecond, tags);
        // Zero failures or pauses send no count at all.
        if (failed > 0)
            AppMetrics.Count("thumbnails.failed", failed, tags);
        if (memoryPauses > 0)
            AppMetrics.Count("thumbnails.memory_pauses", memoryPauses, tags);
        AppMetrics.SampleMemory("thumbnails end");

        string pauses = memoryPauses > 0
            ? $", waited for memory {memoryPauses} time{(memoryPauses == 1 ? "" : "s")}."
            : ".";
        // The Replace call turns out_of_memory into readable words for the log.
        AppLog.Info($"Image export ({_kind}) {outcome.Replace('_', ' ')} after {elapsed.TotalSeconds:0} s: {written:N0} written, {failed:N0} failed" + pauses);
    }
}
