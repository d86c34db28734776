using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RPFView.App.Services
{
    /// <summary>
    /// Checks for, downloads and installs RPFView updates through Velopack. One instance for the whole app,
    /// so a check started by the user is not raced by the background timer.
    ///
    /// The Velopack calls are what touch the network and the disk. They live behind
    /// <see cref="IUpdateBackend"/> and hop to a thread-pool thread here; the properties below are
    /// only written from the UI thread.
    /// </summary>
    public sealed partial class UpdateService : ObservableObject, IDisposable
    {
        private readonly SettingsService _settings;
        private readonly IUpdateBackend _backend;
        private readonly SynchronizationContext? _uiContext;
        private readonly Func<AppSettings, UpdateSource> _resolveSource;
        private readonly TimeSpan _initialDelay;
        private readonly TimeSpan _interval;
        private readonly CancellationTokenSource _lifetime = new();

        private CancellationTokenSource? _loopCts;
        private Task<UpdateCheckResult>? _running;
        private UpdateRelease? _ready;
        private string? _readyChannelId;
        private bool _noticeDismissed;
        private bool _applied;
        private bool _started;
        private bool _checkedAtStartup;

        /// <summary>Shown when the running copy was not installed with the setup program, so it does
        /// not update itself.</summary>
        public const string NotInstalledMessage =
            "Updates are available for the installed version of RPFView (RPFView-win-Setup.exe). " +
            "This copy was not installed with it, so it does not update itself.";

        public const string DisabledMessage =
            "Updates are disabled because this build has no update source (development build).";

        /// <summary>How long the first automatic check waits after the application has started.</summary>
        public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromSeconds(10);

        /// <summary>How often a running copy checks for a new version.</summary>
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(1);

        /// <summary>How long a startup check may take before the application starts without it.</summary>
        public static readonly TimeSpan DefaultStartupCheckTimeout = TimeSpan.FromSeconds(8);

        public UpdateService(
            SettingsService settings,
            IUpdateBackend backend,
            SynchronizationContext? uiContext,
            Func<AppSettings, UpdateSource>? resolveSource = null,
            TimeSpan? initialDelay = null,
            TimeSpan? interval = null)
        {
            _settings = settings;
            _backend = backend;
            _uiContext = uiContext;
            _resolveSource = resolveSource ?? UpdateSource.ResolveCurrent;
            _initialDelay = initialDelay ?? DefaultInitialDelay;
            _interval = interval ?? DefaultInterval;

            // Source is set before Refresh runs so its comparison has a value to compare against.
            Source = UpdateSource.None;
            State = UpdateState.Idle;
            // Refresh here only sets the state. The loop waits for Start because _started is still
            // false.
            Refresh();
        }

        /// <summary>The version of this assembly, without the commit suffix.</summary>
        public static string AssemblyVersion { get; } = ReadAssemblyVersion();

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(ShowReadyNotice), nameof(IsDownloading), nameof(CanCheck))]
        public partial UpdateState State { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
        public partial int DownloadProgress { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
        public partial string? AvailableVersion { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReleaseNotes))]
        public partial string? ReleaseNotes { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
        public partial string? ErrorMessage { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
        public partial DateTime? LastChecked { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceText))]
        public partial UpdateSource Source { get; private set; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ChannelText), nameof(RequiresDiagnostics))]
        public partial UpdateChannel Channel { get; private set; }

        public bool RequiresDiagnostics => Channel == UpdateChannel.Experimental;

        /// <summary>The feed name of the chosen channel.</summary>
        public string? ChannelId => UpdateChannels.Id(Channel);

        public string ChannelText => Channel == UpdateChannel.Experimental
            ? "Experimental: every change that passed the tests, before it reaches stable"
            : "Stable: tested releases";

        /// <summary>True once a restart to apply the update has been asked for.</summary>
        [ObservableProperty]
        public partial bool RestartRequested { get; private set; }

        /// <summary>
        /// This is read from the backend on every access. SafeGet turns a throwing backend into
        /// false, so a binding never sees an exception.
        /// </summary>
        public bool IsInstalled => SafeGet(() => _backend.IsInstalled, false);
        public bool IsPortable => SafeGet(() => _backend.IsPortable, false);
        /// <summary>
        /// This falls back to the assembly version when the backend throws or reports none.
        /// </summary>
        public string CurrentVersion => SafeGet(() => _backend.InstalledVersion, null) ?? AssemblyVersion;
        public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);
        public bool IsDownloading => State == UpdateState.Downloading;
        /// <summary>
        /// _noticeDismissed is not observable, so DismissNotice raises ShowReadyNotice itself.
        /// </summary>
        public bool ShowReadyNotice => State == UpdateState.ReadyToInstall && !_noticeDismissed;

        /// <summary>A check can be started: nothing is already checking or downloading.</summary>
        public bool CanCheck => State is not (UpdateState.Downloading or UpdateState.Checking);

        public string SourceText => Source.Location is null
            ? "None (updates are disabled)"
            : $"{Source.Location} ({Source.OriginText})";

        public string StatusText => State switch
        {
            UpdateState.Disabled => Source.Problem is { } problem
                ? $"Updates are disabled: {problem}"
                : "Updates are disabled: no update source is configured.",
            UpdateState.NotInstalled => NotInstalledMessage,
            UpdateState.Checking => "Checking for updates…",
            UpdateState.Downloading => $"Downloading RPFView {AvailableVersion}… {DownloadProgress}%",
            UpdateState.ReadyToInstall => $"RPFView {AvailableVersion} is ready. Restart RPFView to update.",
            UpdateState.UpToDate => $"RPFView is up to date (checked {LastChecked:t}).",
            UpdateState.Failed => $"The last update check failed: {ErrorMessage}",
            _ => "Not checked yet.",
        };

        // Start / refresh / stop

        /// <summary>Starts the background checks. Nothing is checked or downloaded before this.</summary>
        public void Start()
        {
            // This is set before RestartLoop so that later Refresh calls also restart the loop.
            _started = true;
            if (State == UpdateState.Idle)
            {
                // A package downloaded by an earlier run is offered again without contacting the
                // feed. This happens only from Idle and only for the matching channel.
                var pending = SafeGet(() => _backend.PendingRelease, null);
                if (pending is not null && PendingMatchesChannel())
                    SetReady(pending, ChannelId);
            }
            RestartLoop();
        }

        /// <summary>Re-reads the settings source and the install state, restarts the background loop and
        /// notices a channel switch.
        ///
        /// When the channel changed while an update waits, the downloaded package is discarded
        /// instead of being installed.</summary>
        public void Refresh()
        {
            var source = SafeGet(() => _resolveSource(_settings.Current), UpdateSource.None);
            // The channel comes from the settings first, then from the channel the copy was
            // installed from, then falls back to Stable.
            var channel = _settings.Current.UpdateChannel
                ?? UpdateChannels.FromId(SafeGet(() => _backend.InstalledChannel, null))
                ?? UpdateChannel.Stable;

            // This is compared before Source and Channel are assigned. Assigning first would make
            // it always false.
            var revised = source != Source || channel != Channel;
            Source = source;
            Channel = channel;

            // A package downloaded for another channel must not be installed at exit, so it is
            // deleted.
            if (State == UpdateState.ReadyToInstall && _readyChannelId is not null && _readyChannelId != ChannelId)
            {
                AppLog.Info($"Update channel changed to {UpdateChannels.DisplayName(channel)}; " +
                    $"RPFView {AvailableVersion} is not installed.");
                DiscardReady();
            }

            // While a check, a download or a ready package is in progress, State is left as it is
            // here, even when the source or channel was revised.
            if (State is UpdateState.Downloading or UpdateState.Checking or UpdateState.ReadyToInstall)
            {
                if (revised)
                    RestartLoopIfStarted();
                return;
            }

            // Not being installed outranks a missing source. Idle is set only when something
            // changed or a disabled state has become usable, so UpToDate and Failed survive a
            // plain Refresh.
            if (!IsInstalled)
                State = UpdateState.NotInstalled;
            else if (!source.IsUsable)
                State = UpdateState.Disabled;
            else if (revised || State is UpdateState.Disabled or UpdateState.NotInstalled)
                State = UpdateState.Idle;

            RestartLoopIfStarted();
        }

        private void RestartLoopIfStarted()
        {
            if (_started) RestartLoop();
        }

        private void RestartLoop()
        {
            // The old loop is cancelled before a new one starts, so at most one loop runs at a
            // time.
            _loopCts?.Cancel();
            _loopCts?.Dispose();
            _loopCts = null;

            // Nothing can be updated: there is nowhere to go.
            if (State is UpdateState.NotInstalled or UpdateState.Disabled)
                return;

            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // This is not awaited. RunLoopAsync catches every exception itself.
            _ = RunLoopAsync(_loopCts.Token);
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            try
            {
                // Skip the immediate re-check only when the startup check already ran to completion.
                // Cancelled / timed-out / not-installed startup checks must not freeze further updates.
                await Task.Delay(_checkedAtStartup ? _interval : _initialDelay, ct).ConfigureAwait(true);

                while (!ct.IsCancellationRequested)
                {
                    // An update waiting to be installed checks no further.
                    if (State == UpdateState.ReadyToInstall) return;

                    await CheckAsync(manual: false, ct).ConfigureAwait(true);

                    if (State == UpdateState.ReadyToInstall) return;
                    await Task.Delay(_interval, ct).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The loop is background work; a failure in it must not take the application down.
                AppLog.Warn("Automatic update checks stopped.", ex);
            }
        }

        // Startup check with timeout

        /// <summary>Whether a startup check may start: the copy is installed and updates are not disabled.</summary>
        public bool CanCheckAtStartup => State is not (UpdateState.NotInstalled or UpdateState.Disabled);

        /// <summary>Checks for updates during startup with a timeout. Once a download has begun the
        /// timeout no longer applies, so the download is not cut short.</summary>
        public async Task<UpdateCheckOutcome> CheckAtStartupAsync(TimeSpan checkTimeout)
        {
            if (!CanCheckAtStartup)
                return State == UpdateState.ReadyToInstall ? UpdateCheckOutcome.Ready : UpdateCheckOutcome.Cancelled;

            // A package left by an earlier run is reported as ready without a network check.
            var pending = SafeGet(() => _backend.PendingRelease, null);
            if (pending is not null && PendingMatchesChannel())
            {
                SetReady(pending, ChannelId);
                return UpdateCheckOutcome.Ready;
            }

            using var cts = new CancellationTokenSource(checkTimeout);

            // Transitioning to Downloading means a newer version was found and a download is starting.
            // The download must continue, so the timeout is lifted.
            void onStateChanged(object? sender, PropertyChangedEventArgs e)
            {
                // Once the timeout has fired, the token stays cancelled, so the timer is lifted
                // only while it has not fired yet. The finally block removes this handler before
                // the using declaration disposes cts.
                if (e.PropertyName == nameof(State) && State == UpdateState.Downloading && !cts.IsCancellationRequested)
                    cts.CancelAfter(Timeout.InfiniteTimeSpan);
            }

            PropertyChanged += onStateChanged;
            try
            {
                var result = await CheckAsync(manual: false, cts.Token).ConfigureAwait(true);
                if (result.Outcome == UpdateCheckOutcome.Cancelled)
                    AppLog.Info($"The startup update check took longer than {checkTimeout.TotalSeconds:0} s; starting without it.");
                // Only a completed up-to-date check makes the loop wait the full interval before
                // its first check. Ready stops the loop anyway, and every other outcome keeps the
                // short initial delay.
                _checkedAtStartup = result.Outcome == UpdateCheckOutcome.UpToDate;
                return result.Outcome;
            }
            finally
            {
                PropertyChanged -= onStateChanged;
            }
        }

        /// <summary>Installs a downloaded update at startup and restarts the application with the given
        /// arguments. Applied at most once per process.</summary>
        public bool ApplyNowAndRestart(IReadOnlyList<string> args)
        {
            if (_applied || State != UpdateState.ReadyToInstall || _ready is null || Source.Location is null)
                return false;

            var package = _ready;
            var location = Source.Location;

            try
            {
                AppLog.Info($"Installing RPFView {package.Version} at startup and restarting.");
                // The channel the package was downloaded for wins over the one chosen now.
                _backend.ApplyAfterExit(location, _readyChannelId ?? ChannelId, package, restart: true, args);
                // This is set only after ApplyAfterExit returns. When it throws, _applied stays
                // false and a later ApplyOnExit can try again.
                _applied = true;
                RestartRequested = true;
                // Cancelling the lifetime stops the background loop and any check in flight, since
                // both use tokens linked to it.
                _lifetime.Cancel();
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error($"RPFView {package.Version} could not be installed.", ex);
                return false;
            }
        }

        // Checking

        /// <summary>Checks the update source. Safe to call again while a download started by the background
        /// loop is still running: the running task is returned and the loop keeps downloading.</summary>
        public Task<UpdateCheckResult> CheckAsync(bool manual, CancellationToken ct = default)
        {
            // A second caller gets the task that is already running. Its manual flag and its token
            // are ignored, so cancelling its own token does not stop that check.
            var running = _running;
            if (running is not null && !running.IsCompleted)
                return running;

            var task = CheckCoreAsync(manual, ct);
            _running = task;
            return task;
        }

        private async Task<UpdateCheckResult> CheckCoreAsync(bool manual, CancellationToken ct)
        {
            if (!IsInstalled)
            {
                State = UpdateState.NotInstalled;
                return Result(UpdateCheckOutcome.NotInstalled);
            }

            var source = Source.Location;
            if (source is null || !Source.IsUsable)
            {
                State = UpdateState.Disabled;
                return Result(UpdateCheckOutcome.Disabled);
            }

            if (State == UpdateState.ReadyToInstall && _readyChannelId is not null && _readyChannelId != ChannelId)
                DiscardReady();

            if (State == UpdateState.ReadyToInstall)
                return Result(UpdateCheckOutcome.Ready);

            // After an update has been handed to the installer, no further check runs in this
            // process.
            if (_applied)
                return Result(UpdateCheckOutcome.Cancelled);

            // The channel is captured once so the check and the download use the same feed even if
            // Channel changes in between. It is compared again after the download.
            var channel = ChannelId;

            // The check is cancelled by the caller's token or by the service lifetime, whichever
            // comes first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
            var token = linked.Token;

            State = UpdateState.Checking;
            ErrorMessage = null;
            AppLog.Info($"Checking for updates ({(manual ? "manual" : "automatic")}) at {source}, channel {channel}; running {CurrentVersion}.");

            UpdateRelease? release;
            try
            {
                // The backend runs on a thread-pool thread. ConfigureAwait(true) returns to the
                // captured context, so State and the other properties are written from the UI
                // thread.
                release = await Task.Run(() => _backend.CheckForUpdatesAsync(source, channel, token), token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                State = UpdateState.Idle;
                return Result(UpdateCheckOutcome.Cancelled);
            }
            catch (Exception ex)
            {
                return Fail("Update check failed", ex, stage: "check", manual);
            }

            // This is set only after the feed answered. A cancelled or failed check keeps the
            // previous time.
            LastChecked = DateTime.Now;

            if (release is null)
            {
                AppLog.Info("RPFView is up to date.");
                State = UpdateState.UpToDate;
                return Result(UpdateCheckOutcome.UpToDate);
            }

            AvailableVersion = release.Version;
            ReleaseNotes = FormatNotes(release.NotesMarkdown);
            // Progress is reset before Downloading is raised, so the status never shows the
            // percentage of an earlier download.
            DownloadProgress = 0;
            State = UpdateState.Downloading;

            try
            {
                AppLog.Info($"Downloading RPFView {release.Version}.");
                await Task.Run(() => _backend.DownloadAsync(source, channel, release, OnProgress, token), token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                State = UpdateState.Idle;
                return Result(UpdateCheckOutcome.Cancelled);
            }
            catch (Exception ex)
            {
                return Fail($"Downloading RPFView {release.Version} failed", ex, stage: "download", manual);
            }

            AppLog.Info($"RPFView {release.Version} is downloaded and ready to install.");
            // The package is marked ready before the channel comparison so that DiscardReady below
            // sees it and deletes the installer from disk.
            SetReady(release, channel);

            // The channel moved while it was being fetched. The package is not kept (it would
            // otherwise be installed at the next restart).
            if (channel != ChannelId)
            {
                DiscardReady();
                return Result(UpdateCheckOutcome.Cancelled);
            }

            return Result(UpdateCheckOutcome.Ready);
        }

        /// <summary>Whether a package left behind by an earlier run may be used: the channel the
        /// application was installed from is unknown or is the chosen one.</summary>
        private bool PendingMatchesChannel()
        {
            var installed = SafeGet(() => _backend.InstalledChannel, null);
            // An unknown install channel accepts the package, since nothing shows it came from
            // another channel.
            return installed is null || installed == ChannelId;
        }

        /// <summary>Forgets a downloaded package that can no longer be installed, including the
        /// installer already written to disk.</summary>
        private void DiscardReady()
        {
            var package = _ready;
            if (package is not null)
            {
                // A delete that fails is logged, and the state below is reset anyway.
                try { _backend.DiscardDownload(package); }
                catch (Exception ex) { AppLog.Warn($"The download of RPFView {package.Version} could not be deleted.", ex); }
            }

            _ready = null;
            _readyChannelId = null;
            AvailableVersion = null;
            ReleaseNotes = null;
            DownloadProgress = 0;
            State = UpdateState.Idle;
        }

        private void SetReady(UpdateRelease release, string channelId)
        {
            _ready = release;
            _readyChannelId = channelId;
            AvailableVersion = release.Version;
            ReleaseNotes = FormatNotes(release.NotesMarkdown);
            DownloadProgress = 100;
            // A newly ready package shows the notice again even if an earlier one was dismissed.
            _noticeDismissed = false;
            State = UpdateState.ReadyToInstall;
        }

        private UpdateCheckResult Fail(string what, Exception ex, string stage, bool manual)
        {
            AppLog.Warn($"{what}.", ex);
            var type = UsageStatistics.ErrorType(ex);
            UsageStatistics.CaptureOnce("update failed", $"{stage}\n{type}", new Dictionary<string, object?>
            {
                ["stage"] = stage,
                ["error"] = type,
                ["manual"] = manual
            });

            // For an AggregateException the first inner exception's message is shown. Otherwise
            // the exception's own message is shown.
            ErrorMessage = (ex as AggregateException)?.InnerException?.Message ?? ex.Message;
            State = UpdateState.Failed;
            return Result(UpdateCheckOutcome.Failed);
        }

        private void OnProgress(int percent)
        {
            // Percentages outside 0–100 are clamped, e.g. 104 becomes 100 and -1 becomes 0.
            var value = Math.Clamp(percent, 0, 100);
            // Without a UI context, the value is written on the reporting thread.
            if (_uiContext is null)
            {
                DownloadProgress = value;
                return;
            }

            // Post runs later on the UI thread, so a progress report can land after the download
            // has ended. Checking State there keeps a late report from overwriting the 100 set by
            // SetReady or the 0 set by DiscardReady.
            _uiContext.Post(_ =>
            {
                if (State == UpdateState.Downloading)
                    DownloadProgress = value;
            }, null);
        }

        private UpdateCheckResult Result(UpdateCheckOutcome outcome)
            => new(outcome, AvailableVersion, Describe(outcome));

        private string Describe(UpdateCheckOutcome outcome) => outcome switch
        {
            UpdateCheckOutcome.Disabled => Source.Problem is { } problem ? $"Updates are disabled: {problem}" : DisabledMessage,
            UpdateCheckOutcome.NotInstalled => NotInstalledMessage,
            UpdateCheckOutcome.UpToDate => $"RPFView {CurrentVersion} is the newest version.",
            UpdateCheckOutcome.Downloading => $"RPFView {AvailableVersion} is being downloaded ({DownloadProgress}%). A notice appears in the main window when it is ready.",
            UpdateCheckOutcome.Ready => $"RPFView {AvailableVersion} is downloaded and ready to install.\n\nRestart RPFView now to update? Otherwise it is installed when you close RPFView.",
            UpdateCheckOutcome.Failed => $"The update check failed:\n{ErrorMessage}\n\nUpdate source: {Source.Location}",
            _ => "The update check was cancelled.",
        };

        /// <summary>Describes a download that is already running, or null when none is.</summary>
        public UpdateCheckResult? DescribeRunning() => State == UpdateState.Downloading
            ? Result(UpdateCheckOutcome.Downloading)
            : null;

        // Applying

        /// <summary>Keeps the notice out of sight for the rest of the session.</summary>
        public void DismissNotice()
        {
            _noticeDismissed = true;
            OnPropertyChanged(nameof(ShowReadyNotice));
        }

        /// <summary>
        /// Closes the application to restart into the update. Returns false when no update is ready
        /// or the application stays open.
        /// </summary>
        public async Task<bool> RestartToApplyAsync(Func<Task<bool>> closeApplication)
        {
            if (State != UpdateState.ReadyToInstall || _ready is null)
                return false;

            var closed = false;
            // This is set before closing so that ApplyOnExit, which can run while the application
            // closes, passes restart to the backend.
            RestartRequested = true;
            try
            {
                closed = await closeApplication().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Closing for the update failed.", ex);
            }
            finally
            {
                // When ApplyOnExit has already applied the update, the flag stays set even if
                // closing reported false.
                if (!closed && !_applied)
                    RestartRequested = false;
            }

            if (!closed)
                AppLog.Info("Restart to update was cancelled (RPFView stays open).");

            return closed;
        }

        /// <summary>
        /// Installs a downloaded update once the process exits, and restarts when a restart was asked
        /// for. Returns false when no update is ready or it could not be installed.
        /// </summary>
        public bool ApplyOnExit()
        {
            // The lifetime is cancelled first, even when nothing is ready, so background checks
            // stop while the application exits.
            _lifetime.Cancel();

            if (_applied || State != UpdateState.ReadyToInstall || _ready is null || Source.Location is null)
                return false;

            var package = _ready;
            var location = Source.Location;

            try
            {
                AppLog.Info($"Installing RPFView {package.Version} after exit{(RestartRequested ? " and restarting" : string.Empty)}.");
                _backend.ApplyAfterExit(location, _readyChannelId ?? ChannelId, package, RestartRequested, null);
                _applied = true;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error($"RPFView {package.Version} could not be installed.", ex);
                return false;
            }
        }

        public void Dispose()
        {
            _lifetime.Cancel();
            _loopCts?.Dispose();
            _loopCts = null;
        }

        // Pure helpers

        /// <summary>Makes release notes readable inside a small wrapping text block: it drops bold
        /// markers and heading marks and turns list items into bullets.</summary>
        public static string? FormatNotes(string? markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown))
                return null;

            // Line endings are normalized first so notes with "\r\n" split the same way as notes
            // with "\n".
            var lines = markdown.Replace("\r\n", "\n").Split('\n').Select(line =>
            {
                // Bold markers are removed anywhere in the line before headings and list items are
                // detected.
                var trimmed = line.TrimEnd().Replace("**", string.Empty);
                var stripped = trimmed.TrimStart();
                // Leading whitespace is kept for list items, so "  - item" becomes "  • item" and
                // nesting stays visible.
                var indent = trimmed[..(trimmed.Length - stripped.Length)];

                // Headings lose their marks and their indent, e.g. "## Fixes" becomes "Fixes".
                if (stripped.StartsWith('#'))
                    return stripped.TrimStart('#').Trim();

                if (stripped.StartsWith("- ", StringComparison.Ordinal) || stripped.StartsWith("* ", StringComparison.Ordinal))
                    return indent + "• " + stripped[2..];

                return trimmed;
            });
            // The final Trim drops blank lines at the start and end.
            return string.Join("\n", lines).Trim();
        }

        /// <summary>
        /// Backend reads may throw. When they do, the failure is logged and the fallback is
        /// returned.
        /// </summary>
        private static T SafeGet<T>(Func<T> get, T fallback)
        {
            try
            {
                return get();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Update state could not be read.", ex);
                return fallback;
            }
        }

        private static string ReadAssemblyVersion()
        {
            var assembly = typeof(UpdateService).Assembly;
            var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!System.String.IsNullOrWhiteSpace(informational))
            {
                // SourceRevisionId appends "+<commit>" to the InformationalVersion; strip it so only
                // the version remains.
                var plus = informational!.IndexOf('+');
                // The version is cut at the first '+', e.g. "1.4.2+abc123" becomes "1.4.2". A '+'
                // at position 0 leaves the string whole.
                return plus > 0 ? informational[..plus] : informational!;
            }

            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }
}
