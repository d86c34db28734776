using Velopack;
using Velopack.Logging;

namespace RPFView.App.Services;

/// <summary>
/// Wires Velopack into the installed build: recognises its application
/// layout and forwards its diagnostics to the app log.
/// </summary>
public static class VelopackStartup
{
    /// <summary>Velopack writes this per-version manifest into the
    /// installed application directory.</summary>
    public const string ManifestFileName = "sq.version";

    /// <summary>
    /// Whether the launched files sit in a Velopack-managed application
    /// directory: the manifest beside them and Update.exe one level up.
    /// </summary>
    public static bool IsVelopackLayout(string baseDirectory) =>
        File.Exists(Path.Combine(baseDirectory, ManifestFileName))
        && File.Exists(Path.Combine(baseDirectory, "..", "Update.exe"));

    /// <summary>
    /// Velopack's internal diagnostics (update checks, apply passes,
    /// hooks), forwarded to AppLog.
    /// </summary>
    public static IVelopackLogger Logger { get; } = new AppLogVelopackLogger();

    private sealed class AppLogVelopackLogger : IVelopackLogger
    {
        public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
        {
            switch (logLevel)
            {
                case VelopackLogLevel.Trace:
                case VelopackLogLevel.Debug:
                    break; // far too chatty even for a diagnostics sink
                case VelopackLogLevel.Information:
                    // A null message still logs as the bare "Velopack: " prefix.
                    AppLog.Info($"Velopack: {message}");
                    break;
                // Exceptions are forwarded only from warnings upward. Information messages drop
                // any attached exception.
                case VelopackLogLevel.Warning:
                    AppLog.Warn($"Velopack: {message}", exception);
                    break;
                // Error, Critical and any other level are logged as errors.
                default:
                    AppLog.Error($"Velopack: {message}", exception);
                    break;
            }
        }
    }
}

/// <summary>An update found by <see cref="IUpdateBackend.CheckForUpdatesAsync"/> or already downloaded.</summary>
/// <param name="Version">Release version (backend object version string).</param>
/// <param name="NotesMarkdown">Release notes in markdown, absent when empty.</param>
/// <param name="Handle">Opaque backend object for download/apply.</param>
public sealed record UpdateRelease(string Version, string? NotesMarkdown, object? Handle = null);
