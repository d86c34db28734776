using System.Xml.Linq;
using RPFView.App.Viewers.Studio;
using RPFView.Core.Crypto;
using RPFView.Core.Indexing;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// Everything the weapon studio can show: the weapons themselves and the files their
/// models and textures resolve against.
/// </summary>
internal sealed class WeaponCatalog
{
    private readonly Dictionary<string, HostFile> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only for GTA IV, keyed by full virtual path rather than by file name.
    /// </summary>
    private readonly Dictionary<string, HostFile> _byPath = new(StringComparer.OrdinalIgnoreCase);

    internal WeaponCatalog(IEnumerable<(SourceFile File, byte[] Data)> metas,
                           IEnumerable<SourceFile> models, DlcLoadOrder loadOrder)
    {
        // A name can be provided by several files — vanilla plus each DLC.
        foreach (var g in models.Where(f => IsMounted(f, loadOrder)).GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Tuples compare element by element, so overlay decides first, then load-order rank,
            // then patch, then title update. Ties keep scan order.
            var best = g.OrderByDescending(f => Precedence(f, loadOrder)).First();   // later wins
            _files[g.Key] = new HostFile(best.Name, best.VirtualPath, best.Size);
        }

        // The data is keyed by name — the same vanilla-then-DLC order as textures.
        var byName   = new Dictionary<string, (WeaponInfo Weapon, string Pack)>(StringComparer.OrdinalIgnoreCase);
        var byAttach = new Dictionary<string, (WeaponComponentInfo Component, string Pack)>(StringComparer.OrdinalIgnoreCase);
        var byTint   = new Dictionary<string, WeaponTintSet>(StringComparer.OrdinalIgnoreCase);

        // Ascending precedence, so the highest-ranked file is written last and its entries
        // overwrite earlier ones. The path tie-break fixes the order even though the scan collects
        // files in no set order.
        foreach (var (file, data) in metas.OrderBy(m => Precedence(m.File, loadOrder))
                                          .ThenBy(m => m.File.VirtualPath, StringComparer.OrdinalIgnoreCase))
        {
            var meta = WeaponMetaFile.Parse(data);
            var pack = DlcLoadOrder.PackOfSetup(file.VirtualPath) ?? "";
            // A later file replaces the whole weapon; fields are not merged across files.
            foreach (var w in meta.Weapons) byName[w.Name] = (w, pack);
            foreach (var a in meta.Components) byAttach[a.Name] = (a, pack);
            foreach (var t in meta.TintSets) byTint[t.Name] = t;
        }
        // Counts distinct component names after overrides, not declarations across files.
        ComponentCount = byAttach.Count;

        var list = new List<WeaponEntry>();
        foreach (var (w, pack) in byName.Values)
        {
            // Vehicle weapons are never listed.
            if (w.Name.StartsWith("VEHICLE_WEAPON_", StringComparison.OrdinalIgnoreCase)) continue;

            var model = FindModel(w.Model);
            // A weapon whose model resolves to no file is left out.
            if (model is null) continue;

            var slots = new List<WeaponSlot>();
            foreach (var point in w.AttachPoints)
            {
                var parts = new List<WeaponPart>();
                WeaponPart? fallback = null;
                foreach (var choice in point.Components)
                {
                    if (!byAttach.TryGetValue(choice.Name, out var entry)) continue;
                    var kind = KindOf(entry.Component);
                    // A component with no model name can't be shown, so it is skipped like one
                    // whose file is absent.
                    var partModel = entry.Component.Model.Length > 0 ? FindModel(entry.Component.Model) : null;
                    if (partModel is null) continue;   // a choice whose model isn't in this build

                    var part = new WeaponPart(entry.Component, kind, partModel, entry.Pack);
                    // Two files can declare the same component; one part per name.
                    if (parts.Any(p => p.Name.Equals(part.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    parts.Add(part);
                    // The first kept default becomes the fallback. If the default's model was
                    // missing, the slot has none unless another choice is marked default.
                    if (choice.IsDefault && fallback is null) fallback = part;
                }
                // Attach points with no resolvable part are dropped entirely.
                if (parts.Count > 0) slots.Add(new WeaponSlot(point.Bone, parts, fallback));
            }

            var tints = w.TintSet is { } tintName ? byTint.GetValueOrDefault(tintName) : null;
            // A missing tint set, or one with zero tints, still counts as one tint.
            list.Add(new WeaponEntry(w, model, pack, Math.Max(1, tints?.Count ?? 1), slots)
            {
                TintShines = tints?.Tints ?? [],
            });
        }
        Weapons = list.OrderBy(e => WeaponNaming.GroupOrder(e.Info.Group))
                      .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                      .ToList();
    }

    public IReadOnlyList<WeaponEntry> Weapons { get; }

    /// <summary>How many component definitions the data files declare.</summary>
    public int ComponentCount { get; }

    /// <summary>The <c>.ydr</c> for a model name — high-detail first, as the games pick it.</summary>
    public HostFile? FindModel(string modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName)) return null;
        var n = modelName.Trim();
        // GTA IV models are .wdr and have no high-detail variant.
        if (IsGta4) return _files.GetValueOrDefault(n + ".wdr");
        return _files.GetValueOrDefault(n + "_hi.ydr") ?? _files.GetValueOrDefault(n + ".ydr");
    }

    /// <summary>A texture dictionary by its archetype name — a model's own sibling.</summary>
    public HostFile? FindDictionary(string name) => _files.GetValueOrDefault(name + (IsGta4 ? ".wtd" : ".ytd"));

    /// <summary>The texture dictionaries for a model, in order — for a high-detail model its
    /// <c>+hi</c> dictionary first, then the base one.</summary>
    public IReadOnlyList<HostFile> DictionariesFor(HostFile model)
    {
        if (IsGta4) return Gta4DictionariesFor(model);
        var stem = Path.GetFileNameWithoutExtension(model.Name);
        var high = stem.EndsWith("_hi", StringComparison.OrdinalIgnoreCase);
        // Strips "_hi". For example, "w_pi_x_hi" gives "w_pi_x", and its dictionaries are
        // "w_pi_x+hi" then "w_pi_x".
        var arch = high ? stem[..^3] : stem;
        var list = new List<HostFile>(2);
        if (high && FindDictionary(arch + "+hi") is { } hi) list.Add(hi);
        if (FindDictionary(arch) is { } lo) list.Add(lo);
        return list;
    }

    public static WeaponCatalog Scan(string gameFolder, GtaKeys keys, IProgress<string>? progress, CancellationToken ct)
    {
        var metas = new List<(SourceFile, byte[])>();
        var models = new List<SourceFile>();
        var gameData = new List<(string Relative, byte[] Data)>();
        var gate = new object();

        // The callback touches the lists only under gate, so the scanner may invoke it from
        // several threads. A top-level "mods" folder is skipped.
        GameFileScanner.Scan(gameFolder, keys, Patterns, f =>
        {
            // The patterns tell the kinds apart: the load-order files, the weapon data, and the
            // models and dictionaries.
            var isGameData = GameFileScanner.MatchesAny(f.Name, DlcLoadOrder.FilePatterns);
            var isMeta = !isGameData && f.Name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase);
            // Only data files are read; an unreadable one is left out.
            byte[]? data = null;
            if ((isGameData || isMeta) && !TryRead(f, out data)) return;
            var src = new SourceFile(f.VirtualPath, f.RelativePath, f.Size);
            lock (gate)
            {
                // GameData files feed only the load order; meta files also land in models and so
                // are findable by name.
                if (isGameData) gameData.Add((f.RelativePath, data!));
                else models.Add(src);
                if (isMeta) metas.Add((src, data!));
            }
        }, skipFolder: d => d.Equals("mods", StringComparison.OrdinalIgnoreCase), progress, ct);

        // A cancel during the scan stops here, before any catalogue is built.
        ct.ThrowIfCancellationRequested();
        return new WeaponCatalog(metas, models, DlcLoadOrder.FromFiles(gameData));
    }

    /// <summary>A file's bytes; false when it cannot be read, so the scan goes on without it.</summary>
    private static bool TryRead(GameFile file, out byte[]? data)
    {
        try { data = file.ReadAllBytes(); return true; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            data = null;
            return false;
        }
    }

    /// <summary>Whether a file's DLC is loaded at all.</summary>
    private static bool IsMounted(SourceFile file, DlcLoadOrder loadOrder) =>
        loadOrder.IsMounted(DlcLoadOrder.PackOfSetup(file.VirtualPath) ?? "", StudioPaths.GetFileName(StudioPaths.GetFolder(file.VirtualPath)));

    /// <summary>
    /// Higher wins. DLC out-ranks vanilla, a later DLC out-ranks an earlier one, and a title
    /// update — the game's own patch — out-ranks every base.
    /// </summary>
    internal static (int Overlay, int Package, int Patch, int TitleUpdate) Precedence(SourceFile file, DlcLoadOrder loadOrder)
    {
        var pack    = DlcLoadOrder.PackOfSetup(file.VirtualPath) ?? "";
        var mounted = StudioPaths.GetFileName(StudioPaths.GetFolder(file.VirtualPath));
        return (
            loadOrder.IsOverlay(pack, mounted) is true ? 1 : 0,
            loadOrder.Rank(pack),
            DlcLoadOrder.IsDlcPatch(file.VirtualPath) ? 1 : 0,
            DlcLoadOrder.IsTitleUpdate(file.RelativePath) ? 1 : 0);
    }

    /// <summary>Camo and the custom finishes replace a weapon's texture rather than its mesh,
    /// so they're a different kind of component.</summary>
    internal static WeaponPartKind KindOf(WeaponComponentInfo component) =>
        component.IsVariantModel
            ? WeaponPartKind.Finish
            : component.Name.Contains("_CAMO", StringComparison.OrdinalIgnoreCase)
              || component.Model.Contains("_camo", StringComparison.OrdinalIgnoreCase)
                ? WeaponPartKind.Camo
                : WeaponPartKind.Component;

    private static readonly string[] Patterns =
    [
        "*weapon*.meta", "w_*.ydr", "w_*.ytd",
        // The files the DLC load order is built from.
        .. DlcLoadOrder.FilePatterns,
    ];

    private static readonly string[] Gta4Patterns = ["weaponinfo.xml", "*.wdr", "*.wtd"];

    private static readonly (string Rpf, string Pack)[] Gta4Episodes = [("TLAD", "tlad"), ("TBoGT", "tbogt")];

    public bool IsGta4 { get; }

    /// <summary>A catalogue for GTA IV, built from its weapon info files.</summary>
    internal static WeaponCatalog ForGta4(IEnumerable<(SourceFile File, byte[] Data)> infos,
                                          IEnumerable<SourceFile> files)
        => new(infos, files);

    private WeaponCatalog(IEnumerable<(SourceFile File, byte[] Data)> infos, IEnumerable<SourceFile> files)
    {
        IsGta4 = true;
        // An episode's own copy is the one its weapon sets reference.
        var byPack = new Dictionary<(string Pack, string Name), HostFile>();
        // Sorting by path makes TryAdd keep the same first file per pack and name on every run.
        foreach (var f in files.OrderBy(f => f.VirtualPath, StringComparer.OrdinalIgnoreCase))
        {
            var host = new HostFile(f.Name, f.VirtualPath, f.Size);
            _byPath[f.VirtualPath] = host;
            // Names are lowercased because this tuple key compares case-sensitively; the lookup
            // below lowercases the model to match.
            byPack.TryAdd((Gta4PackOf(f.RelativePath), f.Name.ToLowerInvariant()), host);
            // A base-game file always takes the plain name. An episode's copy does so only while
            // no file of that name is present yet.
            if (Gta4PackOf(f.RelativePath).Length == 0 || !_files.ContainsKey(f.Name))
                _files[f.Name] = host;
        }

        var list = new List<WeaponEntry>();
        // Ordinal order puts the base game ("") before the episodes. The same weapon from several
        // packs stays as separate entries.
        foreach (var (file, data) in infos.OrderBy(i => Gta4PackOf(i.File.RelativePath), StringComparer.Ordinal))
        {
            var pack = Gta4PackOf(file.RelativePath);
            foreach (var w in ParseGta4WeaponInfo(data))
            {
                var wdr = w.Model.ToLowerInvariant() + ".wdr";
                // Look for the episode's own model first, then fall back to the base game's. A
                // weapon with neither is dropped.
                var model = byPack.GetValueOrDefault((pack, wdr)) ?? byPack.GetValueOrDefault(("", wdr));
                if (model is not null)
                    list.Add(new WeaponEntry(w, model, pack, 1, []));
            }
        }
        // Pack is part of the sort, so same-named base and episode weapons sit together in a fixed
        // order.
        Weapons = list
            .OrderBy(e => WeaponNaming.GroupOrder(e.Info.Group))
            .ThenBy(e => e.Pack, StringComparer.Ordinal)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Scans a GTA IV install for its weapon info, models and dictionaries.</summary>
    public static WeaponCatalog ScanGta4(string gameFolder, Gta4Key key, IProgress<string>? progress, CancellationToken ct)
    {
        var infos = new List<(SourceFile, byte[])>();
        var files = new List<SourceFile>();
        var gate = new object();

        GameFileScanner.Scan(gameFolder, GtaKeys.Empty, Gta4Patterns, f =>
        {
            // weaponinfo.xml is the weapon data; the rest are models and dictionaries.
            var isInfo = f.Name.Equals("weaponinfo.xml", StringComparison.OrdinalIgnoreCase);
            byte[]? data = null;
            if (isInfo && !TryRead(f, out data)) return;
            var src = new SourceFile(f.VirtualPath, f.RelativePath, f.Size);
            lock (gate)
            {
                files.Add(src);
                if (isInfo) infos.Add((src, data!));
            }
        }, progress: progress, ct: ct, gta4Key: key);

        ct.ThrowIfCancellationRequested();
        return ForGta4(infos, files);
    }

    /// <summary>Reads a GTA IV <c>weaponinfo.xml</c> into weapon entries.</summary>
    internal static IReadOnlyList<WeaponInfo> ParseGta4WeaponInfo(byte[] bytes)
    {
        XDocument doc;
        // Malformed XML yields no weapons instead of failing the scan.
        try { using var ms = new MemoryStream(bytes, writable: false); doc = XDocument.Load(ms); }
        catch (System.Xml.XmlException) { return []; }
        var list = new List<WeaponInfo>();
        foreach (var w in doc.Root?.Elements("weapon") ?? [])
        {
            var type = ((string?)w.Attribute("type"))?.Trim() ?? "";
            var model = ((string?)w.Element("assets")?.Attribute("model"))?.Trim() ?? "";
            // Entries missing a type or a model are skipped.
            if (type.Length == 0 || model.Length == 0) continue;
            var data = w.Element("data");
            var slot = ((string?)data?.Attribute("slot"))?.Trim().ToUpperInvariant() ?? "";
            var group = ((string?)data?.Attribute("group"))?.Trim().ToUpperInvariant() ?? "";
            // A thrown entry in the rocket group is skipped.
            if (slot == "THROWN" && group == "ROCKET") continue;
            list.Add(new WeaponInfo(Gta4WeaponName(type, model), model,
                Gta4Group(slot), null, []));
        }
        return list;
    }

    /// <summary>An episodic weapon takes its name from its model, with the model prefix stripped.</summary>
    internal static string Gta4WeaponName(string type, string model)
    {
        // Non-episodic weapons keep their type, upper-cased.
        if (!type.StartsWith("EPISODIC_", StringComparison.OrdinalIgnoreCase)) return type.ToUpperInvariant();
        var stem = model;
        // Only the first matching prefix is stripped, and episode prefixes are tried before the
        // bare "w_". For example, "w_e1_sniper" gives "SNIPER".
        foreach (var p in new[] { "w_e1_", "w_e2_", "w_" })
            if (stem.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { stem = stem[p.Length..]; break; }
        return stem.ToUpperInvariant();
    }

    /// <summary>
    /// An unknown slot gives an empty group.
    /// </summary>
    private static string Gta4Group(string slot) => slot switch
    {
        "MELEE" => "GROUP_MELEE",
        "HANDGUN" => "GROUP_PISTOL",
        "SMG" => "GROUP_SMG",
        "RIFLE" => "GROUP_RIFLE",
        "SHOTGUN" => "GROUP_SHOTGUN",
        "SNIPER" => "GROUP_SNIPER",
        "HEAVY" => "GROUP_HEAVY",
        "THROWN" => "GROUP_THROWN",
        _ => ""
    };

    /// <summary>Which episode a file sits in — empty for the base game.</summary>
    private static string Gta4PackOf(string relativePath)
    {
        // Either path separator marks a file as inside an episode.
        foreach (var (rpf, pack) in Gta4Episodes)
            if (relativePath.StartsWith(rpf + "\\", StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith(rpf + "/", StringComparison.OrdinalIgnoreCase))
                return pack;
        return "";
    }

    private IReadOnlyList<HostFile> Gta4DictionariesFor(HostFile model)
    {
        // A model's own dictionary sits beside it under the same name.
        if (_byPath.GetValueOrDefault(Path.ChangeExtension(model.VirtualPath, ".wtd")) is { } own)
            return [own];
        return FindDictionary(Path.GetFileNameWithoutExtension(model.Name)) is { } lo ? [lo] : [];
    }

    internal sealed record SourceFile(string VirtualPath, string RelativePath, long Size)
    {
        public string Name => StudioPaths.GetFileName(VirtualPath);
    }
}
