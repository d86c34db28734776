/*
 * Entry point: moves old app data, turns Ctrl+C into cancellation, and runs CliApp on standard
 * error and standard output, which becomes a buffered UTF-8 writer without byte-order mark when
 * redirected and is flushed on exit.
 */
using RPFView.App.Services;
using System.Text;

namespace RPFView.Cli;

public static class Program
{
    public static int Main(string[] args)
    {
        AppPaths.MigrateLegacyData();
        using var cts = new CancellationTokenSource();
        var cancelEvent = new ConsoleCancelEventHandler((_, e) =>
        {
            // Stops the process from ending at once, so the running command sees the token and
            // stops on its own.
            e.Cancel = true;
            cts.Cancel();
        });
        Console.CancelKeyPress += cancelEvent;
        using var output = Console.IsOutputRedirected
            ? new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            { AutoFlush = false }
            : null;
        var app = new CliApp(output ?? Console.Out, Console.Error, !Console.IsErrorRedirected);
        try
        {
            return app.Run(args, cts.Token);
        }
        finally
        {
            if (output != null) output.Flush();
        }
    }
}
