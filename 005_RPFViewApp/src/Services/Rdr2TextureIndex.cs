using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Meta;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace RPFView.App.Services;

/// <summary>
/// Game-wide name-hash to texture-dictionary index for RDR2. Every texture
/// dictionary carries its texture name hashes, which are collected together
/// with the archetype-to-dictionary map and the dictionary parents. Build once
/// per game installation, save gzip-compressed, and reuse it across sessions
/// while the game's fingerprint matches.
/// </summary>
public sealed class Rdr2TextureIndex
{
    /// <summary>"R2TI".</summary>
    private const uint Magic = 0x49543252;
    /// <summary>Version 2 adds the archetype-to-texture-dictionary map the
    /// viewer needs to resolve what the game actually loads.</summary>
    private const int FormatVersion = 2;

    /// <summary>The RAGE resource virtual size limit.</summary>
    public const long MaxDictionarySize = 256L * 1024 * 1024;

    /// <summary>Name hash of the gtxd.ymt files that hold the texture dictionary parents.</summary>
    private static readonly uint GtxdName = RPFView.Core.Hashing.Jenkins.Hash("gtxd");

    /// <summary>Collapses an optional name map into the hash form the index keeps, empty when it is absent.</summary>
    internal static Dictionary<uint, uint> ToHashMap(IReadOnlyDictionary<string, string>? names) => names?.ToDictionary(p => Jenkins.Hash(p.Key), p => Jenkins.Hash(p.Value)) ?? [];


    /// <summary>Longest dictionary-to-dictionary parent chain followed; the bound stops a corrupt parent array from walking forever.</summary>
    private const int MaxParentDepth = 16;

    /// <summary>Archive size per parallel part of the build.</summary>
    private const long PartSize = 256L * 1024 * 1024;

    private readonly string[] _paths;
    private readonly uint[] _hashes;
    private readonly int[] _pathIds;
    private readonly Dictionary<uint, uint> _archetypeTextures;
    private readonly Dictionary<uint, uint> _parents;
    private readonly Lazy<Dictionary<uint, List<int>>> _dictionariesByName;

    private Rdr2TextureIndex(string fingerprint, string[] paths, uint[] hashes, int[] pathIds,
        Dictionary<uint, uint> archetypeTextures, Dictionary<uint, uint> parents)
    {
        Fingerprint = fingerprint;
        _paths = paths;
        _hashes = hashes;
        _pathIds = pathIds;
        _archetypeTextures = archetypeTextures;
        _parents = parents;
        // Name lookup is only needed by DictionariesOfModel. It is built lazily once, keyed by the
        // dictionary file name hash, with every path that shares that name.
        _dictionariesByName = new Lazy<Dictionary<uint, List<int>>>(() =>
        {
            var map = new Dictionary<uint, List<int>>();
            for (var i = 0; i < _paths.Length; i++)
            {
                var name = NameHashOf(Path.GetFileName(_paths[i]));
                if (!map.TryGetValue(name, out var ids))
                    map[name] = ids = [];
                ids.Add(i);
            }
            return map;
        });
    }

    public string Fingerprint { get; }
    public int DictionaryCount => _paths.Length;
    public int TextureCount => _hashes.Length;

    /// <summary>Archetype names the map dictionary chains were read from.</summary>
    public int ArchetypeCount => _archetypeTextures.Count;

    /// <summary>Texture dictionaries with a dictionary-to-dictionary parent.</summary>
    public int ParentCount => _parents.Count;

    /// <summary>
    /// Cheap fingerprint of the game the index was built for, so a restored
    /// copy is refused once the game files change. The name dictionary is part
    /// of it, because the index is only as exact as the names it can prove.
    /// </summary>
    public static string ComputeFingerprint(string gameFolder)
    {
        var exe = new FileInfo(Path.Combine(gameFolder, "RDR2.exe"));
        var name = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolder)).ToLowerInvariant();
        // The full path is lowercased so that a casing change in the folder does not invalidate
        // the saved copy. Exe size and write time, or "no exe", together with the name count, make
        // any update produce a different string.
        return $"{name}|{(exe.Exists ? $"{exe.Length}:{exe.LastWriteTimeUtc.Ticks}" : "no exe")}|names {HashNames.Rdr2Files.Count}";
    }

    /// <summary>Names of the form hash_01234567 carry the 32-bit name hash in hex; any other name is hashed.</summary>
    public static uint NameHashOf(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        // The name must be exactly 13 characters, "hash_" plus 8 hex digits, for example
        // hash_0000ABCD gives 0xABCD. Any other length, or text that is not hex, falls back to
        // hashing the name.
        return name.Length == 5 + 8 && name.StartsWith("hash_", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(name.AsSpan(5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hash)
                ? hash
                : Jenkins.Hash(name);
    }

    /// <summary>Archive paths whose dictionary carries the texture name, every owner of an ambiguous name.</summary>
    public IReadOnlyList<string> Find(string textureName)
        => FindHash(Jenkins.Hash(textureName.Trim()));

    /// <summary>One slice of the table; every archive whose dictionary header carries the name (an ambiguous name resolves to several).</summary>
    public IReadOnlyList<string> FindHash(uint hash)
    {
        // Array.BinarySearch returns any one of several equal entries, so the search steps back to
        // the first of the run before collecting. It relies on _hashes being sorted ascending,
        // which Build and FromDictionaries ensure by sorting pairs by hash and then by path.
        var first = Array.BinarySearch(_hashes, hash);
        if (first < 0)
            return [];
        while (first > 0 && _hashes[first - 1] == hash)
            first--;
        var owners = new List<string>();
        while (first < _hashes.Length && _hashes[first] == hash)
            owners.Add(_paths[_pathIds[first++]]);
        return owners;
    }

    /// <summary>
    /// Archives holding the texture dictionaries of a model's archetype and all its parents,
    /// nearest first. A model named with a _hi suffix falls back to the archetype without it.
    /// Empty when the archetype is unknown.
    /// </summary>
    public IReadOnlyList<string> DictionariesOfModel(string modelFileName)
    {
        if (!_archetypeTextures.TryGetValue(NameHashOf(modelFileName), out var name))
        {
            // The model stem is hashed directly here and not through NameHashOf, so a hash_ name
            // with a _hi suffix does not fall back.
            var stem = Path.GetFileNameWithoutExtension(modelFileName);
            if (!stem.EndsWith("_hi", StringComparison.OrdinalIgnoreCase)
                || !_archetypeTextures.TryGetValue(Jenkins.Hash(stem[..^3]), out name))
                return [];
        }
        var owners = new List<string>();
        var visited = new HashSet<uint>();
        // The loop ends on a zero name, a repeated name (a cycle in the parents), or after
        // MaxParentDepth steps. For example, A to B to A stops after two steps, when A fails
        // visited.Add.
        for (var depth = 0; name != 0 && depth < MaxParentDepth && visited.Add(name); depth++)
        {
            if (_dictionariesByName.Value.TryGetValue(name, out var ids))
                owners.AddRange(ids.Select(id => _paths[id]));
            // GetValueOrDefault yields 0 when there is no parent, and 0 ends the loop.
            name = _parents.GetValueOrDefault(name);
        }
        return owners;
    }

    /// <summary>
    /// Walks every archive under the game folder, nested archives included, and
    /// reads the texture name hashes of every texture dictionary up to the
    /// 256 MiB cap, the archetype dictionaries of the .ytyp map types and the
    /// dictionary parents of the gtxd .ymt files.
    /// </summary>
    public static Rdr2TextureIndex Build(string gameFolder, Rdr2Keys keys,
        IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        var fingerprint = ComputeFingerprint(gameFolder);
        var files = new DirectoryInfo(gameFolder).EnumerateFiles("*.rpf", new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        }).ToList();
        var threads = Math.Clamp(Environment.ProcessorCount, 1, 8);
        // Big archives first, each split into one part per 256 MiB, at most two
        // parts per worker, so a single large archive does not hold up the build.
        var work = files
            .SelectMany(Parts)
            .OrderByDescending(w => w.f.Length / w.packs)
            .ToList();
        var totalBytes = Math.Max(1L, files.Sum(f => f.Length));
        var doneBytes = 0L;
        var dictionaries = 0;
        var found = new ConcurrentBag<(string Path, uint[] Names)>();
        var archetypes = new ConcurrentBag<RPFView.Meta.ArchetypeDictionaries>();
        var parents = new ConcurrentBag<RPFView.Meta.TextureDictionaryParent>();
        Parallel.ForEach(work, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = threads }, item =>
        {
            try
            {
                using var archive = RpfArchive.Open(item.f.FullName, GtaKeys.Empty, keys);
                var entries = archive.Entries;
                for (var i = 0; i < entries.Count; i++)
                    if (i % item.packs == item.pack && entries[i] != archive.Root)
                        Walk(archive, entries[i]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidDataException or RpfKeysRequiredException or NotSupportedException)
            {
                AppLog.Info($"RDR2 texture index: {item.f.Name} skipped: {ex.Message}");
            }
        });

        IEnumerable<(FileInfo f, int pack, int packs)> Parts(FileInfo f)
        {
            // One part per 256 MiB, at least 1 and at most twice the worker count. With 8 workers,
            // a 3 GiB archive gives 12 parts and a 10 GiB archive gives 16.
            var packs = (int)Math.Clamp(f.Length / PartSize, 1L, threads * 2L);
            return Enumerable.Range(0, packs).Select(pack => (f, pack, packs));
        }

        void Walk(RpfArchive archive, RpfEntry entry)
        {
            ct.ThrowIfCancellationRequested();
            if (entry is RpfBinaryFileEntry nested && nested.IsArchive)
            {
                try
                {
                    var child = archive.OpenNested(nested);
                    foreach (var item in child.Entries)
                        if (item != child.Root)
                            Walk(child, item);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or
                    RpfKeysRequiredException or NotSupportedException)
                {
                    AppLog.Info($"RDR2 texture index: {nested.Name} skipped: {ex.Message}");
                }
                // A nested archive is walked in full by this part, because its entries are not
                // split across parts.
                return;
            }
            if (entry is not RpfFileEntry file)
                return;
            // Progress counts stored bytes as soon as an entry is reached, whether or not it is
            // read, so the fraction follows the archive bytes walked.
            var doneNow = Interlocked.Add(ref doneBytes, file.StoredSize);
            try
            {
                if (file is RpfResourceFileEntry resource && FileTypes.IsTextureDictionary(resource.Name)
                    && resource.Size <= MaxDictionarySize)
                {
                    var names = ReadNameHashes(archive.ExtractResource(resource));
                    if (names.Length != 0)
                    {
                        found.Add((archive.FullPath + "\\" + entry.Path, names));
                        var count = Interlocked.Increment(ref dictionaries);
                        // Reporting every 200th dictionary keeps progress traffic low across the
                        // worker threads.
                        if (count % 200 == 0)
                            progress?.Report(new OperationProgress(
                                Math.Min(0.99, doneNow / (double)totalBytes), $"{count:N0} texture dictionaries read"));
                    }
                }
                // Map types give the archetype dictionaries; the gtxd .ymt files
                // give the dictionary-to-dictionary parents.
                else if (file is RpfResourceFileEntry map && map.Version == 3
                    && FileTypes.GetExtension(file.Name) == ".ytyp")
                    foreach (var archetype in MapTypes.ReadArchetypes(archive.ExtractFile(map)))
                        archetypes.Add(archetype);
                else if (file is RpfBinaryFileEntry ymt && FileTypes.GetExtension(file.Name) == ".ymt"
                    && NameHashOf(file.Name) == GtxdName)
                    foreach (var link in MapTypes.ReadTextureDictionaryParents(file.Name, archive.ExtractFile(ymt)))
                        parents.Add(link);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or
                ResourceFormatException or ArgumentException or NotSupportedException)
            {
            }
        }
        // Parallel.ForEach observes the token, but this check also stops the build after a worker
        // swallowed nothing and the loop finished, before any assembly work.
        ct.ThrowIfCancellationRequested();
        var dictionariesFound = found.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        var paths = dictionariesFound.Select(f => f.Path).ToArray();
        var pairs = new List<(uint hash, int path)>(dictionariesFound.Sum(f => f.Names.Length));
        // Distinct drops a name listed twice in one dictionary, so FindHash never reports the same
        // archive twice for one hash.
        for (var path = 0; path < dictionariesFound.Length; path++)
            foreach (var hash in dictionariesFound[path].Names.Distinct())
                pairs.Add((hash, path));
        // Sorting by hash and then by path keeps _hashes searchable and gives each run of owners a
        // stable order. Paths were already sorted case-insensitively, so the same game yields the
        // same file.
        pairs.Sort((a, b) => a.hash != b.hash ? a.hash.CompareTo(b.hash) : a.path.CompareTo(b.path));
        var archetypeTextures = new Dictionary<uint, uint>();
        // Ordering before TryAdd makes the winner deterministic when several map types name one
        // archetype: the smallest dictionary hash is kept. Concurrent bag order would otherwise
        // change the result between builds.
        foreach (var archetype in archetypes.Where(a => a.TextureDictionary != 0).OrderBy(a => a.Name).ThenBy(a => a.TextureDictionary))
            archetypeTextures.TryAdd(archetype.Name, archetype.TextureDictionary);
        var parentMap = new Dictionary<uint, uint>();
        // As with archetypes, the first parent in sorted order wins for a child listed more than
        // once, so rebuilds agree.
        foreach (var link in parents.OrderBy(r => r.Child, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Parent, StringComparer.OrdinalIgnoreCase))
            parentMap.TryAdd(Jenkins.Hash(link.Child), Jenkins.Hash(link.Parent));
        return new Rdr2TextureIndex(fingerprint, paths,
            pairs.Select(p => p.hash).ToArray(), pairs.Select(p => p.path).ToArray(),
            archetypeTextures, parentMap);
    }

    /// <summary>The texture-name hashes of a dictionary resource, read from the hash array it declares.</summary>
    internal static uint[] ReadNameHashes(ResourceFile resource)
    {
        var reader = new ResourceReader(resource);
        // An empty array or a null pointer yields no names, and the caller then leaves the
        // dictionary out of the index.
        var (pointer, count, _) = reader.ReadArrayHeader(0x50000020);
        return count != 0 && pointer != 0 ? reader.ReadUInt32Array(pointer, count) : [];
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a temporary file and moving it over the target means a crash mid-save never
        // leaves a truncated index where TryLoad would find it.
        var temp = file + ".tmp";
        using (var stream = new GZipStream(File.Create(temp), CompressionLevel.Optimal))
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write(Fingerprint);
            writer.Write(_paths.Length);
            foreach (var path in _paths)
                writer.Write(path);
            writer.Write(_hashes.Length);
            for (var i = 0; i < _hashes.Length; i++)
            {
                writer.Write(_hashes[i]);
                writer.Write(_pathIds[i]);
            }
            WritePairs(writer, _archetypeTextures);
            WritePairs(writer, _parents);
        }
        // The move happens only after the using block has disposed the gzip stream, so the footer
        // is flushed before the file is replaced.
        File.Move(temp, file, overwrite: true);
    }

    private static void WritePairs(BinaryWriter writer, Dictionary<uint, uint> pairs)
    {
        writer.Write(pairs.Count);
        foreach (var (k, v) in pairs)
        {
            writer.Write(k);
            writer.Write(v);
        }
    }

    private static Dictionary<uint, uint> ReadPairs(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        // A negative count from a damaged file is rejected here. OutOfMemoryException from a huge
        // count is caught by TryLoad.
        if (count < 0)
            throw new InvalidDataException("Negative count.");
        var pairs = new Dictionary<uint, uint>(count);
        for (var i = 0; i < count; i++)
            pairs[reader.ReadUInt32()] = reader.ReadUInt32();
        return pairs;
    }

    /// <summary>The saved index, or null when it is missing, corrupt, of another version, or built for another game.</summary>
    public static Rdr2TextureIndex? TryLoad(string file, string fingerprint)
    {
        if (!File.Exists(file))
            return null;
        try
        {
            using var stream = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // Magic, version and fingerprint are checked before any count is trusted, so an index
            // from another format or another game returns null without further reading.
            if (reader.ReadUInt32() != Magic || reader.ReadInt32() != FormatVersion)
                return null;
            if (reader.ReadString() != fingerprint)
                return null;
            var paths = new string[reader.ReadInt32()];
            for (var i = 0; i < paths.Length; i++)
                paths[i] = reader.ReadString();
            var count = reader.ReadInt32();
            var hashes = new uint[count];
            var pathIds = new int[count];
            for (var i = 0; i < count; i++)
            {
                hashes[i] = reader.ReadUInt32();
                pathIds[i] = reader.ReadInt32();
                // The unsigned compare rejects both negative ids and ids past the last path in one
                // test, so a damaged file cannot make FindHash index outside _paths.
                if ((uint)pathIds[i] >= (uint)paths.Length)
                    return null;
            }
            var archetypeTextures = ReadPairs(reader);
            var parents = ReadPairs(reader);
            return new Rdr2TextureIndex(fingerprint, paths, hashes, pathIds, archetypeTextures, parents);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or OverflowException or OutOfMemoryException)
        {
            AppLog.Info($"{Path.GetFileName(file)} could not be loaded: {ex.Message}");
            return null;
        }
    }

    internal static Rdr2TextureIndex FromDictionaries(string fingerprint,
        IReadOnlyList<(string Path, IReadOnlyList<string> Names)> dictionaries,
        IReadOnlyDictionary<string, string>? archetypes = null,
        IReadOnlyDictionary<string, string>? parents = null)
    {
        // Unlike Build, this path does not remove duplicate names, so a name listed twice yields
        // the same owner twice.
        var pairs = new List<(uint hash, int path)>();
        for (var path = 0; path < dictionaries.Count; path++)
            foreach (var name in dictionaries[path].Names)
                pairs.Add((Jenkins.Hash(name), path));
        pairs.Sort((a, b) => a.hash != b.hash ? a.hash.CompareTo(b.hash) : a.path.CompareTo(b.path));
        return new Rdr2TextureIndex(fingerprint,
            dictionaries.Select(d => d.Path).ToArray(),
            pairs.Select(p => p.hash).ToArray(), pairs.Select(p => p.path).ToArray(),
            ToHashMap(archetypes), ToHashMap(parents));
    }
}
