using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Sentry;

namespace RPFView.App.Services;

/// <summary>
/// Thin, never-throws façade over Sentry Metrics (counters / distributions /
/// gauges) plus a periodic memory sampler. Metrics are emitted only while
/// crash reporting is active, so all members are safe to call unconditionally.
/// </summary>
/// <remarks>
/// Metric names are snake_case with attributes describing the context, so
/// alerts stay on one dimension. Keep attribute counts low — each attribute
/// is a grouping key.
/// </remarks>
public static class AppMetrics
{
    static readonly object Gate = new();
    static Timer? _sampler;

    /// <summary>True when metrics will actually be recorded.</summary>
    public static bool IsActive => CrashReporting.IsActive;

    /// <summary>Starts the periodic memory sampler (heap + system memory).</summary>
    internal static void Start()
    {
        lock (Gate)
        {
            // Created only once; a second Start while running keeps the existing timer. The first
            // sample fires one interval after start, then every interval.
            _sampler ??= new Timer(_ => SampleMemory(), null, SampleInterval, SampleInterval);
        }
    }

    internal static void Stop()
    {
        lock (Gate)
        {
            // Dispose does not wait for a callback already running, so one more sample may land
            // after Stop.
            _sampler?.Dispose();
            _sampler = null;
        }
    }

    /// <summary>Adds <paramref name="value"/> to a counter.</summary>
    public static void Count(string name, int value = 1, params (string, object?)[] attributes)
    {
        // Checked before building the attribute array so inactive calls allocate nothing.
        if (!IsActive) return;
        // Swallowed so metrics never break the calling operation.
        try { SentrySdk.Metrics.EmitCounter(name, value, Attributes(attributes)); }
        catch { }
    }

    /// <summary>Records a distribution sample.</summary>
    public static void Distribution(string name, double value, MeasurementUnit unit,
        params (string, object?)[] attributes)
    {
        if (!IsActive) return;
        try { SentrySdk.Metrics.EmitDistribution(name, value, unit, Attributes(attributes)); }
        catch { }
    }

    /// <summary>Records a gauge sample (e.g. memory.private).</summary>
    public static void Gauge(string name, double value, MeasurementUnit unit,
        params (string, object?)[] attributes)
    {
        if (!IsActive) return;
        try { SentrySdk.Metrics.EmitGauge(name, value, unit, Attributes(attributes)); }
        catch { }
    }

    /// <summary>Records an elapsed duration (ms) as a distribution, pairing
    /// with <see cref="Stopwatch.GetTimestamp"/> captured before the timed
    /// operation.</summary>
    public static void Duration(string name, long startedAt, params (string, object?)[] attributes)
        => Distribution(name, Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            MeasurementUnit.Duration.Millisecond, attributes);

    /// <summary>One-shot memory sample: managed heap, private bytes,
    /// system load %, total system memory. No-op while inactive.</summary>
    public static void SampleMemory(string reason = "sample")
    {
        if (!IsActive) return;
        try
        {
            var status = MemoryStatus.Current();
            // One shared attribute array tags all four gauges with the same reason, e.g. "sample"
            // from the timer.
            var attrs = new (string, object?)[] { ("reason", reason) };
            Gauge("memory.managed_heap", status.ManagedHeapBytes, MeasurementUnit.Information.Byte, attrs);
            Gauge("memory.private", status.PrivateBytes, MeasurementUnit.Information.Byte, attrs);
            // SystemLoad is treated as a fraction; 0.42 is emitted as 42 percent.
            Gauge("memory.system_load", status.SystemLoad * 100, MeasurementUnit.Fraction.Percent, attrs);
            Gauge("memory.system_total", status.SystemTotalBytes, MeasurementUnit.Information.Byte, attrs);
        }
        catch { }
    }

    /// <summary>
    /// Copies tuples into key/value pairs in order; duplicate keys are passed through unchanged,
    /// and an empty input yields an empty array.
    /// </summary>
    static KeyValuePair<string, object?>[] Attributes((string, object?)[] attributes)
    {
        var result = new KeyValuePair<string, object?>[attributes.Length];
        for (var i = 0; i < attributes.Length; i++)
            result[i] = new KeyValuePair<string, object?>(attributes[i].Item1, attributes[i].Item2);
        return result;
    }

    /// <summary>
    /// One minute; used as both the initial delay and the period.
    /// </summary>
    static readonly System.TimeSpan SampleInterval = System.TimeSpan.FromMinutes(1);
}
