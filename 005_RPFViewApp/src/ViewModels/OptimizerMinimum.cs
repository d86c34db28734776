namespace RPFView.App.ViewModels;

/// <summary>A choice in the screen's minimum-size picker.</summary>
public sealed record OptimizerMinimum(int MiB, string Label)
{
    /// <summary>
    /// Returns the label so the picker shows it as the item text.
    /// </summary>
    public override string ToString() => Label;
}
