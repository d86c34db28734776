using RPFView.App.Services;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Indexing;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// The ped rosters of GTA IV (and its expansions): the player bodies in
/// playerped.rpf and the clothing collections in componentpeds.img — Niko, and
/// Johnny and Luis from their game's package. A .wdd dictionary lists the
/// drawables of a collection and a .wtd of the same name holds their textures,
/// so a collection's parts and variations are read from those two files.
/// </summary>
internal sealed class Gta4Wardrobe : IPedWardrobe
{
    private const string PlayerArchive = "playerped.rpf";
    private const string ComponentArchive = "componentpeds.img";

    // A collection's props lie in pedprops.img, their dictionaries carrying
    // the collection's name with a "_p" suffix.
    private const string PropArchive = "pedprops.img";
    private const string PropSuffix = "_p";

    // The prop collection that goes with the player bodies.
    private const string PlayerProps = "player";

    private static readonly string[] Patterns =
    [
        "*.wdr",
        "*.wtd",
        "*.wdd",
    ];

    /// <summary>The player bodies, the folder of their game and the pack it stands for.</summary>
    private static readonly (string Name, string Folder, string Pack)[] Players =
    [
        ("niko", "", ""),
        ("johnny", "TLAD", "tlad"),
        ("luis", "TBoGT", "tbogt"),
    ];

    private readonly Dictionary<string, PedFiles> _peds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, byte[]>? _read;

    internal Gta4Wardrobe(IEnumerable<(HostFile File, string RelativePath)> files,
        Func<string, byte[]>? read = null)
    {
        _read = read;

        var byFolder = new Dictionary<string, PedFiles>(StringComparer.OrdinalIgnoreCase);
        var byKey = new Dictionary<(string Collection, string Pack), PedFiles>();
        var props = new Dictionary<(string Collection, string Pack), (HostFile? Parts, HostFile? Textures)>();
        foreach (var (file, relativePath) in files)
        {
            var folders = relativePath.Split('\\', '/');
            if (folders.Length < 2) continue;
            // The archive is the folder directly above the file, so an entry inside a nested
            // folder of the archive is not matched.
            var container = folders[^2];
            // Only the first folder decides the pack; anything outside the TLAD and TBoGT folders
            // counts as the base game, "".
            var pack = PackOf(folders[0]);
            var name = Path.GetFileNameWithoutExtension(file.Name).ToLowerInvariant();
            var isParts = file.Name.EndsWith(".wdd", StringComparison.OrdinalIgnoreCase);
            var isTextures = file.Name.EndsWith(".wtd", StringComparison.OrdinalIgnoreCase);

            if (container.Equals(PlayerArchive, StringComparison.OrdinalIgnoreCase))
            {
                // The player body of the pack the file belongs to.
                var (slot, _, _) = Players.First(p => p.Pack == pack);
                if (!byFolder.TryGetValue(slot, out var ped))
                    byFolder[slot] = ped = new PedFiles(slot, pack);
                ped.Files.Add(file);
            }
            else if (container.Equals(ComponentArchive, StringComparison.OrdinalIgnoreCase)
                && (isParts || isTextures))
            {
                if (!byKey.TryGetValue((name, pack), out var ped))
                    byKey[(name, pack)] = ped = new PedFiles(name, pack);
                if (isParts) ped.Parts = file;
                else ped.Textures = file;
            }
            else if (container.Equals(PropArchive, StringComparison.OrdinalIgnoreCase)
                && (isParts || isTextures))
            {
                // Props are keyed by the collection name with "_p" removed, so "player_p" pairs
                // with the player bodies and a collection with its own props.
                if (name.EndsWith(PropSuffix, StringComparison.Ordinal))
                    name = name[..^PropSuffix.Length];
                var pair = props.GetValueOrDefault((name, pack));
                // The dictionary and texture file may arrive in either order; each keeps the half
                // already seen.
                props[(name, pack)] = isParts ? (file, pair.Textures) : (pair.Parts, file);
            }
        }

        var listed = new List<string>();

        // Each player body found takes the player props of its pack.
        foreach (var (slot, _, pack) in Players)
        {
            if (!byFolder.TryGetValue(slot, out var ped)) continue;
            var playerProps = props.GetValueOrDefault((PlayerProps, pack));
            ped.PropParts = playerProps.Parts;
            ped.PropTextures = playerProps.Textures;
            _peds[slot] = ped;
            listed.Add(slot);
        }

        // A collection's name carries its pack only where another pack holds
        // a collection of the same name.
        var counts = byKey.Keys.GroupBy(k => k.Collection)
            .ToDictionary(g => g.Key, g => g.Count());
        // Ordinal sorting keeps the list order stable between scans, and "" sorts before any pack,
        // so the base copy is listed first.
        foreach (var ((name, pack), ped) in byKey.OrderBy(o => o.Key.Collection, StringComparer.Ordinal)
                     .ThenBy(o => o.Key.Pack, StringComparer.Ordinal))
        {
            // A collection with only a texture dictionary has nothing to browse and is left out.
            if (ped.Parts is null) continue;
            var dir = props.GetValueOrDefault((name, pack));
            ped.PropParts = dir.Parts;
            ped.PropTextures = dir.Textures;
            var title = counts[name] > 1 && pack.Length > 0 ? name + " (" + pack + ")" : name;
            // A collection titled like a player slot replaces that slot in the lookup, though both
            // titles stay listed.
            _peds[title] = ped;
            listed.Add(title);
        }

        Peds = listed;
    }

    public IReadOnlyList<string> Peds { get; }

    /// <summary>
    /// Scans the game folder through the shared indexer and gathers the ped
    /// files found inside the player, component and prop archives.
    /// </summary>
    public static Gta4Wardrobe Scan(string gameFolder, Gta4Key key,
        IProgress<string>? progress, CancellationToken ct)
    {
        var files = new List<(HostFile, string)>();
        var gate = new object();
        GameFileScanner.Scan(
            gameFolder,
            GtaKeys.Empty,
            Patterns,
            file =>
            {
                var folders = file.RelativePath.Split('\\', '/');
                // Only files directly inside the three ped archives are kept, the same filter the
                // constructor applies.
                if (folders.Length < 2 || (!folders[^2].Equals(PlayerArchive, StringComparison.OrdinalIgnoreCase)
                    && !folders[^2].Equals(ComponentArchive, StringComparison.OrdinalIgnoreCase)
                    && !folders[^2].Equals(PropArchive, StringComparison.OrdinalIgnoreCase))) return;
                lock (gate) files.Add((new HostFile(file.Name, file.VirtualPath, file.Size), file.RelativePath));
            },
            null,
            progress,
            ct,
            key,
            null);
        ct.ThrowIfCancellationRequested();
        // Dictionaries are read lazily, so only catalogues that are built open their archives.
        return new Gta4Wardrobe(files, path => ReadEntry(path, key));
    }

    public PedFolderCatalog BuildCatalog(string ped)
    {
        if (!_peds.TryGetValue(ped, out var files))
            return PedFolderCatalog.BuildMerged(ped.ToLowerInvariant(), []);

        var hosted = new List<HostFile>();
        if (files.Parts is { } parts) hosted.AddRange(PartsOf(parts));
        if (files.Textures is { } textures) hosted.AddRange(VariationsOf(textures));
        if (files.PropParts is { } propParts) hosted.AddRange(PartsOf(propParts));
        if (files.PropTextures is { } propTextures) hosted.AddRange(VariationsOf(propTextures));
        hosted.AddRange(files.Files);

        // The first file of each name is the one to show.
        var unique = hosted.DistinctBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return PedFolderCatalog.BuildMerged(files.Name, [
            (new PedCollection(files.Name, "", files.Pack, 0), unique),
        ]);
    }

    /// <summary>
    /// A dictionary's drawables, as the files the shared scan knows them by —
    /// each one's name with the resource's extension, inside the dictionary
    /// that holds it.
    /// </summary>
    private IEnumerable<HostFile> PartsOf(HostFile dictionary)
    {
        uint[] hashes;
        try
        {
            var rsc = new ResourceReader(ResourceFile.FromRsc5(Read(dictionary), dictionary.Name));
            // In the resource's virtual address space: the drawable hash array's pointer and, just
            // after it, its 16-bit count.
            var offset = rsc.ReadUInt32(0x50000010);
            var count = rsc.ReadUInt16(0x50000014);
            // A count or span outside the resource yields no parts instead of a read error.
            hashes = count > 0 && rsc.IsValid(offset, count * sizeof(uint))
                ? rsc.ReadUInt32Array(offset, count) : [];
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or ResourceFormatException or InvalidOperationException)
        {
            AppLog.Info($"GTA IV ped parts of '{dictionary.VirtualPath}' could not be read: {ex.Message}");
            return [];
        }

        var parts = new List<HostFile>();
        foreach (var hash in hashes)
        {
            // Hashes without a known name, or whose name is not a drawable name, are skipped.
            if (!HashNames.Gta4Files.TryGetName(hash, out var name)
                || PedNaming.ParseDrawable(name) is null) continue;
            // Each part carries the dictionary's size, since the drawable's own size is not known
            // here.
            parts.Add(new HostFile(name + ".wdr", StudioPaths.WithEntry(dictionary.VirtualPath, name), dictionary.Size));
        }
        return parts;
    }

    /// <summary>
    /// A dictionary's clothing textures, as the files the shared scan knows
    /// them by — each one's name with the resource's extension, inside the
    /// dictionary that holds it.
    /// </summary>
    private IEnumerable<HostFile> VariationsOf(HostFile dictionary)
    {
        IReadOnlyList<GameTexture> textures;
        try { textures = TextureDictionary.FromRsc7(Read(dictionary)).Textures; }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or ResourceFormatException or NotSupportedException or InvalidOperationException)
        {
            AppLog.Info($"GTA IV ped textures of '{dictionary.VirtualPath}' could not be read: {ex.Message}");
            return [];
        }

        return textures
            .Where(t => t is not null && PedNaming.ParseTexture(t.Name) is not null)
            .Select(t => new HostFile(t.Name.ToLowerInvariant() + ".wtd",
                StudioPaths.WithEntry(dictionary.VirtualPath, t.Name), dictionary.Size))
            .ToList();
    }

    /// <summary>
    /// Without a reader, as when built outside Scan, reading a dictionary throws, and the callers
    /// log it and show no parts.
    /// </summary>
    private byte[] Read(HostFile file) => (_read ?? throw new InvalidOperationException(
        "The ped dictionaries cannot be read.")).Invoke(file.VirtualPath);

    private static byte[] ReadEntry(string virtualPath, Gta4Key key)
    {
        // The path ends in the entry inside the archive; everything before the last backslash is
        // the archive itself.
        var split = virtualPath.LastIndexOf('\\');
        using var archive = RpfArchive.Open(virtualPath[..split], GtaKeys.Empty, null, key);
        var entry = archive.Root.FindChild(virtualPath[(split + 1)..]) as RpfFileEntry
            ?? throw new FileNotFoundException($"'{virtualPath}' was not found.");
        return archive.ExtractFile(entry);
    }

    /// <summary>The pack a game's own folder stands for, or "" for the base game.</summary>
    private static string PackOf(string firstFolder)
        => Players.FirstOrDefault(p => p.Folder.Length > 0
            && p.Folder.Equals(firstFolder, StringComparison.OrdinalIgnoreCase)).Pack ?? "";

    private sealed class PedFiles(string name, string pack)
    {
        public string Name { get; } = name;
        public string Pack { get; } = pack;
        public List<HostFile> Files { get; } = [];
        public HostFile? Parts { get; set; }
        public HostFile? Textures { get; set; }
        public HostFile? PropParts { get; set; }
        public HostFile? PropTextures { get; set; }
    }
}
