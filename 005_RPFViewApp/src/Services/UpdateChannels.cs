namespace RPFView.App.Services;

/// <summary>The names of the update channels: shown to the user, and the feed names of the update packages.</summary>
public static class UpdateChannels
{
    private const string StableId = "stable";
    private const string ExperimentalId = "experimental";

    public static string DisplayName(UpdateChannel channel) =>
        channel == UpdateChannel.Experimental ? "Experimental" : "Stable";

    /// <summary>The channel name the update packages are published under.</summary>
    public static string Id(UpdateChannel channel) =>
        channel == UpdateChannel.Experimental ? ExperimentalId : StableId;

    /// <summary>The channel of a feed name, ignoring case; null for an unknown or missing name.</summary>
    public static UpdateChannel? FromId(string? id) =>
        string.Equals(id, StableId, StringComparison.OrdinalIgnoreCase) ? UpdateChannel.Stable
        : string.Equals(id, ExperimentalId, StringComparison.OrdinalIgnoreCase) ? UpdateChannel.Experimental
        : null;
}
