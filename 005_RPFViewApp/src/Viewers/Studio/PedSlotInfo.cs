namespace RPFView.App.Viewers.Studio;

internal sealed record PedSlotInfo(string Key, int Order, string DisplayName, string Description)
{
    public string Title => DisplayName + " (" + Key + ")";

    /// <summary>
    /// Orders of 100 and up are props; Order 103 gives prop id 3.
    /// </summary>
    public bool IsProp => Order >= 100;

    /// <summary>Game component id for components, prop id for props.</summary>
    public int GameId => IsProp ? Order - 100 : Order;
}
