namespace RPFView.App.Viewers.Studio;

/// <summary>One pack as read from the list: its name, its order, its minor order and its
/// position in the list.</summary>
internal sealed record DlcPackInfo(string Name, int Order, int MinorOrder, int ListPosition)
{
    /// <summary>False when the pack has no position in the list.</summary>
    public bool IsListed => ListPosition >= 0;
}
