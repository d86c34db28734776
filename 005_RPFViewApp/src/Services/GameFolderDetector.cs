using RPFView.Meta;

namespace RPFView.App.Services;

/// <summary>A gta folder candidate before it's committed to a definition.</summary>
public sealed record GameFolderCandidate(string Folder, string Source, GameFolderCheck Check)
{
    /// <summary>
    /// Validity comes only from the check, so a valid candidate may still lack archives.
    /// </summary>
    public bool IsValid => Check.IsValid;

    /// <summary>true when the folder holds actual game archives.</summary>
    public bool HasArchives { get; init; }

    /// <summary>
    /// The "(no archives)" suffix appears only on valid folders, since invalid ones already show
    /// why in their status.
    /// </summary>
    public override string ToString() => $"{Folder} [{Source}] {Check.Status}{(IsValid && !HasArchives ? " (no archives)" : "")}";
}

/// <summary>the evidence-scan result: every candidate found (in priority order), the ones that pass, and raw probe notes.</summary>
public sealed record GameFolderDetection(IReadOnlyList<GameFolderCandidate> Candidates, IReadOnlyList<string> Notes)
{
    /// <summary>valid candidates first - the ones that hold actual game archives - then the rest, so a saves-only leftover never outranks the live install.</summary>
    public IReadOnlyList<GameFolderCandidate> ValidCandidates =>
        Candidates.Where(c => c.IsValid).OrderByDescending(c => c.HasArchives).ToList();

    /// <summary>
    /// Because OrderByDescending is stable, scan priority still holds inside each group. So the
    /// first valid folder with archives wins over an earlier-listed valid one without.
    /// </summary>
    public GameFolderCandidate? FirstValid => ValidCandidates.FirstOrDefault();
    /// <summary>
    /// This searches every candidate, not just valid ones, and returns the first other-edition hit
    /// in scan order.
    /// </summary>
    public GameFolderCandidate? FirstOtherEdition => Candidates.FirstOrDefault(c => c.Check.Status == GameFolderStatus.OtherEdition);
}

/// <summary>what to look for. leave answers null/default; the scan fills them in.</summary>
public sealed class GameFolderDetectionOptions
{
    public GameEdition Edition { get; init; }
    public IReadOnlyList<string>? SteamRoots { get; init; }
    public string? EpicManifestsFolder { get; init; }
    public string? EpicLauncherInstalledFile { get; init; }
    public IReadOnlyList<string>? DriveRoots { get; init; }
    public bool UseRegistry { get; init; } = true;
    public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(4);

    /// <summary>test seam: replaces the drive scan (which is the only part that can ever hang on a USB drive). returns (folder, source) pairs; may be slow, it runs off-ui.</summary>
    internal Func<string, List<(string folder, string source)>>? DriveProbeOverride { get; init; }
    /// <summary>test seam: replaces the structural folder check used by folder-name probes.</summary>
    internal Func<string, bool>? FolderCheckOverride { get; init; }
}

/// <summary>the game-folder question answered: whether to look, why a folder won't do, and the folder to suggest.</summary>
public sealed record GameFolderResolution(GameFolderCheck Check, string? SuggestedFolder, string Message)
{
    /// <summary>true when the prompt fired from a typed pick and the scan found nothing near it.</summary>
    public bool NearbySearchSkipped { get; init; }
}

/// <summary>one row of the epic launcher's per-user installed index.</summary>
public sealed record EpicInstallEntry(string DisplayName, string AppName, string InstallLocation, string LaunchExecutable)
{
    /// <summary>heuristic gta v match on every column - AppName alone isn't enough, it's the same id for gta on both editions.</summary>
    public bool LooksLikeGta =>
        Contains(DisplayName, "Grand Theft Auto V") || Contains(DisplayName, "GTA V") || Contains(DisplayName, "GTAV") ||
        Contains(LaunchExecutable, "GTA5") || Contains(LaunchExecutable, "PlayGTAV") || Contains(LaunchExecutable, "GTAVLauncher") ||
        Contains(InstallLocation, "GTAV") || Contains(InstallLocation, "Grand Theft Auto V");
    /// <summary>
    /// A null column gives null from ?. and then fails == true, so it counts as no match instead of
    /// throwing.
    /// </summary>
    private static bool Contains(string s, string what) => s?.Contains(what, StringComparison.OrdinalIgnoreCase) == true;
}
