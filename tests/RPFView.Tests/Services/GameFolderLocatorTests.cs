/*
 * Checks GameFolderLocator on fake game folders made under a temporary directory. Validate
 * classifies a typed path for one game edition, and AutoDetect follows a Steam library layout to
 * an install. The Folder helper creates a directory, optionally writes a stub executable into it,
 * and returns the path without a trailing separator, which is the form Validate reports back.
 */
using RPFView.App.Services;

namespace RPFView.Tests.Services;

public sealed class GameFolderLocatorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-games-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Folder(string relative, string? executable = null)
    {
        string folder = Directory.CreateDirectory(Path.Combine(_dir, relative)).FullName;
        if (executable is not null) File.WriteAllBytes(Path.Combine(folder, executable), [0x4D, 0x5A]);
        // Trimming matches the normalised folder that Validate returns, which the test compares
        // with Assert.Equal.
        return Path.TrimEndingDirectorySeparator(folder);
    }

    [Fact]
    public void Validate_AcceptsTheGamesFolderAndRefusesOthers()
    {
        string game = Folder("GTAV", "GTA5.exe");

        // The input is padded with spaces, quoted and ends in a separator, yet Validate accepts it
        // and reports the bare folder path.
        GameFolderCheck check = GameFolderLocator.Validate(" \"" + game + Path.DirectorySeparatorChar + "\" ", GameEdition.GtaVLegacy);
        Assert.True(check.IsValid);
        Assert.Equal(game, check.Folder);
        Assert.Equal(Path.Combine(game, "GTA5.exe"), GameFolderLocator.GameExecutableIn(game));
        // The same folder is judged per edition: GTA5.exe satisfies the legacy edition, so
        // checking it for the enhanced edition gives OtherEdition rather than MissingExecutable.
        Assert.Equal(GameFolderStatus.OtherEdition, GameFolderLocator.Validate(game, GameEdition.GtaVEnhanced).Status);
        Assert.Equal(GameFolderStatus.MissingExecutable, GameFolderLocator.Validate(Folder("empty"), GameEdition.RedDeadRedemption2).Status);
        Assert.Equal(GameFolderStatus.NotFound, GameFolderLocator.Validate(Path.Combine(_dir, "missing"), GameEdition.GtaVLegacy).Status);
        // Whitespace-only input is reported as Empty, distinct from NotFound for a path that does
        // not exist.
        Assert.Equal(GameFolderStatus.Empty, GameFolderLocator.Validate("  ", GameEdition.GtaVLegacy).Status);
    }

    [Fact]
    public void AutoDetect_FindsTheGameInASteamLibrary()
    {
        string steam = Folder("steam");
        string library = Folder("library");
        Folder(Path.Combine("steam", "steamapps"));
        // A minimal libraryfolders.vdf in the Steam root points at a second library folder, where
        // the game is installed.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
        string game = Folder(Path.Combine("library", "steamapps", "common", "RDR2"), "RDR2.exe");
        // The app manifest names installdir RDR2, matching the folder created under
        // steamapps\common in that library.
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_1174180.acf"), "\"AppState\"\n{\n\t\"installdir\"\t\t\"RDR2\"\n}\n");

        // Registry, Epic files and drive roots are disabled or pointed at missing paths, so only
        // the Steam route can produce the result.
        string? found = GameFolderLocator.AutoDetect(new GameFolderDetectionOptions
        {
            Edition = GameEdition.RedDeadRedemption2,
            SteamRoots = [steam],
            UseRegistry = false,
            EpicManifestsFolder = Path.Combine(_dir, "no-epic"),
            EpicLauncherInstalledFile = Path.Combine(_dir, "no-epic.dat"),
            DriveRoots = [],
        });

        Assert.Equal(game, found);
    }
}
