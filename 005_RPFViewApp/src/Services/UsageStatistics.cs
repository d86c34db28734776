using System.Net.Http;
using System.Reflection;
using PostHog;
using PostHog.Api;

namespace RPFView.App.Services;

/// <summary>Anonymous estimates of how RPFView is used, sent to PostHog.
/// They say how many installations run a version and fail where, never
/// what someone did to which file. Only event names known to
/// <see cref="UsageEvents"/> are sent; this is the only code that sends
/// anything. Off until the user opts in, unless the release passes
/// <b>required</b> to <c>Initialize</c>, which keeps it on either way.</summary>
public static class UsageStatistics
{
    public const string MetadataKey = "PostHogToken";
    public const string DevelopmentEnvironment = "development";
    public const string InstallTypeInstaller = "installer";
    public const string InstallTypePortable = "portable";
    public static readonly Uri Host = new("https://eu.i.posthog.com");
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(2);

    /// The token baked into this build, or null when there is none.
    /// Trimmed; blank counts as absent.
    public static string? BuildToken { get; } = ((AssemblyMetadataAttribute[])typeof(UsageStatistics).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
        .FirstOrDefault(a => string.Equals(a.Key, MetadataKey, StringComparison.Ordinal))?.Value is { } raw
            && !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : null;

    private static readonly object Gate = new();
    // UUIDv7, unique per process; sent as PostHog's session id.
    private static readonly string SessionId = Guid.CreateVersion7().ToString();
    /// <summary>
    /// Taken when this class is first used, which is what duration_minutes counts from.
    /// </summary>
    private static readonly long StartedAt = Environment.TickCount64;
    private static readonly HashSet<string> SentOnce = new(StringComparer.Ordinal);
    // _client and _distinctId are read and written under Gate.
    private static PostHogClient? _client;
    private static string? _distinctId;
    private static SettingsService? _settings;
    private static string? _token;
    private static IHttpClientFactory? _httpClients;
    private static string? _version;
    private static string? _channel;
    private static string? _environment;
    private static string? _installType;
    private static bool _initializing;
    private static bool _installRun;

    /// <summary>Whether collection is on right now.</summary>
    public static bool IsActive
    {
        get { lock (Gate) return _client is not null; }
    }

    /// <summary>The distinct id events are sent under while collection is on:
    /// the installation id, marked for development runs; null while off.</summary>
    internal static string? ActiveDistinctId
    {
        get { lock (Gate) return _client is null ? null : _distinctId; }
    }

    /// <summary>The per-event properties besides the event name and the
    /// installation: version, channel, environment and install type.</summary>
    internal static Dictionary<string, object> ContextProperties()
    {
        // Reads the fields without Gate. The session id is left out because the client adds it as
        // a super property.
        var properties = SuperProperties(_version, _channel, _environment, _installType);
        properties.Remove("$session_id");
        return properties;
    }

    /// <summary>Hooks the current build identity into collection and starts it
    /// if the user already opted in.</summary>
    public static void Initialize(SettingsService settings, UpdateService updates) =>
        Initialize(settings, updates.CurrentVersion,
            UpdateChannels.DisplayName(updates.Channel).ToLowerInvariant(),
            updates.IsInstalled ? UpdateChannels.DisplayName(updates.Channel).ToLowerInvariant() : DevelopmentEnvironment,
            BuildToken, new HttpClients(), updates.RequiresDiagnostics,
            !updates.IsInstalled ? DevelopmentEnvironment : updates.IsPortable ? InstallTypePortable : InstallTypeInstaller,
            updates.IsInstalled && !settings.FileExisted);

    internal static void Initialize(SettingsService settings, string version, string channel,
        string environment, string? token, IHttpClientFactory httpClients, bool required = false,
        string? installType = null, bool newInstallation = false)
    {
        _settings = settings;
        _version = version;
        _channel = channel;
        _environment = environment;
        // Without an explicit install type, development runs count as development and every other
        // run as an installer install.
        _installType = installType ?? (environment == DevelopmentEnvironment
            ? DevelopmentEnvironment : InstallTypeInstaller);
        _token = token;
        _httpClients = httpClients;
        // Reset so a repeated Initialize does not carry over an earlier run's install flag.
        _installRun = false;

        // Installed runs report installs once: this very install created
        // the settings file, and the event waits in PendingInstallEvent
        // until a client can send it.
        if (newInstallation && _installType is InstallTypeInstaller or InstallTypePortable)
        {
            // Development runs never get here, because their install type is "development".
            _installRun = true;
            settings.Current.PendingInstallEvent = _installType;
            settings.Save();
        }

        // Marks the SetEnabled call made from Initialize; SendPendingInstall reads it for
        // late_opt_in.
        _initializing = true;
        // required overrides the user's setting for this run without writing it back.
        try { SetEnabled(settings.Current.SendUsageStatistics || required); }
        finally { _initializing = false; }
    }

    /// <summary>Turns collection on (no-op without a build token or identity)
    /// or off. Called by the setting and start-up.</summary>
    public static void SetEnabled(bool enabled)
    {
        PostHogClient? stopped = null;
        try
        {
            // Resolved before taking Gate so the settings save in EnsureInstallationId never runs
            // under the lock. Skipped when a client already runs, so the installation id is only
            // created or read when collection can actually start.
            var id = enabled && _token is not null && _settings is { } settings && !IsActive
                ? EnsureInstallationId(settings)
                : null;

            lock (Gate)
            {
                // Only starts a client when none runs. A repeated Initialize while on keeps the
                // old client and its old super properties.
                if (enabled && _client is null && _token is { } token && _httpClients is { } httpClients && id is not null)
                {
                    _client = CreateClient(token, SuperProperties(_version, _channel, _environment, _installType), httpClients);
                    _distinctId = DistinctId(id, _environment!);
                    AppLog.Info("Usage statistics are on (" + _environment + ").");
                }
                else if (!enabled && _client is not null)
                {
                    stopped = _client;
                    _client = null;
                    AppLog.Info("Usage statistics are off.");
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Usage statistics could not be started.", ex);
        }
        // The stopped client is disposed off-thread and outside Gate, so turning collection off
        // never waits on its flush. Flush failures are only logged.
        if (stopped is not null) _ = Task.Run(() => DisposeQuietlyAsync(stopped));
        // Runs on every enable, also when a client was already running, so an install recorded
        // before the user opted in is sent on the later opt-in.
        if (enabled) SendPendingInstall();
    }

    /// <summary>Reports a recorded install once a client is running; a
    /// no-op otherwise.</summary>
    private static void SendPendingInstall()
    {
        if (IsActive && _settings is { } settings && settings.Current.PendingInstallEvent is { } installType)
        {
            Capture("app installed", new Dictionary<string, object>
            {
                ["install_type"] = installType,
                // True unless this very run created the install and is
                // still starting up.
                ["late_opt_in"] = !_installRun || !_initializing,
            });
            // Cleared as soon as the event is handed to Capture, so each installation reports its
            // install at most once.
            settings.Current.PendingInstallEvent = null;
            settings.Save();
        }
    }

    /// <summary>Captures a known event unless collection is off or the
    /// event name is unknown (only known names reach PostHog); never
    /// blocks, never throws.</summary>
    public static void Capture(string eventName, Dictionary<string, object?>? properties = null)
    {
        CaptureCore(eventName, properties);
    }

    /// <summary>Captures at most once per process per event+key, for moments
    /// repeated operations would otherwise flood (first extractions, first
    /// game per run).</summary>
    public static void CaptureOnce(string eventName, string key, Dictionary<string, object?>? properties = null)
    {
        // Checked before recording the key, so calls made while off leave no mark and the event
        // can still go once collection turns on.
        if (!IsActive) return;
        lock (Gate)
            if (!SentOnce.Add(eventName + "\n" + key)) return;
        Capture(eventName, properties);
    }

    /// <summary>Counts a launch and sets the person's version, channel,
    /// environment and game, plus the first version once. On the first
    /// launch of a new version also signals what the update replaced.</summary>
    public static void AppStarted(bool firstRun)
    {
        // Runs even while collection is off. TakeVersionChange records LastRunVersion either way,
        // so an update made before opting in is never reported later.
        if (TakeVersionChange() is { } previousVersion)
            Capture("app updated", new Dictionary<string, object>
            {
                ["previous_version"] = previousVersion,
            });

        var set = new Dictionary<string, object>
        {
            ["$app_version"] = _version ?? "",
            ["channel"] = _channel ?? "",
            ["environment"] = _environment ?? "",
        };
        if (CurrentGame() is { } currentGame)
            set["game"] = currentGame;

        // Set-once keeps the version of the first launch ever reported for this person; later
        // launches leave it alone.
        CaptureCore("app started", new Dictionary<string, object?>
        {
            ["first_run"] = firstRun,
        }, set, new Dictionary<string, object>
        {
            ["first_app_version"] = _version ?? "",
        });
    }

    /// <summary>The named event of a user-facing error shown in one app
    /// area; errors map to anonymous exception type names, without any
    /// messages or paths.</summary>
    public static void ErrorShown(string area, Exception? error = null, string? category = null)
    {
        string errorType;
        var properties = new Dictionary<string, object?>
        {
            ["area"] = area,
        };
        if (error is not null)
            properties["error_type"] = errorType = ErrorType(error);
        else
            properties["category"] = errorType = category ?? "other";
        // Each area reports each error type or category once per process, e.g.
        // "viewer\nIOException".
        CaptureOnce("error shown", area + "\n" + errorType, properties);
    }

    /// <summary>A one-time onboarding milestone (see
    /// <see cref="Onboarding"/>); repeats of a milestone are no-ops, and
    /// achieving the last one marks onboarding done for this install.</summary>
    public static void OnboardingStep(string step, bool success)
    {
        var settings = _settings;
        // After onboarding finishes, no milestone is sent again on later runs either.
        if (settings is null || settings.Current.OnboardingFinished) return;
        // success is part of the key, so a failed step and its later success are each sent once.
        CaptureOnce("onboarding step", step + "\n" + success, new Dictionary<string, object>
        {
            ["step"] = step,
            ["success"] = success
        });
        // Opening the first archive completes onboarding.
        if (step == Onboarding.FirstArchiveOpened && success)
        {
            settings.Current.OnboardingFinished = true;
            settings.Save();
        }
    }

    /// <summary>Reports how long this run lasted.</summary>
    public static void AppClosed()
    {
        Capture("app closed", new Dictionary<string, object>
        {
            // Whole minutes since the process started.
            ["duration_minutes"] = (int)TimeSpan.FromMilliseconds(
                Environment.TickCount64 - StartedAt).TotalMinutes,
        });
    }

    /// <summary>The supported-game property values for a selection
    /// parsed from local configuration.</summary>
    public static string GameId(GameEdition game) => game switch
    {
        GameEdition.GtaVLegacy => "gta-v-legacy",
        GameEdition.GtaVEnhanced => "gta-v-enhanced",
        GameEdition.RedDeadRedemption2 => "rdr2",
        GameEdition.GtaIV => "gta-iv",
        _ => "other",
    };

    /// <summary>The exception's type name for an error event, unwrapping
    /// aggregates.</summary>
    public static string ErrorType(Exception ex) => ErrorTypes.Of(ex);

    /// <summary>The extension of an archive entry name when it is a known
    /// file type, as a file-format bucket for product analytics.</summary>
    public static string FileType(string name) =>
        FileTypes.IsKnownType(name) ? FileTypes.GetExtension(name) : "other";

    /// <summary>Stops collection and flushes the last events within a tight
    /// wall-clock budget; exit must never hang on telemetry.</summary>
    public static void Shutdown()
    {
        PostHogClient? client;
        lock (Gate)
        {
            client = _client;
            _client = null;
        }
        if (client is null) return;
        var flush = Task.Run(() => DisposeQuietlyAsync(client));
        // Blocks the exiting thread for at most ShutdownTimeout. After that the flush keeps
        // running only as long as the process does.
        if (!flush.Wait(ShutdownTimeout))
            AppLog.Info("Usage statistics: the last events were not sent before exit.");
    }

    private static void CaptureCore(string eventName, Dictionary<string, object?>? properties,
        Dictionary<string, object>? setPerson = null, Dictionary<string, object>? setPersonOnce = null)
    {
        PostHogClient? client;
        string? distinctId;
        lock (Gate)
        {
            client = _client;
            distinctId = _distinctId;
        }
        // Client and id are snapshotted under Gate; queueing happens outside it.
        if (client is null || distinctId is null) return;

        if (!UsageEvents.IsKnown(eventName))
        {
            AppLog.Warn("Usage statistics: '" + eventName + "' is not in UsageEvents.All and was not sent.", null);
            return;
        }

        // A game passed by the caller wins. Without a selected game no game property is added.
        if (CurrentGame() is { } currentGame && properties?.ContainsKey("game") != true)
        {
            properties = properties is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(properties);
            properties["game"] = currentGame; // new dict: the caller's is never mutated
        }
        try
        {
            // The person-property overload needs both maps, so a missing one is sent as empty.
            if (setPerson is not null || setPersonOnce is not null)
                CaptureExtensions.Capture(client, distinctId, eventName, properties,
                    setPerson ?? new Dictionary<string, object>(), setPersonOnce ?? new Dictionary<string, object>());
            else
                CaptureExtensions.Capture(client, distinctId, eventName, properties);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Usage statistics: '" + eventName + "' could not be queued.", ex);
        }
    }

    /// <summary>Test seam for the exact envelope shape.</summary>
    internal static PostHogClient CreateClient(string token, Dictionary<string, object> superProperties, IHttpClientFactory httpClients) =>
        new(new PostHogOptions
        {
            ProjectToken = token,
            HostUrl = Host,
            IsServer = false,
            SuperProperties = superProperties,
            // Belt and braces: events only carry contract data, but a stray
            // path must never leave the machine.
            BeforeSend = Scrub
        }, null, httpClients);

    /// <summary>The per-event envelope besides the distinct id: version,
    /// channel, environment, install type, operating system, and the
    /// per-process session id.</summary>
    internal static Dictionary<string, object> SuperProperties(string? version, string? channel,
        string? environment, string? installType) => new()
    {
        ["$app_version"] = version ?? "",
        ["channel"] = channel ?? "",
        ["environment"] = environment ?? "",
        ["install_type"] = installType ?? "",
        ["$os"] = "Windows",
        ["$os_version"] = Environment.OSVersion.Version.ToString(3),
        ["$session_id"] = SessionId,
    };

    internal static CapturedEvent Scrub(CapturedEvent e)
    {
        // Iterates over a copy because values are replaced in the loop. Only top-level string
        // values are checked.
        foreach (var (key, value) in e.Properties.ToList())
            if (value is string s && LooksLikePath(s))
                e.Properties[key] = "<path>";
        return e;
    }

    /// <summary>
    /// Any slash or backslash counts, so "1/2" is replaced too. "C:" qualifies by its drive-letter
    /// form alone.
    /// </summary>
    private static bool LooksLikePath(string s) =>
        s.Contains('\\') || s.Contains('/') || (s.Length >= 2 && char.IsAsciiLetter(s[0]) && s[1] == ':');

    /// <summary>Development runs get a marked distinct id so their events
    /// land in PostHog clearly apart from every real user's.</summary>
    internal static string DistinctId(string installationId, string environment) =>
        environment == DevelopmentEnvironment ? "dev-" + installationId : installationId;

    private static string? CurrentGame() => _settings?.Current.SelectedGame is { } game
        ? GameId(game)
        : null;

    /// <summary>Returns the previous version when this launch runs a new
    /// one (and records it), so an update flags the first start after
    /// relaunch; null otherwise - same version, the very first run with an
    /// empty LastRunVersion, or a development run.</summary>
    private static string? TakeVersionChange()
    {
        if (_settings is not { } settings || string.IsNullOrEmpty(_version) || _environment == DevelopmentEnvironment) return null;
        var previous = settings.Current.LastRunVersion;
        // On the very first run previous is null: the version is recorded, and null is returned,
        // so no update is reported.
        if (string.Equals(previous, _version, StringComparison.Ordinal)) return null;
        settings.Current.LastRunVersion = _version;
        settings.Save();
        return previous;
    }

    private static string EnsureInstallationId(SettingsService settings)
    {
        // An existing id is normalised to Guid's default lowercase form. A missing or unparsable
        // id is replaced and saved.
        if (Guid.TryParse(settings.Current.InstallationId, out var id)) return id.ToString();
        var created = Guid.NewGuid().ToString();
        settings.Current.InstallationId = created;
        settings.Save();
        return created;
    }

    private static async Task DisposeQuietlyAsync(PostHogClient client)
    {
        try { await client.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Warn("Usage statistics: the last events could not be sent.", ex); }
    }

    /// <summary>An <see cref="IHttpClientFactory"/> over plain
    /// <see cref="HttpClient"/> instances with the usage-statistics timeout
    /// - the only one the app needs.</summary>
    private sealed class HttpClients : IHttpClientFactory
    {
        /// <summary>
        /// Each call returns a new client. The 15-second timeout bounds every request it makes.
        /// </summary>
        public HttpClient CreateClient(string name) =>
            new() { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Onboarding milestone names for
    /// <see cref="OnboardingStep"/>.</summary>
    public static class Onboarding
    {
        public const string GameDetected = "game_detected";
        public const string PathPickedManually = "path_picked_manually";
        public const string KeysDerived = "keys_derived";
        public const string FirstArchiveOpened = "first_archive_opened";
    }
}
