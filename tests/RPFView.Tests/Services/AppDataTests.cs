/*
 * Checks SettingsService's save and load round trip, how it repairs null lists and handles
 * unreadable JSON, and AppLog's log files, crash files and forwarding hook, each against a
 * temporary folder.
 */
using RPFView.App.Services;

namespace RPFView.Tests.Services;

public sealed class AppDataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Settings_AreSavedAndLoadedBack()
    {
        string file = Path.Combine(_dir, "data", "settings.json");
        var settings = new SettingsService(file);
        Assert.False(settings.FileExisted);
        // Recent archives are kept newest first with duplicates that differ only in case dropped,
        // so /b, /a, /B leaves /B and /a.
        settings.Current.SelectedGame = GameEdition.RedDeadRedemption2;
        settings.Current.ActiveGameFolder = "/games/rdr2";
        settings.Current.KeyFolderOverride = "/keys";
        settings.Current.AddRecentArchive("/b.rpf");
        settings.Current.AddRecentArchive("/a.rpf");
        settings.Current.AddRecentArchive("/B.rpf");

        Assert.True(settings.Save());
        AppSettings loaded = new SettingsService(file).Load();

        // The active folder is stored for the selected game, so it loads as Rdr2GameFolder while
        // GameFolder stays null; BuildIndexOnStartup keeps its default of true.
        Assert.Equal(GameEdition.RedDeadRedemption2, loaded.ActiveGame);
        Assert.Equal(("/games/rdr2", null), (loaded.Rdr2GameFolder, loaded.GameFolder));
        Assert.Equal("/keys", loaded.KeyFolderOverride);
        Assert.Equal(["/B.rpf", "/a.rpf"], loaded.RecentArchives);
        Assert.True(loaded.BuildIndexOnStartup);
    }

    [Fact]
    public void Settings_LoadRepairsMissingListsAndKeepsAnUnreadableFileAside()
    {
        string file = Path.Combine(_dir, "settings.json");
        File.WriteAllText(file, "{ \"RecentArchives\": null, \"Favorites\": null, \"ConfirmDelete\": false }");
        AppSettings repaired = new SettingsService(file).Load();
        // Null lists load as empty lists, while the false ConfirmDelete is kept.
        Assert.Equal((0, 0, false), (repaired.RecentArchives.Count, repaired.Favorites.Count, repaired.ConfirmDelete));

        File.WriteAllText(file, "{ not json");
        var settings = new SettingsService(file);
        // Invalid JSON loads the defaults, where ConfirmDelete is true, and the bad file's text is
        // kept beside it with a .bad suffix.
        Assert.True(settings.Load().ConfirmDelete);
        Assert.True(settings.FileExisted);
        Assert.Equal("{ not json", File.ReadAllText(file + ".bad"));
    }

    [Fact]
    public void AppLog_WritesLinesAndCrashFilesAndForwardsThem()
    {
        string marker = Guid.NewGuid().ToString("N");
        AppLogLevel? forwarded = null;
        // The marker picks this test's messages out of a shared log; Forward is static, so the
        // finally block resets it for other tests.
        AppLog.Forward = (level, message, _) => { if (message.Contains(marker)) forwarded = level; };
        string crash;
        try
        {
            AppLog.Warn("test " + marker, new InvalidOperationException("boom " + marker));
            crash = AppLog.Crash("test", new InvalidOperationException("crash " + marker));
        }
        finally
        {
            AppLog.Forward = null;
        }

        // The test data folder stands in for the user's (TestDataFolder).
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, AppLog.Folder);
        string log = Directory.GetFiles(AppLog.Folder, "log-*.txt").Select(File.ReadAllText).Single(t => t.Contains(marker));
        Assert.Contains("WARNING test " + marker, log);
        Assert.Contains("boom " + marker, log);
        Assert.Contains("crash " + marker, File.ReadAllText(crash));
        Assert.Equal(AppLogLevel.Warning, forwarded);
        // The crash file is removed, while the log file stays in the shared folder.
        File.Delete(crash);
    }
}
