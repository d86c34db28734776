using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RPFView.App.Services;
using RPFView.Core;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Indexing;
using RPFView.Core.Resources;
using RPFView.Textures;
using RPFView.Models;
using RPFView.Meta;

namespace RPFView.Cli;

public sealed partial class CliApp
{
    #region Search and extraction

    /// <summary>Searches the game's file index and writes (or lists) the matching files.</summary>
    private int Find(List<string> args, CancellationToken ct)
    {
        // find requires a selection, so a bare "find" does not list the whole index.
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--limit"]);
        if (!HasSelection(_options))
            throw new UsageException("find: give at least one file name pattern, e.g. rpfview-cli find \"weapon*.meta\" (or --type, --path, --in).");
        var game = Prepare(_options);
        var index = LoadIndex(game, _options, ct);
        var selected = Select(game, index, _options.Arguments, _options);
        // --limit shortens only what is shown; the total found is still reported.
        int shown = Math.Min(selected.Count, _options.Limit ?? int.MaxValue);
        foreach (var file in selected.Take(shown))
            Emit(FileRecord("file", file), $"{file.RelativePath}\t{file.Entry.Size}");
        WriteSummary(game, index, "find",
                     shown < selected.Count ? $"{selected.Count} file(s) found, {shown} shown (--limit)." : $"{selected.Count} file(s) found.",
                     new JsonRecord("summary").Add("found", selected.Count).Add("shown", shown));
        // Exit 0 also when nothing was found, as the usage text promises.
        return ExitOk;
    }

    /// <summary>Whether the options name what to select (names, folders or archives).</summary>
    private static bool HasSelection(CliOptions o)
        => o.Arguments.Count > 0 || o.Paths.Count > 0 || o.Types.Count > 0 || o.InArchives.Count > 0;

    /// <summary>One selected file as a JSON record (type is "file" for find, "converted"/"extracted"/"skipped"/"failed" otherwise).</summary>
    private static JsonRecord FileRecord(string type, SelectedFile file)
        => new JsonRecord(type).Add("path", file.RelativePath).Add("size", file.Entry.Size)
                               .Add("resource", file.Entry.IsResource).Add("archive", file.ArchivePath);

    /// <summary>The GTA V weapon, loadout and pickup metadata that <c>extract-weapon-metas</c> extracts.</summary>
    public static readonly IReadOnlyList<string> WeaponMetaPatterns =
        ["*weapon*.meta", "loadouts*.meta", "pickups*.meta"];

    /// <summary>The output folder of <c>extract-weapon-metas</c> when <c>--out</c> is not given.</summary>
    private const string DefaultWeaponOutput = "weapon-metas";

    /// <summary>
    /// <c>extract-weapon-metas</c>: extracts the files <see cref="WeaponMetaPatterns"/> match from the game and
    /// all DLC packs. The command reads GTA V only.
    /// </summary>
    private int ExtractWeaponMetas(List<string> args, CancellationToken ct)
    {
        // maxArguments 0: the patterns are fixed, so arguments are refused.
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, "--include-mods", "--no-cache",
                                           "--out", "--list", "--overwrite"], maxArguments: 0);
        // CliGame.Gta5 makes this command fail on another game's folder.
        return Extract(WeaponMetaPatterns, _options.Output ?? DefaultWeaponOutput, CliGame.Gta5, ct);
    }

    /// <summary>Extracts the files the patterns match from the game's archives, keeping their folder structure.</summary>
    private int Extract(List<string> args, CancellationToken ct)
    {
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--out", "--list", "--overwrite"]);
        if (!HasSelection(_options))
            throw new UsageException("extract: give at least one file name pattern, e.g. rpfview-cli extract \"*.ymt\" --out ymts.");
        // --list needs no output folder; "." only fills the parameter and nothing is written to
        // it.
        string outputArg = _options.Output ?? (_options.ListOnly ? "." : throw new UsageException("extract: give the output folder with --out <folder>."));
        return Extract(_options.Arguments, outputArg, null, ct);
    }

    /// <summary>
    /// Extracts the files the patterns match, keeping their paths below <paramref name="outputArg"/>
    /// (<c>--list</c> lists them instead). Existing files are kept unless <c>--overwrite</c>; the
    /// command fails (exit 1) when a file could not be read or no archive could be read,
    /// after extracting what could be.
    /// </summary>
    private int Extract(IReadOnlyList<string> patterns, string outputArg, CliGame? onlyGame, CancellationToken ct)
    {
        string output = Path.GetFullPath(outputArg);
        var game = Prepare(_options, onlyGame);
        // Writing below the game folder would change the game, so it is refused; with --list
        // nothing is written.
        if (!_options.ListOnly && IsSameOrInside(output, game.Folder))
            throw new CliException($"The output folder must not be inside the game folder ({game.Folder}).");
        var index = LoadIndex(game, _options, ct);
        var selected = Select(game, index, patterns, _options);
        if (_options.ListOnly)
        {
            foreach (var file in selected)
                Emit(FileRecord("file", file), $"{file.RelativePath}\t{file.Entry.Size}");
            WriteSummary(game, index, "extract", $"{selected.Count} file(s) found.",
                         new JsonRecord("summary").Add("found", selected.Count));
            return ExitOk;
        }
        Note($"Extracting to {output}");
        var written = new List<(SelectedFile File, string Target)>();
        var skipped = new List<SelectedFile>();
        var failed = new List<(SelectedFile File, string Error)>();
        var timer = Stopwatch.StartNew();
        // Files that exist in the output folder are kept unless --overwrite (checked before the reads, so the
        // progress count is of the files that are extracted); a file whose name leads outside it (an entry name
        // with "..") is skipped. The rest are read chunked by archive file.
        var toRead = new List<SelectedFile>();
        // Targets are checked before reading: an entry name with ".." could point outside the
        // output folder and is skipped as failed, never written.
        foreach (var file in selected)
        {
            string target = Path.GetFullPath(Path.Combine(output, VirtualPaths.ToDiskPath(file.RelativePath)));
            if (!IsSameOrInside(target, output))
                failed.Add((file, "the name leads outside the output folder; skipped."));
            else if (File.Exists(target) && !_options.Overwrite)
                skipped.Add(file);
            else
                toRead.Add(file);
        }
        ReadFiles(game, toRead, (file, data) =>
        {
            // The target is computed the same way as in the check above, which already placed it
            // inside the output folder.
            string target = Path.GetFullPath(Path.Combine(output, VirtualPaths.ToDiskPath(file.RelativePath)));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Writes of different files happen in parallel; each target path is unique, since the
            // paths come from unique index entries.
            File.WriteAllBytes(target, data);
            lock (written)
                written.Add((file, target));
        }, (file, error) =>
        {
            lock (failed)
                failed.Add((file, error));
        }, ct);
        foreach (var (file, target) in written.OrderBy(w => w.File.RelativePath, StringComparer.OrdinalIgnoreCase))
            Emit(FileRecord("extracted", file).Add("output", target), file.RelativePath);
        // Skipped files are emitted only with --json (the text is null); the summary counts them
        // in text mode.
        foreach (var file in skipped)
            Emit(FileRecord("skipped", file).Add("reason", "exists"), null);
        ReportFailures(failed);
        string summary = $"{written.Count} file(s) extracted to {output} in {timer.Elapsed.TotalSeconds:0.0} s."
                       + (skipped.Count > 0 ? $" {skipped.Count} already existed and were kept (use --overwrite to replace them)." : "")
                       + (failed.Count > 0 ? $" {failed.Count} failed." : "");
        WriteSummary(game, index, "extract", summary,
                     new JsonRecord("summary").Add("extracted", written.Count).Add("skipped", skipped.Count)
                                              .Add("failed", failed.Count).Add("output", output));
        // Exit 1 when any file failed, or when every archive failed and the empty result would
        // otherwise look like success.
        return failed.Count == 0 && !AllArchivesFailed(index) ? ExitOk : ExitFailed;
    }

    /// <summary>Lists each failure (path and reason) on the error writer (and, in JSON, as a "failed" record).</summary>
    private void ReportFailures(List<(SelectedFile File, string Error)> failed)
    {
        foreach (var (file, error) in failed.OrderBy(f => f.File.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            Problem($"Failed: {file.RelativePath}: {error}");
            if (_options.Json)
                Emit(FileRecord("failed", file).Add("error", error), null);
        }
    }

    #endregion

    #region Game folder and keys

    /// <summary><c>index</c>: builds (or loads) the game's file index and prints what it holds.</summary>
    private int IndexCommand(List<string> args, CancellationToken ct)
    {
        // index uses only the game options: it selects no files.
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, "--no-cache"], maxArguments: 0);
        var game = Prepare(_options);
        var index = LoadIndex(game, _options, ct);
        int files = 0, folders = 0, resourceFiles = 0, archives = 0, nestedArchives = 0;
        foreach (var entry in index.Entries)
        {
            if (entry.IsDirectory)
                folders++;
            else
            {
                files++;
                if (entry.IsResource)
                    resourceFiles++;
                if (FileTypes.IsArchive(entry.Name))
                {
                    // Archives with no parent archive lie on disk; the others are archives inside
                    // archives.
                    if (entry.ArchiveFilePath is null) archives++; else nestedArchives++;
                }
            }
        }
        // Archives the index could not read; the command still succeeds, and their files are
        // simply missing from the counts.
        var errors = IndexErrors(game, index).ToList();
        Emit(new JsonRecord("index").Add("gameFolder", game.Folder).Add("gameType", CliOptions.Name(game.Game))
                                    .Add("entries", index.Entries.Count).Add("files", files)
                                    .Add("folders", folders).Add("resources", resourceFiles)
                                    .Add("archives", archives).Add("nestedArchives", nestedArchives)
                                    .Add("archiveErrors", errors),
             $"""
             Game folder: {game.Folder} ({DisplayName(game.Game)})
             Files: {files:N0} ({resourceFiles:N0} resources) in {folders:N0} folders inside archives
             Archives: {archives:N0}, with {nestedArchives:N0} archives inside them
             Archives that could not be read: {errors.Count}
             """);
        foreach (string e in errors)
            Problem($"  {e}");
        return ExitOk;
    }

    /// <summary>The "Searched N archive(s)." line (and, in JSON, the record with the counts) every command ends with.</summary>
    private void WriteSummary(CliGameContext game, GameIndex index, string command, string text, JsonRecord summary)
    {
        // Every index-based command ends here, so unread archives are always reported, as a count
        // or with --verbose as a list.
        var errors = IndexErrors(game, index).ToList();
        if (errors.Count > 0)
        {
            if (_options.Verbose)
            {
                Problem($"{errors.Count} archive(s) could not be read:");
                foreach (string e in errors)
                    Problem($"  {e}");
            }
            else
            {
                Problem($"{errors.Count} archive(s) could not be read; their files are not included (--verbose lists them).");
            }
        }
        // The summary goes to the error writer; the output keeps only the results.
        Note($"{text} Searched {ArchiveCount(index)} archive(s).");
        if (_options.Json)
            _out.WriteLine(summary.Add("command", command).Add("archives", ArchiveCount(index))
                                  .Add("archiveErrors", errors).ToString());
    }

    /// <summary>How many archives the index holds (the top ones; RPF archives inside them are counted by their parent).</summary>
    private static int ArchiveCount(GameIndex index)
        => index.Entries.Count(e => e.ArchiveFilePath is null && FileTypes.IsArchive(e.Name));

    /// <summary>Whether no archive could be read, so the results are empty by necessity.</summary>
    private static bool AllArchivesFailed(GameIndex index)
        => index.Errors.Count > 0 && index.Errors.Count >= ArchiveCount(index);

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> itself or something inside it.</summary>
    private static bool IsSameOrInside(string path, string folder)
    {
        // Both paths are made full and lose their trailing separator first, so "C:\game\" and
        // "C:\game" compare equal.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string inside = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return full.Equals(inside, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(inside + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Lists a game folder, an archive or a folder inside an archive.</summary>
    private int Ls(List<string> args, CancellationToken ct)
    {
        // At most one path; without one the game folder is listed.
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, "--recursive", "--limit"], maxArguments: 1);
        var game = Prepare(_options);
        // Disposing the result closes the archives Locate opened, including on an exception.
        using var located = Locate(game, _options.Arguments.FirstOrDefault() ?? "");
        int shown = 0, limit = _options.Limit ?? int.MaxValue;
        bool truncated = false;

        // Writes one row of the listing (or stops once the limit is reached).
        void Show(string kind, string relative, long? size, bool? resource)
        {
            // Each row after the limit only marks the listing as truncated, so the note below can
            // say more items exist.
            if (shown >= limit)
            {
                truncated = true;
                return;
            }
            shown++;
            string name = VirtualPaths.GetName(relative);
            var json = new JsonRecord(kind).Add("name", name).Add("path", relative).Add("size", size).Add("resource", resource);
            // With --recursive the whole relative path is shown, since names alone would be
            // ambiguous across folders.
            Emit(json, $"{kind}\t{(size.HasValue ? size.Value.ToString() : "-")}\t{(_options.Recursive ? relative : name)}");
        }

        // A folder on disk: its files and folders, and with --recursive the insides of its archives.
        void ListDisk(string folder)
        {
            // Reparse points (links, junctions) are skipped, so a link back up the tree cannot
            // make --recursive loop.
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                // Once the limit is reached no more folders are walked, so a large --recursive
                // listing stops early.
                if (truncated)
                    return;
                string relative = game.Relative(entry.FullName);
                if (entry is DirectoryInfo directory)
                {
                    Show("dir", relative, null, null);
                    if (_options.Recursive)
                        ListDisk(directory.FullName);
                }
                else if (entry is FileInfo file && FileTypes.IsArchive(file.Name))
                {
                    Show("archive", relative, file.Length, null);
                    if (_options.Recursive)
                        try
                        {
                            // Each archive is closed once its listing is done, so a recursive
                            // listing does not keep every archive open.
                            using var archive = RpfArchive.Open(file.FullName, game.Keys, game.Rdr2Keys, game.Gta4Key);
                            ListArchive(archive.Root);
                        }
                        catch (Exception ex) when (IsReadError(ex))
                        {
                            Problem($"{relative}: {ex.Message}");
                        }
                }
                else if (entry is FileInfo loose)
                {
                    Show("file", relative, loose.Length, null);
                }
            }
        }

        // A folder inside an archive: its children, and with --recursive the insides of nested archives.
        void ListArchive(RpfDirectoryEntry folder)
        {
            foreach (var child in folder.Children.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                if (truncated)
                    return;
                string relative = game.Relative(child.FullPath);
                if (child is RpfDirectoryEntry directory)
                {
                    Show("dir", relative, null, null);
                    if (_options.Recursive)
                        ListArchive(directory);
                }
                else if (child is RpfBinaryFileEntry { IsArchive: true } nested)
                {
                    Show("archive", relative, nested.Size, null);
                    if (_options.Recursive)
                        try
                        {
                            // The nested archive is opened through the archive that holds it,
                            // which must stay open while its contents are listed.
                            ListArchive(nested.Archive.OpenNested(nested).Root);
                        }
                        catch (Exception ex) when (IsReadError(ex))
                        {
                            Problem($"{relative}: {ex.Message}");
                        }
                }
                else if (child is RpfFileEntry file)
                {
                    // resource is true for resource entries and false for any other file inside an
                    // archive; files on disk pass null.
                    Show("file", relative, file.Size, child is RpfResourceFileEntry);
                }
            }
        }

        switch (located.Kind)
        {
            case LocatedKind.Folder: ListDisk(located.FullPath!); break;
            case LocatedKind.Archive:
            case LocatedKind.ArchiveFolder: ListArchive(located.Folder!); break;
            // A single file is listed as one row; a file on disk passes null for resource, not
            // false.
            default: Show("file", located.RelativePath, located.Size,
                          located.Entry is RpfResourceFileEntry ? true : null); break;
        }
        if (_options.Json)
            _out.WriteLine(new JsonRecord("summary").Add("command", "ls").Add("path", located.RelativePath)
                                           .Add("shown", shown).Add("truncated", truncated).ToString());
        if (truncated)
            Note($"{shown} item(s) shown; more were left out (--limit).");
        return ExitOk;
    }

    /// <summary>
    /// Finds the game folder, detects the game and loads its keys: the folder is <c>--game</c>, else the
    /// one RPFView's settings name, else a detected one; the keys are <c>--keys</c>'s folder, else those
    /// RPFView set up. <paramref name="defaultGame"/> is the only game a command reads
    /// (<c>extract-weapon-metas</c>: GTA V): it is used when neither <c>--game</c> nor <c>--game-type</c>
    /// is given, and a folder of another game fails the command.
    /// </summary>
    private CliGameContext Prepare(CliOptions options, CliGame? defaultGame = null)
    {
        // defaultGame applies only when neither --game-type nor --game is given; with --game the
        // game is detected from the folder.
        var game = options.GameType ?? (options.Game is null ? defaultGame : null);
        string folder = options.Game ?? DefaultGameFolder(game) ?? throw new CliException(
            $"No {DisplayName(game)} folder was found. Pass it with --game <folder>, or set it in RPFView (Tools → Game folder & keys).");
        // Normalized so the same folder always gives the same index file name and the same prefix
        // for relative paths.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // A folder whose game cannot be detected is treated as the first CliGame value, and the
        // check below decides whether it is valid.
        var detected = game ?? DetectGame(folder).GetValueOrDefault();
        if (defaultGame is { } expected && detected != expected)
            throw new CliException($"This command reads {DisplayName(expected)} only; {folder} is {DisplayName(detected)}.");
        var check = ValidateGame(folder, detected);
        if (!check.IsValid)
            throw new CliException(check.Message);
        // Names are loaded before the index is built, since RDR2 file names in the index depend on
        // them.
        LoadNames(detected, folder);
        var loaded = options.Keys is { } keysFolder
            ? LoadKeysFromFolder(keysFolder, detected)
            : LoadDefaultKeys(folder, detected);
        // Each game needs its own kind of key; without it archives cannot be opened, so the
        // command stops with the key message.
        if (detected switch { CliGame.Rdr2 => loaded.Rdr2Keys is null, CliGame.Gta4 => loaded.Gta4Key is null, _ => loaded.Keys is null })
            throw new CliException(loaded.Message);
        Note($"Game folder: {folder} ({DisplayName(detected)})");
        Detail(loaded.Message);
        // RDR2 and GTA IV folders get empty GTA V keys, so code that expects GTA V keys always has
        // an object.
        return new CliGameContext(detected, folder, loaded.Keys ?? GtaKeys.Empty, loaded.Rdr2Keys, loaded.Gta4Key);
    }

    /// <summary>The name of a game in messages ("game" when it is not known).</summary>
    private static string DisplayName(CliGame? game) => game switch
    {
        CliGame.Rdr2 => "Red Dead Redemption 2",
        CliGame.Gta4 => "GTA IV",
        CliGame.Gta5 => "GTA V",
        _ => "game",
    };

    /// <summary>The keys in the <c>--keys</c> folder.</summary>
    private static KeyLoadResult LoadKeysFromFolder(string folder, CliGame game)
    {
        if (game == CliGame.Rdr2)
        {
            var rdr2Keys = Rdr2Keys.Load(folder);
            if (rdr2Keys is null)
                return new KeyLoadResult(null, $"'{folder}' has no rdr2_pc_keys.dat.");
            return new KeyLoadResult(null, $"Keys loaded from {folder}.") { Rdr2Keys = rdr2Keys };
        }
        // A usage error and not a failure: the option does not apply to this game.
        if (game == CliGame.Gta4)
            throw new UsageException("--keys is not used for GTA IV: its key is read from GTAIV.exe.");
        try
        {
            return new KeyLoadResult(GtaKeys.LoadFromFolder(folder), $"Keys loaded from {folder}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            throw new CliException($"The keys in '{folder}' could not be loaded: {ex.Message}");
        }
    }

    private static GameEdition Edition(CliGame game) => game switch
    {
        CliGame.Rdr2 => GameEdition.RedDeadRedemption2,
        CliGame.Gta4 => GameEdition.GtaIV,
        _ => GameEdition.GtaVLegacy,
    };

    private static CliGame FromEdition(GameEdition edition) => edition switch
    {
        GameEdition.RedDeadRedemption2 => CliGame.Rdr2,
        GameEdition.GtaIV => CliGame.Gta4,
        _ => CliGame.Gta5,
    };

    /// <summary>The game a folder holds, by its executable; null when there is none.</summary>
    private static CliGame? DetectGameFromFolder(string folder)
    {
        // Checked in this order: a GTA V executable decides first, then RDR2.exe, then GTAIV.exe.
        if (GameFolderLocator.GameExecutableIn(folder) is not null)
            return CliGame.Gta5;
        if (File.Exists(Path.Combine(folder, "RDR2.exe")))
            return CliGame.Rdr2;
        if (File.Exists(Path.Combine(folder, "GTAIV.exe")))
            return CliGame.Gta4;
        return null;
    }

    /// <summary>Checks a game folder; a GTA V folder may be of either edition.</summary>
    private static GameFolderCheck ValidateFolder(string folder, CliGame game)
    {
        if (game != CliGame.Gta5)
            return GameFolderLocator.Validate(folder, Edition(game));
        var legacy = GameFolderLocator.Validate(folder, GameEdition.GtaVLegacy);
        // Only a wrong-edition result tries the other edition; any other problem with a Legacy
        // check is returned as it is.
        if (legacy.Status != GameFolderStatus.OtherEdition)
            return legacy;
        return GameFolderLocator.Validate(folder, GameEdition.GtaVEnhanced);
    }

    /// <summary>The game folder of RPFView's settings when it is valid, else a detected one; null when there is none.</summary>
    private static string? DefaultGameFolderFromApp(CliGame? game)
    {
        try
        {
            var settings = new SettingsService(AppPaths.SettingsFile).Load();
            var chosen = game ?? FromEdition(settings.ActiveGame);
            // For GTA V the active folder is used when the app's active game is a GTA V edition;
            // otherwise the Legacy folder, then the Enhanced one.
            string? folder = chosen switch
            {
                CliGame.Rdr2 => settings.Rdr2GameFolder,
                CliGame.Gta4 => settings.Gta4GameFolder,
                _ => GameEditions.IsGtaV(settings.ActiveGame) ? settings.ActiveGameFolder : settings.GameFolder ?? settings.EnhancedGameFolder,
            };
            // A folder from the settings is used only when it still checks as valid; otherwise
            // detection runs for that game.
            if (!string.IsNullOrEmpty(folder) && ValidateFolder(folder, chosen).IsValid)
                return folder;
            // The chosen game is kept so detection looks for the same game the settings pointed
            // to.
            game = chosen;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Settings that cannot be read leave the choice to the detection.
        }
        var edition = game is { } known ? Edition(known) : GameEdition.GtaVLegacy;
        string? detected = GameFolderLocator.AutoDetect(new GameFolderDetectionOptions { Edition = edition });
        if (detected is null)
        {
            // Only GTA V gets a second try, with the Enhanced edition; other games return null
            // when not found.
            if (edition != GameEdition.GtaVLegacy)
                return null;
            detected = GameFolderLocator.AutoDetect(new GameFolderDetectionOptions { Edition = GameEdition.GtaVEnhanced });
        }
        return detected;
    }

    /// <summary>
    /// The keys RPFView set up: for GTA V the key folder of its settings or the key cache, for RDR2 the
    /// key cache (set up with the game when it is empty), for GTA IV the key in GTAIV.exe.
    /// </summary>
    private static KeyLoadResult LoadKeysFromApp(string game, CliGame kind)
    {
        if (kind == CliGame.Rdr2)
        {
            var cached = Rdr2KeyProvisioning.LoadCachedKeys(game, AppPaths.KeyCacheFolder);
            if (cached is not null)
                return new KeyLoadResult(null, "Keys loaded from the cache and verified.") { Rdr2Keys = cached };
            try
            {
                // Key setup is asynchronous; the command line waits for it, since it has no user
                // interface to keep responsive.
                var keys = Rdr2KeyProvisioning.SetUpAsync(game, AppPaths.KeyCacheFolder, null, () => null, CancellationToken.None)
                                              .GetAwaiter().GetResult();
                return new KeyLoadResult(null, "Keys unlocked with your game and verified.") { Rdr2Keys = keys };
            }
            catch (KeySetupException ex)
            {
                // An unknown game version gets its own advice; other setup errors pass their
                // message on.
                return new KeyLoadResult(null, ex.Step == KeySetupStep.UnknownGameVersion
                    ? "The Red Dead Redemption 2 keys of this game version are not set up yet. Set them up once in RPFView (Tools → Game folder & keys), or pass --keys <folder>."
                    : "The Red Dead Redemption 2 keys could not be set up: " + ex.Message);
            }
        }
        if (kind == CliGame.Gta4)
        {
            string executable = Path.Combine(game, "GTAIV.exe");
            try
            {
                var key = Gta4Key.FindInExecutable(executable, CancellationToken.None);
                return key is null
                    ? new KeyLoadResult(null, "The archive key was not found in GTAIV.exe: this version of the game is not supported yet.")
                    : new KeyLoadResult(null, "Key found in GTAIV.exe.") { Gta4Key = key };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new KeyLoadResult(null, $"GTAIV.exe could not be read ({ex.Message}).");
            }
        }
        string? keyFolder = null;
        try
        {
            keyFolder = new SettingsService(AppPaths.SettingsFile).Load().KeyFolderOverride;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Without readable settings the key cache is used.
        }
        // A key folder set in the settings takes precedence over the key cache.
        if (!string.IsNullOrWhiteSpace(keyFolder))
        {
            try
            {
                return new KeyLoadResult(GtaKeys.LoadFromFolder(keyFolder), $"Keys loaded from {keyFolder}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                return new KeyLoadResult(null, $"The key folder set in RPFView ({keyFolder}) could not be loaded: {ex.Message}");
            }
        }
        // The cached keys are checked against the game folder; a state other than Missing means they
        // exist but are not usable.
        var cachedKeys = KeyProvisioning.LoadCachedKeys(game, AppPaths.KeyCacheFolder, null);
        if (cachedKeys.Keys is null)
            return new KeyLoadResult(null, cachedKeys.State == CachedKeysState.Missing
                ? "The GTA V keys are not set up yet. Start RPFView once and set them up (Tools → Game folder & keys), or pass --keys <folder>."
                : cachedKeys.Message + " Set the keys up again in RPFView (Tools → Game folder & keys).");
        return new KeyLoadResult(cachedKeys.Keys, cachedKeys.Message);
    }

    /// <summary>Loads the names RPFView knows for the game's hashes (files that cannot be read are left out).</summary>
    private static void LoadNamesFromApp(CliGame game, string folder)
    {
        try
        {
            // Meta names are loaded for every game; the other name sets only for their own game.
            MetaNames.LoadFile(AppPaths.HashNamesFile);
            if (game == CliGame.Rdr2)
                HashNames.Rdr2Files.LoadFile(AppPaths.Rdr2NamesFile);
            if (game == CliGame.Gta4)
            {
                Gta4FileNames.LoadFromGame(folder, CancellationToken.None);
                // The collision material names, read before the first GTA IV model.
                ModelReader.Gta4MaterialNames = ModelReader.ParseGta4MaterialNames(File.ReadLines(Path.Combine(folder, "common", "data", "materials.dat")));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The names are optional.
        }
    }

    /// <summary>The names file the file index depends on (RDR2 file names); null for the other games.</summary>
    private static string? NamesFileOf(CliGame game)
        => game == CliGame.Rdr2 ? AppPaths.Rdr2NamesFile : null;

    /// <summary>The keys of a game and the message that tells where they came from (or why there are none).</summary>
    internal sealed record KeyLoadResult(GtaKeys? Keys, string Message)
    {
        public Rdr2Keys? Rdr2Keys { get; init; }
        public Gta4Key? Gta4Key { get; init; }
    }

    /// <summary>The version of the file index stamp; a new version makes every saved index be built again.</summary>
    private const string StampVersion = "1";

    /// <summary>
    /// The game's file index: the saved one when the game files did not change since it was built
    /// (and <c>--no-cache</c> is not given), else a new one, which is saved for the next command.
    /// </summary>
    private GameIndex LoadIndex(CliGameContext game, CliOptions options, CancellationToken ct)
    {
        // One index per game and folder: the upper-cased folder is hashed, so folders differing
        // only in case share an index.
        string path = Path.Combine(IndexFolder, $"{CliOptions.Name(game.Game)}-{ShortHash(game.Folder.ToUpperInvariant())}.idx");
        // The stamp is computed even with --no-cache, since the rebuilt index is saved with it.
        string stamp = ComputeStamp(game, ct);
        if (!options.NoCache && File.Exists(path))
        {
            try
            {
                using var stream = File.OpenRead(path);
                var saved = GameIndex.Load(stream, out string savedStamp);
                // The root folder is compared as well, as a guard against two folders that give
                // the same short hash.
                if (savedStamp == stamp && string.Equals(saved.RootFolder, game.Folder, StringComparison.OrdinalIgnoreCase))
                {
                    Detail($"File index: {saved.Entries.Count:N0} entries, from {path}.");
                    return saved;
                }
                Note("The game files changed since the file index was built; building it again.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Note($"The saved file index could not be read ({ex.Message}); building it again.");
            }
        }
        else if (!options.NoCache)
        {
            Note("Building the file index of the game (only needed once, and again after the game files change)…");
        }
        var timer = Stopwatch.StartNew();
        GameIndex index;
        try
        {
            // Building is asynchronous; the command waits for it on this thread.
            index = GameIndex.BuildAsync(game.Folder, game.Keys, game.Rdr2Keys, game.Gta4Key, new Progress(this), ct)
                             .GetAwaiter().GetResult();
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
        {
            throw new OperationCanceledException(ct);
        }
        catch (DirectoryNotFoundException ex)
        {
            throw new CliException(ex.Message);
        }
        finally
        {
            ClearProgress();
        }
        Detail($"File index: {index.Entries.Count:N0} entries built in {timer.Elapsed.TotalSeconds:0.0} s.");
        try
        {
            Directory.CreateDirectory(IndexFolder);
            // Written to a temporary file and then moved over the old one, so an interrupted save
            // never leaves a half-written index under the real name.
            string temporary = path + ".tmp";
            using (var stream = File.Create(temporary))
                index.Save(stream, stamp);
            File.Move(temporary, path, true);
            Detail($"File index saved to {path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is only a warning: the index built now is still used.
            Problem($"Warning: the file index could not be saved ({ex.Message}); the next command builds it again.");
        }
        return index;
    }

    /// <summary>A fingerprint of the game files (paths, sizes, write times) and the names file the index depends on.</summary>
    private string ComputeStamp(CliGameContext game, CancellationToken ct)
    {
        // Reparse points are skipped for the same reason as in ls: a link cannot make the walk
        // loop or add files twice.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var lines = new List<string>();
        foreach (var file in new DirectoryInfo(game.Folder).EnumerateFiles("*", options))
        {
            ct.ThrowIfCancellationRequested();
            // Path, size and write time of every file: a change in any of them changes the stamp.
            lines.Add($"{Path.GetRelativePath(game.Folder, file.FullName)}|{file.Length}|{file.LastWriteTimeUtc.Ticks}");
        }
        // Sorted so the stamp does not depend on the order the file system lists files in.
        lines.Sort(StringComparer.OrdinalIgnoreCase);
        var text = new StringBuilder($"v{StampVersion}|{CliOptions.Name(game.Game)}\n");
        foreach (string line in lines)
            text.Append(line).Append('\n');
        string? namesFile = NamesFileOf(game.Game);
        // The RDR2 names file is part of the stamp, since the index holds file names resolved with
        // it.
        if (namesFile is not null && File.Exists(namesFile))
        {
            var names = new FileInfo(namesFile);
            text.Append($"names|{names.Length}|{names.LastWriteTimeUtc.Ticks}\n");
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>A short file-name-safe hash of a text.</summary>
    private static string ShortHash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant();

    /// <summary>The archives the index could not read, relative to the game folder.</summary>
    private static IEnumerable<string> IndexErrors(CliGameContext game, GameIndex index)
        => index.Errors.Select(e => e.Replace('/', '\\'))
                       .Select(e => e.StartsWith(game.Folder.Replace('/', '\\') + "\\", StringComparison.OrdinalIgnoreCase) ? e[(game.Folder.Length + 1)..] : e);

    /// <summary>
    /// <c>cat</c>: writes a file to the standard output: its bytes, or with <c>--decode</c> its text
    /// (binary metadata as XML, GTA IV text tables and placements as text). <c>--json</c> writes one
    /// "content" record with the text or, without <c>--decode</c>, the bytes base64 encoded.
    /// </summary>
    private int Cat(List<string> args, CancellationToken ct)
    {
        // cat reads one file and takes only the game options and --decode.
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, "--decode"], maxArguments: 1);
        if (_options.Arguments.Count == 0)
            throw new UsageException("cat: give the path of a file, e.g. rpfview-cli cat update\\update.rpf\\common\\data\\handling.meta.");
        var game = Prepare(_options);
        using var located = Locate(game, _options.Arguments[0]);
        if (located.IsFolder)
            throw new CliException($"'{located.RelativePath}' is a folder; 'rpfview-cli ls' lists it.");
        byte[] data = ReadLocated(located);

        // Only the bytes themselves: the messages go to the error writer and the stream must stay clean.
        if (!_options.Decode)
        {
            if (_options.Json)
            {
                Emit(new JsonRecord("content").Add("path", located.RelativePath).Add("size", data.LongLength)
                                              .Add("encoding", "base64").Add("data", Convert.ToBase64String(data)), null);
            }
            else
            {
                // Text already written is flushed before the bytes, which go to a separate raw
                // stream, so the two do not interleave in the wrong order.
                _out.Flush();
                var stream = OpenBinaryOutput();
                stream.Write(data);
                stream.Flush();
            }
            return ExitOk;
        }
        var decoded = Decode(located.Name, data, ct);
        if (decoded.Text is null)
            throw new CliException($"'{located.RelativePath}' cannot be shown as text: {decoded.Error}");
        if (decoded.Error is { } note)
            Problem($"Warning: {note}");
        if (_options.Json)
            Emit(new JsonRecord("content").Add("path", located.RelativePath).Add("format", decoded.Format)
                                          .Add("warning", decoded.Error).Add("text", decoded.Text), null);
        else
        {
            _out.Write(decoded.Text);
            // A final line break is added when missing, so the shell prompt starts on its own
            // line.
            if (!decoded.Text.EndsWith('\n'))
                _out.WriteLine();
        }
        return ExitOk;
    }

    /// <summary>
    /// <c>info</c>: what a file, folder or archive is: its kind and description, the sizes, compression
    /// and encryption of an archive entry (a resource's version and flags), the counts inside a folder or
    /// archive, and a summary of a file's content (textures, model drawables, metadata format).
    /// </summary>
    private int Info(List<string> args, CancellationToken ct)
    {
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions], maxArguments: 1);
        if (_options.Arguments.Count == 0)
            throw new UsageException("info: give the path of a file, folder or archive, e.g. rpfview-cli info x64e.rpf\\levels\\gta5\\vehicles.rpf\\adder.yft.");
        var game = Prepare(_options);
        using var located = Locate(game, _options.Arguments[0]);
        // archive is the full path of the archive that holds the entry, relative to the game
        // folder; null for files on disk.
        var info = new JsonRecord("info").Add("path", located.RelativePath).Add("name", located.Name)
            .Add("kind", located.Kind switch { LocatedKind.Folder or LocatedKind.ArchiveFolder => "folder",
                                               LocatedKind.Archive => "archive", _ => "file" })
            .Add("description", FileTypes.Describe(located.Name, located.IsFolder))
            .Add("archive", located.Entry is { } archived ? game.Relative(archived.Archive.FullPath) : null);
        switch (located.Kind)
        {
            // Counts the entries of a folder on disk directly, without recursion.
            case LocatedKind.Folder: info.Add("items", Directory.EnumerateFileSystemEntries(located.FullPath!).Count()); break;
            case LocatedKind.ArchiveFolder: info.Add("items", located.Folder!.Children.Count); break;
        }
        if (located.Entry is RpfFileEntry fileEntry)
            AddEntryInfo(info, fileEntry);
        else if (located.Kind is LocatedKind.File or LocatedKind.Archive)
        {
            var fileInfo = new FileInfo(located.FullPath!);
            info.Add("size", fileInfo.Length).Add("modified", fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }
        if (located.Archive is { } archive)
        {
            var entries = archive.Entries;
            info.Add("format", archive.Format.ToString().ToUpperInvariant()).Add("encryption", archive.Encryption.ToString())
                .Add("files", entries.Count(e => e is RpfFileEntry))
                .Add("folders", entries.Count(e => e is RpfDirectoryEntry && e != archive.Root))
                .Add("archivesInside", entries.Count(e => e is RpfBinaryFileEntry { IsArchive: true }));
        }
        if (located.Kind is LocatedKind.File or LocatedKind.ArchiveFile)
        {
            // Files above the content limit are described without reading them, to keep memory use
            // bounded.
            if (located.Size > MaxContentBytes)
                info.Add("content", $"not read (larger than {FileTypes.FormatSize(MaxContentBytes)})");
            else
                AddContentInfo(info, located.Name, ReadLocated(located), ct);
        }
        if (_options.Json)
            _out.WriteLine(info);
        else
            _out.Write(info.ToText());
        return ExitOk;
    }

    /// <summary>Compression and encryption of an RPF entry, and a resource's version and flags.</summary>
    private static void AddEntryInfo(JsonRecord info, RpfFileEntry entry)
    {
        info.Add("size", entry.Size).Add("storedSize", entry.StoredSize).Add("encrypted", entry.IsEncrypted);
        switch (entry)
        {
            case RpfBinaryFileEntry binary:
                info.Add("compressed", binary.IsCompressed);
                break;
            case RpfResourceFileEntry resource:
                info.Add("resource", true).Add("resourceVersion", resource.Version)
                    .Add("systemFlags", $"0x{resource.SystemFlags:X8}").Add("graphicsFlags", $"0x{resource.GraphicsFlags:X8}")
                    .Add("systemSize", resource.SystemSize).Add("graphicsSize", resource.GraphicsSize);
                break;
        }
    }

    /// <summary>The file's content summary: texture dictionaries, models, and the metadata format otherwise.</summary>
    private static void AddContentInfo(JsonRecord info, string name, byte[] data, CancellationToken ct)
    {
        try
        {
            if (FileTypes.IsTextureDictionary(name))
            {
                // Parse errors of the content end up in contentError below; the rest of the info
                // is still printed.
                var dictionary = TextureDictionary.FromRsc7(data);
                info.Add("textureCount", dictionary.Count)
                    .Add("textures", dictionary.Textures.Select(TextureInfo).ToList());
            }
            else if (FileTypes.IsModel(name))
            {
                var model = ModelReader.FromRsc7(data, name);
                ct.ThrowIfCancellationRequested();
                info.Add("modelType", model.Type.ToString())
                    .Add("drawables", model.Drawables.Select(d => JsonRecord.Object()
                        .Add("name", d.Name)
                        .Add("lods", d.Lods.Select(l => JsonRecord.Object()
                            .Add("name", l.Name).Add("meshes", l.Meshes.Count)
                            .Add("triangles", l.Meshes.Sum(m => m.Indices.Length / 3L))).ToList())
                        .Add("bones", d.Bones.Count).Add("materials", d.Materials.Count)
                        .Add("shaders", d.Materials.Select(m => m.ShaderName).Where(s => s.Length > 0).Distinct().ToList())
                        .Add("embeddedTextures", d.EmbeddedTextures?.Count ?? 0)).ToList())
                    .Add("warnings", model.Warnings.Count > 0 ? model.Warnings : null);
            }
            else
            {
                info.Add("contentFormat", FormatOf(name, data));
                // The version from the header is added only when the entry did not already give
                // one, and only when the data is long enough to hold a header (16 bytes).
                if (ResourceFile.IsRsc7(data) && data.Length >= 16 && info.Get("resourceVersion") is null)
                    info.Add("resourceVersion", ResourceFile.ReadHeader(data).Item1);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            info.Add("contentError", ex.Message);
        }
    }

    /// <summary>One texture dictionary texture's summary (name, dimensions, format, mip count).</summary>
    private static JsonRecord TextureInfo(GameTexture t)
        => JsonRecord.Object().Add("name", t.Name).Add("width", t.Width).Add("height", t.Height)
                   .Add("format", t.FormatName).Add("mips", t.MipLevels);

    /// <summary>Whether convert writes a file: string tables, placements, and metadata that is not a texture or model.</summary>
    private static bool IsConvertible(string name)
        => FileTypes.GetExtension(name) is ".gxt" or ".gxt2" or ".wpl" || MetaConverter.IsMetaFile(name)
           && FileTypes.Classify(name) is not (PreviewKind.TextureDictionary or PreviewKind.Model);

    #endregion
}
