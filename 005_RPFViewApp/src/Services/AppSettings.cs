using System.Text.Json.Serialization;

namespace RPFView.App.Services;

/// <summary>
/// Everything kept in settings.json. Defaults are the values of a first run; <see cref="Normalize"/>
/// repairs what a hand-edited or older file may lack.
/// </summary>
public sealed class AppSettings
{
    /// <summary>How many archives the recent list keeps.</summary>
    public const int MaxRecentArchives = 10;

    /// <summary>The game picked in the game picker; null until one was chosen.</summary>
    public GameEdition? SelectedGame { get; set; }

    [JsonIgnore] public GameEdition ActiveGame => SelectedGame ?? GameEdition.GtaVLegacy;

    /// <summary>The GTA V Legacy folder (older versions kept only this one).</summary>
    public string? GameFolder { get; set; }
    public string? EnhancedGameFolder { get; set; }
    public string? Rdr2GameFolder { get; set; }
    public string? Gta4GameFolder { get; set; }

    /// <summary>The folder of <see cref="ActiveGame"/>.</summary>
    [JsonIgnore]
    public string? ActiveGameFolder
    {
        get => ActiveGame switch
        {
            GameEdition.GtaVEnhanced => EnhancedGameFolder,
            GameEdition.RedDeadRedemption2 => Rdr2GameFolder,
            GameEdition.GtaIV => Gta4GameFolder,
            _ => GameFolder,
        };
        set
        {
            switch (ActiveGame)
            {
                case GameEdition.GtaVEnhanced: EnhancedGameFolder = value; break;
                case GameEdition.RedDeadRedemption2: Rdr2GameFolder = value; break;
                case GameEdition.GtaIV: Gta4GameFolder = value; break;
                default: GameFolder = value; break;
            }
        }
    }

    public string? KeyFolderOverride { get; set; }
    public AppTheme Theme { get; set; }
    public bool CreateBackupOnSave { get; set; }
    public bool BuildIndexOnStartup { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    public bool OfferModsCopy { get; set; } = true;
    public TextureExportFormat TextureExportFormat { get; set; }
    public ModelExportFormat ModelExportFormat { get; set; }
    public bool ExportMetaAsXml { get; set; } = true;

    /// <summary>Null until the user chose one; the installed channel applies then.</summary>
    public UpdateChannel? UpdateChannel { get; set; }
    public bool SendCrashReports { get; set; }
    public bool SendUsageStatistics { get; set; }
    public string? InstallationId { get; set; }
    public string? LastRunVersion { get; set; }
    public string? PendingInstallEvent { get; set; }
    public bool FirstRunCompleted { get; set; }
    public bool OnboardingFinished { get; set; }
    public bool GuideTipsPending { get; set; }
    public bool FeedbackNoticeDone { get; set; }
    public bool RatePromptShown { get; set; }
    public int LaunchCount { get; set; }
    public int SuccessfulActions { get; set; }
    public bool LargeIconView { get; set; }
    public bool ShowPreviewPane { get; set; } = true;
    public string? LastArchiveFolder { get; set; }
    public string? LastExportFolder { get; set; }
    public string? LastImportFolder { get; set; }

    /// <summary>Most recent first.</summary>
    public List<string> RecentArchives { get; set; } = [];
    public List<FavoriteLocation> Favorites { get; set; } = [];
    public List<FavoriteFolder> FavoriteFolders { get; set; } = [];
    public int OptimizeMaxSize { get; set; } = 1024;
    public bool OptimizeKeepOriginals { get; set; }

    /// <summary>The 3D view's starting angle; null for the built-in one.</summary>
    public ModelViewAngle? ModelDefaultView { get; set; }

    /// <summary>Puts an archive at the top of the recent list.</summary>
    public void AddRecentArchive(string path)
    {
        RecentArchives.RemoveAll(p => VirtualPaths.AreEqual(p, path));
        RecentArchives.Insert(0, path);
        if (RecentArchives.Count > MaxRecentArchives)
            RecentArchives.RemoveRange(MaxRecentArchives, RecentArchives.Count - MaxRecentArchives);
    }

    /// <summary>Replaces missing lists and drops blank, repeated and surplus recent archives.</summary>
    public void Normalize()
    {
        // A JSON null gives null lists, which every caller would otherwise have to check.
        Favorites ??= [];
        FavoriteFolders ??= [];
        var recent = (RecentArchives ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        RecentArchives = [];
        // Added oldest first, so the newest copy of a repeated path wins.
        for (var i = recent.Count - 1; i >= 0; i--)
            AddRecentArchive(recent[i]);
    }
}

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
