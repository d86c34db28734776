using System.Text.Json.Serialization;

namespace RPFView.App.Services;

/// <summary>
/// Yaw and pitch are stored as plain numbers with no range enforced here.
/// </summary>
public sealed class ModelViewAngle
{
    public double Yaw { get; set; }
    public double Pitch { get; set; }
}

public sealed class FavoriteLocation
{
    /// <summary>
    /// Serialized by enum name rather than number, so renaming a GameEdition member breaks saved
    /// favourites.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<GameEdition>))] public GameEdition Game { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Null means the location sits outside any favourite folder.
    /// </summary>
    public string? Folder { get; set; }
}

public sealed class FavoriteFolder
{
    [JsonConverter(typeof(JsonStringEnumConverter<GameEdition>))] public GameEdition Game { get; set; }
    public string Name { get; set; } = "";
}
