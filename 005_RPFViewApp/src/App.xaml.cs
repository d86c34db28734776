using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using RPFView.App.Services;
using RPFView.App.ViewModels;
using RPFView.App.Views;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RPFView.App;

public partial class App : System.Windows.Application
{
    private static readonly Uri StylesUri = new("pack://application:,,,/RPFView;component/Themes/Styles.xaml");

    private AppServices? _services;
    private MainViewModel? _mainViewModel;
    private ResourceDictionary? _styles;
    /// <summary>
    /// These ints are flags and counters, changed only through Interlocked; 0 means not set.
    /// </summary>
    private int _reportingError;
    private int _reportedLowMemory;
    private int _renderFailed;
    private int _reportedBlockedFile;
    private int _animationGlitches;
    private int _themeReapplyQueued;

    /// <summary>
    /// Command-line switch that makes RPFView draw without the graphics card.
    /// </summary>
    internal const string SoftwareRenderingSwitch = "--software-rendering";

    /// <summary>
    /// Command-line switch that opens a viewer harness instead of the main window.
    /// </summary>
    internal const string ViewerDebugSwitch = "--viewer-debug";

    /// <summary>
    /// unchecked lets values above int.MaxValue be stored as the signed int that Exception.HResult
    /// returns.
    /// </summary>
    internal const int RenderThreadFailureHResult = unchecked((int)0x88980406);
    internal const int ApplicationControlBlockedHResult = unchecked((int)0x800711C7);
    internal const string RenderFailureFingerprint = "render-thread-failure";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered first so that failures in the rest of startup reach the handlers.
        RegisterExceptionHandlers();
        AppLog.Cleanup(TimeSpan.FromDays(14));
        AppLog.Info($"RPFView starting (runtime {Environment.Version}, OS {Environment.OSVersion}).");

        // Matched case-insensitively, at any position in the arguments.
        if (Array.Exists(e.Args, a => a.Equals(SoftwareRenderingSwitch, StringComparison.OrdinalIgnoreCase)))
        {
            // Must be set before any window is drawn. It applies to the whole process.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            AppLog.Info("Drawing without the graphics card (restarted after drawing with it failed).");
        }

        var settings = new SettingsService(AppPaths.SettingsFile);
        settings.Load();
        // Applied before any window exists, so the first window opens in the saved theme.
        ApplyTheme(settings.Current.Theme);
        _ = Task.Run(ExportService.CleanupTempExports);

        // The services and milestones post their work back to the UI thread through this context.
        var dispatcherSync = new System.Windows.Threading.DispatcherSynchronizationContext(Dispatcher);
        // Set before the services below are created, since they are handed this context.
        SynchronizationContext.SetSynchronizationContext(dispatcherSync);

        _services = new AppServices(settings, new DialogService(), ApplyTheme, dispatcherSync);
        CrashReporting.Initialize(() => settings.Current, _services.Updates);
        UsageStatistics.Initialize(settings, _services.Updates);
        UserMilestones.Initialize(settings, dispatcherSync);
        Viewers.ModelDefaultView.Initialize(settings);

        // A viewer harness opens instead of the main window.
        if (TryShowViewerDebug(e.Args))
        {
            return;
        }

        if (_services.Updates.CanCheckAtStartup)
        {
            // Keep the app open while the startup window checks for updates;
            // StartAfterUpdateCheckAsync restores the shutdown mode.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = StartAfterUpdateCheckAsync(e.Args);
            return;
        }

        if (!TryShowMainWindow(e.Args))
        {
            Shutdown(1);
        }
    }

    /// <summary>
    /// Opens the harness that follows <see cref="ViewerDebugSwitch"/>: <c>textures</c>,
    /// <c>studio &lt;model path&gt; [&lt;step&gt;...]</c>, <c>model</c>, <c>text</c> or <c>hex</c>. Returns false
    /// when the arguments name none, so that an unknown value is ignored like any other argument.
    /// </summary>
    private static bool TryShowViewerDebug(string[] args)
    {
        int index = Array.FindIndex(args, a => a.Equals(ViewerDebugSwitch, StringComparison.OrdinalIgnoreCase));
        string what = index >= 0 && index + 1 < args.Length ? args[index + 1].ToLowerInvariant() : "";
        if (what == "textures")
        {
            new Viewers.TextureEditing.Harness.TextureEditingHarnessWindow().Show();
            return true;
        }
        if (what == "studio" && index + 2 < args.Length)
        {
            var studio = Viewers.Studio.Harness.StudioHarness.Open(args[index + 2], 1360, 860);
            Viewers.ViewerUtil.Forget(Viewers.Studio.Harness.StudioHarness.RunAsync(studio, args.Skip(index + 3)),
                ex => AppLog.Error("The studio harness script failed.", ex));
            return true;
        }

        // The model, text and hex viewers show the synthetic data as the main window's preview pane does.
        System.Windows.Controls.Control? viewer = null;
        if (what == "model")
        {
            // The synthetic textures hold no pixels; the synthetic decoder draws their patterns.
            Viewers.TextureImaging.Decoder = Viewers.Harness.SyntheticData.Decode;
            var model = new Viewers.ModelViewer();
            model.ShowModel(Viewers.Harness.SyntheticData.Model(), Viewers.Harness.SyntheticData.Resolve, "synthetic.ydd");
            viewer = model;
        }
        else if (what == "text")
        {
            var text = new Viewers.TextViewer();
            text.ShowText(Viewers.Harness.SyntheticData.Xml(5000), "XML", "synthetic.xml", "synthetic.xml");
            viewer = text;
        }
        else if (what == "hex")
        {
            var hex = new Viewers.HexViewer();
            hex.ShowData(Viewers.Harness.SyntheticData.Bytes(4 << 20), "synthetic.bin");
            viewer = hex;
        }
        if (viewer is null)
        {
            return false;
        }
        new Window { Title = $"RPFView {what} viewer harness", Width = 1360, Height = 860, Content = viewer }.Show();
        return true;
    }

    private async Task StartAfterUpdateCheckAsync(string[] args)
    {
        StartupWindow? startup = null;
        // Starts as Launch so that an updater which throws still lets the main window open.
        var decision = StartupDecision.Launch;
        try
        {
            startup = new StartupWindow(_services!.Updates);
            decision = await startup.RunAsync(args);
        }
        catch (Exception ex)
        {
            // Booting must never be blocked by a broken updater.
            AppLog.Error("The startup update check failed; starting RPFView without it.", ex);
        }

        // The main window opens before the shutdown mode is restored and the startup window
        // closes, so closing the startup window cannot end a launching app.
        if (decision == StartupDecision.Launch && !TryShowMainWindow(args))
        {
            Shutdown(1);
            return;
        }

        // From here on, closing the last window ends the application again.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        // Close the startup window with its animation.
        if (startup is not null)
        {
            await startup.CloseAnimatedAsync();
        }

        if (decision != StartupDecision.Launch)
        {
            AppLog.Info(decision == StartupDecision.Restart
                ? "Restarting into the update."
                : "Startup window closed; exiting.");
            // No main window was opened, so end the application explicitly.
            Shutdown();
        }
    }

    /// <summary>
    /// Returns false after the error dialog has been shown.
    /// </summary>
    private bool TryShowMainWindow(string[] args)
    {
        try
        {
            ShowMainWindow(args);
            return true;
        }
        catch (Exception ex)
        {
            // The crash log is written first so its path can be shown in the dialog.
            var logPath = AppLog.Crash("startup", ex);
            if (!IsBlockedByApplicationControl(ex))
            {
                // App Control blocks are not reported as crashes.
                CrashReporting.Capture(ex, "startup");
            }
            UsageStatistics.ErrorShown("startup", ex);
            try { MessageBox.Show(StartupErrorMessage(ex, logPath), "RPFView could not start", MessageBoxButton.OK, MessageBoxImage.Error); }
            catch (Exception dialogError) { AppLog.Error("The startup error dialog could not be shown.", dialogError); }
            return false;
        }
    }

    private void ShowMainWindow(string[] args)
    {
        _mainViewModel = new MainViewModel(_services!);
        var window = new MainWindow(_mainViewModel, _services!.Settings, args);
        // Set explicitly because ReportNonFatal and ActiveWindow look the main window up through
        // this property.
        MainWindow = window;
        window.Show();
        UsageStatistics.AppStarted(!_services.Settings.Current.FirstRunCompleted);

        // Time from process start to the first window, measured at every launch.
        {
            // Process.StartTime is local time, hence DateTime.Now. The Process object is disposed
            // after the reading.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            AppMetrics.Distribution(
                "app.startup",
                (DateTime.Now - process.StartTime).TotalMilliseconds,
                Sentry.MeasurementUnit.Duration.Millisecond,
                ("game", UsageStatistics.GameId(_services.Settings.Current.ActiveGame)));
        }
        AppMetrics.SampleMemory("start");

        // Update checks start only once the main window is shown.
        _services.Updates.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A failure in any step skips the later ones, but the exit log line and base.OnExit still
        // run.
        try
        {
            _mainViewModel?.Dispose();
            _services?.Settings.Save();
            // Runs before the services are disposed, since Updates belongs to them.
            _services?.Updates.ApplyOnExit();
            _services?.Dispose();
            // Only a session whose main window was created counts as closed.
            if (_mainViewModel is not null)
            {
                UsageStatistics.AppClosed();
            }
            // After AppClosed, which is an ordinary event and needs a live client.
            UsageStatistics.Shutdown();
        }
        catch (Exception ex)
        {
            AppLog.Error("Shutdown failed.", ex);
        }

        AppLog.Info("RPFView exiting.");
        base.OnExit(e);
    }

    public void ApplyTheme(AppTheme theme)
    {
        try
        {
            // A failed switch is only logged, and the styles below are still reloaded.
            ThemeMode = theme switch
            {
                AppTheme.Light => ThemeMode.Light,
                AppTheme.Dark => ThemeMode.Dark,
                _ => ThemeMode.System
            };
        }
        catch (Exception ex)
        {
            AppLog.Warn("Theme could not be applied.", ex);
        }

        if (_styles is not null)
        {
            // The previous styles are removed first, so repeated theme changes do not stack
            // dictionaries.
            Resources.MergedDictionaries.Remove(_styles);
        }

        _styles = new ResourceDictionary { Source = StylesUri };
        Resources.MergedDictionaries.Add(_styles);
    }

    private void RegisterExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
    }

    private void OnDispatcherUnhandledException(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // A known WPF bug while a tooltip closes; nothing of ours is affected.
        if (IsToolTipGlitch(e.Exception))
        {
            AppLog.Warn("WPF failed to find a tooltip; ignored.", e.Exception);
            e.Handled = true;
            return;
        }
        // A failure inside WPF's animation system; only the first few are logged.
        if (IsAnimationTimingGlitch(e.Exception))
        {
            // Every occurrence is handled, but only the first three are logged.
            if (Interlocked.Increment(ref _animationGlitches) <= 3)
            {
                AppLog.Warn("WPF's animation timing failed; ignored.", e.Exception);
            }
            e.Handled = true;
            return;
        }
        // WPF failed while switching to a new Windows theme; the theme is applied again once.
        if (IsThemeChangeGlitch(e.Exception))
        {
            AppLog.Warn("WPF failed to switch to the new Windows theme; applying it again.", e.Exception);
            e.Handled = true;
            // However often the failure repeats, only one reapply is queued at a time.
            if (Interlocked.Exchange(ref _themeReapplyQueued, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, ReapplyTheme);
            }
            return;
        }
        // The render thread is gone: windows can no longer be drawn, so the app restarts or closes.
        if (IsRenderThreadFailure(e.Exception))
        {
            // Handled so the dispatcher does not end the application; the restart flow ends it
            // instead.
            e.Handled = true;
            OnRenderThreadFailure(e.Exception);
            return;
        }
        // Every remaining exception is logged and marked handled, so the app keeps running.
        var path = AppLog.Crash("UI thread", e.Exception);
        e.Handled = true;

        if (IsBlockedByApplicationControl(e.Exception))
        {
            // The user can act on this; it is not reported as a crash.
            ReportBlockedFile(e.Exception, path);
            return;
        }
        else
        {
            CrashReporting.Capture(e.Exception, "UI thread");
            if (e.Exception is OutOfMemoryException)
            {
                // Count the error and free whatever memory can be released.
                AppMetrics.Count("memory.out_of_memory", 1, ("source", "UI thread"));
                MemoryRelief.Release("out of memory");
                // Tell the user once what can be done.
                if (Interlocked.Exchange(ref _reportedLowMemory, 1) == 0)
                {
                    // Later out-of-memory errors still count and free memory, but show no dialog.
                    ReportNonFatal(e.Exception, path,
                        "Your PC is running out of memory, so RPFView freed what it could. Close other programs, or save your work and restart RPFView.");
                }
                return;
            }
        }
        ReportNonFatal(e.Exception, path);
    }

    /// <summary>
    /// True when WPF's render thread failed: a COMException with the render-thread-failure
    /// HRESULT, or an out-of-memory error thrown from WPF's media context or composition channel.
    /// </summary>
    internal static bool IsRenderThreadFailure(Exception ex)
        => (ex is COMException && ex.HResult == RenderThreadFailureHResult)
        || (ex is OutOfMemoryException oom && TopFrame(oom) is { } frame
            && (frame.StartsWith("System.Windows.Media.MediaContext.", StringComparison.Ordinal)
                || frame.StartsWith("System.Windows.Media.Composition.DUCE", StringComparison.Ordinal)));

    /// <summary>
    /// The known WPF tooltip bug: an ArgumentOutOfRangeException thrown from
    /// PopupControlService.FindToolTipOwner.
    /// </summary>
    private static bool IsToolTipGlitch(Exception ex)
        => ex is ArgumentOutOfRangeException
           && (ex.StackTrace?.Contains("PopupControlService.FindToolTipOwner", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// The known WPF theme-switch bug: an InvalidOperationException thrown from
    /// ThemeManager.OnSystemThemeChanged.
    /// </summary>
    internal static bool IsThemeChangeGlitch(Exception ex)
        => ex is InvalidOperationException
           && (ex.StackTrace?.Contains("ThemeManager.OnSystemThemeChanged", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Reapplies the saved theme after WPF failed to switch to a new Windows theme.
    /// </summary>
    private void ReapplyTheme()
    {
        // Cleared before applying, so a failure during ApplyTheme can queue another reapply.
        Interlocked.Exchange(ref _themeReapplyQueued, 0);
        if (_services is { } services)
        {
            ApplyTheme(services.Settings.Current.Theme);
        }
    }

    /// <summary>
    /// A NullReferenceException thrown from WPF's animation system.
    /// </summary>
    internal static bool IsAnimationTimingGlitch(Exception ex)
        => ex is NullReferenceException
           && (TopFrame(ex)?.StartsWith("System.Windows.Media.Animation.", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// The top frame of an exception's stack trace, or null when there is none.
    /// </summary>
    private static string? TopFrame(Exception ex)
    {
        // A line like "   at Ns.Type.Method()" is trimmed, and the text after "at " becomes
        // "Ns.Type.Method()". A null trace, or one without such a line, gives null.
        foreach (var line in (ex.StackTrace ?? string.Empty).Split('\n'))
        {
            var frame = line.Trim();
            if (frame.StartsWith("at ", StringComparison.Ordinal))
            {
                return frame[3..];
            }
        }
        return null;
    }

    /// <summary>
    /// The graphics card stopped rendering RPFView and every window stops updating, so the app
    /// shuts down - and, unless RPFView is already drawing without the card, starts itself again
    /// in that mode.
    /// </summary>
    private void OnRenderThreadFailure(Exception ex)
    {
        // Only the first render failure is handled. The same failure keeps arriving until the
        // process ends, and later ones are only counted.
        if (Interlocked.Exchange(ref _renderFailed, 1) != 0)
        {
            AppMetrics.Count("errors.repeated", 1,
                ("source", "UI thread"), ("exception", "render thread failure"));
            return;
        }
        var path = AppLog.Crash("UI thread", ex);
        // Captured once, under one fingerprint: the same failure is raised again until the app is down.
        CrashReporting.Capture(ex, "UI thread", RenderFailureFingerprint);
        // Deferred at Background priority so the dispatcher handler returns first. The returned
        // task is discarded because the method catches its own errors.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => _ = RestartAfterRenderFailureAsync(path));
    }

    /// <summary>
    /// Waits for running work to finish, offers to save the archives with unsaved changes, then
    /// restarts or closes RPFView. Uses the native message box, since the app's own windows can
    /// no longer be drawn.
    /// </summary>
    private async Task RestartAfterRenderFailureAsync(string logPath)
    {
        // Restart only from the default render mode. A process already started with the software
        // switch closes instead, so repeated render failures cannot restart it in a loop.
        var restart = RenderOptions.ProcessRenderMode == RenderMode.Default;
        // Looked up once, before the waits, and used as owner for every box below.
        var owner = ActiveWindow();
        UsageStatistics.ErrorShown("drawing", null, "drawing_failed");
        try
        {
            // Polls every 250 ms until no session work or copy is running. Null services end the
            // wait at once.
            while (_services is { } services && (services.Sessions.IsBusy || services.EditAccess.IsCopying))
            {
                await Task.Delay(250);
            }
            var dirty = _services?.Sessions.DirtyArchives ?? [];
            // Only file names are shown. OfType drops any null that GetFileName returns.
            var message = RenderFailureMessage(restart, dirty.Select(Path.GetFileName).OfType<string>().ToList(), logPath);
            const string caption = "RPFView – drawing failed";
            // With no unsaved archives, only an OK box is shown. Otherwise anything but Yes saves
            // nothing, including a box that could not be shown.
            if (dirty.Count == 0)
            {
                ShowNativeMessage(owner, message, caption, MessageBoxButton.OK);
            }
            else if (ShowNativeMessage(owner, message, caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                var failed = new List<string>();
                foreach (var file in dirty)
                {
                    // Each archive is saved on its own, so one failure does not stop the rest.
                    // Failures are collected into a single message.
                    try { await _services!.Sessions.SaveAsync(file, _services.Settings.Current.CreateBackupOnSave); }
                    catch (Exception saveEx)
                    {
                        AppLog.Error($"Saving '{file}' before the restart failed.", saveEx);
                        failed.Add($"• {Path.GetFileName(file)}: {saveEx.Message}");
                    }
                }
                if (failed.Count > 0)
                {
                    ShowNativeMessage(owner, "These archives could not be saved, their changes are lost:\n" + string.Join("\n", failed), caption, MessageBoxButton.OK);
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Preparing the restart after drawing failed went wrong; restarting anyway.", ex);
        }
        // Reached on every path, including when preparing failed, so the process always ends.
        EndAfterRenderFailure(restart);
    }

    /// <summary>
    /// The message shown when drawing fails; lists the archives with unsaved changes when there
    /// are any.
    /// </summary>
    internal static string RenderFailureMessage(bool restart, IReadOnlyList<string> unsaved, string? logPath)
    {
        var message = "Drawing with your graphics card stopped working, usually because the graphics driver stopped responding or the graphics card ran out of memory, so RPFView's window can no longer be updated.\n\n"
                      + (restart
                          ? "RPFView restarts now and draws without the graphics card until you close it, which can be slower. If this happens often, update your graphics driver."
                          : "RPFView already draws without the graphics card, so it closes now. Start it again, and if this happens often, update your graphics driver.");
        // At most eight names are listed. For example, eleven unsaved archives give eight bullets
        // and "and 3 more".
        if (unsaved.Count > 0)
        {
            message += "\n\nThese archives have unsaved changes:\n"
                       + string.Join("\n", unsaved.Take(8).Select(name => $"• {name}"))
                       + (unsaved.Count > 8 ? $"\n• and {unsaved.Count - 8} more" : string.Empty)
                       + (restart ? "\n\nSave them before RPFView restarts?" : "\n\nSave them before RPFView closes?");
        }
        return logPath is null ? message : message + $"\n\nDetails were written to:\n{logPath}";
    }

    /// <summary>
    /// Saves the settings, shuts the services down and exits the process; when restart is set,
    /// first starts a new RPFView that draws without the graphics card.
    /// </summary>
    private void EndAfterRenderFailure(bool restart)
    {
        try
        {
            // These steps mirror OnExit, because this path ends the process through
            // Environment.Exit rather than a normal shutdown.
            _services?.Settings.Save();
            _services?.Dispose();
            // Same rule as the normal exit: only a window that was actually open counts.
            if (_mainViewModel is not null)
            {
                UsageStatistics.AppClosed();
            }
            // After AppClosed, which is an ordinary event and needs a live client.
            UsageStatistics.Shutdown();
            // Send pending crash reports before the process exits.
            CrashReporting.Flush(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            AppLog.Error("Shutdown after drawing failed went wrong.", ex);
        }
        if (restart)
        {
            try
            {
                // The new process starts before this one exits and gets the switch that OnStartup
                // turns into software-only rendering.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, SoftwareRenderingSwitch) { UseShellExecute = false });
                AppLog.Info("Restarting without the graphics card.");
            }
            catch (Exception ex)
            {
                AppLog.Error("RPFView could not restart itself.", ex);
                ShowNativeMessage(null, "RPFView could not restart itself. Please start it again.", "RPFView", MessageBoxButton.OK);
            }
        }
        AppLog.Info("RPFView exiting.");
        // Exits with code 0 whether or not the new process started.
        Environment.Exit(0);
    }

    /// <summary>
    /// The native message box, owned by the given window when there is one; None when it could
    /// not be shown.
    /// </summary>
    private static MessageBoxResult ShowNativeMessage(Window? owner, string message, string caption, MessageBoxButton buttons)
    {
        try
        {
            return owner is not null
                ? MessageBox.Show(owner, message, caption, buttons, MessageBoxImage.Error)
                : MessageBox.Show(message, caption, buttons, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            AppLog.Error("A message box could not be shown.", ex);
            // None is neither OK nor Yes, so at the save prompt a box that failed saves nothing.
            return MessageBoxResult.None;
        }
    }

    /// <summary>
    /// The window to own a message box: the active loaded one, otherwise the loaded main window,
    /// otherwise none.
    /// </summary>
    private Window? ActiveWindow()
        => Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsLoaded)
           ?? (MainWindow is { IsLoaded: true } main ? main : null);

    /// <summary>
    /// True when the OS refused to run RPFView's code (Smart App Control or an App Control policy).
    /// </summary>
    internal static bool IsBlockedByApplicationControl(Exception ex)
    {
        if (ex is AggregateException aggregate)
        {
            // A blocked exception at any depth counts. The InnerException chain is followed the
            // same way.
            return aggregate.Flatten().InnerExceptions.Any(IsBlockedByApplicationControl);
        }
        return ex.HResult == ApplicationControlBlockedHResult || (ex.InnerException is { } inner && IsBlockedByApplicationControl(inner));
    }

    internal static string StartupErrorMessage(Exception ex, string? logPath)
    {
        var details = logPath is null ? string.Empty : $"\n\nDetails were written to:\n{logPath}";
        if (!IsBlockedByApplicationControl(ex))
        {
            return $"RPFView could not open its window and will close.\n\n{ex.GetType().Name}: {ex.Message}{details}";
        }
        return "Windows blocked one of RPFView's files (Smart App Control or a policy set by your organisation), so RPFView cannot open. " +
               "Allow RPFView in Windows Security, or ask your administrator, then start it again." + details;
    }

    private void ReportBlockedFile(Exception ex, string path)
    {
        // Only the first blocked-file error of a session is shown; later ones are logged only.
        if (Interlocked.Exchange(ref _reportedBlockedFile, 1) != 0)
        {
            return;
        }
        ReportNonFatal(ex, path,
            "Windows blocked one of RPFView's files (Smart App Control or a policy set by your organisation), so some features do not work. " +
            "Allow RPFView in Windows Security, or ask your administrator.");
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
        var flattened = e.Exception.Flatten();
        // Skipped only when every inner exception is a cancellation. A mix with real errors is
        // still reported.
        if (flattened.InnerExceptions.All(i => i is OperationCanceledException))
        {
            // Aborting work is not an error to report.
            return;
        }
        var path = AppLog.Crash("background task", flattened);
        if (IsBlockedByApplicationControl(flattened))
        {
            // A modal dialog cannot be opened from a background task; report it on the UI thread.
            Dispatcher.BeginInvoke(() => ReportBlockedFile(flattened, path));
            return;
        }
        CrashReporting.Capture(flattened, "background task");
        Dispatcher.BeginInvoke(() => _mainViewModel?.SetStatus($"A background operation failed: {flattened.InnerException?.Message ?? flattened.Message} (details in {path})", true));
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            // Only logged here; no dialog is attempted from this handler.
            AppLog.Crash(e.IsTerminating ? "fatal" : "non-UI thread", ex);
        }
    }

    private void ReportNonFatal(Exception ex, string? logPath, string? explanation = null)
    {
        // Only one error dialog is shown at a time; errors raised while it is open are only
        // logged. The finally clears the flag even when the dialog throws.
        if (Interlocked.Exchange(ref _reportingError, 1) == 1)
        {
            return;
        }
        try
        {
            UsageStatistics.ErrorShown("unexpected", ex);
            var text = (explanation ?? "An unexpected error occurred. RPFView will try to continue.")
                       + $"\n\n{ex.GetType().Name}: {ex.Message}"
                       + (logPath is null ? string.Empty : $"\n\nDetails were written to:\n{logPath}");
            // The app's own dialog needs a loaded owner; otherwise the system message box is used.
            if (MainWindow is { IsLoaded: true } owner)
            {
                MessageDialog.Show(owner, "Unexpected error", text, MessageKind.Error, "OK");
            }
            else
            {
                MessageBox.Show(text, "RPFView – unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception dialogEx)
        {
            AppLog.Error("The error dialog could not be shown.", dialogEx);
        }
        finally
        {
            Interlocked.Exchange(ref _reportingError, 0);
        }
    }
}
