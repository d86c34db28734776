using RPFView.Core.Crypto;
using RPFView.Core.Indexing;

namespace RPFView.App.Viewers.Studio;

internal sealed class PedWardrobe : IPedWardrobe
{
    private static readonly string[] Patterns =
        [.. new[] { "*.ydd", "*.ytd", "*.yft" }, .. DlcLoadOrder.FilePatterns];

    private readonly List<(HostFile File, PedFileLocation Location)> _files;
    private readonly DlcLoadOrder _loadOrder;
    private readonly HashSet<string> _pedSet;

    internal PedWardrobe(
        IEnumerable<(HostFile File, PedFileLocation Location)> files,
        IEnumerable<DlcPackInfo> packs,
        IEnumerable<(string Pack, string Archive)> overlayArchives,
        IEnumerable<string> packsWithContent,
        IEnumerable<string> modelNames)
        : this(files, new DlcLoadOrder(packs, overlayArchives, packsWithContent), modelNames)
    {
    }

    private PedWardrobe(
        IEnumerable<(HostFile File, PedFileLocation Location)> files,
        DlcLoadOrder loadOrder,
        IEnumerable<string> modelNames)
    {
        _files = [.. files];
        _loadOrder = loadOrder;

        var folders = _files.Select(f => f.Location.Folder).ToHashSet();
        // A model counts as a ped only when some scanned file sits in its folder or its "_p"
        // folder. Names are lowercased to match the lowercased folders.
        Peds = modelNames
            .Select(n => n.ToLowerInvariant())
            .Where(n => folders.Contains(n) || folders.Contains(n + "_p"))
            .Distinct()
            // A multiplayer player pins the head texture, extra drawables and overlays by ordinal,
            // so its slot order has to match the game's component bits — not list alphabetically.
            .OrderBy(n => n switch
            {
                "mp_m_freemode_01" => 0,
                "mp_f_freemode_01" => 1,
                _ => 2,
            })
            .ThenBy(n => n, System.StringComparer.Ordinal)
            .ToList();

        // `CollectionOf` uses this set to keep another ped's folders out of a collection.
        _pedSet = Peds.ToHashSet(System.StringComparer.Ordinal);
    }

    public IReadOnlyList<string> Peds { get; }
    public int FileCount => _files.Count;

    public static PedWardrobe Scan(
        string gameFolder, GtaKeys keys, System.IProgress<string>? progress,
        System.Threading.CancellationToken ct)
    {
        var files = new List<(HostFile, PedFileLocation)>();
        var models = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var gameData = new List<(string Virtual, byte[] Data)>();
        // The callback's shared lists are only touched under this lock.
        var gate = new object();

        GameFileScanner.Scan(gameFolder, keys, Patterns,
            file =>
            {
                // The DLC pack data names the equippable slots; it is not a drawable or texture and
                // `PedNaming` would reject it.
                if (file.Name.EndsWith(".xml", System.StringComparison.OrdinalIgnoreCase))
                {
                    byte[] data;
                    // Unreadable pack data is dropped and the scan goes on; other exceptions still
                    // propagate.
                    try { data = file.ReadAllBytes(); }
                    catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.UnauthorizedAccessException) { return; }
                    lock (gate) gameData.Add((file.VirtualPath, data));
                    return;
                }

                // A `.yft` is the ped itself, kept by its name without extension.
                if (file.Name.EndsWith(".yft", System.StringComparison.OrdinalIgnoreCase))
                {
                    lock (gate) models.Add(System.IO.Path.GetFileNameWithoutExtension(file.Name));
                    return;
                }

                // Streamed copies are skipped, as is anything not named like a ped drawable or texture.
                if (StudioPaths.IsStreamName(file.Name)
                    || (file.Name.EndsWith(".ydd", System.StringComparison.OrdinalIgnoreCase)
                        ? PedNaming.ParseDrawable(file.Name) is null
                        : PedNaming.ParseTexture(file.Name) is null))
                    return;

                var location = PedFileLocation.Of(file.VirtualPath);
                if (location is null) return;

                // Only name, virtual path and size are kept; contents are not held in memory.
                lock (gate)
                    files.Add((new HostFile(file.Name, file.VirtualPath, file.Size), location));
            },
            relative => relative.Equals("mods", System.StringComparison.OrdinalIgnoreCase),
            progress, ct);

        return new PedWardrobe(files, DlcLoadOrder.FromFiles(gameData), models);
    }

    public PedFolderCatalog BuildCatalog(string ped)
    {
        // Folders are stored lowercased and compared ordinally, so the ped name must match.
        ped = ped.ToLowerInvariant();

        // The same thing ships more than once: in a base game file, in a DLC overlay over it, in
        // a later pack. The game loads just one copy; the rest would be false duplicates.
        var resolved = new Dictionary<string, (string Pack, int Rank)>(System.StringComparer.Ordinal);
        var candidates = new List<(string Collection, HostFile File, PedFileLocation Location, bool Overlay)>();

        foreach (var (file, location) in _files)
        {
            var collection = CollectionOf(ped, location);
            if (collection is null) continue;

            // Overlay copies are candidates but never decide which pack installs a collection.
            var overlay = IsOverlay(location);
            candidates.Add((collection, file, location, overlay));
            if (overlay) continue;

            // Base-game archives are de-duplicated across releases the same way.
            var rank = Rank(location.Pack);
            // Lower rank wins; on equal rank the first file seen keeps the collection.
            if (!resolved.TryGetValue(collection, out var current) || rank < current.Rank)
                resolved[collection] = (location.Pack, rank);
        }

        // A collection whose files all come from overlays never enters `resolved` and is not
        // listed. The index after sorting becomes the collection's ordinal.
        var collections = resolved
            .OrderBy(c => c.Value.Rank)
            .ThenBy(c => c.Key, System.StringComparer.Ordinal)
            .ToList();

        var groups = new List<(PedCollection Collection, IReadOnlyList<HostFile> Files)>(collections.Count);
        for (var i = 0; i < collections.Count; i++)
        {
            var name = collections[i].Key;
            var installing = collections[i].Value.Pack;

            var byName = new Dictionary<string, HostFile>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in candidates
                .Where(c => c.Collection == name)
                // An overlay sits on top of whatever is resolved. So does anything the picked
                // release pack ships itself, which customises the leftover copy — the loader reads
                // that from `update/update.rpf`. A file shipped only in another release pack falls
                // back to the first-seen copy; listing it differently would be a preview, not the
                // game.
                .OrderBy(c => c.Overlay)
                .ThenBy(c => Rank(c.Location.Pack))
                .ThenBy(c => c.File.VirtualPath.Contains("\\update.rpf\\", System.StringComparison.OrdinalIgnoreCase)))
            {
                // Ordering puts base copies first by rank, `update.rpf` last within a rank, and
                // overlays at the end. So overlays and the installing pack overwrite, while other
                // packs only fill missing names.
                if (c.Overlay || c.Location.Pack == installing || !byName.ContainsKey(c.File.Name))
                    byName[c.File.Name] = c.File;
            }

            // Every non-base collection is the ped name, an underscore and a suffix. For ped
            // "mp_m_freemode_01", "mp_m_freemode_01_mp_m_key_01" gives "mp_m_key_01".
            var subtitle = name == ped ? "" : name[(ped.Length + 1)..];
            groups.Add((new PedCollection(name, subtitle, installing, i),
                [.. byName.Values.OrderBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase)]));
        }

        return PedFolderCatalog.BuildMerged(ped, groups);
    }

    /// <summary>
    /// The shop folder a file belongs to — <c>mp_m_freemode_01_mp_m_key_01</c> is one folder —
    /// or <c>null</c> when what follows the ped name is a different ped.
    /// </summary>
    internal string? CollectionOf(string ped, PedFileLocation location)
    {
        var folder = location.Folder;
        // The "_p" folder merges into the ped's own collection.
        if (folder == ped || folder == ped + "_p")
            return ped;

        // Outside a DLC pack only the ped's own folders count.
        if (location.Pack.Length == 0 || !folder.StartsWith(ped + "_", System.StringComparison.Ordinal))
            return null;

        // A differently-accessorised ped shares the prefix.
        for (var cut = folder.IndexOf('_', ped.Length + 1); ; cut = folder.IndexOf('_', cut + 1))
        {
            if (_pedSet.Contains(cut < 0 ? folder : folder[..cut])) return null;
            if (cut < 0) break;
        }

        var suffix = folder[(ped.Length + 1)..];

        // `p_` marks an unlockable: the model and its textures ship in one folder. Grouped apart,
        // every item would list the whole skin model.
        if (!suffix.StartsWith("p_", System.StringComparison.Ordinal)) return folder;
        // "mp_m_freemode_01_p_mp_m_key_01" becomes "mp_m_freemode_01_mp_m_key_01", joining the
        // unlockable with that folder's collection.
        return ped + "_" + suffix[2..];
    }

    private bool IsOverlay(PedFileLocation location) =>
        _loadOrder.IsOverlay(location.Pack, location.Archive);

    private int Rank(string pack) => _loadOrder.Rank(pack);
}
