namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Draws the images in this process, on a StaRenderPool with the given number of threads.
/// </summary>
internal sealed class InProcessShotRenderer(int threads) : IShotRenderer
{
    private readonly StaRenderPool _pool = new(threads);

    /// <summary>Always the pool's lane count.</summary>
    public int Concurrency => _pool.Size;

    /// <summary>The in-process renderer has no worker processes.</summary>
    public int Workers => 0;

    public Task<byte[]> RenderAsync(ShotRenderRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _pool.RunAsync(() =>
        {
            // Checked on the pool thread too, so a shot queued before cancellation but reached
            // after it is dropped without drawing.
            ct.ThrowIfCancellationRequested();
            return request.Run();
        }, ct);
    }

    /// <summary>
    /// Disposing the renderer disposes its pool; it owns the pool outright.
    /// </summary>
    public void Dispose() => _pool.Dispose();
}
