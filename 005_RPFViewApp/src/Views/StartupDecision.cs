using System.Windows;

namespace RPFView.App.Views;

/// <summary>What the pre-startup dialog decided: <see cref="Launch"/> continues into the normal open and main-window flow, <see cref="Restart"/> +
/// <see cref="Quit"/> shut down. The caller shuts the WPF app down only for the non-launch results.</summary>
public enum StartupDecision
{
    /// <summary>
    /// Zero member, so an unassigned decision means Launch, not shutdown.
    /// </summary>
    Launch,
    Restart,
    Quit
}
