using System.Text.RegularExpressions;
using System.CodeDom.Compiler;
using System.Reflection;
using System.IO;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol;

namespace RPFView.App.Services;

/// <summary>
/// Opt-in crash reporting through Sentry. Off by default; nothing connects
/// to Sentry until it is turned on, and nothing is wired on a build that
/// was given no DSN.
/// </summary>
/// <remarks>
/// A report is a stack trace plus the environment. Machine and user names
/// and known folders are scrubbed before an event leaves the process.
/// </remarks>
public static partial class CrashReporting
{
    /// <summary>The <c>AssemblyMetadataAttribute</c> key carrying the release DSN.</summary>
    public const string MetadataKey = "SentryDsn";

    /// <summary>The DSN compiled into this build, or <see langword="null"/> if it was built without one.</summary>
    public static string? BuildDsn { get; } =
        typeof(CrashReporting).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, MetadataKey, StringComparison.Ordinal))?.Value is { } dsn
        && !string.IsNullOrWhiteSpace(dsn)
            ? dsn.Trim()
            : null;

    /// <summary>True while crash reports are actually being sent.</summary>
    public static bool IsActive { get { lock (Gate) return _sdk is not null; } }

    /// <summary>
    /// Starts crash reporting if the user has asked for it, or when the
    /// updater requires diagnostics. Safe to call repeatedly.
    /// </summary>
    public static void Initialize(Func<AppSettings> settings, UpdateService updates)
    {
        // The settings, release and environment must be stored before SetEnabled, because
        // SetEnabled refuses to start while the release is unset and Configure reads all three.
        _settings = settings;
        _release = $"rpfview@{updates.CurrentVersion}";
        _environment = updates.IsInstalled
            ? UpdateChannels.DisplayName(updates.Channel).ToLowerInvariant()
            : "development";

        // The updater can force reporting on even when the user's setting is off.
        SetEnabled(settings().SendCrashReports || updates.RequiresDiagnostics);
    }

    /// <summary>
    /// Turns reporting on or off without restarting the app. Turning it off
    /// closes the SDK, which stops accepting events.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        lock (Gate)
        {
            try
            {
                // A repeated enable is a no-op while an SDK is open, and nothing starts on a build
                // without a DSN or before Initialize has run.
                if (enabled && _sdk is null && BuildDsn is { } dsn && _release is not null)
                {
                    _sdk = SentrySdk.Init(o => Configure(o, dsn));
                    // Forwarding is wired only after Init succeeds, so no log line reaches a
                    // closed SDK.
                    AppLog.Forward = ForwardLog;
                    AppLog.ReportError = (ex, source) => Capture(ex, source);
                    AppMetrics.Start();
                    AppLog.Info($"Crash reports are on ({_environment}).");
                }
                else if (!enabled && _sdk is not null)
                {
                    // Teardown runs in reverse order, so metrics and log forwarding stop before
                    // the SDK they write to is disposed.
                    AppMetrics.Stop();
                    AppLog.Forward = null;
                    AppLog.ReportError = null;
                    _sdk.Dispose();
                    _sdk = null;
                    AppLog.Info("Crash reports are off.");
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves IsActive false, and a later SetEnabled(true) tries again.
                _sdk = null;
                AppLog.Warn("Crash reporting could not be started.", ex);
            }
        }
    }

    /// <summary>
    /// Reports an exception as unhandled, so it counts as a crash.
    /// <paramref name="fingerprint"/> groups otherwise-similar events;
    /// events sharing it share one report.
    /// </summary>
    public static void Capture(Exception ex, string source, string? fingerprint = null)
    {
        if (!IsActive) return;

        try
        {
            if (!ShouldReport(ex, source))
            {
                AppMetrics.Count("errors.repeated", 1,
                    ("source", source), ("exception", ex.GetType().Name));
                return;
            }

            // The SDK builds the exception's mechanism from these Data entries; handled=false is
            // what makes the event count against the crash-free rate.
            ex.Data[Mechanism.HandledKey] = false;
            ex.Data[Mechanism.MechanismKey] = source;

            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("source", source);
                // Without a fingerprint, Sentry's default grouping applies.
                if (fingerprint is not null)
                    scope.Fingerprint = new[] { fingerprint };
            });
        }
        catch (Exception send)
        {
            AppLog.Warn("The crash report could not be sent.", send);
        }
    }

    /// <summary>
    /// Reports a failure that was shown to the user rather than thrown: a
    /// package that failed to load, a download or a conversion that errored.
    /// Marked as handled, so it is never mistaken for a crash; tags keep like
    /// failures together.
    /// </summary>
    public static void CaptureHandled(Exception ex, string source, params (string Key, string Value)[] tags)
    {
        if (!IsActive) return;

        try
        {
            if (!ShouldReport(ex, source))
                return;

            // Handled events stay out of the crash-free session rate.
            ex.Data[Mechanism.HandledKey] = true;
            ex.Data[Mechanism.MechanismKey] = source;

            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("source", source);
                foreach (var (key, value) in tags)
                    scope.SetTag(key, value);
            });
        }
        catch (Exception send)
        {
            AppLog.Warn("The error report could not be sent.", send);
        }
    }

    /// <summary>Waits briefly for queued events to leave, for use on exit.</summary>
    public static void Flush(TimeSpan timeout)
    {
        if (!IsActive) return;
        try { SentrySdk.Flush(timeout); }
        catch (Exception ex) { AppLog.Warn("Crash reports could not be sent before exit.", ex); }
    }

    /// <summary>
    /// The most often one failure is reported per session. After that the
    /// same failure opening a dozen textures is one problem, not a dozen.
    /// </summary>
    internal static bool ShouldReport(Exception ex, string source)
    {
        // The key is source, exception type and throwing method. An exception that was never
        // thrown has no TargetSite, so its key ends in a lone "." and every such exception of one
        // type and source shares it.
        var key = $"{source}|{ex.GetType().FullName}|{ex.TargetSite?.DeclaringType?.FullName}.{ex.TargetSite?.Name}";
        lock (Gate)
        {
            // A missing key reads as 0. With a cap of 3, calls 1 to 3 return true and every later
            // call returns false for the rest of the session.
            Reported.TryGetValue(key, out var seen);
            Reported[key] = seen + 1;
            return seen < MaxReportsPerError;
        }
    }

    internal const int MaxReportsPerError = 3;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Reported = new(StringComparer.Ordinal);

    /// <summary>
    /// Caps how many log lines become Sentry logs per minute, counted in
    /// fixed one-minute windows.
    /// </summary>
    internal const int MaxLogsPerMinute = 60;

    private static long _logMinute;
    private static int _logsThisMinute;

    private static IDisposable? _sdk;
    private static string? _release;
    private static string? _environment;
    private static Func<AppSettings>? _settings;

    private static void ForwardLog(AppLogLevel level, string message, Exception? ex)
    {
        // The cap is checked before scrubbing, so dropped lines cost no regex work.
        if (!IsActive || !TakeLogSlot()) return;

        // Any failure below is swallowed, so a log call never fails because forwarding did.
        try
        {
            // The folders are read on each call, so a changed game or key folder is scrubbed from
            // then on.
            var folders = KnownFolders();
            var safeMessage = Scrub(message, folders) ?? string.Empty;
            // Only the exception's type and scrubbed message are sent here, never its stack trace.
            var safeException = ex is null ? null : Scrub(ex.Message, folders);
            var breadcrumb = ex is null
                ? safeMessage
                : $"{safeMessage} ({ex.GetType().Name}: {safeException})";

            SentrySdk.AddBreadcrumb(breadcrumb, category: "log",
                level: level switch
                {
                    AppLogLevel.Info => BreadcrumbLevel.Info,
                    AppLogLevel.Warning => BreadcrumbLevel.Warning,
                    AppLogLevel.Error => BreadcrumbLevel.Error,
                    _ => BreadcrumbLevel.Fatal
                });

            void Attributes(SentryLog log)
            {
                if (ex is null) return;
                log.SetAttribute("exception.type", ex.GetType().FullName ?? ex.GetType().Name);
                log.SetAttribute("exception.message", safeException ?? string.Empty);
            }

            switch (level)
            {
                case AppLogLevel.Info:
                    SentrySdk.Logger.LogInfo(Attributes, safeMessage);
                    break;
                case AppLogLevel.Warning:
                    SentrySdk.Logger.LogWarning(Attributes, safeMessage);
                    break;
                case AppLogLevel.Error:
                    SentrySdk.Logger.LogError(Attributes, safeMessage);
                    break;
                default:
                    SentrySdk.Logger.LogFatal(Attributes, safeMessage);
                    break;
            }
        }
        catch
        {
        }
    }

    private static bool TakeLogSlot()
    {
        // This is whole minutes of uptime, for example 125,000 ms gives window 2. Fixed windows
        // let up to 120 lines through around a boundary.
        var minute = Environment.TickCount64 / 60_000;
        lock (Gate)
        {
            if (minute != _logMinute)
            {
                _logMinute = minute;
                _logsThisMinute = 0;
            }
            return ++_logsThisMinute <= MaxLogsPerMinute;
        }
    }

    private static void Configure(SentryOptions options, string dsn)
    {
        options.Dsn = dsn;
        options.Release = _release;
        options.Environment = _environment;

        // The app is a foreground session for as long as it is open; this
        // feeds the crash-free session rate.
        options.AutoSessionTracking = true;

        // Global mode shares one scope across all threads, which suits a single-user desktop
        // process.
        options.IsGlobalModeEnabled = true;

        options.SendDefaultPii = false;
        // Events are cached on disk here and sent later if the network is down.
        options.CacheDirectoryPath = Path.Combine(AppPaths.LocalFolder, "sentry");
        options.DisableUnobservedTaskExceptionCapture();
        options.SetBeforeSend(ScrubEvent);
    }

    /// <summary>
    /// The last chance to remove anything that identifies the user before
    /// an event leaves the process.
    /// </summary>
    private static SentryEvent? ScrubEvent(SentryEvent e)
    {
        var folders = KnownFolders();

        e.ServerName = null;
        e.Contexts.Device.Name = null;
        if (e.User is { } user)
        {
            user.Username = null;
            user.IpAddress = null;
        }

        if (e.Message is { } message)
        {
            message.Message = Scrub(message.Message, folders);
            message.Formatted = Scrub(message.Formatted, folders);
        }

        foreach (var exception in e.SentryExceptions ?? Array.Empty<SentryException>())
        {
            exception.Value = Scrub(exception.Value, folders);
            if (exception.Mechanism?.Data is { } data)
            {
                // The keys are copied first, because writing to the dictionary while enumerating
                // its keys would throw.
                foreach (var key in data.Keys.ToList())
                    if (data[key] is string text) data[key] = Scrub(text, folders)!;
            }
        }

        // The pairs are copied before SetExtra writes back into the same collection.
        foreach (var (key, value) in e.Extra.ToList())
            if (value is string text) e.SetExtra(key, Scrub(text, folders)!);

        return e;
    }

    private static List<(string Folder, string Placeholder)> KnownFolders()
    {
        var list = new List<(string, string)>();
        void add(string? folder, string placeholder)
        {
            if (!string.IsNullOrWhiteSpace(folder))
                list.Add((folder.TrimEnd('\\', '/'), placeholder));
        }

        var settings = _settings?.Invoke();
        // Order matters: specific folders come before the user profile, which often contains them.
        // Replacing the profile first would leave nothing for them to match.
        add(settings?.GameFolder, "<game>");
        add(settings?.KeyFolderOverride, "<keys>");
        add(AppPaths.LocalFolder, "<data>");
        add(AppPaths.RoamingFolder, "<data>");
        add(Path.GetTempPath(), "<temp>");
        add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<user>");
        return list;
    }

    /// <summary>
    /// Coarse PII scrub for strings the app builds itself (log lines). The
    /// SDK's own event is scrubbed separately by <see cref="ScrubEvent"/>.
    /// </summary>
    public static string? ScrubText(string? text) => Scrub(text, KnownFolders()) ?? text;

    internal static string? Scrub(string? text, IReadOnlyList<(string Folder, string Placeholder)> folders)
    {
        if (string.IsNullOrEmpty(text)) return text;

        foreach (var (folder, placeholder) in folders)
            text = Regex.Replace(text, Regex.Escape(folder) + @"(?![\w-])", placeholder, RegexOptions.IgnoreCase);

        // "D:\mods\pack\a.rpf" becomes "<path>\a.rpf", and "\\server\share\x.rpf" becomes
        // "<path>\x.rpf". Placeholders from the loop above have no drive letter, so they are left
        // untouched.
        return OtherFolders().Replace(text, @"<path>\");
    }

    // Any other absolute path has its folders replaced; only its last part is kept.
    [GeneratedRegex(@"(?:\b[A-Za-z]:\\|\\\\[^\\\s]+\\)(?:[^\\/:*?""<>|\r\n]+\\)*")]
    private static partial Regex OtherFolders();
}
