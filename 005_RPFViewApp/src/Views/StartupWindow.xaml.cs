using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RPFView.App.Services;

namespace RPFView.App.Views;

/// <summary>
/// Shown while RPFView checks for an update, instead of opening the main window first and yanking it
/// around.
///
/// It deliberately gets out of the way: a spinner and one line of status.
/// </summary>
/// <remarks>
/// Three things come out of <see cref="RunAsync"/> and only one of them means "continue":
///
/// <list type="bullet">
/// <item><description><see cref="StartupDecision.Launch"/>: show the main window.</description></item>
/// <item><description><see cref="StartupDecision.Restart"/>: an update was applied and the relaunch
/// is already running. The caller must exit.</description></item>
/// <item><description><see cref="StartupDecision.Quit"/>: the window was closed. Respect it and
/// leave; showing up anyway would look like the app ignored the user.</description></item>
/// </list>
///
/// Closing is handled here rather than through <see cref="Window.DialogResult"/>, because this is
/// shown non-modally and an update usually has to download, so the user has to be able to get away.
/// </remarks>
public partial class StartupWindow : Window
{
    /// <summary>
    /// The shortest the window stays up, so a fast check does not flash a spinner that vanishes
    /// at once.
    /// </summary>
    private static readonly TimeSpan MinimumVisible = TimeSpan.FromMilliseconds(600);

    private readonly UpdateService _updates;
    private readonly TaskCompletionSource<StartupDecision> _decision = new();
    private bool _busy;

    public StartupWindow(UpdateService updates)
    {
        InitializeComponent();
        _updates = updates;

        VersionText.Text = $"Version {updates.CurrentVersion}";

        // The spinner is one segment of a circle travelling round, not a spinning icon, which reads
        // as stuck.
        DoubleAnimation spin =
            new(0, 360, TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, spin);

        MouseLeftButtonDown += delegate
        {
            // Throws when the mouse button has been released between the event firing and this
            // running, which happens on a slow machine. Nothing to do about it.
            try { DragMove(); } catch (InvalidOperationException) { }
        };
        Closing += OnClosing;
    }

    /// <summary>
    /// Shows the window and resolves once the startup decision is made.
    /// </summary>
    public async Task<StartupDecision> RunAsync(IReadOnlyList<string> args)
    {
        // Set up before Show, so the first frame is already transparent and scaled down instead of
        // flashing at full size.
        PlayEntrance();
        Show();
        DateTime shown = DateTime.UtcNow;

        // Subscribed before the check starts, so no state change is missed; UpdateView then draws
        // the current state.
        _updates.PropertyChanged += OnUpdatesChanged;
        UpdateView();

        try
        {
            Task<UpdateCheckOutcome> check = _updates.CheckAtStartupAsync(UpdateService.DefaultStartupCheckTimeout);

            // The user may close the window while a download is running. Do not wait for the
            // download to notice: their decision is the one the caller is waiting on.
            Task finished = await Task.WhenAny(check, _decision.Task);
            // When the window is closed first, the decision is returned at once and the check is
            // left running rather than awaited.
            if (!ReferenceEquals(finished, check))
            {
                return await _decision.Task;
            }

            UpdateCheckOutcome outcome = await check;

            // An update is only installed if the window is still open; a close during the check
            // wins over the install.
            if (outcome == UpdateCheckOutcome.Ready && !_decision.Task.IsCompleted)
            {
                SetStatus($"Installing RPFView {_updates.AvailableVersion}…", "RPFView restarts in a moment.", progress: null, busy: true);

                // Let the user register what is happening before the window vanishes behind a new
                // process.
                await Task.Delay(400);

                if (_updates.ApplyNowAndRestart(args))
                {
                    return StartupDecision.Restart;
                }

                // Held for 1.5 s so the failure can be read before the main window opens.
                SetStatus("The update could not be installed.", "Starting RPFView; it is installed when RPFView closes.", progress: null);
                await Task.Delay(1500);
                return StartupDecision.Launch;
            }

            if (_decision.Task.IsCompleted)
            {
                return await _decision.Task;
            }

            SetStatus("Starting RPFView…", outcome == UpdateCheckOutcome.UpToDate ? "You have the newest version." : null, progress: null);
            if (outcome == UpdateCheckOutcome.UpToDate)
            {
                // The check mark replaces the spinner only when the app is up to date.
                ShowDone();
            }

            // For example, a check that took 250 ms waits another 350 ms; one that took 900 ms
            // gives a negative value and no wait.
            TimeSpan remaining = MinimumVisible - (DateTime.UtcNow - shown);
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }

            // A close during the minimum-visible wait still comes back as Quit rather than Launch.
            return _decision.Task.IsCompleted ? await _decision.Task : StartupDecision.Launch;
        }
        finally
        {
            // Unsubscribed on every exit path, so late updater events no longer reach this window
            // once RunAsync has returned.
            _updates.PropertyChanged -= OnUpdatesChanged;
        }
    }

    /// <summary>
    /// Closes after a short outro, then resolves.
    ///
    /// The caller awaits this before showing the main window.
    /// </summary>
    public async Task CloseAnimatedAsync()
    {
        // When hidden or with motion off, the window closes without the outro.
        if (IsVisible && Motion.Enabled)
        {
            TimeSpan outgoing = TimeSpan.FromMilliseconds(160);
            Motion.Animate(this, OpacityProperty, 0, outgoing, Motion.EaseIn);
            Motion.Animate(CardScale, ScaleTransform.ScaleXProperty, 0.97, outgoing, Motion.EaseIn);
            Motion.Animate(CardScale, ScaleTransform.ScaleYProperty, 0.97, outgoing, Motion.EaseIn);
            await Task.Delay(outgoing);
        }

        // Close raises Closing, which sets Quit. The result is only unaffected if RunAsync has
        // already returned.
        Close();
    }

    private void OnUpdatesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(UpdateService.State) or nameof(UpdateService.DownloadProgress))
        {
            // Queued onto the window's dispatcher, so the updater may raise the event from any
            // thread.
            Dispatcher.BeginInvoke(UpdateView);
        }
    }

    /// <summary>
    /// Keeps the line in step with what the updater is doing.
    /// </summary>
    private void UpdateView()
    {
        // Once a decision exists, the window is on its way out and its text is left alone.
        if (_decision.Task.IsCompleted)
        {
            return;
        }

        // States not listed here leave the current text as it is.
        switch (_updates.State)
        {
            case UpdateState.Checking:
                SetStatus("Checking for updates…", detail: null, progress: null, busy: true);
                break;

            case UpdateState.Downloading:
                SetStatus($"Downloading RPFView {_updates.AvailableVersion}…", "RPFView starts as soon as it is installed.", _updates.DownloadProgress);
                break;

            case UpdateState.Failed:
                SetStatus("Could not check for updates.", "Starting RPFView; it checks again later.", progress: null);
                break;
        }
    }

    /// <summary>
    /// The one place the window's content moves.
    /// </summary>
    private void SetStatus(string status, string? detail, int? progress, bool busy = false)
    {
        SetText(StatusText, status);
        // A null detail becomes empty, so SetText clears the line without animating it in.
        SetText(DetailText, detail ?? string.Empty);

        SetBar(progress, busy);

        if (progress.HasValue)
        {
            PercentText.Text = $"{progress.Value}%";
        }

        // The percentage fades out when there is no number, but its last text stays in place.
        Motion.Animate(PercentText, OpacityProperty, progress is null ? 0 : 1, TimeSpan.FromMilliseconds(200), Motion.EaseOut);
    }

    private void PlayEntrance()
    {
        if (!Motion.Enabled)
        {
            return;
        }

        Opacity = 0;
        CardScale.ScaleX = CardScale.ScaleY = 0.94;
        Motion.Animate(this, OpacityProperty, to: 1, TimeSpan.FromMilliseconds(220), Motion.EaseOut);
        Motion.Animate(CardScale, ScaleTransform.ScaleXProperty, to: 1, TimeSpan.FromMilliseconds(450), Motion.EaseOut);
        Motion.Animate(CardScale, ScaleTransform.ScaleYProperty, to: 1, TimeSpan.FromMilliseconds(450), Motion.EaseOut);

        // Staggers the three rows at 60, 130 and 200 ms.
        int delayMs = 60;
        foreach (FrameworkElement element in new FrameworkElement[] { Header, StatusRow, Footer })
        {
            Motion.Rise(element, distance: 12, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(delayMs));
            delayMs += 70;
        }
    }

    /// <summary>
    /// Sets the line and lifts it in, but only when it actually changed, so it is not restarted
    /// by every progress tick.
    /// </summary>
    private void SetText(TextBlock block, string text)
    {
        if (block.Text == text)
        {
            return;
        }

        block.Text = text;

        // Clearing a line does not rise it in.
        if (text.Length > 0)
        {
            Motion.Rise(block, distance: 6, TimeSpan.FromMilliseconds(280));
        }
    }

    /// <param name="progress">Null for the indeterminate segment; 0-100 otherwise.</param>
    /// <param name="busy">Whether to run the indeterminate segment at all.</param>
    private void SetBar(int? progress, bool busy)
    {
        TimeSpan quick = TimeSpan.FromMilliseconds(250);

        // The grey track is only shown while there is a number or a running segment on it.
        Motion.Animate(Track, OpacityProperty, progress is null && !busy ? 0 : 1, quick, Motion.EaseOut);

        if (progress is { } value)
        {
            // Deliberately slow, so the bar trails the number rather than jumping with it.
            Motion.Animate(Fill, OpacityProperty, 1, quick, Motion.EaseOut);
            // Grows from the left edge. For example, 45 gives 0.45, and anything above 100 or
            // below 0 is held to 1 or 0.
            Motion.Animate(FillScale, ScaleTransform.ScaleXProperty, System.Math.Clamp(value / 100.0, 0, 1), TimeSpan.FromMilliseconds(500), Motion.EaseOut);
        }
        else
        {
            Motion.Animate(Fill, OpacityProperty, 0, quick, Motion.EaseOut);
        }

        // The indeterminate segment is only wanted while we have no number to show.
        SetBusy(progress is null && busy);
    }

    private void SetBusy(bool busy)
    {
        // Skipped when nothing changed, so repeated busy calls do not restart the travelling
        // animation.
        if (busy == _busy)
        {
            return;
        }

        _busy = busy;

        Motion.Animate(Segment, OpacityProperty, busy ? 1 : 0, TimeSpan.FromMilliseconds(250), Motion.EaseOut);

        if (!busy)
        {
            return;
        }

        // ActualWidth is zero before the window has been measured.
        if (Track.ActualWidth <= 0)
        {
            // Forces a measure, so the segment is sized from the real track width.
            UpdateLayout();
        }

        // With the 386 fallback the segment is 386 * 0.35 = 135.1, which matches the 135 width set
        // in the markup.
        double width = Track.ActualWidth > 0 ? Track.ActualWidth : 386;
        Segment.Width = width * 0.35;

        // The segment runs from fully off the left edge to fully off the right; the track clips
        // whatever is outside it.
        DoubleAnimation travel =
            new(-Segment.Width, width, TimeSpan.FromSeconds(1.5))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = Motion.EaseInOut,
            };
        SegmentOffset.BeginAnimation(TranslateTransform.XProperty, travel);
    }

    /// <summary>
    /// Swaps the spinner for a check.
    /// </summary>
    private void ShowDone()
    {
        TimeSpan duration = TimeSpan.FromMilliseconds(220);
        Motion.Animate(Spinner, OpacityProperty, 0, duration, Motion.EaseOut);
        Motion.Animate(Done, OpacityProperty, 1, duration, Motion.EaseOut);

        Motion.Animate(DoneScale, ScaleTransform.ScaleXProperty, 1, TimeSpan.FromMilliseconds(380), Motion.Pop);
        Motion.Animate(DoneScale, ScaleTransform.ScaleYProperty, 1, TimeSpan.FromMilliseconds(380), Motion.Pop);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // TrySetResult, because Closing can fire after a result is already set, and setting it
        // twice would throw.
        _decision.TrySetResult(StartupDecision.Quit);
    }
}
