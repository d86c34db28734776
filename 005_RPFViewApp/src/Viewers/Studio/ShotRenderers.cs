using RPFView.App.Services;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Chooses how a batch of shots gets drawn: in-process for a handful, and render worker
/// processes once the batch is big enough to pay the price of a process launch.
/// </summary>
internal static class ShotRenderers
{
    /// <summary>
    /// Images per render worker process: the worker count is sized to the batch, so a small
    /// export doesn't start more workers than it can keep busy.
    /// </summary>
    public const int ImagesPerWorker = 8;

    /// <summary>
    /// The checkbox text offering render worker processes for the image exports, with the extra
    /// memory they would take (about 200 MB each); null when fewer than two would be launched.
    /// </summary>
    public static string WorkersChoiceText
    {
        get
        {
            var count = RenderWorkerPool.DefaultCount;
            if (count < 2)
            {
                return null;
            }

            // Four workers show "800 MB". Five show "1 GB", since 1000 MB switches to gigabytes.
            // Seven show "1.4 GB".
            var estimate = count * 200 >= 1000 ? $"{count * 0.2:0.#} GB" : $"{count * 200} MB";
            return $"Faster: draw in {count} background processes at once (uses about {estimate} more memory)";
        }
    }

    /// <summary>
    /// The shot renderer for a batch: the render worker pool when worthwhile (`useWorkers`),
    /// otherwise the in-process pool.
    /// </summary>
    public static Task<IShotRenderer> CreateAsync(bool useWorkers, int images, CancellationToken ct, int imageSize = 512) =>
        CreateAsync(useWorkers, images, MemoryStatus.Current(), ct, imageSize);

    internal static async Task<IShotRenderer> CreateAsync(
        bool useWorkers, int images, MemoryStatus memory, CancellationToken ct, int imageSize = 512)
    {
        // Integer division sizes the batch. 20 images give 20 / 8 = 2 workers, and fewer than 8
        // images give 0, which means in-process.
        var wanted = useWorkers ? Math.Min(RenderWorkerPool.MaxCount, images / ImagesPerWorker) : 0;
        // The memory guard may only lower the wanted count, never raise it.
        var count = ShotMemoryGuard.AffordableWorkers(wanted, RenderWorkerPool.LanesPerWorker, imageSize, memory);
        if (count < wanted)
        {
            // Logged only when memory cut the count, so the log explains a slower export.
            AppLog.Info($"Image export: {count} of {wanted} render worker processes fit into the free memory " +
                $"({memory.SystemAvailableBytes >> 20:N0} MB of {memory.SystemTotalBytes >> 20:N0} MB).");
        }

        RenderWorkerPool pool = null;
        // One worker is not worth a process launch. A pool that fails to start (null) falls
        // through to in-process drawing.
        if (count >= 2 && (pool = await RenderWorkerPool.StartAsync(count, RenderWorkerPool.LanesPerWorker, ct)) != null)
        {
            return pool;
        }

        // Less than 3 GB of free physical memory: a single draw thread.
        var low = memory.SystemTotalBytes > 0 && memory.SystemAvailableBytes < 3L * 1024 * 1024 * 1024;
        // A total of zero skips the low-memory rule, so the default thread count is used.
        return new InProcessShotRenderer(low ? 1 : StaRenderPool.DefaultSize);
    }

    /// <summary>
    /// Whether shot renders may draw in background processes when the batch is big enough.
    /// </summary>
    public static bool UseWorkers { get; set; } = true;
}
