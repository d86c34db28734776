using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using System.Collections.Concurrent;

namespace RPFView.Core.Indexing;

/// <summary>
/// Finds files whose names match any of a set of wildcard patterns beneath a folder.
///
/// Name-matching files on disk are emitted raw; every discovered archive is opened
/// (nested archives recurse), so its stored files are also name-matched.
/// <see cref="GameFile.IsInArchive"/> equal to false marks a raw match.
/// </summary>
public static class GameFileScanner
{
    /// <param name="skipFolder">given a folder's path relative to <paramref name="rootFolder"/>, returns true when it should not be descended into; null descends everywhere</param>
    /// <param name="progress">reports the count and name of each archive once it has been scanned</param>
    /// <param name="rdr2Keys">key set for RDR2 archives, passed on when opening archives</param>
    /// <param name="gta4Key">key for GTA IV archives, passed on when opening archives</param>
    public static GameFileScanResult Scan(string rootFolder, GtaKeys keys, IReadOnlyList<string> namePatterns,
                                          Action<GameFile> onFile, Func<string, bool>? skipFolder = null,
                                          IProgress<string>? progress = null, CancellationToken ct = default,
                                          Gta4Key? gta4Key = null, Rdr2Keys? rdr2Keys = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootFolder);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(namePatterns);
        ArgumentNullException.ThrowIfNull(onFile);

        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder));
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"'{rootFolder}' does not exist.");

        // Walk once, gathering everything; reparse points (junctions/symlinks)
        // are skipped so the one on-disk copy isn't reported twice.
        List<FileInfo> files = new();
        CollectFiles(new DirectoryInfo(root), root, skipFolder, files, ct);
        // Sorting by full path fixes the order raw matches are emitted in, whatever order the file
        // system enumerates them.
        files.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.FullName, b.FullName));

        int matches = 0;
        foreach (FileInfo file in files)
        {
            if (!MatchesAny(file.Name, namePatterns))
                continue;
            // Raw matches are emitted with no archive/entry.
            onFile(new(file.FullName, Relative(root, file.FullName), file.Length, null, null));
            // A plain increment is enough here because this loop runs before any parallel work
            // starts.
            matches++;
        }

        // Then every archive, searching its stored files by path.  One archive per
        // task, largest first: read-only opens of separate files don't contend.
        FileInfo[] archives = files.Where(static f => RpfFormat.IsArchiveFileName(f.Name.AsSpan())).ToArray();
        ConcurrentBag<string> errors = new();
        int done = 0;
        Parallel.ForEach(
            Enumerable.Range(0, archives.Length)
                      .OrderByDescending(i => archives[i].Length).ToArray(),
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
            i =>
            {
                try
                {
                    using var archive = RpfArchive.Open(archives[i].FullName, keys, rdr2Keys, gta4Key);
                    ScanArchive(archive, root, namePatterns, onFile, errors, ref matches, ct);
                }
                catch (OperationCanceledException) { throw; }
                // Damaged/unsupported archives shouldn't lose their siblings.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                             or InvalidDataException or RpfKeysRequiredException)
                {
                    errors.Add($"{Relative(root, archives[i].FullName)}: {e.Message}");
                }
                // Counted whether the archive succeeded or failed, so the last report reaches
                // archives.Length.
                int complete = Interlocked.Increment(ref done);
                progress?.Report($"Scanned {complete}/{archives.Length}: {archives[i].Name}");
            });

        // Parallel tasks add errors in no fixed order, so they are sorted to make the result the
        // same between runs.
        return new(archives.Length, matches, errors.OrderBy(static e => e, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// An empty pattern list matches no name.
    /// </summary>
    public static bool MatchesAny(string name, IReadOnlyList<string> patterns)
    {
        foreach (string pattern in patterns)
            if (Wildcard.IsMatch(name.AsSpan(), pattern.AsSpan()))
                return true;
        return false;
    }

    private static void CollectFiles(DirectoryInfo folder, string root, Func<string, bool>? skipFolder,
                                     List<FileInfo> files, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Unreadable folders are passed over instead of throwing.
        EnumerationOptions options = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        files.AddRange(folder.EnumerateFiles("*", options));
        foreach (DirectoryInfo sub in folder.EnumerateDirectories("*", options))
            if (skipFolder is null || !skipFolder(Relative(root, sub.FullName)))
                CollectFiles(sub, root, skipFolder, files, ct);
    }

    private static void ScanArchive(RpfArchive archive, string root, IReadOnlyList<string> patterns,
                                    Action<GameFile> onFile, ConcurrentBag<string> errors, ref int matches,
                                    CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Stored-file paths continue the containing archive's path
        // with a '\' separator.
        string prefix = archive.FullPath + "\\";
        foreach (RpfEntry entry in archive.Entries)
        {
            if (entry is not RpfFileEntry fileEntry) continue;

            // For example, an entry "a\b.ydr" in an archive with FullPath "x.rpf" gets the path
            // "x.rpf\a\b.ydr".
            string path = prefix + entry.Path;
            if (MatchesAny(entry.Name, patterns))
            {
                onFile(new(path, Relative(root, path), fileEntry.Size, archive, fileEntry));
                // Archive tasks run in parallel and share this counter, so it is incremented
                // atomically.
                Interlocked.Increment(ref matches);
            }

            // Recurse into nested archives.
            if (fileEntry is RpfBinaryFileEntry nested && nested.IsArchive)
            {
                try
                {
                    ScanArchive(archive.OpenNested(nested), root, patterns, onFile, errors, ref matches, ct);
                }
                catch (Exception e) when (e is InvalidDataException or RpfKeysRequiredException or IOException)
                {
                    errors.Add($"{Relative(root, path)}: {e.Message}");
                }
            }
        }
    }

    private static string Relative(string root, string path) => Path.GetRelativePath(root, path);
}
