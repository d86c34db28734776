namespace RPFView.App.Services;

/// <summary>
/// A tool panel that owns edits which the whole-file save path cannot reach, such as the layered
/// texture viewer. The panel raises an event whenever its unsaved state changes.
/// </summary>
public interface IUnsavedEditsSource
{
    /// <summary>Whether the viewed texture has changes the viewer has not written back yet.</summary>
    bool HasUnsavedEdits { get; }

    /// <summary>Fires when <see cref="HasUnsavedEdits"/> changes.</summary>
    event EventHandler? UnsavedEditsChanged;

    /// <summary>
    /// Whether the viewer is in the act of replacing its texture on disk. A source that cannot tell
    /// reports <c>false</c>.
    /// </summary>
    public bool IsSaving => false;
}
