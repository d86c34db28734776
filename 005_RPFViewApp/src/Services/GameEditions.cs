namespace RPFView.App.Services;

/// <summary>What RPFView knows about each supported game.</summary>
public static class GameEditions
{
    /// <summary>The shared note for a game that could not have been tested reliably.</summary>
    public const string BetaNote = "Beta: support for this game is new and not final yet. Some files may not show correctly, and its textures cannot be edited yet.";

    /// <summary>The note for Red Dead Redemption 2, whose archives cannot be edited yet.</summary>
    public const string Rdr2BetaNote = "Beta: you can browse and export Red Dead Redemption 2 files, view its textures and models, read its map and data files as XML and make images of its clothing. Archives cannot be edited, and many files only have a number instead of a name.";

    /// <summary>The note for GTA IV, which can now be browsed, edited and exported, but whose models and animations are not finished.</summary>
    public const string Gta4BetaNote = "Beta: you can browse, edit and export GTA IV archives, view and edit its textures and view its models. Models cannot be opened in Drawable Studio, and animations are not shown yet.";

    /// <summary>Whether RPFView can work with a game at all.</summary>
    public static bool IsSupported(GameEdition game) => game is GameEdition.GtaVLegacy or GameEdition.GtaVEnhanced or GameEdition.RedDeadRedemption2 or GameEdition.GtaIV;

    /// <summary>Whether a game is still only a Beta, so the window should say that.</summary>
    public static bool IsBeta(GameEdition game) => game is GameEdition.GtaVEnhanced or GameEdition.RedDeadRedemption2 or GameEdition.GtaIV;

    /// <summary>Whether the game is Red Dead Redemption 2.</summary>
    public static bool IsRdr2(GameEdition game) => game is GameEdition.RedDeadRedemption2;

    /// <summary>Whether the game is GTA IV.</summary>
    public static bool IsGta4(GameEdition game) => game is GameEdition.GtaIV;

    /// <summary>Whether the game is one of the GTA V games.</summary>
    public static bool IsGtaV(GameEdition game) => game is GameEdition.GtaVLegacy or GameEdition.GtaVEnhanced;

    /// <summary>The note that goes with a not-yet-finished game.</summary>
    public static string BetaNoteOf(GameEdition game) => game switch
    {
        GameEdition.RedDeadRedemption2 => Rdr2BetaNote,
        GameEdition.GtaIV => Gta4BetaNote,
        _ => BetaNote,
    };

    /// <summary>The name to show for a game.</summary>
    public static string DisplayName(GameEdition game) => game switch
    {
        GameEdition.GtaVLegacy => "GTA V Legacy",
        GameEdition.GtaVEnhanced => "GTA V Enhanced",
        GameEdition.RedDeadRedemption2 => "Red Dead Redemption 2",
        GameEdition.GtaIV => "GTA IV",
        _ => game.ToString(),
    };

    /// <summary>Every game, in a fixed order.</summary>
    public static IReadOnlyList<GameEdition> All { get; } = [GameEdition.GtaVLegacy, GameEdition.GtaVEnhanced, GameEdition.RedDeadRedemption2, GameEdition.GtaIV];
}
