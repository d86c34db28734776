namespace RPFView.App.Services;

/// <summary>Looks for a game's executable in the places it is usually installed.</summary>
public static class GameExecutableFinder
{
    /// <summary>Returns the path of the game's executable, or null when it could not be found.</summary>
    /// <param name="game">The game to look for.</param>
    /// <param name="legacyFolder">The folder chosen for GTA V Legacy, which is tried first.</param>
    public static string? Find(GameEdition game, string? legacyFolder)
    {
        // Any failure while probing folders or the registry is logged and turned into null, so a
        // broken Steam or registry entry never stops the app; only out-of-memory still propagates.
        try
        {
            GameInstallInfo info = Info(game);

            // Candidates is lazy, so folders and registry values are only read until the first
            // existing executable is found. For GTA IV the executable holds a subfolder, so a
            // Steam folder ending in Grand Theft Auto IV yields Grand Theft Auto
            // IV\GTAIV\GTAIV.exe.
            return Candidates(game, info, legacyFolder).Select(folder => Path.Combine(folder, info.Executable)).FirstOrDefault(File.Exists);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AppLog.Warn($"The executable of {game} could not be looked up.", error);
            return null;
        }
    }

    /// <summary>The folders worth looking in, in the order they are tried.</summary>
    private static IEnumerable<string> Candidates(GameEdition game, GameInstallInfo info, string? legacyFolder)
    {
        // The user's own choice is tried first, and only for Legacy; a blank or whitespace folder
        // is skipped.
        if (game is GameEdition.GtaVLegacy && !string.IsNullOrWhiteSpace(legacyFolder))
        {
            yield return legacyFolder!;
        }

        foreach (string steamRoot in GameFolderLocator.FindSteamRoots())
        {
            foreach (string library in GameFolderLocator.FindSteamLibraries(steamRoot))
            {
                yield return GameFolderLocator.SteamInstallFolder(Path.Combine(library, "steamapps"), info.SteamAppId, info.SteamFolder);
            }
        }

        // The WOW6432Node key is read before the plain one, and each key is tried with three value
        // names in turn.
        foreach (string key in new[] { $@"SOFTWARE\WOW6432Node\Rockstar Games\{info.RockstarKey}", $@"SOFTWARE\Rockstar Games\{info.RockstarKey}" })
        {
            foreach (string valueName in new[] { "InstallFolder", "InstallFolderSteam", "InstallFolderEpic" })
            {
                // Stored paths may carry surrounding spaces or quotes, which are stripped before
                // use.
                string? folder = GameFolderLocator.ReadRegistryString(Microsoft.Win32.RegistryHive.LocalMachine, key, valueName)?.Trim().Trim('"');

                if (!string.IsNullOrWhiteSpace(folder))
                {
                    yield return folder;
                }
            }
        }

        // The Epic default is always yielded last, even if nothing else matched, and relies on the
        // existence check in Find.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Epic Games", info.EpicFolder);
    }

    /// <summary>
    /// Any game not listed, including GTA V Legacy, falls back to the GTA5.exe entry.
    /// </summary>
    private static GameInstallInfo Info(GameEdition game) => game switch
    {
        GameEdition.GtaVEnhanced => new("GTA5_Enhanced.exe", "3240220", "Grand Theft Auto V Enhanced", "GTA V Enhanced", "GTAV Enhanced"),
        GameEdition.RedDeadRedemption2 => new("RDR2.exe", "1174180", "Red Dead Redemption 2", "Red Dead Redemption 2", "RedDeadRedemption2"),
        GameEdition.GtaIV => new(@"GTAIV\GTAIV.exe", "12210", "Grand Theft Auto IV", "Grand Theft Auto IV", "GTAIV"),
        _ => new("GTA5.exe", "271590", "Grand Theft Auto V", "Grand Theft Auto V", "GTAV"),
    };

    private sealed record GameInstallInfo(string Executable, string SteamAppId, string SteamFolder, string RockstarKey, string EpicFolder);
}
