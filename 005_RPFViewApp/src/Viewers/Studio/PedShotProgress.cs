/*
 * Immutable progress snapshot: items done out of the total, plus a current label.
 */
namespace RPFView.App.Viewers.Studio;

internal sealed record PedShotProgress(int Done, int Total, string Current);
