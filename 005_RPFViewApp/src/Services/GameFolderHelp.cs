/*
 * Builds, for each game, a fixed list of help lines telling the user which folder to pick and
 * where Steam, Epic Games or the Rockstar Games Launcher usually put it. The first line always
 * names the executable through GameFolderLocator.ExecutableOf, and the two GTA V editions each
 * point to the other as a separate game. Any edition not matched explicitly gets the GTA V Legacy
 * text from the default arm. GTA IV has no Epic Games line.
 */
namespace RPFView.App.Services;

/// <summary>Explains, per game, where its folder is and how to find it.</summary>
public static class GameFolderHelp
{
    /// <summary>
    /// Shared Steam step; each game appends its usual path, and GTA IV also adds "Then open GTAIV"
    /// because its executable sits one folder deeper.
    /// </summary>
    private const string SteamHint = "Steam: right-click the game in your library, then Manage → Browse local files.";
    /// <summary>
    /// Shared launcher step; most games put a usual path before it, but GTA V Enhanced shows it on
    /// its own.
    /// </summary>
    private const string RockstarHint = "In the launcher, open Settings, then the game under My installed games: it shows the game's folder.";

    /// <summary>The lines to show, in the order they should be read.</summary>
    public static IReadOnlyList<string> For(GameEdition game) => game switch
    {
        GameEdition.GtaVEnhanced =>
        [
            $"Pick the folder that contains {GameFolderLocator.ExecutableOf(game)}. GTA V Legacy is a separate game, with GTA5.exe: if that is the one you have, choose GTA V Legacy instead (File → Switch game).",
            SteamHint + " Usually …\\steamapps\\common\\Grand Theft Auto V Enhanced.",
            @"Epic Games: usually C:\Program Files\Epic Games\GTAV Enhanced.",
            "Rockstar Games Launcher: " + RockstarHint,
        ],
        GameEdition.RedDeadRedemption2 =>
        [
            $"Pick the folder that contains {GameFolderLocator.ExecutableOf(game)}.",
            SteamHint + " Usually …\\steamapps\\common\\Red Dead Redemption 2.",
            @"Epic Games: usually C:\Program Files\Epic Games\RedDeadRedemption2.",
            "Rockstar Games Launcher: usually C:\\Program Files\\Rockstar Games\\Red Dead Redemption 2. " + RockstarHint,
        ],
        GameEdition.GtaIV =>
        [
            $"Pick the folder that contains {GameFolderLocator.ExecutableOf(game)}. On Steam that is the GTAIV folder inside Grand Theft Auto IV.",
            SteamHint + " Then open GTAIV. Usually C:\\Program Files (x86)\\Steam\\steamapps\\common\\Grand Theft Auto IV\\GTAIV.",
            "Rockstar Games Launcher: usually C:\\Program Files (x86)\\Rockstar Games\\Grand Theft Auto IV. " + RockstarHint,
        ],
        _ =>
        [
            $"Pick the folder that contains {GameFolderLocator.ExecutableOf(game)}. GTA V Enhanced is a separate game, with GTA5_Enhanced.exe: if that is the one you have, choose GTA V Enhanced instead (File → Switch game).",
            SteamHint + " Usually …\\steamapps\\common\\Grand Theft Auto V.",
            @"Epic Games: usually C:\Program Files\Epic Games\GTAV.",
            "Rockstar Games Launcher: usually C:\\Program Files\\Rockstar Games\\Grand Theft Auto V. " + RockstarHint,
        ],
    };
}
