/*
 * Keeps a persistent count of successful actions in the settings, saving after each increment and
 * raising Changed. Initialize must run first; before it, Succeeded does nothing and Count reads
 * zero. The settings and UI context share one lock, Gate.
 */
using System;
using RPFView.Core;
using System.Threading;

namespace RPFView.App.Services;

/// <summary>Counts the user's successful actions. Success-only — failed attempts never count.</summary>
public static class UserMilestones
{
    public static event EventHandler? Changed;
    private static readonly object Gate = new();
    private static SettingsService? _settings;
    private static SynchronizationContext? _context;

    public static void Initialize(SettingsService settings, SynchronizationContext uiContext)
    {
        lock (Gate) { _settings = settings; _context = uiContext; }
    }

    public static int Count { get { lock (Gate) return _settings?.Current.SuccessfulActions ?? 0; } }

    public static void Succeeded()
    {
        SynchronizationContext? context;
        lock (Gate)
        {
            if (_settings is null) return;
            // Stops at int.MaxValue rather than wrapping to a negative count; the save still runs.
            if (_settings.Current.SuccessfulActions < int.MaxValue) _settings.Current.SuccessfulActions++;
            _settings.Save();
            // Copied under the lock so handlers run after Gate is released, not while it is held.
            context = _context;
        }
        try
        {
            // This may be called off the UI thread, so handlers are marshalled to the UI context.
            if (context is null || SynchronizationContext.Current == context) Changed?.Invoke(null, EventArgs.Empty);
            else context.Post(_ => Changed?.Invoke(null, EventArgs.Empty), null);
        }
        catch (Exception handlerError) { AppLog.Warn("A milestone handler failed.", handlerError); }
    }
}
