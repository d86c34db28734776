using System.IO;
using System.Text;

namespace RPFView.App.Services;

/// <summary>
/// The app's log: one file per day in <see cref="Folder"/>, plus a separate file per crash. Logging
/// never throws; a line that cannot be written is dropped. Safe to call from any thread.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Where the log and crash files are written.</summary>
    public static string Folder => Path.Combine(AppPaths.LocalFolder, "logs");

    /// <summary>
    /// Receives every line after it was written (crash reporting sends them on as breadcrumbs);
    /// null when nothing listens.
    /// </summary>
    public static Action<AppLogLevel, string, Exception?>? Forward { get; set; }

    /// <summary>
    /// Reports an unexpected error caught by a service, with where it happened (crash reporting
    /// sets it while it is on); null when nothing reports.
    /// </summary>
    public static Action<Exception, string>? ReportError { get; set; }

    public static void Info(string message) => Write(AppLogLevel.Info, message, null);

    public static void Warn(string message, Exception? ex = null) => Write(AppLogLevel.Warning, message, ex);

    public static void Error(string message, Exception? ex = null) => Write(AppLogLevel.Error, message, ex);

    /// <summary>Writes the full exception to a crash file of its own and logs it.</summary>
    /// <returns>the crash file's path.</returns>
    public static string Crash(string source, Exception ex)
    {
        var path = Path.Combine(Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, $"RPFView crash ({source}) at {DateTime.Now:O}{Environment.NewLine}" +
                $"Runtime {Environment.Version}, OS {Environment.OSVersion}{Environment.NewLine}{Environment.NewLine}{ex}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
        Write(AppLogLevel.Fatal, $"Crash ({source}); details in {path}.", ex);
        return path;
    }

    /// <summary>Deletes log and crash files older than <paramref name="maxAge"/>.</summary>
    public static void Cleanup(TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var cutoff = DateTime.Now - maxAge;
            foreach (var file in Directory.EnumerateFiles(Folder, "*.txt"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Write(AppLogLevel level, string message, Exception? ex)
    {
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(' ')
            .Append(level.ToString().ToUpperInvariant()).Append(' ')
            .Append(message);
        if (ex is not null) line.Append(Environment.NewLine).Append(ex);
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"log-{DateTime.Now:yyyyMMdd}.txt"), line.Append(Environment.NewLine).ToString());
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
        // A failing listener never breaks the caller.
        try { Forward?.Invoke(level, message, ex); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }
}
