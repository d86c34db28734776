using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// The render worker process: RPFView started again by <see cref="RenderWorkerPool"/> with
/// <see cref="Switch"/>, the pipe name, the lane count and the parent's process id. It draws
/// the requests of each lane's pipe, one at a time, until the pipe closes or the parent is gone.
/// </summary>
internal static class RenderWorker
{
    /// <summary>The first argument of a worker's command line.</summary>
    public const string Switch = "--render-worker";

    /// <summary>How long a lane waits for the parent's pipe.</summary>
    private const int ConnectTimeout = 30_000;

    /// <summary>Whether this process was started as a render worker; checked before the App exists.</summary>
    public static bool IsWorkerCommandLine(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Switch, StringComparison.Ordinal);

    /// <summary>Serves the lanes until they close; the process's exit code.</summary>
    public static int Run(string[] args)
    {
        // --render-worker <pipe> <lanes> <parent process id>
        if (args.Length < 4
            || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var lanes) || lanes < 1
            || !int.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out var parent))
            return 2;

        ExitWithParent(parent);
        // Every lane is one long job on its own STA thread: it reads, draws and answers there.
        using var pool = new StaRenderPool(lanes);
        var served = Enumerable.Range(0, lanes)
            .Select(lane => pool.RunAsync(() => Serve(RenderWorkerPool.LaneName(args[1], lane))))
            .ToArray();
        try
        {
            Task.WaitAll(served);
            return 0;
        }
        catch (AggregateException)
        {
            // A lane whose pipe broke ends the worker; the parent sees the lane fail.
            return 1;
        }
    }

    /// <summary>One lane: says hello, then answers each request until the parent closes the pipe.</summary>
    private static int Serve(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(ConnectTimeout);
        using var reader = new BinaryReader(pipe, System.Text.Encoding.UTF8, leaveOpen: true);
        using var writer = new BinaryWriter(pipe, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(RenderWorkerProtocol.Hello);
        writer.Flush();

        var cache = new RenderWorkerProtocol.ReceiverCache();
        while (true)
        {
            ShotRenderRequest request;
            try { request = RenderWorkerProtocol.ReadRequest(reader, cache); }
            // The parent closed the lane between requests: the work is done.
            catch (EndOfStreamException) { return 0; }

            byte[]? image;
            try { image = request.Run(); }
            catch (Exception ex)
            {
                // A failed render is answered, so the lane stays in step and goes on.
                RenderWorkerProtocol.WriteError(writer, ViewerUtil.Describe(ex));
                writer.Flush();
                continue;
            }
            RenderWorkerProtocol.WriteResult(writer, image);
            writer.Flush();
        }
    }

    /// <summary>Ends this process when the process that started it ends.</summary>
    private static void ExitWithParent(int id)
    {
        try
        {
            var parent = Process.GetProcessById(id);
            parent.EnableRaisingEvents = true;
            parent.Exited += (_, _) => Environment.Exit(0);
            if (parent.HasExited) Environment.Exit(0);
        }
        // No such process: the parent is gone already.
        catch (ArgumentException) { Environment.Exit(0); }
    }
}
