/*
 * Builds hash-name dictionaries by harvesting candidate strings from a game folder and its search
 * index. Build runs the general flow: built-in names, the game executable, text metadata files
 * read through the archive sessions, and index file names all go through MetaNames, and the result
 * is saved to the output file. BuildRdr2 collects the hashes behind hash_XXXXXXXX entry names,
 * scans the executable and archived files for ASCII runs with ScanStrings, filters them with
 * RateRdr2Name, and adds Jenkins-hash matches to HashNames.Rdr2Files before saving. Both flows run
 * on the thread pool, report progress fractions, turn most failures into warnings, and return a
 * result record.
 */
using System.Text;
using RPFView.Core.Hashing;
using RPFView.Core.Indexing;
using RPFView.Meta;

namespace RPFView.App.Services;

public sealed record NameDictionaryResult(int NamesBefore, int NamesAfter,
    int FromExecutable, int FromXml, int XmlFilesRead, int FromFileNames,
    IReadOnlyList<string> Warnings, bool Cancelled)
{
    /// <summary>
    /// Both counts come from HashNames.Shared, taken before and after the build; for example, 1200
    /// before and 1350 after gives 150.
    /// </summary>
    public int Added => NamesAfter - NamesBefore;
}

/// <summary>
/// "Build name dictionary": harvests candidate strings out of the game (strings in the executable,
/// names referenced inside the game's own metadata/XML, and file names from the search index),
/// keeps the ones that hash to a known hash, and saves them into hashnames.txt.
/// </summary>
public sealed class NameDictionaryService
{
    /// <summary>
    /// The cap applies to the first 6000 matching index entries, in index order. The size limit of
    /// 4L &lt;&lt; 20 (4 MiB) is used both to filter by indexed size and as the read limit.
    /// </summary>
    public const int MaxXmlFiles = 6000;               // safety caps so a build can't run away
    public const long MaxXmlFileSize = 4L << 20;

    private readonly ArchiveSessionManager _sessions;
    private readonly GameIndexService _index;
    private readonly string _outputFile;

    /// <summary>
    /// 16L &lt;&lt; 20 is 16 MiB; entries larger than this are not read during the RDR2 scan.
    /// </summary>
    public const long MaxRdr2SourceSize = 16L << 20;
    public const int MinRdr2NameLength = 4;

    /// <summary>
    /// Enumerable.Contains uses ordinal, case-sensitive comparison here, so matching depends on the
    /// form FileTypes.GetExtension returns.
    /// </summary>
    private static readonly string[] XmlExtensions = { ".meta", ".xml" };

    /// <summary>Resource formats that are still scanned for names even though they're game resources.</summary>
    private static readonly HashSet<string> Rdr2MetaResourceExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".ymt", ".ymap", ".ytyp", ".ymf" };

    public NameDictionaryService(ArchiveSessionManager sessions, GameIndexService index, string outputFile)
    {
        _sessions = sessions;
        _index = index;
        _outputFile = outputFile;
    }

    /// <summary>
    /// The token is not passed to Task.Run, so the work always starts; Build checks the token
    /// itself and reports it through Cancelled.
    /// </summary>
    public Task<NameDictionaryResult> BuildAsync(string gameFolder, IProgress<OperationProgress>? progress,
        CancellationToken ct) => Task.Run(() => Build(gameFolder, progress, ct));

    private NameDictionaryResult Build(string gameFolder, IProgress<OperationProgress>? progress,
        CancellationToken ct)
    {
        // The count is captured before any harvesting so that NamesAfter minus NamesBefore
        // reflects this run.
        var hashes = HashNames.Shared;
        var namesBefore = hashes.Count;
        var warnings = new List<string>();
        var fromExe = 0;
        var fromXml = 0;
        var xmlFiles = 0;
        var fromFiles = 0;

        // A failure here becomes a warning and the build goes on; OutOfMemoryException is excluded
        // from every catch filter here, so it propagates.
        try { MetaNames.EnsureBuiltInNamesLoaded(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { warnings.Add("Built-in names unavailable: " + ex.Message); }

        var exe = GameFolderLocator.GameExecutableIn(gameFolder);
        if (exe != null)
        {
            progress?.Report(new OperationProgress(0.02, $"Scanning {Path.GetFileName(exe)}…"));
            try { fromExe = MetaNames.HarvestStrings(File.ReadAllBytes(exe), 3); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { warnings.Add($"{Path.GetFileName(exe)}: {ex.Message}"); }
        }
        else warnings.Add("No valid game folder: the game executable was not scanned.");

        var index = _index.Index;
        if (index == null)
            warnings.Add("The search index is not available: metadata files and file names were not harvested.");
        else
        {
            IReadOnlyList<IndexedEntry> entries;
            try { entries = index.Entries; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { entries = Array.Empty<IndexedEntry>(); warnings.Add("Index entries unavailable: " + ex.Message); }

            // Keeps non-directory entries whose indexed size is within the cap and whose extension
            // is .meta or .xml. Take runs after the filter.
            var xml = entries
                .Where(e => !e.IsDirectory && e.Size <= MaxXmlFileSize && XmlExtensions.Contains(FileTypes.GetExtension(e.Name)))
                .Take(MaxXmlFiles).ToList();
            for (var i = 0; i < xml.Count; i++)
            {
                if (ct.IsCancellationRequested) break;
                var e = xml[i];
                // Progress is reported every 25 files and mapped into 0.10–0.90; for example, file
                // 250 of 1000 reports 0.10 + 0.80 × 0.25 = 0.30.
                if (i % 25 == 0)
                    progress?.Report(new OperationProgress(0.10 + 0.80 * i / Math.Max(1, xml.Count), $"Reading metadata {i:N0}/{xml.Count:N0}"));
                try
                {
                    var data = _sessions.ReadFile(e.VirtualPath, MaxXmlFileSize);
                    // Binary content is skipped without counting it in xmlFiles.
                    if (!FileTypes.LooksLikeText(data)) continue;
                    fromXml += MetaNames.HarvestFromXml(PreviewService.DecodeText(data));
                    xmlFiles++;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Other per-file exceptions are swallowed silently. NotImplementedException
                    // ends the whole loop with a single warning instead of one per file.
                    if (ex is NotImplementedException) { warnings.Add("Metadata harvesting is not available in this build."); break; }
                }
            }

            // File names come from every entry, directories included. Blank names are dropped, and
            // names are deduplicated case-insensitively, so "Door.ydr" and "door.ytd" yield one
            // "Door".
            if (!ct.IsCancellationRequested)
            {
                progress?.Report(new OperationProgress(0.92, "Adding file names…"));
                fromFiles = MetaNames.AddNames(entries.Select(e => Path.GetFileNameWithoutExtension(e.Name))
                    .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase));
            }
        }

        progress?.Report(new OperationProgress(0.97, "Saving hash names…"));
        // Saving happens even after cancellation, so a partial harvest is kept. Only I/O and
        // access errors become warnings.
        try { MetaNames.SaveFile(_outputFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { warnings.Add("hashnames.txt could not be saved: " + ex.Message); }

        progress?.Report(new OperationProgress(1.0, null));
        return new NameDictionaryResult(namesBefore, hashes.Count, fromExe, fromXml, xmlFiles, fromFiles,
            warnings, ct.IsCancellationRequested);
    }

    /// <summary>Reloads the RDR2 dictionary from the given file.</summary>
    public static int LoadRdr2Names(string file)
    {
        // On an I/O or access failure, the problem is logged and 0 is returned; other exceptions
        // reach the caller.
        try { return HashNames.Rdr2Files.LoadFile(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AppLog.Warn(Path.GetFileName(file) + " could not be loaded.", ex); return 0; }
    }

    /// <summary>
    /// "Build RDR2 name dictionary": the game doesn't store file paths (just hash_XXXXXXXX
    /// names), so names are recovered from the strings in RDR2.exe and in the game's own files.
    /// Every unnamed hash is checked against those strings; matches are saved into the output file.
    /// </summary>
    public Task<Rdr2NameResult> BuildRdr2Async(string gameFolder, string outputFile,
        IProgress<OperationProgress>? progress, CancellationToken ct)
        => Task.Run(() => BuildRdr2(gameFolder, outputFile, progress, ct));

    private Rdr2NameResult BuildRdr2(string gameFolder, string outputFile,
        IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        var warnings = new List<string>();
        var index = _index.Index?.Entries;
        // Without index entries nothing can be matched, so the method returns zero counts
        // immediately.
        if (index == null)
        {
            warnings.Add("The search index is not available: build it first (Tools → Rebuild search index).");
            return new Rdr2NameResult(0, 0, 0, warnings, false);
        }

        var unnamed = new HashSet<uint>();
        // The eight characters after "hash_" are parsed as hex; for example, "hash_1A2B3C4D.ydr"
        // yields 0x1A2B3C4D. The set collapses the same hash seen in several archives.
        foreach (var e in index)
            if (!e.IsDirectory && e.Name.StartsWith("hash_", StringComparison.Ordinal) && e.Name.Length >= 13 &&
                uint.TryParse(e.Name.AsSpan(5, 8), System.Globalization.NumberStyles.HexNumber, null, out var h))
                unnamed.Add(h);

        var namedCount = 0;
        var sourceId = 0;
        // name hash → (lowercased text, file it was first seen in): a second sighting from a different
        // file promotes weak candidates to accepted
        var pending = new Dictionary<uint, (string Text, int Source)>();
        // This counts distinct unnamed hashes, not names.
        var namesBefore = unnamed.Count;

        // Tries the whole string, the string without its extension, the last path segment, and
        // that segment without its extension. For example, "props/barrel01.ydr" gives
        // "props/barrel01.ydr", "props/barrel01", "barrel01.ydr" and "barrel01". The check dot > 0
        // leaves a leading dot alone.
        void Visit(string text)
        {
            var n = text.AsSpan().Trim('/');
            if (n.Length < 4) return;
            Consider(n);
            var dot = n.LastIndexOf('.');
            if (dot > 0) Consider(n[..dot]); // extension-less counterpart
            var slash = n.LastIndexOfAny('/', '\\');
            if (slash >= 0 && slash + 1 < n.Length)
            {
                var file = n[(slash + 1)..];
                Consider(file);
                dot = file.LastIndexOf('.');
                if (dot > 0) Consider(file[..dot]);
            }
        }

        // The rating is checked before hashing, so rejected text never claims a hash. A matched
        // hash is removed from unnamed, so later candidates with the same hash are ignored.
        void Consider(ReadOnlySpan<char> name)
        {
            var trust = RateRdr2Name(name);
            if (trust == Rdr2NameTrust.Reject) return;
            var h = Jenkins.Hash(name);
            if (!unnamed.Contains(h)) return;

            var lower = name.ToString().ToLowerInvariant();
            if (trust == Rdr2NameTrust.NeedsSecondFile)
            {
                // The first weak sighting is only recorded. A later one counts only if it has the
                // same lowercased text and a different sourceId; the executable is source 0 and
                // files are sources 1 and up.
                if (!pending.TryGetValue(h, out var seen)) { pending[h] = (lower, sourceId); return; }
                // must be independent evidence: the same text re-seen in a different file
                if (seen.Text != lower || seen.Source == sourceId) return;
            }
            unnamed.Remove(h);
            pending.Remove(h);
            HashNames.Rdr2Files.Add(lower);
            namedCount++;
        }

        // When gameFolder is null or RDR2.exe is missing, only the archived files are scanned.
        var exe = gameFolder == null ? null : Path.Combine(gameFolder, "RDR2.exe");
        if (exe != null && File.Exists(exe))
        {
            progress?.Report(new OperationProgress(0.02, "Scanning RDR2.exe…"));
            try { ScanStrings(File.ReadAllBytes(exe), Visit); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { warnings.Add("RDR2.exe: " + ex.Message); }
        }

        // Keeps files inside archives that are within 16 MiB and are not archives themselves.
        // Resources are kept only if they have one of the listed meta extensions.
        var sources = index
            .Where(e => !e.IsDirectory && e.ArchiveFilePath != null && e.Size <= MaxRdr2SourceSize &&
                        !FileTypes.IsArchive(e.Name) &&
                        (!e.IsResource || Rdr2MetaResourceExtensions.Contains(FileTypes.GetExtension(e.Name))))
            .ToList();
        var filesScanned = 0;
        // The loop ends early once every hash has a name.
        for (var i = 0; i < sources.Count && unnamed.Count > 0; i++)
        {
            if (ct.IsCancellationRequested) break;
            // Progress is reported every 200 files and mapped into 0.05–0.95.
            if (i % 200 == 0)
                progress?.Report(new OperationProgress(0.05 + 0.9 * i / Math.Max(1, sources.Count),
                    $"Reading game files {i:N0}/{sources.Count:N0} ({namedCount:N0} names found)"));
            try
            {
                // The sourceId is set before the scan, so every sighting in this file shares one
                // id. It is one-based so that it never equals the executable's 0.
                sourceId = i + 1;
                ScanStrings(_sessions.ReadFile(sources[i].VirtualPath, MaxRdr2SourceSize + 16), Visit);
                filesScanned++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }

        progress?.Report(new OperationProgress(0.97, "Saving names…"));
        // The whole Rdr2Files dictionary is saved, including after cancellation.
        try { HashNames.Rdr2Files.SaveFile(outputFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { warnings.Add(Path.GetFileName(outputFile) + " could not be saved: " + ex.Message); }

        progress?.Report(new OperationProgress(1.0, null));
        return new Rdr2NameResult(namesBefore, namedCount, filesScanned, warnings, ct.IsCancellationRequested);
    }

    /// <summary>Rates how far a candidate name can be trusted as a match for an unnamed hash.</summary>
    public static Rdr2NameTrust RateRdr2Name(ReadOnlySpan<char> name)
    {
        // For example, "prop_barrel.ydr" strips "ydr", contains '_', and has 11 characters, so it
        // is accepted. "ab_c" has a separator but only 4 characters, so it needs a second file.
        // "barrel" needs a second file, "barrel01" is accepted, and "cart" is rejected.
        if (name.Length < 4 || !char.IsAsciiLetter(name[0])) return Rdr2NameTrust.Reject;
        var dot = name.LastIndexOf('.');
        if (dot >= 0)
        {
            var ext = name[(dot + 1)..];
            if (ext.Length is < 1 or > 5) return Rdr2NameTrust.Reject;
            foreach (var c in ext) if (!char.IsAsciiLetterOrDigit(c)) return Rdr2NameTrust.Reject;
            // After the last extension is removed, any remaining '.', '\\', ':' or '-' rejects the
            // name, so "a.b.ydr" fails.
            name = name[..dot];
        }
        var embedded = false;
        foreach (var c in name)
        {
            if (c is '/' or '_') embedded = true;
            else if (!char.IsAsciiLetterOrDigit(c)) return Rdr2NameTrust.Reject;
        }
        // A name such as "abcd/.txt" reaches this check with a trailing slash after its extension
        // is removed.
        if (name.EndsWith('/')) return Rdr2NameTrust.Reject;
        if (embedded) return name.Length < 6 ? Rdr2NameTrust.NeedsSecondFile : Rdr2NameTrust.Accept;
        if (name.Length >= 8) return Rdr2NameTrust.Accept;
        return name.Length >= 6 ? Rdr2NameTrust.NeedsSecondFile : Rdr2NameTrust.Reject;
    }

    /// <summary>Reports every run of 4–199 name characters (letters, digits, \ _ : - . /) in the data.</summary>
    private static void ScanStrings(ReadOnlySpan<byte> data, Action<string> visit)
    {
        var start = -1;
        // The loop runs to i == data.Length, where inName is false, so a run that ends at the last
        // byte is still flushed.
        for (var i = 0; i <= data.Length; i++)
        {
            // The byte range '0'..':' covers the digits and the colon, and '-'..'/' covers '-',
            // '.' and '/'.
            var inName = i < data.Length && data[i] is (>= (byte)'a' and <= (byte)'z') or (>= (byte)'A' and <= (byte)'Z')
                or (>= (byte)'0' and <= (byte)':') or (byte)'\\' or (byte)'_' or (>= (byte)'-' and <= (byte)'/');
            if (inName)
            {
                if (start < 0) start = i;
            }
            else if (start >= 0)
            {
                var length = i - start;
                // A run of 200 or more bytes is dropped entirely rather than truncated.
                if (length >= 4 && length < 200)
                    visit(Encoding.ASCII.GetString(data.Slice(start, length)));
                start = -1;
            }
        }
    }

    /// <summary>How far one candidate name can be trusted.</summary>
    public enum Rdr2NameTrust
    {
        /// <summary>Unusable: a hash match here proves nothing.</summary>
        Reject,
        /// <summary>Usable only with a confirming second sighting in a different file.</summary>
        NeedsSecondFile,
        /// <summary>Strong enough on its own.</summary>
        Accept
    }
}
