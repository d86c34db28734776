using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using RPFView.Core.Crypto;

namespace RPFView.App.Services;

/// <summary>
/// Locates and validates game installation folders (GTA V legacy/enhanced, RDR2, GTA IV). Detection
/// gathers candidates from Steam libraries, the Rockstar Games Launcher registry, Epic's manifests and
/// LauncherInstalled.dat and common folders on the fixed drives; every candidate is validated before it is offered.
/// </summary>
public static class GameFolderLocator
{
    public static string? AutoDetect() => AutoDetect(options: null);

    /// <summary>
    /// Auto-detection with test seams. <paramref name="options"/> controls which sources run, the
    /// probe timeout and which drives are scanned; <c>null</c> uses the defaults.
    /// </summary>
    public static string? AutoDetect(GameFolderDetectionOptions? options) => Detect(options).FirstValid?.Folder;

    /// <summary>Folders of every candidate a default detection run finds, valid or not.</summary>
    public static IReadOnlyList<string> FindCandidates() => Detect().Candidates.Select(c => c.Folder).ToList();

    /// <summary>Full detection run with provenance; see <see cref="GameFolderDetection"/>.</summary>
    public static GameFolderDetection Detect(GameFolderDetectionOptions? options = null)
    {
        options ??= new GameFolderDetectionOptions();
        // Candidates are kept in discovery order: Steam, then the Rockstar registry, then Epic,
        // then the drive scan. FirstValid therefore prefers the earliest source, and the first
        // source to report a folder is the one named as its origin.
        var result = new List<GameFolderCandidate>();
        var notes = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every source funnels through here, so each folder is validated at most once per run. It
        // is validated against options.Edition even when a source is tied to another game.
        void Consider(string folder, string source)
        {
            var full = Normalize(folder);
            if (full is null || !seen.Add(full)) return; // already considered (case-invariant NTFS path)
            GameFolderCheck check;
            // A folder that throws while being checked still becomes a candidate with a readable
            // reason, instead of aborting the whole source.
            try { check = Validate(full, options.Edition); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { check = new GameFolderCheck(GameFolderStatus.NotFound, "Could not be checked: " + ex.Message, full); }
            // The archive probe costs extra file checks, so it only runs for folders that already
            // passed validation.
            result.Add(new GameFolderCandidate(full, source, check) { HasArchives = check.IsValid && HasArchives(full, options.Edition) });
        }
        // Runs one detection source; a faulting source loses its candidates and leaves a note,
        // while the other sources still run.
        void TrySource(string name, Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                notes.Add($"{name}: failed ({ex.GetType().Name}: {ex.Message})");
                AppLog.Warn($"Game folder detection source '{name}' failed.", ex);
            }
        }

        // 1) Steam libraries: appmanifest + libraryfolders.vdf.
        TrySource("Steam", () =>
        {
            // An explicit SteamRoots list wins even when UseRegistry is off. With neither, the
            // list is empty and only the note below records that Steam was skipped.
            var steamRoots = options.SteamRoots ?? (options.UseRegistry
                ? (IReadOnlyList<string>)FindSteamRoots().ToList() : Array.Empty<string>());
            if (steamRoots.Count == 0) notes.Add("Steam: no Steam installation found.");
            foreach (var steamRoot in steamRoots)
                foreach (var folder in FindInSteamRoot(steamRoot))
                    Consider(folder, "Steam library (" + steamRoot + ")");
        });

        // 2) Rockstar Games Launcher registry entries.
        if (options.UseRegistry)
            TrySource("Rockstar Games Launcher registry", () =>
            {
                // This counts every yielded entry, including the parent-folder extras, so the note
                // only appears when no registry value was present at all.
                var added = 0;
                foreach (var registered in FromRockstarRegistry())
                {
                    added++;
                    Consider(registered.Folder, registered.Source);
                }
                if (added == 0) notes.Add("Rockstar Games Launcher registry: no GTA V entries.");
            });

        // 3) Epic Games manifests and launcher data: parsed into candidates, plus (in the last
        // phase, still parallel with the drives) a check that the registered folder is a real
        // install rather than a trusted string.
        var epic = new List<(EpicInstallEntry Entry, string Source)>();
        // Epic entries are only collected here. Whether they become candidates is decided after
        // the folder probes, in step 4b.
        TrySource("Epic Games manifests", () =>
        {
            var folder = options.EpicManifestsFolder ?? GameFolderLocator.DefaultEpicManifestsFolder;
            epic.AddRange(ReadEpicManifests(folder, notes));
        });
        TrySource("Epic Games LauncherInstalled.dat", () =>
        {
            var file = options.EpicLauncherInstalledFile ?? GameFolderLocator.DefaultEpicLauncherInstalledFile;
            epic.AddRange(ReadEpicLauncherInstalled(file, notes));
        });

        // 4) Folder checks for the Epic entries and the drive scan run in parallel. Each folder is checked once.
        var folderCheck = options.FolderCheckOverride ?? (d => ContainsGameExecutable(d));
        // These keys are case-insensitive and must stay in step with the lookup in step 4b. Two
        // entries that differ only in letter case share one probe.
        var folderChecks = new Dictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (entry, _) in epic)
        {
            // Entries that skip the probe here are accepted without one in step 4b, so the two
            // branches must use the same LooksLikeGta test.
            if (entry.LooksLikeGta) continue; // the name already says GTA; the folder existing is enough
            if (entry.InstallLocation is { } location && !folderChecks.ContainsKey(location))
                folderChecks[location] = StartProbe($"folder|{location}", () => folderCheck(location));
        }

        // This starts empty so that, if starting the probes throws, the wait and the collection
        // below simply see no drives.
        var drives = new List<(string Root, Task<List<(string Folder, string Source)>> Task)>();
        TrySource("Common folders", () => drives = StartDriveProbes(options));
        // Timing starts after the probes were launched, so the reported milliseconds cover the
        // wait and the collection, not the start-up.
        var sw = Stopwatch.StartNew();

        // Wait for the folder checks and drive probes together, up to the probe timeout.
        var probes = folderChecks.Values
            .Cast<Task>()
            .Concat(drives.Select(d => d.Task))
            .ToArray();
        // With a timeout, WaitAll returns false rather than throwing when the deadline passes. The
        // result is ignored because each task's own status is read afterwards. Probes still
        // running are abandoned here but keep running on their threads.
        try { Task.WaitAll(probes, options.ProbeTimeout); }
        catch (AggregateException) { /* each task carries its own error/timeout state, reported below */ }

        // 4b) Epic folders that did answer within the deadline.
        TrySource("Epic Games", () =>
        {
            foreach (var (entry, source) in epic)
            {
                // Both Epic readers only yield entries with an InstallLocation, so the
                // null-forgiving operator holds.
                var location = entry.InstallLocation!;
                if (entry.LooksLikeGta) { Consider(location, source); continue; }
                // Every entry that reaches this line had a probe registered under this location in
                // step 4, so the indexer finds it.
                var check = folderChecks[location];
                // A check that finished in time adds the folder only when it answered true. A
                // check that faulted adds neither a candidate nor a note. Only one still running
                // gets the timeout note.
                if (check.Status == TaskStatus.RanToCompletion)
                {
                    if (check.Result) Consider(location, source);
                }
                else if (!check.IsCompleted)
                    notes.Add($"{source}: {location} did not answer within {options.ProbeTimeout.TotalSeconds:0.#} s (skipped).");
            }
        });

        // 5) Common folders found by the drive probes.
        TrySource("Common folders", () =>
        {
            foreach (var probe in CollectDriveProbes(drives, options, notes, sw))
                Consider(probe.Folder, probe.Source);
        });

        return new GameFolderDetection(result, notes);
    }

    /// <summary>
    /// Starts <paramref name="probe"/> under a well-known key unless an earlier run left one in flight:
    /// a probe that ignored its deadline (a root that never answers) must not be stacked behind a second,
    /// identical call, or a failing root keeps growing the worker pool across detection retries.
    /// Finished probes are not cached, so detection still sees fresh state once the caller moves on.
    /// </summary>
    private static Task<T> StartProbe<T>(string key, Func<T> probe)
    {
        // One lock guards both the lookup and the registration, so two concurrent detections
        // cannot start the same key twice.
        lock (ProbeGate)
        {
            // A probe still running from an earlier detection is handed back as is, so this run
            // waits on it under its own timeout. A key registered with a different result type is
            // not reused.
            if (ProbesInFlight.TryGetValue(key, out var existing) && existing is Task<T> typed && !typed.IsCompleted)
                return typed;
            // LongRunning asks for a dedicated thread, so probes blocked on a slow disk or network
            // path do not tie up pool threads. No token is passed because a blocking file call
            // cannot be cancelled, only abandoned at the deadline.
            var task = Task.Factory.StartNew(probe, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            ProbesInFlight[key] = task;
            // If the task has already finished, this continuation runs inline on the current
            // thread while ProbeGate is held. Monitor locks are re-entrant, so taking the gate
            // again does not deadlock.
            task.ContinueWith(_ =>
            {
                lock (ProbeGate)
                    if (ProbesInFlight.TryGetValue(key, out var current) && ReferenceEquals(current, task))
                        ProbesInFlight.Remove(key);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    private static readonly object ProbeGate = new();
    /// <summary>
    /// This is case-insensitive, so "drive|C:\" and "drive|c:\" are treated as the same probe.
    /// </summary>
    private static readonly Dictionary<string, Task> ProbesInFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Other GTA V executables found among known candidate installs, excluding the selected folder. Lets
    /// the user notice that e.g. the legacy build is the other installed edition.
    /// </summary>
    public static IReadOnlyList<string> OtherGameExecutables(
        string? selectedFolder, IEnumerable<GameFolderCandidate> candidates)
    {
        var selected = Normalize(selectedFolder);
        var others = new List<string>();
        foreach (var candidate in candidates)
        {
            // A null or unusable selection excludes nothing, so every candidate's executables are
            // listed.
            if (selected is not null && string.Equals(candidate.Folder, selected, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var exe in new[] { LegacyExecutable, EnhancedExecutable })
            {
                var path = Path.Combine(candidate.Folder, exe);
                try { if (File.Exists(path)) others.Add(path); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { /* unusable candidate path, skip it */ }
            }
        }
        return others;
    }

    /// <summary>Normalises a path for comparison (trimmed, separators, trailing slash).</summary>
    internal static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // This strips surrounding spaces and quotes from a pasted path, then spaces again, and
            // unifies separators on Windows. For example, ` "C:/Games/GTAV/" ` becomes `C:\Games\GTAV\`.
            var trimmed = path.Trim().Trim('"').Trim();
            if (OperatingSystem.IsWindows()) trimmed = trimmed.Replace('/', '\\');
            // A path made only of quotes and spaces ends up empty here and is treated as no path.
            if (trimmed.Length == 0) return null;
            // A relative path is resolved against the process's current directory.
            var full = Path.GetFullPath(trimmed);
            // A drive root keeps its trailing separator ("C:\"); any other folder loses it.
            var root = Path.GetPathRoot(full);
            // For example, `C:\Games\GTAV\` becomes `C:\Games\GTAV`, while `C:\` stays `C:\`. This
            // keeps equal folders equal as strings for the case-insensitive sets.
            return string.Equals(root, full, StringComparison.OrdinalIgnoreCase) ? full : Path.TrimEndingDirectorySeparator(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>Child folders of <paramref name="folder"/> that contain <paramref name="executable"/>.</summary>
    private static IEnumerable<string> InstallsIn(string? folder, string executable) =>
        ChildFolders(folder).Where(d => File.Exists(Path.Combine(d, executable)));

    /// <summary>Direct child folders, capped at <see cref="MaxChildFolders"/>; empty when the folder cannot be listed.</summary>
    private static List<string> ChildFolders(string? folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<string>();
        try
        {
            // The enumeration order comes from the file system, so which folders fall inside the
            // cap on a larger folder is not defined.
            return Directory.EnumerateDirectories(folder).Take(MaxChildFolders).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new List<string>();
        }
    }

    public const string SteamLegacyAppId = "271590";
    public const string SteamEnhancedAppId = "3240220";
    public const string LegacyExecutable = "GTA5.exe";
    public const string EnhancedExecutable = "GTA5_Enhanced.exe";

    public const string LauncherSteam = "steam";
    public const string LauncherEpic = "epic";
    public const string LauncherRockstar = "rockstar";
    public const string LauncherUnknown = "unknown";

    /// <summary>The edition itself when this locator knows it; anything else counts as the legacy build.</summary>
    private static GameEdition GtaEdition(GameEdition edition) =>
        edition is GameEdition.GtaVEnhanced or GameEdition.RedDeadRedemption2 or GameEdition.GtaIV ? edition : GameEdition.GtaVLegacy;

    /// <summary>
    /// RDR2 and GTA IV map to their own executables. Any edition GtaEdition does not know counts as
    /// the legacy build and gets GTA5.exe.
    /// </summary>
    public static string ExecutableOf(GameEdition edition) =>
        (GtaEdition(edition)) switch
        {
            GameEdition.GtaVEnhanced => EnhancedExecutable,
            GameEdition.RedDeadRedemption2 => Rdr2Executable,
            GameEdition.GtaIV => Gta4Executable,
            _ => LegacyExecutable,
        };

    /// <summary>
    /// Only the two GTA V builds pair with each other. RDR2 and GTA IV both fall back to the legacy
    /// build, so for them a folder holding GTA5.exe is reported as the other edition.
    /// </summary>
    private static GameEdition OtherEdition(GameEdition edition) =>
        GtaEdition(edition) == GameEdition.GtaVLegacy ? GameEdition.GtaVEnhanced : GameEdition.GtaVLegacy;

    public static string OtherEditionHint(GameEdition edition) =>
        $"To open {GameEditions.DisplayName(OtherEdition(edition))}, choose it in File → Switch game; otherwise select the {GameEditions.DisplayName(GtaEdition(edition))} folder (with {ExecutableOf(edition)}).";

    /// <summary>
    /// For GTA IV this returns the Steam default, because no Epic folder is defined for it.
    /// </summary>
    private static string EpicDefault(GameEdition edition) =>
        (GtaEdition(edition)) switch
        {
            GameEdition.GtaVEnhanced => EpicEnhancedDefaultFolder,
            GameEdition.RedDeadRedemption2 => EpicRdr2DefaultFolder,
            GameEdition.GtaIV => Gta4DefaultFolder,
            _ => EpicDefaultFolder,
        };

    /// <summary>
    /// RDR2 shares the picker/validation/detection machinery; its archives and Steam/Epic IDs
    /// live here so the folder result carries the right edition and archive check.
    /// </summary>
    public const string SteamRdr2AppId = "1174180";
    public const string Rdr2Executable = "RDR2.exe";
    // GTA IV (Steam's older Rockstar edition): lives in a GTAIV subfolder of its install dir.
    public const string SteamGta4AppId = "12210";
    public const string Gta4Executable = "GTAIV.exe";
    public const string Gta4SteamSubfolder = "GTAIV";

    /// <summary>
    /// Any one of these files is enough for HasArchives. The texts in ResolveCore name them and
    /// must change with them.
    /// </summary>
    public static IReadOnlyList<string> Rdr2Archives { get; } = new[] { @"common_0.rpf", @"data_0.rpf" };
    public static IReadOnlyList<string> Gta4Archives { get; } =
        new[] { @"pc\models\cdimages\vehicles.img", @"pc\models\cdimages\componentpeds.img" };
    public const string Gta4DefaultFolder = @"C:\Program Files (x86)\Steam\steamapps\common\Grand Theft Auto IV\GTAIV";
    public const string EpicDefaultFolder = @"C:\Program Files\Epic Games\GTAV";
    public const string EpicEnhancedDefaultFolder = @"C:\Program Files\Epic Games\GTAV Enhanced";
    public const string EpicRdr2DefaultFolder = @"C:\Program Files\Epic Games\RedDeadRedemption2";

    /// <summary>How many child folders of a folder are looked at; a folder full of copies must not
    /// turn into an unbounded scan.</summary>
    private const int MaxChildFolders = 300;

    /// <summary>Rockstar Games Launcher registrations (WOW6432 and native, both edition spellings).</summary>
    private static readonly IReadOnlyList<string> RockstarRegistryKeys = new[]
    {
        @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
        @"SOFTWARE\Rockstar Games\Grand Theft Auto V",
        @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV",
        @"SOFTWARE\Rockstar Games\GTAV",
        @"SOFTWARE\WOW6432Node\Rockstar Games\GTA V Enhanced",
        @"SOFTWARE\Rockstar Games\GTA V Enhanced",
        @"SOFTWARE\WOW6432Node\Rockstar Games\Red Dead Redemption 2",
        @"SOFTWARE\Rockstar Games\Red Dead Redemption 2",
        @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto IV",
        @"SOFTWARE\Rockstar Games\Grand Theft Auto IV",
    };

    /// <summary>Well-known parent folders below a drive root; their direct children are checked for a
    /// game executable.</summary>
    private static readonly IReadOnlyList<string> ProbeParents = new[]
    {
        @"Program Files\Epic Games",
        @"Program Files (x86)\Epic Games",
        @"Epic Games",
        @"Games\Epic Games",
        @"Games",
    };

    /// <summary>Well-known install folders below a drive root, taken as candidates when they exist.</summary>
    private static readonly IReadOnlyList<string> ProbeFolders = new[]
    {
        @"Program Files (x86)\Rockstar Games\Grand Theft Auto IV",
        @"Program Files (x86)\Steam\steamapps\common\Grand Theft Auto IV\GTAIV",
        @"SteamLibrary\steamapps\common\Grand Theft Auto IV\GTAIV",
        @"Games\SteamLibrary\steamapps\common\Grand Theft Auto IV\GTAIV",
        @"Program Files\Rockstar Games\Grand Theft Auto V",
        @"Program Files (x86)\Rockstar Games\Grand Theft Auto V",
        @"Rockstar Games\Grand Theft Auto V",
        @"Games\Rockstar Games\Grand Theft Auto V",
        @"Program Files (x86)\Steam\steamapps\common\Grand Theft Auto V",
        @"Program Files\Steam\steamapps\common\Grand Theft Auto V",
        @"SteamLibrary\steamapps\common\Grand Theft Auto V",
        @"Steam\steamapps\common\Grand Theft Auto V",
        @"Games\SteamLibrary\steamapps\common\Grand Theft Auto V",
        @"Games\Steam\steamapps\common\Grand Theft Auto V",
        @"Program Files (x86)\Steam\steamapps\common\Grand Theft Auto V Enhanced",
        @"Program Files\Steam\steamapps\common\Grand Theft Auto V Enhanced",
        @"SteamLibrary\steamapps\common\Grand Theft Auto V Enhanced",
        @"Steam\steamapps\common\Grand Theft Auto V Enhanced",
        @"Games\SteamLibrary\steamapps\common\Grand Theft Auto V Enhanced",
        @"Games\Steam\steamapps\common\Grand Theft Auto V Enhanced",
        // Red Dead Redemption 2.
        @"Program Files\Rockstar Games\Red Dead Redemption 2",
        @"Program Files (x86)\Rockstar Games\Red Dead Redemption 2",
        @"Rockstar Games\Red Dead Redemption 2",
        @"Games\Rockstar Games\Red Dead Redemption 2",
        @"Program Files (x86)\Steam\steamapps\common\Red Dead Redemption 2",
        @"Program Files\Steam\steamapps\common\Red Dead Redemption 2",
        @"SteamLibrary\steamapps\common\Red Dead Redemption 2",
        @"Steam\steamapps\common\Red Dead Redemption 2",
        @"Games\SteamLibrary\steamapps\common\Red Dead Redemption 2",
        @"Games\Steam\steamapps\common\Red Dead Redemption 2",
    };

    /// <summary>
    /// Without an edition, a folder is checked for the legacy build.
    /// </summary>
    public static GameFolderCheck Validate(string? folder) => Validate(folder, GameEdition.GtaVLegacy);
    public static string? GameExecutableIn(string folder)
    {
        var full = Normalize(folder);
        if (full is null) return null;
        // When both builds are present, the legacy executable is returned.
        try { foreach (var exe in new[] { LegacyExecutable, EnhancedExecutable }) { var path = Path.Combine(full, exe); if (File.Exists(path)) return path; } }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { }
        return null;
    }

    /// <summary>
    /// Statuses come in a fixed order: Empty for a blank input, NotFound for an unusable or missing
    /// path (or a file), then Valid, OtherEdition, MissingExecutable. Folder is set from
    /// NotFound-for-a-missing-path onward.
    /// </summary>
    public static GameFolderCheck Validate(string? folder, GameEdition edition)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new GameFolderCheck(GameFolderStatus.Empty, "No game folder selected.");

        var full = Normalize(folder);
        if (full is null)
            return new GameFolderCheck(GameFolderStatus.NotFound, "The folder path is not valid.");
        if (!Directory.Exists(full))
            return new GameFolderCheck(GameFolderStatus.NotFound, "The folder does not exist.", full);

        var wanted = ExecutableOf(edition);
        var other = OtherEdition(edition);
        // The wanted executable is checked first, so a folder holding both GTA V builds is Valid
        // for either edition.
        if (File.Exists(Path.Combine(full, wanted)))
            return new GameFolderCheck(GameFolderStatus.Valid, GameEditions.DisplayName(GtaEdition(edition)) + " installation found.", full);
        if (File.Exists(Path.Combine(full, ExecutableOf(other))))
            return new GameFolderCheck(GameFolderStatus.OtherEdition, $"This is {GameEditions.DisplayName(other)} ({ExecutableOf(other)}). {OtherEditionHint(edition)}", full);

        return new GameFolderCheck(GameFolderStatus.MissingExecutable, $"{wanted} was not found in this folder.", full);
    }

    /// <summary>Resolves the path the user actually selected into a valid game folder when possible.</summary>
    public static GameFolderResolution Resolve(string? input) => Resolve(input, searchNearby: true);

    /// <summary>
    /// Resolves the selection, optionally without looking around: with <paramref name="searchNearby"/>
    /// off, a folder without the game is reported at once instead of searching its child and parent folders.
    /// </summary>
    public static GameFolderResolution Resolve(string? input, bool searchNearby) => Resolve(input, searchNearby, GameEdition.GtaVLegacy);

    public static GameFolderResolution Resolve(string? input, bool searchNearby, GameEdition edition)
    {
        try
        {
            return ResolveCore(input, searchNearby, edition);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A faulting path must not escape to the caller; it just reports the plain check result.
            var check = Validate(input, edition);
            // The fallback re-runs only Validate, which does no nearby search, so it offers no
            // suggested folder.
            return new GameFolderResolution(check, null, check.Message);
        }
    }

    /// <summary>True when a game folder carries the shared verification set for <paramref name="edition"/> (see KeyProvisioning.VerificationArchives).</summary>
    public static bool HasArchives(string? folder) => HasArchives(folder, GameEdition.GtaVLegacy);

    public static bool HasArchives(string? folder, GameEdition edition)
    {
        if (string.IsNullOrEmpty(folder)) return false;
        try
        {
            // GTA V editions, and anything else, use the shared verification set from
            // KeyProvisioning.
            IReadOnlyList<string> arch = edition switch { GameEdition.RedDeadRedemption2 => Rdr2Archives, GameEdition.GtaIV => Gta4Archives, _ => KeyProvisioning.VerificationArchives };
            // A single present archive is enough, so "incomplete" only means none of them were
            // found.
            return arch.Any(relative => File.Exists(Path.Combine(folder, relative)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }

    private static GameFolderResolution ResolveCore(string? input, bool searchNearby, GameEdition edition)
    {
        var exe = ExecutableOf(edition);
        var label = GameEditions.DisplayName(GtaEdition(edition));

        // The steps below are ordered from cheapest to broadest. The first one that decides
        // returns, and each later step assumes the earlier ones did not match.
        var own = Validate(input, edition);
        if (own.IsValid)
        {
            // These texts mirror the lists HasArchives checks and must be edited with them.
            var archives = edition switch
            {
                GameEdition.RedDeadRedemption2 => "common_0.rpf and data_0.rpf",
                GameEdition.GtaIV => "pc\\models\\cdimages\\vehicles.img and componentpeds.img",
                _ => "common.rpf and x64a.rpf",
            };
            // An install without archives keeps its Valid status. Only the message warns, so the
            // caller may still accept it.
            return HasArchives(own.Folder, edition)
                ? new GameFolderResolution(own, null, own.Message)
                : new GameFolderResolution(own, null, exe + " was found, but " + archives + " are missing, so the installation looks incomplete. Repair/verify the game in your launcher.");
        }

        // A blank input, or a path that could not be normalised, has nothing to search around.
        if (own.Status == GameFolderStatus.Empty || own.Folder is null)
            return new GameFolderResolution(own, null, own.Message);

        var full = own.Folder;
        // This must run before the NotFound return, because Validate reports a file path as
        // NotFound (it is not a directory) while still setting its Folder.
        if (File.Exists(full))
        {
            var containing = Path.GetDirectoryName(full);
            var containingCheck = Validate(containing, edition);
            return containingCheck.IsValid
                ? new GameFolderResolution(own, containingCheck.Folder, $"This is a file. {label} is in its folder: {containingCheck.Folder}")
                : new GameFolderResolution(own, null, $"This is a file, not a folder. Select the folder that contains {exe}.");
        }

        if (own.Status == GameFolderStatus.NotFound)
            return new GameFolderResolution(own, null, own.Message);

        if (!searchNearby)
        {
            // No search of nearby folders. An edition mismatch keeps its precise message;
            // any other folder gets the generic one.
            return own.Status == GameFolderStatus.OtherEdition
                ? new GameFolderResolution(own, null, own.Message) { NearbySearchSkipped = true }
                : new GameFolderResolution(own, null, MissingExecutableMessage(edition)) { NearbySearchSkipped = true };
        }

        // Selected folder has no main executable: fall back to "nearby" heuristics.
        // 1) selected folder holds the other edition: look for this edition beside it
        if (own.Status == GameFolderStatus.OtherEdition)
        {
            // This looks for the wanted edition among the siblings of the selected folder. It is
            // only suggested when exactly one sibling holds it. At a drive root there is no
            // parent, so the list is empty.
            var here = InstallsIn(Path.GetDirectoryName(full), exe).ToList();
            return here.Count == 1
                ? new GameFolderResolution(own, here[0], $"{own.Message} {label} is installed in {here[0]}.")
                : new GameFolderResolution(own, null, own.Message);
        }

        // The child folders are listed once and reused by steps 2 and 4.
        var candidates = ChildFolders(full);

        // 2) selected folder contains exactly one folder with the main executable
        var withExe = candidates.Where(d => File.Exists(Path.Combine(d, exe))).ToList();
        // Exactly one match becomes the suggested folder. Several matches are listed by name and
        // left to the user.
        if (withExe.Count == 1)
            return new GameFolderResolution(own, withExe[0], $"{exe} is not in this folder, but {label} was found in {withExe[0]}.");
        if (withExe.Count > 1)
            return new GameFolderResolution(own, null,
                $"{exe} is not in this folder. It contains several {label} installs ({string.Join(", ", withExe.Select(Path.GetFileName))}); select one of them.");

        // 3) selected folder is a sub folder of the game: accept its parent if that has the exe
        var parent = Path.GetDirectoryName(full);
        // A drive root has no parent, so this step is skipped there.
        if (parent is not null)
        {
            var parentCheck = Validate(parent, edition);
            if (parentCheck is not null && parentCheck.IsValid)
                return new GameFolderResolution(own, parentCheck.Folder, $"This is a sub folder of the game. {label} is in {parentCheck.Folder}.");
        }

        // 4) another edition present below - report it precisely
        var other = OtherEdition(edition);
        // Only the first child in enumeration order is reported, even if several hold the other
        // edition.
        var otherDir = candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, ExecutableOf(other))));
        if (otherDir is not null)
            return new GameFolderResolution(own, null, $"{exe} is not in this folder; only {GameEditions.DisplayName(other)} was found ({otherDir}). {OtherEditionHint(edition)}");

        return new GameFolderResolution(own, null, MissingExecutableMessage(edition));
    }

    /// <summary>
    /// GTA IV points to its Steam default, and every other edition points to its Epic default
    /// folder.
    /// </summary>
    private static string MissingExecutableMessage(GameEdition edition) =>
        $"{ExecutableOf(edition)} was not found in this folder. Select the folder that contains {ExecutableOf(edition)} " +
        $"({(edition == GameEdition.GtaIV ? "Steam" : "Epic Games")}: usually {EpicDefault(edition)}).";

    // --- Steam -------------------------------------------------------------------

    /// <summary>Steam installation folders from the registry and the default Program Files location.</summary>
    public static IEnumerable<string> FindSteamRoots()
    {
        // Roots are kept in registry order with case-insensitive duplicates removed. Only folders
        // that exist are kept.
        var roots = new List<string>();
        void Add(string? path)
        {
            var full = Normalize(path);
            if (full is not null && Directory.Exists(full) && !roots.Contains(full, StringComparer.OrdinalIgnoreCase))
                roots.Add(full);
        }
        // HKCU's SteamPath is often written with forward slashes; Normalize turns it into the same
        // form as the HKLM values, so duplicates collapse.
        Add(ReadRegistryString(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath"));
        Add(ReadRegistryString(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"));
        Add(ReadRegistryString(RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        return roots;
    }

    /// <summary>Install folders of the supported games in every library of a Steam installation.</summary>
    public static IEnumerable<string> FindInSteamRoot(string steamRoot)
    {
        // The yield makes this lazy. A library is only looked at when the caller reaches it, and
        // inside TrySource a throw stops the rest of this Steam root.
        foreach (var library in FindSteamLibraries(steamRoot))
        {
            var steamapps = Path.Combine(library, "steamapps");
            foreach (var (appId, folderName) in new[]
            {
                (SteamLegacyAppId, "Grand Theft Auto V"),
                (SteamEnhancedAppId, "Grand Theft Auto V Enhanced"),
                (SteamRdr2AppId, "Red Dead Redemption 2"),
                (SteamGta4AppId, "Grand Theft Auto IV"),
            })
            {
                var manifest = Path.Combine(steamapps, "appmanifest_" + appId + ".acf");
                string? install = null;
                // With a manifest, its installdir is trusted without checking the folder exists,
                // because Consider validates it anyway. Without a manifest, the default folder
                // name is only used when that folder exists.
                if (File.Exists(manifest))
                    install = SteamInstallFolder(steamapps, appId, folderName);
                else
                {
                    var common = Path.Combine(steamapps, "common", folderName);
                    if (Directory.Exists(common)) install = common;
                }
                if (install is null) continue;
                // GTA IV keeps its executable one level down, so the GTAIV subfolder is offered
                // before the install folder itself.
                if (appId == SteamGta4AppId)
                    yield return Path.Combine(install, Gta4SteamSubfolder);
                yield return install;
            }
        }
    }

    /// <summary>The install folder named by an app manifest, or <paramref name="defaultFolder"/> under steamapps\common.</summary>
    internal static string SteamInstallFolder(string steamapps, string appId, string defaultFolder)
    {
        string? installDir = null;
        try
        {
            var manifest = Path.Combine(steamapps, "appmanifest_" + appId + ".acf");
            if (File.Exists(manifest))
                installDir = SteamVdf.Parse(File.ReadAllText(manifest))["AppState"]?["installdir"]?.Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            installDir = null;
        }
        // A missing or blank installdir falls back to the default name. For example, installdir
        // "GTAV" gives steamapps\common\GTAV.
        return Path.Combine(steamapps, "common", string.IsNullOrWhiteSpace(installDir) ? defaultFolder : installDir);
    }

    /// <summary>The Steam root itself plus every library listed in its libraryfolders.vdf.</summary>
    internal static IReadOnlyList<string> FindSteamLibraries(string steamRoot)
    {
        // The Steam root is always its own first library. Listed libraries are deduplicated by
        // exact case-insensitive text. Differently written duplicates are dropped later by
        // Consider.
        var libraries = new List<string> { steamRoot };
        var vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            string text;
            // An unreadable file is parsed as empty text, so the root is still searched.
            try { text = File.ReadAllText(vdf); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { text = string.Empty; }
            foreach (var library in ParseLibraryFolders(text))
                if (!libraries.Contains(library, StringComparer.OrdinalIgnoreCase))
                    libraries.Add(library);
        }
        return libraries;
    }

    /// <summary>Library paths from a libraryfolders.vdf, in both the old (value) and new ("path") layouts.</summary>
    public static IReadOnlyList<string> ParseLibraryFolders(string vdfText)
    {
        var folders = new List<string>();
        var root = SteamVdf.Parse(vdfText);
        var list = root["libraryfolders"] ?? root["LibraryFolders"];
        if (list is null) return folders;
        foreach (var (key, node) in list.Children)
        {
            // Only numbered children are libraries; any other key in the block is skipped.
            if (!int.TryParse(key, out _)) continue;
            // Old files store the path as the entry's value; newer ones nest it under "path".
            var path = node.Value ?? node["path"]?.Value;
            // Doubled backslashes are collapsed, so `D:\\SteamLibrary` becomes `D:\SteamLibrary`.
            if (!string.IsNullOrWhiteSpace(path))
                folders.Add(path.Replace(@"\\", @"\"));
        }
        return folders;
    }

    // --- launcher detection --------------------------------------------------------

    /// <summary>Which launcher installed the game in <paramref name="folder"/>: steam, epic, rockstar or unknown.</summary>
    public static string DetectLauncher(string? folder) =>
        DetectLauncher(folder, value => RockstarRegistryKeys
            .Select(key => ReadRegistryString(RegistryHive.LocalMachine, key, value))
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path)));

    /// <summary>
    /// The order of checks matters: Steam markers, then Epic's .egstore, then the Rockstar registry
    /// values. The first hit wins, so a Steam folder that also has a registry entry reports steam.
    /// </summary>
    internal static string DetectLauncher(string? folder, Func<string, string?> readRockstarValue)
    {
        if (string.IsNullOrWhiteSpace(folder)) return LauncherUnknown;
        try
        {
            // This uses GetFullPath rather than Normalize, so path errors land in the catch below
            // and the result is unknown.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));
            // The trailing separator was trimmed, so only folders below steamapps\common match,
            // not that folder itself.
            if (File.Exists(Path.Combine(full, "installscript.vdf")) || File.Exists(Path.Combine(full, "steam_api64.dll"))
                || full.Contains(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase))
                return LauncherSteam;
            if (Directory.Exists(Path.Combine(full, ".egstore")))
                return LauncherEpic;
            foreach (var (valueName, launcher) in new[]
            {
                ("InstallFolder", LauncherRockstar),
                ("InstallFolderSteam", LauncherSteam),
                ("InstallFolderEpic", LauncherEpic),
            })
            {
                // In the default overload, each value name yields only the first registry key that
                // carries it.
                var registered = readRockstarValue(valueName);
                if (registered is not null && IsSameOrParentOf(full, registered))
                    return launcher;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return LauncherUnknown;
    }

    /// <summary>True when <paramref name="folder"/> is the registered path or its parent folder.</summary>
    private static bool IsSameOrParentOf(string folder, string registered)
    {
        // The folder counts when it is the registered path or that path's parent. For example,
        // registered `"C:\Games\GTAV\"` matches both `C:\Games\GTAV` and `C:\Games`.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(registered.Trim().Trim('"')));
        if (string.Equals(full, folder, StringComparison.OrdinalIgnoreCase)) return true;
        var parent = Path.GetDirectoryName(full);
        return parent is not null && string.Equals(Path.TrimEndingDirectorySeparator(parent), folder, StringComparison.OrdinalIgnoreCase);
    }

    // --- registry --------------------------------------------------------------------

    /// <summary>Folders registered by the Rockstar Games Launcher, plus a registered folder's parent when that holds a game.</summary>
    private static IEnumerable<(string Folder, string Source)> FromRockstarRegistry()
    {
        var values = new[] { "InstallFolder", "InstallFolderSteam", "InstallFolderEpic" };
        foreach (var key in RockstarRegistryKeys)
        {
            foreach (var value in values)
            {
                var path = ReadRegistryString(RegistryHive.LocalMachine, key, value);
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Registered values may be quoted. The yielded path is only trimmed here, because
                // Consider normalises it.
                path = path.Trim().Trim('"');
                var source = "Registry (" + value + ")";
                yield return (path, source);
                string? parent = null;
                // A path that cannot be split gives no parent, so only the registered folder
                // itself is offered.
                try { parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)); }
                catch (ArgumentException) { }
                // This check runs on the detecting thread, outside the probe timeout, once per
                // registry value found.
                if (!string.IsNullOrEmpty(parent) && ContainsGameExecutable(parent))
                    yield return (parent, source + ", parent folder");
            }
        }
    }

    /// <summary>A non-empty string value from the 64-bit, then the 32-bit registry view; null when absent or unreadable.</summary>
    internal static string? ReadRegistryString(RegistryHive hive, string subKey, string valueName)
    {
        // Only Windows has a registry.
        if (!OperatingSystem.IsWindows()) return null;
        // The 64-bit view is tried first. A missing key, an empty string or a non-string value
        // falls through to the 32-bit view.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subKey);
                if (key?.GetValue(valueName) is string { Length: > 0 } text)
                    return text;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }
        return null;
    }

    // --- Epic Games ------------------------------------------------------------------

    private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string DefaultEpicManifestsFolder =>
        Path.Combine(ProgramData, "Epic", "EpicGamesLauncher", "Data", "Manifests");

    public static string DefaultEpicLauncherInstalledFile =>
        Path.Combine(ProgramData, "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");

    private static IEnumerable<(EpicInstallEntry Entry, string Source)> ReadEpicManifests(string folder, List<string> notes)
    {
        if (!Directory.Exists(folder))
        {
            notes.Add("Epic Games manifests: " + folder + " not found.");
            yield break;
        }
        string[] files;
        try
        {
            files = Directory.GetFiles(folder, "*.item");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            notes.Add($"Epic Games manifests: {folder} could not be listed ({ex.Message}).");
            yield break;
        }
        foreach (var file in files)
        {
            EpicInstallEntry? entry;
            try
            {
                entry = ParseEpicManifestEntry(File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                notes.Add($"Epic Games manifest {Path.GetFileName(file)} could not be read ({ex.Message}).");
                continue;
            }
            // Manifests without an install location are dropped silently. Unparsable ones are
            // dropped the same way, because ParseEpicManifestEntry returns null for them.
            if (entry is not null && entry.InstallLocation is not null)
                yield return (entry, $"Epic Games manifest ({Path.GetFileName(file)}: {entry.DisplayName ?? entry.AppName ?? "?"})");
        }
    }

    private static IEnumerable<(EpicInstallEntry Entry, string Source)> ReadEpicLauncherInstalled(string file, List<string> notes)
    {
        if (!File.Exists(file))
        {
            notes.Add("Epic Games LauncherInstalled.dat: " + file + " not found.");
            yield break;
        }
        string text;
        try
        {
            text = File.ReadAllText(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            notes.Add("Epic Games LauncherInstalled.dat could not be read (" + ex.Message + ").");
            yield break;
        }
        foreach (var entry in ParseLauncherInstalled(text))
            if (entry.InstallLocation is not null)
                yield return (entry, "Epic Games LauncherInstalled.dat (" + (entry.AppName ?? "?") + ")");
    }

    /// <summary>True when the folder holds the executable of any supported game.</summary>
    private static bool ContainsGameExecutable(string? folder)
    {
        var full = Normalize(folder);
        if (full is null) return false;
        try { return File.Exists(Path.Combine(full, LegacyExecutable)) || File.Exists(Path.Combine(full, EnhancedExecutable)) || File.Exists(Path.Combine(full, Rdr2Executable)) || File.Exists(Path.Combine(full, Gta4Executable)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }

    // --- parsers (pure, used by the detector) -----------------------------------

    /// <summary>
    /// Parses an Epic Games Launcher <c>.item</c> manifest and returns the InstallLocation only when the
    /// entry looks like GTA. Tolerant of comments, a UTF-8 BOM and trailing commas.
    /// </summary>
    public static string? ParseEpicManifest(string json)
    {
        var entry = ParseEpicManifestEntry(json);
        return entry is { LooksLikeGta: true } ? entry.InstallLocation : null;
    }

    /// <summary>
    /// Parses an Epic Games Launcher <c>.item</c> manifest into its entry fields, regardless of which
    /// game it describes (the detector uses a few fields to spot edition mix-ups).
    /// </summary>
    public static EpicInstallEntry? ParseEpicManifestEntry(string json)
    {
        // A non-object root, such as an array or a plain value, is not a manifest.
        using var doc = ParseJson(json);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        return ReadEntry(doc.RootElement);
    }

    /// <summary>
    /// Parses Epic Games Launcher's <c>LauncherInstalled.dat</c> and returns every entry with a folder.
    /// </summary>
    public static IReadOnlyList<EpicInstallEntry> ParseLauncherInstalled(string json)
    {
        var entries = new List<EpicInstallEntry>();
        using var doc = ParseJson(json);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object)
            return entries;
        JsonElement list = default;
        var found = false;
        // The first property named InstallationList, in any letter case, is used.
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (string.Equals(prop.Name, "InstallationList", StringComparison.OrdinalIgnoreCase)) { list = prop.Value; found = true; break; }
        if (!found || list.ValueKind != JsonValueKind.Array)
            return entries;
        foreach (var el in list.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var entry = ReadEntry(el);
            if (entry.InstallLocation is not null) entries.Add(entry);
        }
        return entries;
    }

    /// <summary>Parses reader-friendly JSON: strips a BOM and leading whitespace, tolerates
    /// comments and trailing commas. Null when the text is not valid.</summary>
    private static JsonDocument? ParseJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // Leading BOM characters and whitespace are removed before parsing. MaxDepth caps
            // nesting at 32 levels.
            return JsonDocument.Parse(
                json.TrimStart('\uFEFF', ' ', '\t', '\r', '\n'),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 32 });
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static EpicInstallEntry ReadEntry(JsonElement obj)
    {
        // The launcher writes mixed/odd separators ("C:/Program Files/...", a trailing '/');
        // normalising them here is what lets the candidate validation find GTA5.exe.
        var location = Prop(obj, "InstallLocation")?.Replace('/', '\\');
        return new EpicInstallEntry(
            Prop(obj, "DisplayName"),
            Prop(obj, "AppName"),
            location,
            Prop(obj, "LaunchExecutable"));
    }

    /// <summary>A trimmed, non-empty string property matched case-insensitively; null otherwise.</summary>
    private static string? Prop(JsonElement obj, string name)
    {
        // The first property whose name matches in any letter case wins. Values that are not
        // strings read as null.
        foreach (var prop in obj.EnumerateObject())
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                var raw = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
                return raw is { Length: > 0 } ? raw.Trim() : null;
            }
        return null;
    }

    /// <summary>Probes one root: well-known install folders, then the game folders among the children
    /// of well-known parent folders. Blocking IO; see StartDriveProbes.</summary>
    internal static List<(string Folder, string Source)> ProbeRoot(string root)
    {
        // Exact install folders are checked first, then each listed parent's children (up to
        // MaxChildFolders each) for a game executable. Overlaps are removed later by Consider.
        var direct = new List<(string Folder, string Source)>();
        foreach (var folder in ProbeFolders)
        {
            try
            {
                var candidate = Path.Combine(root, folder);
                if (Directory.Exists(candidate)) direct.Add((candidate, "Common folder (" + root + ")"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        foreach (var parent in ProbeParents)
        {
            try
            {
                var parentPath = Path.Combine(root, parent);
                foreach (var folder in ChildFolders(parentPath))
                    if (ContainsGameExecutable(folder)) direct.Add((folder, "Common folder (" + parentPath + ")"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return direct;
    }

    /// <summary>One probe task per fixed drive (or per override root).</summary>
    private static List<(string Root, Task<List<(string Folder, string Source)>> Task)> StartDriveProbes(GameFolderDetectionOptions options)
    {
        // The readiness check only applies to real drives. Override roots from tests are probed as
        // given.
        var systemDrives = options.DriveRoots is null;
        IReadOnlyList<string> roots = options.DriveRoots ?? FixedDriveRoots();
        var probe = options.DriveProbeOverride ?? ProbeRoot;
        // The readiness check runs inside the probe task, so a drive that hangs on it is also
        // bounded by the timeout. ToList starts every probe exactly once, before the wait; the
        // list is then enumerated again for the wait, the collection and the summary.
        return roots.Select(root =>
            (root, StartProbe($"drive|{root}", () => systemDrives && !IsDriveReady(root)
                ? new List<(string, string)>() : probe(root)))).ToList();
    }

    /// <summary>Gathers drive-probe results; a drive that has not answered in time or failed is
    /// skipped with a note so detection never hangs on one bad disk.</summary>
    private static IEnumerable<(string Folder, string Source)> CollectDriveProbes(
        List<(string Root, Task<List<(string Folder, string Source)>> Task)> drives,
        GameFolderDetectionOptions options, List<string> notes, Stopwatch sw)
    {
        // With no drives, no summary note is added.
        if (drives.Count == 0)
            return Array.Empty<(string, string)>();
        var found = new List<(string Folder, string Source)>();
        foreach (var (root, task) in drives)
        {
            // There are three outcomes: a finished probe contributes its folders, a running one is
            // noted as timed out, and a faulted or cancelled one is noted with its base error.
            if (task.Status == TaskStatus.RanToCompletion)
                found.AddRange(task.Result);
            else if (!task.IsCompleted)
                notes.Add($"Common folders: {root} did not answer within {options.ProbeTimeout.TotalSeconds:0.#} s (skipped).");
            else
                notes.Add($"Common folders: {root} could not be checked ({task.Exception?.GetBaseException().Message}).");
        }
        notes.Add($"Common folders: checked {drives.Count} drive(s) in {sw.ElapsedMilliseconds} ms ({string.Join(", ", drives.Select(d => d.Root))}).");
        return found;
    }

    /// <summary>True when the drive is ready; false when it is unready (empty card reader, lost
    /// network drive) or cannot be inspected. Runs on the probe task, so it must not throw.</summary>
    private static bool IsDriveReady(string root)
    {
        // An invalid root makes DriveInfo throw ArgumentException, which counts as not ready.
        try { return new DriveInfo(root).IsReady; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Fixed (hard disk) drives only: removable, optical and network drives are skipped.</summary>
    private static IReadOnlyList<string> FixedDriveRoots()
    {
        var roots = new List<string>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // A drive whose type cannot be read is skipped, and the others are still listed.
                try { if (drive.DriveType == DriveType.Fixed) roots.Add(drive.Name); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* vanished mid-enumeration */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Drives could not be listed.", ex);
        }
        return roots;
    }
}
