using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RPFView.App.Services;
using RPFView.Core;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Indexing;
using RPFView.Textures;
using RPFView.Models;
using RPFView.Core.Resources;
using RPFView.Meta;
using RPFView.Meta.Gta4;

namespace RPFView.Cli;

/// <summary>
/// The command line of RPFView (<c>rpfview-cli</c>). It finds, extracts, converts and inspects the files in
/// the game archives with the same folder and key detection as the app (from its settings when they are set
/// up) and a saved file index (<see cref="GameIndex"/>). The game is never changed.
/// </summary>
/// <remarks>
/// Results go to one <see cref="TextWriter"/> and messages, errors and progress to another, so the same class
/// serves the executable (console output) and tests (strings).
/// </remarks>
public sealed partial class CliApp
{
    /// <summary>Files larger than this are not read for their content (grep, info).</summary>
    private const long MaxContentBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Exit codes of a command; the usage text lists the same numbers, so scripts that test them
    /// depend on these values staying as they are.
    /// </summary>
    public const int ExitOk = 0;
    public const int ExitFailed = 1;
    public const int ExitUsage = 2;
    /// <summary>
    /// 130 is the code shells report for a process stopped with Ctrl+C (128 plus signal 2), so a
    /// cancelled command looks the same as an interrupted one.
    /// </summary>
    public const int ExitCancelled = 130;

    /// <summary>
    /// The output writer takes only results (text lines or JSON Lines), so it can be piped;
    /// everything for the user goes to the error writer.
    /// </summary>
    public CliApp(TextWriter output, TextWriter error, bool showProgress = false)
    {
        _out = output;
        _err = error;
        _showProgress = showProgress;
    }

    /// <summary>
    /// Runs a command line the way <c>Program.cs</c> calls it. Messages to the user go to the
    /// error writer; errors caused by the caller exit with <see cref="ExitUsage"/>, expected
    /// failures (a missing folder, unreadable keys) with <see cref="ExitFailed"/> and with
    /// <see cref="ExitCancelled"/> when the command is cancelled.
    /// </summary>
    /// <remarks>
    /// Expected failures are reported without the stack trace; only a genuinely unexpected one
    /// is printed with its exception type, so the next report tells what happened.
    /// </remarks>
    public int Run(IReadOnlyList<string> args, CancellationToken ct = default)
    {
        // With no command the help is shown, but it still counts as a usage error (exit 2), unlike
        // an explicit "help", which exits with 0.
        if (args.Count == 0)
        {
            WriteUsage(_out);
            return ExitUsage;
        }

        // Only the command name is case-insensitive; the options and patterns after it are passed
        // on unchanged.
        var command = args[0].ToLowerInvariant();
        var rest = args.Skip(1).ToList();
        // Reset before each run, so a message written before a command parses its own options (or
        // after it throws during parsing) uses the defaults and never the options of an earlier
        // run on the same instance.
        _options = new CliOptions();
        try
        {
            return command switch
            {
                "help" or "--help" or "-h" or "/?" => WriteUsageReturning(),
                "--version" or "version" => ShowVersion(),
                "extract-weapon-metas" => ExtractWeaponMetas(rest, ct),
                "extract" => Extract(rest, ct),
                "find" => Find(rest, ct),
                "index" => IndexCommand(rest, ct),
                "ls" => Ls(rest, ct),
                "cat" => Cat(rest, ct),
                "info" => Info(rest, ct),
                "convert" or "meta2xml" => ConvertCommand(rest, ct),
                "grep" => Grep(rest, ct),
                "export-textures" => ExportTextures(rest, ct),
                "export-model" or "export-models" => ExportModels(rest, ct),
                "text-dump" => TextDump(rest, ct),
                "optimize-ytd" or "optimize-textures" => OptimizeYtd(rest, ct),
                "hash" => Hash(rest),
                "unhash" => Unhash(rest),
                "names" => Names(rest),
                _ => UnknownCommand(args[0]),
            };
        }
        catch (UsageException e)
        {
            _err.WriteLine(e.Message);
            _err.WriteLine("Run 'rpfview-cli help' for usage.");
            return ExitUsage;
        }
        catch (OperationCanceledException)
        {
            // The progress line is erased first, or the message would be printed after the
            // half-overwritten progress text on the same console line.
            ClearProgress();
            _err.WriteLine("Cancelled.");
            return ExitCancelled;
        }
        catch (CliException e)
        {
            ClearProgress();
            _err.WriteLine("Error: " + e.Message);
            return ExitFailed;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            ClearProgress();
            // Parallel loops and awaited tasks wrap a single failure in an AggregateException;
            // showing its only inner exception names the real type and message instead of the
            // wrapper's.
            var unwrapped = e is AggregateException { InnerExceptions.Count: 1 } aggregate
                          ? aggregate.InnerExceptions[0]
                          : e;
            _err.WriteLine($"Error: something went wrong ({unwrapped.GetType().Name}: {unwrapped.Message}). "
                         + "Run the command again with --verbose for details, and please report it.");
            // The full exception, with its stack trace, only with --verbose; the short line above
            // always stays.
            if (_options.Verbose)
                _err.WriteLine(e);
            return ExitFailed;
        }
    }

    /// <summary>Reports a command that does not exist; returns <see cref="ExitUsage"/>.</summary>
    private int UnknownCommand(string command)
    {
        _err.WriteLine($"Unknown command '{command}'. Run 'rpfview-cli help' for the list of commands.");
        return ExitUsage;
    }

    private readonly TextWriter _out;
    private readonly TextWriter _err;
    private readonly bool _showProgress;
    private CliOptions _options = new();

    /// <summary>The stream <c>cat</c> writes bytes to.</summary>
    internal Func<Stream> OpenBinaryOutput { get; set; } = Console.OpenStandardOutput;

    /// <summary>The game folder used when <c>--game</c> is not given.</summary>
    internal Func<CliGame?, string?> DefaultGameFolder { get; set; } = DefaultGameFolderFromApp;

    /// <summary>The game a folder holds, when <c>--game-type</c> is not given.</summary>
    internal Func<string, CliGame?> DetectGame { get; set; } = DetectGameFromFolder;

    /// <summary>
    /// Checks that a folder holds a usable installation of the given game; an invalid result stops
    /// the command with its message.
    /// </summary>
    internal Func<string, CliGame, GameFolderCheck> ValidateGame { get; set; } = ValidateFolder;

    /// <summary>The keys used when <c>--keys</c> is not given.</summary>
    internal Func<string, CliGame, KeyLoadResult> LoadDefaultKeys { get; set; } = LoadKeysFromApp;

    /// <summary>
    /// Loads the hash names for a game and folder before its files are read, so labels and file
    /// names can be shown instead of hashes.
    /// </summary>
    internal Action<CliGame, string> LoadNames { get; set; } = LoadNamesFromApp;

    /// <summary>Where the file indexes are saved.</summary>
    internal string IndexFolder { get; set; } = Path.Combine(AppPaths.LocalFolder, "cli-index");

    /// <summary>
    /// The name dictionary files read by unhash and names; settable so tests can point them at
    /// temporary files.
    /// </summary>
    internal string HashNamesFile { get; set; } = AppPaths.HashNamesFile;

    internal string Rdr2NamesFile { get; set; } = AppPaths.Rdr2NamesFile;

    #region Requests

    /// <summary>
    /// Text is null when the file has no text; Error then says why. When Text is set, Error may
    /// still hold a warning about the conversion.
    /// </summary>
    private sealed record Decoded(string? Text, string? FileName, string Format, string? Error);

    /// <summary>
    /// Only its text building is used here: the delegate throws NotSupportedException, so any path
    /// that would need it fails instead of doing something unexpected.
    /// </summary>
    private static readonly PreviewService TextPreview = new((_, _) => throw new NotSupportedException(), null);

    /// <summary>
    /// Finds a path inside the game folder: a folder or file on disk, an archive, or a folder or file
    /// inside an archive (the archives it opens are closed with the result).
    /// </summary>
    private Located Locate(CliGameContext game, string input)
    {
        // An empty relative path names the game folder itself.
        string relative = RelativeOf(game, input);
        string full = game.Full(relative);
        // A folder on disk is tried first, so a real folder wins over an archive path of the same
        // name.
        if (relative.Length == 0 || Directory.Exists(full))
            return new Located { Kind = LocatedKind.Folder, RelativePath = relative, FullPath = full };
        if (File.Exists(full))
        {
            // Only archive files are opened; any other file on disk is returned as it is, with its
            // size.
            if (!FileTypes.IsArchive(Path.GetFileName(full)))
                return new Located { Kind = LocatedKind.File, RelativePath = relative, FullPath = full, Size = new FileInfo(full).Length };
            // The archive opened here is owned by the result and closed when the result is
            // disposed.
            var archive = OpenArchive(game, full, relative);
            return new Located
            {
                Kind = LocatedKind.Archive, RelativePath = relative, FullPath = full, Size = new FileInfo(full).Length,
                TopArchive = archive, Archive = archive, Folder = archive.Root,
            };
        }
        // A path that is neither a folder nor a file on disk may point inside an archive: it is
        // split at the archive file so the rest can be looked up in it.
        if (VirtualPath.TrySplit(full, out string archivePath, out string inner))
        {
            var top = OpenArchive(game, archivePath, game.Relative(archivePath));
            try
            {
                // The owner is the archive that directly holds the entry, which is a nested
                // archive for paths below one; nested entries must be read through it.
                var entry = top.FindEntry(inner, out var owner);
                switch (entry)
                {
                    case RpfDirectoryEntry folder:
                        return new Located
                        {
                            Kind = LocatedKind.ArchiveFolder, RelativePath = game.Relative(folder.FullPath), FullPath = folder.FullPath,
                            TopArchive = top, Folder = folder, Entry = folder,
                        };
                    // A nested archive must be checked before the general file case below, which
                    // would otherwise take it as a plain file.
                    case RpfBinaryFileEntry { IsArchive: true } nested:
                        // The nested archive is opened through its owner, while the top archive
                        // stays the one the result disposes.
                        var nestedArchive = owner!.OpenNested(nested);
                        return new Located
                        {
                            Kind = LocatedKind.Archive, RelativePath = game.Relative(nested.FullPath), FullPath = nested.FullPath,
                            Size = nested.Size, TopArchive = top, Archive = nestedArchive, Folder = nestedArchive.Root, Entry = nested,
                        };
                    case RpfFileEntry file:
                        return new Located
                        {
                            Kind = LocatedKind.ArchiveFile, RelativePath = game.Relative(file.FullPath), FullPath = file.FullPath,
                            Size = file.Size, TopArchive = top, Entry = file,
                        };
                }
            }
            catch (Exception ex) when (IsReadError(ex))
            {
                // The top archive is closed here because no result will own it and dispose it.
                top.Dispose();
                throw new CliException($"'{relative}' could not be opened: {ex.Message}");
            }
            // The path did not name any entry in the archive: the archive is closed and the "not
            // found" error follows.
            top.Dispose();
        }
        throw new CliException($"'{relative}' was not found in the game folder ({game.Folder}).");
    }

    /// <summary>A path given on the command line as a path relative to the game folder ("" for the folder itself).</summary>
    private static string RelativeOf(CliGameContext game, string input)
    {
        // Normalization comes first, so both '/' and '\' forms go through the checks below.
        string path = VirtualPaths.Normalize(input);
        // A full path must lie inside the game folder; any other full path is a usage error and
        // never a path on its own. The input is tested as typed, since a full path on Linux is no
        // longer one once its '/' became '\'.
        if (Path.IsPathFullyQualified(input.Trim().Trim('"')))
            return VirtualPaths.GetRelative(path, game.Folder)
                   ?? throw new CliException($"'{input}' is not inside the game folder ({game.Folder}).");
        // Each leading ".\" is dropped (".\.\a" becomes "a"), so relative paths typed from a shell
        // resolve the same way.
        while (path.StartsWith(".\\", StringComparison.Ordinal))
            path = path[2..];
        return path == "." ? "" : path.Trim('\\');
    }

    /// <summary>
    /// Read failures become CliException (exit 1 with the message) instead of going to the
    /// unexpected-error handler.
    /// </summary>
    private static RpfArchive OpenArchive(CliGameContext game, string file, string relative)
    {
        try
        {
            return RpfArchive.Open(file, game.Keys, game.Rdr2Keys, game.Gta4Key);
        }
        catch (Exception ex) when (IsReadError(ex))
        {
            throw new CliException($"'{relative}' could not be opened: {ex.Message}");
        }
    }

    private static byte[] ReadLocated(Located item)
    {
        try
        {
            return item.Read();
        }
        catch (Exception ex) when (IsReadError(ex))
        {
            throw new CliException($"'{item.RelativePath}' could not be read: {ex.Message}");
        }
    }

    /// <summary>
    /// The text of a file: text files and metadata as their text, binary metadata as XML, string tables
    /// and placements as readable text. Textures, models and other resources have none.
    /// </summary>
    private static Decoded Decode(string name, byte[] data, CancellationToken ct)
    {
        // String tables are tried first: a .gxt2 file that is a real text table is turned into
        // text here, with the label names that are known.
        string? gxt2 = Gxt2Text(name, data);
        if (gxt2 is not null)
            return new Decoded(gxt2, name + ".txt", "gxt2", null);
        var kind = FileTypes.Classify(name);
        string format = FormatOf(name, data);
        // Textures, models and other resources have no text form; the message points to info,
        // which describes them.
        if (kind is PreviewKind.TextureDictionary or PreviewKind.Model or PreviewKind.Archive)
            return new Decoded(null, null, format,
                               $"a {FileTypes.Describe(name, false).ToLowerInvariant()} has no text ('rpfview-cli info' describes it).");
        // The content types are tried from the most specific; anything else is reported as having
        // no text.
        return TextPreview.Build(name, name, data, kind, ct) switch
        {
            TextPreviewContent text => new Decoded(text.Text, text.SuggestedFileName, format,
                                                   text.FailureReason is null ? null : text.Notice),
            HexPreviewContent hex => new Decoded(null, null, format, hex.Notice ?? "the file is neither text nor metadata."),
            MessagePreviewContent message => new Decoded(null, null, format, message.Message),
            _ => new Decoded(null, null, format, "the file has no text."),
        };
    }

    /// <summary>The content format of a file, as the JSON output names it.</summary>
    private static string FormatOf(string name, byte[] data)
    {
        // GTA IV text and placement files are named by their extension alone, before any metadata
        // detection runs.
        switch (FileTypes.GetExtension(name))
        {
            case ".gxt":
                return "gta4-text";
            case ".gxt2":
                return "gxt2";
            case ".wpl":
                return "gta4-placements";
        }
        MetaFormat format;
        try
        {
            // Detection errors on broken data are not fatal: such a file falls through to the
            // resource or binary check below.
            format = MetaConverter.Detect(name, data);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            format = MetaFormat.Unknown;
        }
        return format switch
        {
            MetaFormat.ResourceMeta => "rsc-meta",
            MetaFormat.Pso => "pso",
            MetaFormat.Rbf => "rbf",
            MetaFormat.Text => "text",
            _ => ResourceFile.IsRsc7(data) || ResourceFile.IsRsc8(data) || ResourceFile.IsRsc5(data) ? "resource" : "binary",
        };
    }

    /// <summary>Whether grep searches a file when no name, path or type narrows the search.</summary>
    private static bool IsSearchable(string name)
        => IsConvertible(name) || FileTypes.IsTextExtension(name);

    /// <summary>The text of a GTA V string table, with the label names that are known; null for other files.</summary>
    private static string? Gxt2Text(string name, byte[] data)
    {
        // Both checks are needed: a file named .gxt2 whose data is not a text table returns null
        // and is decoded as a generic file.
        if (FileTypes.GetExtension(name) != ".gxt2" || !Gxt2TextTable.IsTextTable(data))
            return null;
        // Labels with no known name are passed on as null; the table then shows their hash.
        return Gxt2TextTable.ToText(data, name, hash => HashNames.Shared.TryGetName(hash, out string? label) ? label : null);
    }

    #endregion

    #region Finding and extracting

    /// <summary>
    /// The index entries the patterns and options choose, sorted by path. A pattern with '\' or '/' matches
    /// the path inside the game folder, one without matches the file name.
    /// </summary>
    private List<SelectedFile> Select(CliGameContext game, GameIndex index, IReadOnlyList<string> patterns, CliOptions options)
    {
        // A pattern containing a separator is matched against the whole relative path, any other
        // pattern only against the file name.
        var namePatterns = new List<string>();
        var pathPatterns = new List<string>();
        foreach (string pattern in patterns)
        {
            if (pattern.Contains('\\') || pattern.Contains('/'))
                pathPatterns.Add(PathPattern(game, pattern));
            else
                namePatterns.Add(pattern);
        }
        // --path patterns are normalized the same way as path patterns given as arguments.
        var paths = options.Paths.Select(p => PathPattern(game, p)).ToList();
        // Types are compared without the dot and ignoring case, so "--type YDR" and "ydr" pick the
        // same files.
        var types = options.Types.Count > 0 ? new HashSet<string>(options.Types, StringComparer.OrdinalIgnoreCase) : null;
        // The trailing separator keeps a folder that merely starts with the game folder's name
        // (for example "GTAV2") from matching. Disk paths off Windows use '/', so both sides are
        // compared with '\'.
        string prefix = game.Folder.Replace('/', '\\') + "\\";
        var result = new List<SelectedFile>();
        foreach (var entry in index.Entries)
        {
            string virtualPath = entry.VirtualPath.Replace('/', '\\');
            if (entry.IsDirectory || !virtualPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            string relative = virtualPath[prefix.Length..];
            // The mods folder holds changed copies of game files; leaving it out by default keeps
            // results to the original game.
            if (!options.IncludeMods && relative.StartsWith("mods\\", StringComparison.OrdinalIgnoreCase))
                continue;
            // A file passes when its name matches a name pattern or its path matches a path
            // pattern; with no patterns at all every file passes this step.
            if (patterns.Count > 0 && !GameFileScanner.MatchesAny(entry.Name, namePatterns)
                                   && !GameFileScanner.MatchesAny(relative, pathPatterns))
                continue;
            // The filters combine with AND: --path, --type and --in each narrow the result
            // further.
            if (paths.Count > 0 && !GameFileScanner.MatchesAny(relative, paths))
                continue;
            if (types is not null && !types.Contains(Path.GetExtension(entry.Name).TrimStart('.')))
                continue;
            if (options.InArchives.Count > 0 && !IsInArchive(relative, options.InArchives))
                continue;
            result.Add(new SelectedFile(entry, relative)
            {
                ArchivePath = entry.ArchiveFilePath is { } archive ? game.Relative(archive) : null,
            });
        }
        // Sorted for stable output, in the same case-insensitive order the paths are compared in
        // everywhere else.
        result.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath));
        return result;
    }

    /// <summary>A path pattern relative to the game folder (a full path inside it is made relative).</summary>
    private static string PathPattern(CliGameContext game, string pattern)
    {
        // Quotes left by a shell are removed and '/' becomes '\', the separator the index uses.
        string path = pattern.Trim().Trim('"').Replace('/', '\\');
        // A full path outside the game folder is kept as it is, so it simply matches nothing.
        if (Path.IsPathFullyQualified(pattern.Trim().Trim('"')) && VirtualPaths.GetRelative(path, game.Folder) is { } relative)
            return relative;
        while (path.StartsWith(".\\", StringComparison.Ordinal))
            path = path[2..];
        return path.TrimStart('\\');
    }

    /// <summary>Whether a file is inside an archive that one of the <c>--in</c> patterns matches (by name, or by path with '\').</summary>
    private static bool IsInArchive(string relative, IReadOnlyList<string> patterns)
    {
        // Checks each folder prefix of the path ("a.rpf", "a.rpf\b.rpf", ...), so a file inside a
        // nested archive matches a pattern on its parent archive as well.
        int separator = -1;
        // The condition is > 0 and not >= 0: the loop ends at the first separator found at index
        // 0, and a path with a leading '\' would stop at once, though the paths passed here have
        // no leading separator.
        while ((separator = relative.IndexOf('\\', separator + 1)) > 0)
        {
            string archivePath = relative[..separator];
            string archiveName = VirtualPaths.GetName(archivePath);
            if (!FileTypes.IsArchive(archiveName))
                continue;
            foreach (string pattern in patterns)
            {
                string normalized = pattern.Replace('/', '\\').Trim('\\');
                // A pattern with '\' is matched against the archive's path inside the game folder;
                // one without is matched only against its name.
                if (GameFileScanner.MatchesAny(normalized.Contains('\\') ? archivePath : archiveName, [normalized]))
                    return true;
            }
        }
        return false;
    }

    #endregion

    #region Reading files

    /// <summary>
    /// Reads the files in parallel, chunked by the archive that holds them, and hands each one to
    /// <paramref name="onData"/>. Files that cannot be read are handed to <paramref name="onError"/> with the reason.
    /// </summary>
    private void ReadFiles(CliGameContext game, IReadOnlyList<SelectedFile> files, Action<SelectedFile, byte[]> onData,
                           Action<SelectedFile, string> onError, CancellationToken ct)
    {
        // Returning early skips the chunk arithmetic and the progress output when there is nothing
        // to read.
        if (files.Count == 0)
            return;
        // Chunks of at least 32 files; with many files about four chunks per processor, which
        // balances the load while opening each archive as few times as possible. Example: 10,000
        // files on 8 processors give 10000 / 32 = 312 files per chunk.
        int chunkSize = Math.Max(32, files.Count / (Environment.ProcessorCount * 4));
        // Files of one archive file are grouped so each chunk opens it once; loose files on disk
        // (no archive) share the group with the "" key.
        var chunks = files.GroupBy(f => f.Entry.ArchiveFilePath ?? "", StringComparer.OrdinalIgnoreCase)
                          .SelectMany(g => g.Chunk(chunkSize).Select(c => (Archive: g.Key, Files: c)))
                          .OrderByDescending(c => c.Files.Length)
                          .ToList();
        int done = 0;
        try
        {
            var parallelOptions = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount };
            Parallel.ForEach(chunks, parallelOptions, chunk =>
            {
                RpfArchive? archive = null;
                try
                {
                    // An empty archive path means a loose file, read from disk below without
                    // opening any archive.
                    if (chunk.Archive.Length > 0)
                        archive = RpfArchive.Open(chunk.Archive, game.Keys, game.Rdr2Keys, game.Gta4Key);
                }
                catch (Exception ex) when (IsReadError(ex))
                {
                    // When the archive cannot be opened, every file of the chunk is reported as
                    // failed and the other chunks go on.
                    foreach (var file in chunk.Files)
                        onError(file, "the archive could not be opened: " + ex.Message);
                    return;
                }
                // "using" accepts null, so loose-file chunks pass through it with nothing to
                // dispose.
                using (archive)
                {
                    foreach (var file in chunk.Files)
                    {
                        ct.ThrowIfCancellationRequested();
                        byte[] data;
                        try
                        {
                            data = archive is null ? File.ReadAllBytes(file.Entry.VirtualPath) : ReadEntry(archive, file.Entry.VirtualPath);
                        }
                        catch (Exception ex) when (IsReadError(ex))
                        {
                            onError(file, ex.Message);
                            continue;
                        }
                        // onData is called from many threads at once; the callbacks lock the lists
                        // they add to.
                        onData(file, data);
                        // Only files read successfully are counted in the progress line.
                        int finished = Interlocked.Increment(ref done);
                        ShowProgress($"Read {finished:N0}/{files.Count:N0}: {file.Name}");
                    }
                }
            });
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
        {
            throw new OperationCanceledException(ct);
        }
        finally
        {
            ClearProgress();
        }
    }

    /// <summary>Reads one file of an archive by its path in the file index.</summary>
    private static byte[] ReadEntry(RpfArchive archive, string virtualPath)
    {
        // The index path is the archive's file path, a separator, and the inner path; an index
        // path no longer than that names the archive itself, which gives "".
        string inner = virtualPath.Length > archive.FilePath.Length ? virtualPath[(archive.FilePath.Length + 1)..] : "";
        if (archive.FindEntry(inner, out var owner) is not RpfFileEntry entry)
            throw new FileNotFoundException("not found in its archive (the file index may be out of date: run the command with --no-cache).");
        // The file is extracted through its owner, which is the nested archive when the entry lies
        // in one.
        return owner!.ExtractFile(entry);
    }

    /// <summary>Whether an exception means a file or archive could not be read (reported, not a crash).</summary>
    private static bool IsReadError(Exception ex)
        => ex is IOException or UnauthorizedAccessException or InvalidDataException or RpfKeysRequiredException
                 or InvalidOperationException or ArgumentException;

    #endregion

    #region Text dump

    /// <summary>
    /// <c>text-dump</c>: lists the strings of the game's text tables (GTA V .gxt2, GTA IV .gxt): hash, label,
    /// text and file, as text, JSON or CSV. <c>--language</c> keeps one language, <c>--label</c> chooses labels
    /// by name, hash or wildcard pattern.
    /// </summary>
    private int TextDump(List<string> args, CancellationToken ct)
    {
        // Must run before --json and --csv are checked, since it resets the options of the run.
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--language", "--label", "--csv", "--limit"]);
        if (_options.Json && _options.Csv)
            throw new UsageException("text-dump: choose --json or --csv, not both.");
        var game = Prepare(_options);
        var index = LoadIndex(game, _options, ct);
        string? language = _options.Language?.ToLowerInvariant();
        var files = Select(game, index, _options.Arguments, _options)
            .Where(f => FileTypes.GetExtension(f.Name) is ".gxt2" or ".gxt")
            .Where(f => language is null || IsLanguage(f.RelativePath, language))
            .ToList();
        var labels = _options.Labels;
        // Labels without wildcards are matched by hash, so they also match strings whose label
        // name is not known; labels with wildcards can only match known names.
        var labelHashes = labels.Where(l => l.IndexOfAny(new[] { '*', '?' }) < 0).Select(LabelHash).ToHashSet();
        var labelPatterns = labels.Where(l => l.IndexOfAny(new[] { '*', '?' }) >= 0).ToList();
        var rows = new List<(SelectedFile File, string? Table, uint Hash, string? Label, string Text, int Order)>();
        var failed = new List<(SelectedFile File, string Error)>();
        ReadFiles(game, files, (file, data) =>
        {
            try
            {
                // Rows are collected locally and added under a lock once per file, so the threads
                // contend only once per file.
                var found = new List<(SelectedFile File, string? Table, uint Hash, string? Label, string Text, int Order)>();
                int order = 0;

                // Keeps one string, unless --label leaves it out.
                void Add(string? table, uint hash, string text)
                {
                    string? label = HashNames.Shared.TryGetName(hash, out string? name) ? name : null;
                    // A string is kept when its hash matches a given label or its known name
                    // matches a pattern; with no --label every string is kept.
                    if (labels.Count > 0 && !labelHashes.Contains(hash)
                        && (label is null || !GameFileScanner.MatchesAny(label, labelPatterns)))
                        return;
                    // Order keeps the order of the strings within their file; the sort below uses
                    // it after the file path.
                    found.Add((file, table, hash, label, text, order++));
                }

                if (FileTypes.GetExtension(file.Name) == ".gxt2")
                {
                    foreach (var entry in Gxt2TextTable.Read(data))
                        Add(null, entry.LabelHash, entry.Text);
                }
                else
                {
                    foreach (var section in Gta4TextTable.Read(data))
                        foreach (var entry in section.Entries)
                            Add(section.Name, entry.KeyHash, entry.Text);
                }
                // rows is shared by all reading threads.
                lock (rows)
                    rows.AddRange(found);
            }
            catch (InvalidDataException ex)
            {
                lock (failed)
                    failed.Add((file, ex.Message));
            }
        }, (file, error) =>
        {
            lock (failed)
                failed.Add((file, error));
        }, ct);
        // Sorting by path and then the file's own order gives the same output every run, whatever
        // order the threads finished in.
        var ordered = rows.OrderBy(r => r.File.RelativePath, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Order).ToList();
        // The count shown respects --limit; the summary still reports the total.
        int shown = Math.Min(ordered.Count, _options.Limit ?? int.MaxValue);
        if (_options.Csv)
            _out.WriteLine("hash,label,text,table,path");
        foreach (var row in ordered.Take(shown))
        {
            // Hashes are always written as eight hex digits (0x0000ABCD, not 0xABCD), so they line
            // up and compare as text.
            string hash = $"0x{row.Hash:X8}";
            if (_options.Csv)
                _out.WriteLine(string.Join(',', Csv(hash), Csv(row.Label ?? ""), Csv(row.Text), Csv(row.Table ?? ""), Csv(row.File.RelativePath)));
            else
                Emit(new JsonRecord("text").Add("hash", hash).Add("label", row.Label).Add("text", row.Text)
                                           .Add("table", row.Table).Add("path", row.File.RelativePath),
                     $"{hash}\t{row.Label}\t{Escape(row.Text)}\t{row.File.RelativePath}");
        }
        ReportFailures(failed);
        string summary = $"{ordered.Count} string(s) in {files.Count} text file(s)"
                       + (shown < ordered.Count ? $", {shown} shown (--limit)." : ".");
        // With CSV the summary goes only to the error writer, never as a JSON record that would
        // break the CSV on the output.
        if (_options.Csv)
        {
            Note(summary);
            return failed.Count > 0 ? ExitFailed : ExitOk;
        }
        WriteSummary(game, index, "text-dump", summary,
                     new JsonRecord("summary").Add("strings", ordered.Count).Add("shown", shown)
                                              .Add("files", files.Count).Add("failed", failed.Count));
        return failed.Count > 0 ? ExitFailed : ExitOk;
    }

    /// <summary>
    /// Whether a text file belongs to a language: an archive or text table on its path is named after it
    /// ("american" matches american_rel.rpf, americandlc.rpf and american.gxt).
    /// </summary>
    private static bool IsLanguage(string relative, string language)
    {
        // Only archives and text tables on the path decide the language; ordinary folder names are
        // never compared.
        foreach (string part in relative.Split('\\'))
        {
            if (!FileTypes.IsArchive(part) && FileTypes.GetExtension(part) is not (".gxt" or ".gxt2"))
                continue;
            string name = Path.GetFileNameWithoutExtension(part);
            // "_rel" and "dlc" are stripped in this order, so "american_rel" and "americandlc"
            // both become "american".
            foreach (string suffix in new[] { "_rel", "dlc" })
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    name = name[..^suffix.Length];
            }
            if (name.Equals(language, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>The hash of a <c>--label</c>: a hash written as 0x… or hash_…, else the hash of the name.</summary>
    private static uint LabelHash(string label)
        => TryParseHash(label, out uint hash)
           && (label.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || label.StartsWith("hash_", StringComparison.OrdinalIgnoreCase))
            ? hash
            : Jenkins.Hash(label);

    /// <summary>A string on one line: backslashes, line breaks and tabs escaped.</summary>
    private static string Escape(string text)
        => text.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");

    /// <summary>A CSV field, quoted when needed.</summary>
    private static string Csv(string value)
        => value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    #endregion

    #region Ytd optimization

    /// <summary>The default value of <c>optimize-ytd --max</c>.</summary>
    public const int DefaultOptimizeMaxSize = 1024;

    /// <summary>
    /// Reads every texture dictionary the inputs name (files, and folders with their subfolders) and,
    /// with <c>--out</c>, writes an optimized copy of each one that has a texture larger than <c>--max</c>
    /// pixels; <c>--list</c> only shows what would change. Dictionaries that use less graphics memory than
    /// <c>--min-mib</c> are left out, and the inputs are never changed.
    /// </summary>
    private int OptimizeYtd(List<string> args, CancellationToken ct)
    {
        // optimize-ytd works on files on disk only and takes no game or selection options.
        _options = CliOptions.Parse(args, ["--out", "--max", "--min-mib", "--list", "--overwrite", "--json",
                                           "--quiet", "--verbose"]);
        if (_options.Arguments.Count == 0)
            throw new UsageException("optimize-ytd: give .ytd files or folders, e.g. rpfview-cli optimize-ytd resources\\mypack\\stream --out optimized.");

        // The size applies to the longer side of a texture, in pixels.
        int max = _options.MaxSize ?? DefaultOptimizeMaxSize;
        // MiB to bytes: --min-mib 1.5 gives 1.5 * 1024 * 1024 = 1,572,864 bytes; without it the
        // limit is 0 and no file is left out.
        long minBytes = (long)((_options.MinMib ?? 0) * 1024 * 1024);
        string? output = _options.Output is null ? null : Path.GetFullPath(_options.Output);
        if (output is null && !_options.ListOnly)
            throw new UsageException("optimize-ytd: give the output folder with --out (or use --list to only see what would change).");
        // Writing into the game folder is refused when the default GTA V folder can be found; with
        // --list nothing is written, so it is not checked.
        if (output is not null && !_options.ListOnly)
        {
            var defaultFolder = SafeDefaultGameFolder();
            if (defaultFolder is not null && IsSameOrInside(output, defaultFolder))
                throw new CliException($"The output folder must not be inside the game folder ({defaultFolder}).");
        }

        // The output folder is passed in so its own earlier outputs are not read again as inputs.
        var files = CollectYtdInputs(_options.Arguments, output);

        var outcomes = new List<YtdOutcome>();
        var below = new List<(YtdInput File, long Size)>();
        var skipped = new List<(YtdInput File, string Target)>();
        var failed = new List<(YtdInput File, string Error)>();
        int done = 0;
        var timer = Stopwatch.StartNew();
        if (!_options.ListOnly)
            Note($"Optimizing {files.Count} file(s) (textures up to {max} px) into {output}");
        // At most four files at a time: each one is read whole and its textures re-encoded, which
        // uses much memory per file.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 4),
            CancellationToken = ct,
        };
        Parallel.ForEach(files, parallelOptions, file =>
        {
            // With --list there is no output folder, and the target is the input file itself; it
            // is only shown, never written.
            string target = output is { } folder ? Path.Combine(folder, file.RelativePath) : file.Path;
            try
            {
                byte[] data = File.ReadAllBytes(file.Path);
                var result = TextureOptimizer.Optimize(data, max);
                // The size checked is the graphics memory before optimization; files below
                // --min-mib are left out even when their textures are too large.
                if (result.PhysicalSize < minBytes)
                {
                    lock (below)
                        below.Add((file, result.PhysicalSize));
                }
                else if (result.HasChanges && !_options.ListOnly && !_options.Overwrite && File.Exists(target))
                {
                    lock (skipped)
                        skipped.Add((file, target));
                }
                else
                {
                    // Only changed files are written; an unchanged file is recorded without
                    // writing anything.
                    if (result.HasChanges && !_options.ListOnly)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.WriteAllBytes(target, result.Data!);
                    }
                    lock (outcomes)
                        outcomes.Add(new YtdOutcome(file, result, target));
                }
            }
            catch (Exception ex) when (IsReadError(ex) || ex is ArgumentOutOfRangeException or FormatException or EndOfStreamException or ResourceFormatException)
            {
                lock (failed)
                    failed.Add((file, ex.Message));
            }
            finally
            {
                int finished = Interlocked.Increment(ref done);
                ShowProgress($"Optimized {finished:N0}/{files.Count:N0}: {file.RelativePath}");
            }
        });
        // Parallel.ForEach has no finally around it here, so the progress line is cleared only on
        // normal completion; cancellation reaches Run, which clears it.
        ClearProgress();

        // Results from the threads arrive in any order; they are sorted for stable output.
        var changed = outcomes.Where(o => o.Result.HasChanges).OrderBy(o => o.File.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var outcome in changed)
        {
            var optimization = outcome.Result;
            // Textures with a problem are not resized; they are shown apart, with their problem, as kept.
            var resized = optimization.Textures.Where(t => t.Method != TextureShrinkMethod.None).ToList();
            string detail = string.Join(", ", resized.Select(t => $"{t.Name} {t.Width}x{t.Height} -> {t.NewWidth}x{t.NewHeight}"));
            Emit(new JsonRecord(_options.ListOnly ? "plan" : "optimized")
                    .Add("path", outcome.File.Path).Add("relativePath", outcome.File.RelativePath)
                    .Add("physicalBefore", optimization.PhysicalSize).Add("physicalAfter", optimization.OptimizedPhysicalSize)
                    .Add("textures", optimization.TextureCount).Add("resized", resized.Count).Add("output", outcome.Target),
                 $"{outcome.File.RelativePath}\t{TextureOptimizer.FormatMiB(optimization.PhysicalSize)} -> {(_options.ListOnly ? "about " : "")}{TextureOptimizer.FormatMiB(optimization.OptimizedPhysicalSize)}\t{detail}");
            // Each texture that could not be shrunk is reported, so the user knows why the file is
            // still above the limit.
            foreach (var texture in optimization.Textures.Where(t => t.Problem is not null))
                Note($"Kept: {outcome.File.RelativePath}: {texture.Name} ({texture.Width}x{texture.Height}): {texture.Problem}");
        }
        // A file with no changes and no problem had no texture above --max.
        var within = outcomes.Where(o => !o.Result.HasChanges && o.Result.Problem is null).ToList();
        foreach (var outcome in within)
        {
            Detail($"Within the limit: {outcome.File.RelativePath} ({TextureOptimizer.FormatMiB(outcome.Result.PhysicalSize)})");
            if (_options.Json)
                Emit(new JsonRecord("unchanged")
                        .Add("path", outcome.File.Path).Add("relativePath", outcome.File.RelativePath)
                        .Add("physicalBefore", outcome.Result.PhysicalSize).Add("reason", "within limit"), null);
        }
        foreach (var (file, size) in below)
        {
            Detail($"Below --min-mib: {file.RelativePath} ({TextureOptimizer.FormatMiB(size)})");
            if (_options.Json)
                Emit(new JsonRecord("unchanged")
                        .Add("path", file.Path).Add("relativePath", file.RelativePath)
                        .Add("physicalBefore", size).Add("reason", "below min-mib"), null);
        }
        foreach (var (file, target) in skipped)
            if (_options.Json)
                Emit(new JsonRecord("skipped")
                        .Add("path", file.Path).Add("relativePath", file.RelativePath)
                        .Add("reason", "exists").Add("output", target), null);
        // Outcomes with a problem are counted as failures even though they were in outcomes; the
        // summary and the exit code count them.
        foreach (var outcome in outcomes.Where(o => o.Result.Problem is not null))
            failed.Add((outcome.File, outcome.Result.Problem!));
        foreach (var (file, error) in failed.OrderBy(f => f.File.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            Problem($"Failed: {file.RelativePath}: {error}");
            if (_options.Json)
                Emit(new JsonRecord("failed").Add("path", file.Path).Add("relativePath", file.RelativePath).Add("error", error), null);
        }

        // The before and after sums cover only the changed files, so the summary shows the saving
        // of what was optimized.
        long beforeBytes = changed.Sum(o => o.Result.PhysicalSize);
        long optimizedBytes = changed.Sum(o => o.Result.OptimizedPhysicalSize);
        string sum = _options.ListOnly
            ? $"{changed.Count} of {files.Count} file(s) have textures larger than {max} px: "
              + $"{TextureOptimizer.FormatMiB(beforeBytes)} -> about {TextureOptimizer.FormatMiB(optimizedBytes)} of graphics memory."
            : $"{changed.Count} of {files.Count} file(s) optimized in {timer.Elapsed.TotalSeconds:0.0} s: "
              + $"{TextureOptimizer.FormatMiB(beforeBytes)} -> {TextureOptimizer.FormatMiB(optimizedBytes)} of graphics memory. Written to {output}.";
        if (within.Count > 0)
            sum += $" {within.Count} already had no texture larger than {max} px.";
        if (below.Count > 0)
            sum += $" {below.Count} use less than {_options.MinMib:0.#} MiB and were left out.";
        if (skipped.Count > 0)
            sum += $" {skipped.Count} already existed in the output folder and were kept (use --overwrite to replace them).";
        if (failed.Count > 0)
            sum += $" {failed.Count} failed.";
        Note(sum);
        if (_options.Json)
            Emit(new JsonRecord("summary")
                    .Add("files", files.Count).Add(_options.ListOnly ? "toOptimize" : "optimized", changed.Count)
                    .Add("unchanged", within.Count + below.Count).Add("skipped", skipped.Count).Add("failed", failed.Count)
                    .Add("physicalBefore", beforeBytes).Add("physicalAfter", optimizedBytes).Add("maxSize", max).Add("output", output),
                null);
        // Any failed file makes the exit code 1, even when the others were written.
        return failed.Count > 0 ? ExitFailed : ExitOk;
    }

    /// <summary>
    /// The files the optimize-ytd inputs name: each file they gave, or a folder's texture dictionaries with
    /// their subfolders (named relative to the folder, with the folder's own name added when there is more
    /// than one input). The output folder's copies, when it is inside a folder that is searched, are left out.
    /// </summary>
    private static List<YtdInput> CollectYtdInputs(IReadOnlyList<string> arguments, string? output)
    {
        var result = new List<YtdInput>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string argument in arguments)
        {
            // Inputs are resolved to full paths, so a file named twice in different forms is read
            // once.
            string full = Path.GetFullPath(argument);
            if (File.Exists(full))
            {
                if (FileTypes.GetExtension(full) != ".ytd")
                    throw new UsageException($"optimize-ytd: '{argument}' is not a texture dictionary (.ytd).");
                if (seen.Add(full))
                    result.Add(new YtdInput(full, Path.GetFileName(full)));
            }
            else if (Directory.Exists(full))
            {
                var folder = Path.TrimEndingDirectorySeparator(full);
                // With several inputs the folder's own name becomes the first part of the output
                // path, so files of two folders with the same relative path do not overwrite each
                // other.
                string? prefix = arguments.Count > 1 ? Path.GetFileName(folder) : null;
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                                       MatchCasing = MatchCasing.CaseInsensitive };
                // Sorted so the inputs and outputs come in the same order every run.
                foreach (string file in Directory.EnumerateFiles(folder, "*.ytd", options).Order(StringComparer.OrdinalIgnoreCase))
                {
                    // The checks keep out non-dictionaries the case-insensitive "*.ytd" search
                    // found, the tool's own outputs below the search folder, and files already
                    // named by another input.
                    if (FileTypes.GetExtension(file) != ".ytd"
                        || (output is not null && IsSameOrInside(file, output))
                        || !seen.Add(file))
                        continue;
                    result.Add(new YtdInput(file, prefix is null ? Path.GetRelativePath(folder, file) : Path.Combine(prefix, Path.GetRelativePath(folder, file))));
                }
            }
            else
            {
                throw new CliException($"'{argument}' does not exist.");
            }
        }
        return result;
    }

    /// <summary>
    /// One texture dictionary an optimize-ytd input names; <see cref="Path"/> the file to read and
    /// <see cref="RelativePath"/> how it is named in the output (and in the messages).
    /// </summary>
    private sealed record YtdInput(string Path, string RelativePath);

    /// <summary>What optimize-ytd did with one texture dictionary: what was optimized, or what was going to.</summary>
    private sealed record YtdOutcome(YtdInput File, TextureDictionaryOptimization Result, string Target);

    /// <summary>The GTA V folder RPFView would use (its settings or a detected one); null when there is none or it cannot be found.</summary>
    private string? SafeDefaultGameFolder()
    {
        // Any failure to find the default folder only means the game-folder check is skipped; it
        // never fails the command.
        try { return DefaultGameFolder(CliGame.Gta5); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    #endregion

    #region Progress, output and messages

    /// <summary>
    /// Shows what the command is doing while the user waits, on the error writer and overwritten in
    /// place, at most every 100 ms unless <paramref name="force"/>. Skipped with <c>--quiet</c> and
    /// without <see cref="_showProgress"/>.
    /// </summary>
    private void ShowProgress(string value, bool force = false)
    {
        // Progress is drawn only for an interactive console (the constructor flag) and never with
        // --quiet.
        if (!_showProgress || _options.Quiet)
            return;
        var now = Environment.TickCount64;
        // Updates are limited to one per 100 ms; the read and the write are not one atomic step,
        // so two threads may both draw at about the same time, which only costs an extra redraw.
        if (!force && now - Interlocked.Read(ref _lastProgress) < 100)
            return;
        Interlocked.Exchange(ref _lastProgress, now);
        // The error writer is shared with messages from other threads; the lock keeps a progress
        // line from being written into the middle of one.
        lock (_err)
        {
            // Cut to 78 characters to stay within an 80-column console, since a line that wraps
            // cannot be overwritten with "\r".
            string text = value.Length > 78 ? value[..78] : value;
            // Padding to the length of the previous line erases what is left of a longer line.
            _err.Write($"\r{text.PadRight(_progressLength)}");
            _progressLength = text.Length;
        }
    }

    /// <summary>Erases the progress line, so the next message starts at the beginning of the console line.</summary>
    private void ClearProgress()
    {
        lock (_err)
        {
            if (_progressLength == 0)
                return;
            // Spaces overwrite the progress line and the second "\r" returns to the start of the
            // line for the next message.
            _err.Write("\r" + new string(' ', _progressLength) + "\r");
            _progressLength = 0;
        }
    }
    private int _progressLength;
    private long _lastProgress;

    /// <summary>Shows the progress of building the file index.</summary>
    private sealed class Progress : IProgress<string>
    {
        private readonly CliApp _app;

        public Progress(CliApp app)
        {
            _app = app;
        }

        /// <summary>
        /// Index-building progress is forced, since its reports come less often and each one is
        /// worth showing.
        /// </summary>
        public void Report(string value) => _app.ShowProgress(value, true);
    }

    /// <summary>Writes a result: the JSON record with <c>--json</c>, else the text line (none when it is null).</summary>
    private void Emit(JsonRecord json, string? text)
    {
        if (_options.Json)
        {
            _out.WriteLine(json.ToString());
            return;
        }
        // A text of null writes nothing in text mode; the record is written only with --json.
        if (text is not null)
            _out.WriteLine(text);
    }

    /// <summary>A message on the error writer, left out with <c>--quiet</c>.</summary>
    private void Note(string message)
    {
        if (_options.Quiet)
            return;
        ClearProgress();
        _err.WriteLine(message);
    }

    /// <summary>A message on the error writer, only with <c>--verbose</c>.</summary>
    private void Detail(string message)
    {
        if (!_options.Verbose)
            return;
        ClearProgress();
        _err.WriteLine(message);
    }

    /// <summary>A problem on the error writer, always shown.</summary>
    private void Problem(string message)
    {
        ClearProgress();
        _err.WriteLine(message);
    }

    /// <summary>The product version, without the build metadata after '+'.</summary>
    private static string Version
    {
        get
        {
            string? raw = typeof(CliApp).Assembly
                              .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            string text = raw ?? "0.0.0";
            int plus = text.IndexOf('+');
            // plus > 0 and not >= 0: a version that starts with '+' is shown whole and not as "".
            return plus > 0 ? text[..plus] : text;
        }
    }

    private int ShowVersion()
    {
        _out.WriteLine("rpfview-cli " + Version);
        return ExitOk;
    }

    /// <summary>The help text; returns <see cref="ExitOk"/> so callers can return it directly.</summary>
    private int WriteUsageReturning()
    {
        WriteUsage(_out);
        return ExitOk;
    }

    private static void WriteUsage(TextWriter w)
    {
        w.WriteLine($"""
            rpfview-cli {Version}: command-line tools of RPFView (GTA V Legacy and Enhanced, Red Dead Redemption 2, GTA IV).
            Reads the game files; never changes them.

            Finding and extracting files (these use a file index, see 'index'):
              rpfview-cli find <pattern>... [options]
                  Lists the matching files (path and size).
              rpfview-cli extract <pattern>... --out <folder> [options]
                  Extracts the matching files. The folder structure of the game is kept, e.g.
                  update\update.rpf\common\data\ai\weapons.meta.
              rpfview-cli extract-weapon-metas [--out <folder>] [options]
                  Extracts the GTA V weapon metadata of the game and all DLC packs: {string.Join(", ", WeaponMetaPatterns)}.
                  Default output folder: .\{DefaultWeaponOutput}.
              rpfview-cli convert <pattern>... --out <folder> [--to xml] [options]
                  Converts metadata (.ymt, .ymap, .ytyp, .meta, .pso, ... and GTA IV .gxt/.wpl) to readable XML or text.
                  Binary files get ".xml" added to their name (a.ymap.xml); text files keep theirs. Alias: meta2xml.
              rpfview-cli grep <expression> [<pattern>...] [options]
                  Searches the text of metadata and text files (binary metadata as XML) with a regular expression and
                  prints path:line:text. Without patterns, --path or --type it searches every metadata and text file.
              rpfview-cli export-textures <pattern>... --out <folder> [--format dds|png] [--mip <n>] [--texture <pattern>]
                  Saves the textures of texture dictionaries (.ytd, .wtd) and the textures inside models, one folder per
                  file: out\...\vehicles.rpf\adder.ytd\adder_badges.dds. DDS keeps every mip level; PNG saves one
                  (--mip, default 0, the largest). --texture chooses textures by name. --list lists them.
              rpfview-cli export-model <pattern>... --out <folder> [--format glb|obj] [--lod <level>] [--no-texture-search]
                  Saves models (.ydr, .ydd, .yft and GTA IV .wdr, .wdd, .wft) as glTF (.glb, textures inside) or OBJ (one
                  folder per model with its .mtl and PNG textures). --lod: 0-3 or high, medium, low, verylow (default
                  high; a model with fewer levels gives its lowest). Textures are looked up as in the app (next to the
                  model, shared vehicle textures, ...); --no-texture-search uses only the model's own.
                  A drawable dictionary gives one file per drawable.
              rpfview-cli text-dump [<pattern>...] [--language <name>] [--label <label>] [--csv]
                  Lists the game text (GTA V .gxt2, GTA IV .gxt; not RDR2 yet): hash, label, text, file. --language keeps
                  one language ("american" matches american_rel.rpf, americandlc.rpf, american.gxt). --label finds a
                  label by name (matched by its hash, so also when the name is unknown) or by a wildcard pattern.
              rpfview-cli index [--rebuild]
                  Shows the file index of the game (and builds it when needed).

            Making texture dictionaries smaller (files on disk, e.g. a FiveM resource; no game needed):
              rpfview-cli optimize-ytd <file or folder>... --out <folder> [--max <size>] [--min-mib <n>] [--list]
                  Halves the textures of .ytd files (GTA V Legacy and Enhanced) until their longer side is at most --max
                  pixels (default {DefaultOptimizeMaxSize}), which lowers the graphics memory FiveM reports ("uses 64.0 MiB of
                  physical memory"). A texture that has a mip level of that size keeps it unchanged (no quality loss); one
                  without is resized and encoded again in its own format. Folders are searched with their subfolders.
                  Only the files that change are written, with their path below the folder given; the files given are
                  never changed. --min-mib leaves out files that use less graphics memory. --list only shows what would
                  change. Textures inside models (.ydr, .ydd, .yft) are not changed.

            Hashes and names (no game needed):
              rpfview-cli hash <text>...
                  The joaat hash the game uses: text, hex, unsigned, signed (--json adds the case-sensitive hash).
              rpfview-cli unhash <hash>...
                  The names RPFView knows for hashes: 0x1234ABCD, hash_1234ABCD, hexadecimal or decimal (also negative).
              rpfview-cli names [export <file> | import <file>...] [--set meta|rdr2]
                  Without an action: how many names RPFView knows. export writes them to a file (one per line); import
                  adds the names of text files to RPFView's dictionary (hashnames.txt, or rdr2names.txt with
                  --set rdr2), so the app and the command line show them instead of hashes.

              A pattern without '\' or '/' matches file names ('*' and '?' wildcards), e.g. "*.ymt" or "handling*.meta".
              A pattern with one matches the path inside the game folder, e.g. "update\update.rpf\common\data\*.meta";
              a path without wildcards names one file. '*' also matches '\' in paths.

            Looking at one file or folder (a path inside the game folder, e.g. x64e.rpf\levels\gta5\vehicles.rpf):
              rpfview-cli ls [<path>] [--recursive] [--limit <n>]
                  Lists a folder, an archive or a folder inside an archive (kind, size, name). Default: the game folder.
              rpfview-cli cat <path> [--decode]
                  Writes the file to standard output: its bytes, or with --decode its text (binary metadata as XML,
                  GTA IV text tables and placements as text).
              rpfview-cli info <path>
                  Shows what a file is: sizes, compression, encryption, resource version, and a summary of its
                  content (textures of a texture dictionary, LODs and bones of a model, metadata format).

            Choosing files (find, extract, convert, grep, export-textures, export-model, text-dump):
              --type <ext,...>   Only these file types, e.g. --type ydr,yft.
              --path <pattern>   Only files whose path matches, e.g. --path "dlcpacks\*". Can be repeated.
              --in <pattern>     Only files inside a matching archive: an archive name ("x64*.rpf") or, with '\', its
                                 path ("update\update.rpf"). Can be repeated.
              --include-mods     Also include the mods folder (left out by default).
              --limit <n>        (find, grep, ls) Stop after n results.

            Other options:
              --game <folder>    Game folder. Default: the folder set in RPFView, else the detected one.
              --game-type <type> gta5, rdr2 or gta4. Default: the game of --game, else the game chosen in RPFView
                                 (extract-weapon-metas: gta5).
              --keys <folder>    Folder with the GTA V keys (or rdr2_pc_keys.dat). Default: the keys RPFView set up.
              --json             Results as JSON Lines: one object per line with a "type" field, then a "summary".
              --quiet, -q        No messages on standard error except problems.
              --verbose, -v      More messages (keys, index, timings).
              --no-cache         Rebuild the file index instead of using the saved one (alias: --rebuild).
              --out, -o <folder> (extract, convert, export-*, optimize-ytd) Output folder; must not be inside the game folder.
              --list             (extract, convert, export-*, optimize-ytd) Only list what would be written.
              --overwrite        (extract, convert, export-*, optimize-ytd) Replace files that already exist in the output folder.
              (grep) -i, --ignore-case   -F, --fixed-strings (no regular expression)   -l, --files-with-matches
              --version          Show the version.

            The file index: the first search of a game scans all its archives (a minute or two for GTA V) and saves the
            list of files in RPFView's data folder. Later commands use it, until the game files change.

            Exit codes: 0 success (also when nothing matched), 1 failure, 2 invalid command line, 130 cancelled.
            """);
    }

    #endregion
}
