using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using RPFView.App.Services;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Draws shots in render worker processes: RPFView started again as <see cref="RenderWorker"/>,
/// each serving its lanes over a duplex pipe per lane. A lane carries one request at a time,
/// since results come back without ids.
/// </summary>
internal sealed class RenderWorkerPool : IShotRenderer
{
    /// <summary>Lanes (render threads) per worker process.</summary>
    public const int LanesPerWorker = 1;

    /// <summary>What a lane may have sent a worker before both ends forget it and send again.</summary>
    private const long CacheBudget = 64L << 20;

    /// <summary>How long a worker may take to start and say hello.</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private readonly List<Process> _processes = [];
    private readonly List<Lane> _lanes = [];
    private readonly ConcurrentQueue<Lane> _free = new();
    private SemaphoreSlim? _available;
    private int _live;
    private bool _disposed;

    private RenderWorkerPool() { }

    /// <summary>The most worker processes a batch may use: one core is left to the window.</summary>
    public static int MaxCount => Math.Clamp(Environment.ProcessorCount - 1, 1, 8);

    /// <summary>How many workers a large batch would get now, with the memory free at the default
    /// image size; 0 when fewer than two would fit.</summary>
    public static int DefaultCount =>
        ShotMemoryGuard.AffordableWorkers(MaxCount, LanesPerWorker, 512, MemoryStatus.Current());

    public int Concurrency => _lanes.Count;

    public int Workers => _processes.Count;

    /// <summary>Starts <paramref name="count"/> workers of <paramref name="lanes"/> lanes each;
    /// null when they cannot be started, so the caller draws in this process instead.</summary>
    public static async Task<RenderWorkerPool?> StartAsync(int count, int lanes, CancellationToken ct)
    {
        var pool = new RenderWorkerPool();
        try
        {
            await Task.WhenAll(Enumerable.Range(0, count).Select(_ => pool.StartWorkerAsync(lanes, ct)));
            foreach (var lane in pool._lanes) pool._free.Enqueue(lane);
            pool._live = pool._lanes.Count;
            pool._available = new SemaphoreSlim(pool._lanes.Count);
            return pool;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            pool.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"The {count} render worker processes could not start; drawing in RPFView itself.", ex);
            pool.Dispose();
            return null;
        }
    }

    /// <summary>The pipe of one lane of a worker.</summary>
    internal static string LaneName(string pipe, int lane) =>
        string.Create(CultureInfo.InvariantCulture, $"{pipe}-{lane}");

    private async Task StartWorkerAsync(int lanes, CancellationToken ct)
    {
        var name = $"RPFView-render-{Environment.ProcessId}-{Guid.NewGuid():N}";
        var pipes = new List<NamedPipeServerStream>();
        for (var i = 0; i < lanes; i++)
        {
            var pipe = new NamedPipeServerStream(LaneName(name, i), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipes.Add(pipe);
            lock (_lanes) _lanes.Add(new Lane(pipe));
        }

        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("RPFView's own path is unknown."))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add(RenderWorker.Switch);
        start.ArgumentList.Add(name);
        start.ArgumentList.Add(lanes.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        var process = Process.Start(start) ?? throw new InvalidOperationException("The render worker did not start.");
        lock (_processes) _processes.Add(process);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(StartTimeout);
        // A worker that exits before every lane has said hello fails the start at once.
        var exited = process.WaitForExitAsync(timeout.Token);
        foreach (var pipe in pipes)
        {
            var hello = HelloAsync(pipe, timeout.Token);
            if (await Task.WhenAny(hello, exited) != hello)
            {
                timeout.Token.ThrowIfCancellationRequested();
                throw new IOException($"The render worker exited with code {process.ExitCode} before it was ready.");
            }
            await hello;
        }
    }

    private static async Task HelloAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await pipe.WaitForConnectionAsync(ct);
        var hello = new byte[sizeof(int)];
        await pipe.ReadExactlyAsync(hello, ct);
        if (BinaryPrimitives.ReadInt32LittleEndian(hello) != RenderWorkerProtocol.Hello)
            throw new InvalidDataException("The render worker did not say hello.");
    }

    public async Task<byte[]> RenderAsync(ShotRenderRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _available!.WaitAsync(ct);
        if (!_free.TryDequeue(out var lane))
        {
            // Every lane has broken: pass the wake-up on, so each waiting request fails too.
            _available.Release();
            throw new RenderWorkerException("The render worker processes stopped.");
        }

        var work = Task.Run(() => lane.Render(request));
        // A lane goes back only once its answer is read, even when the caller stops waiting, so
        // the next request on it never reads this one's result. A broken lane does not go back.
        _ = work.ContinueWith(t =>
        {
            if (lane.Broken)
            {
                if (Interlocked.Decrement(ref _live) == 0) _available.Release();
                return;
            }
            _free.Enqueue(lane);
            _available.Release();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return (await work.WaitAsync(ct))!;
    }

    /// <summary>Ends the workers; their lanes close with them.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_processes)
            foreach (var process in _processes)
            {
                try { process.Kill(); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                process.Dispose();
            }
        lock (_lanes)
            foreach (var lane in _lanes) lane.Dispose();
    }

    /// <summary>One pipe to one render thread of a worker, and what that worker has been sent.</summary>
    private sealed class Lane(NamedPipeServerStream pipe) : IDisposable
    {
        private readonly RenderWorkerProtocol.SenderCache _cache = new(CacheBudget);
        private readonly BinaryReader _reader = new(pipe, System.Text.Encoding.UTF8, leaveOpen: true);

        /// <summary>True once the pipe failed: the two ends are no longer in step.</summary>
        public bool Broken { get; private set; }

        public byte[]? Render(ShotRenderRequest request)
        {
            // Serializing fails before anything is sent, leaving the lane as it was.
            using var body = RenderWorkerProtocol.SerializeRequest(request, _cache);
            try
            {
                body.CopyTo(pipe);
                pipe.Flush();
                return RenderWorkerProtocol.ReadResult(_reader);
            }
            // The worker answered with its own failure, so the lane is still in step.
            catch (RenderWorkerException) { throw; }
            catch
            {
                Broken = true;
                throw;
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
            pipe.Dispose();
        }
    }
}
