namespace RPFView.App.Viewers.Studio;

/// <summary>
/// One slot in a combo bound by index. Every combo in this viewer carries one of these.
/// </summary>
internal sealed record StudioOption(int Index, string Label, string? ToolTip = null)
{
    /// <summary>
    /// Combos without an item template show the label.
    /// </summary>
    public override string ToString() => Label;
}
