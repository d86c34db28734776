using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Load order of DLC packs, read live from the game's own dlclist/setup2/content XMLs:
/// pack ranking, overlay archives and the archives each pack's content.xml loads.
/// </summary>
internal sealed class DlcLoadOrder
{
    public static readonly IReadOnlyList<string> FilePatterns =
        new[] { "setup2.xml", "content.xml", "dlclist.xml" };

    private readonly Dictionary<string, DlcPackInfo> _packs;
    private readonly HashSet<(string Pack, string Archive)> _overlays;
    private readonly HashSet<string> _packsWithContent;
    private readonly HashSet<(string Pack, string Archive)>? _mounted;
    private Dictionary<string, int>? _ranks;

    public DlcLoadOrder(
        IEnumerable<DlcPackInfo> packs,
        IEnumerable<(string Pack, string File)> overlayArchives,
        IEnumerable<string> packsWithContent,
        IEnumerable<(string Pack, string File)>? mountedArchives = null)
    {
        // Names compare case-insensitively and the first pack with a given name wins.
        _packs = packs.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        _overlays = overlayArchives
            .Select(o => (o.Pack.ToLowerInvariant(), o.File.ToLowerInvariant())).ToHashSet();
        _packsWithContent = packsWithContent.Select(p => p.ToLowerInvariant()).ToHashSet();
        // null = no mount information: everything is mounted, nothing contradicts.
        // An empty set would mean "nothing works".
        _mounted = mountedArchives is null
            ? null
            : mountedArchives.Select(o => (o.Pack.ToLowerInvariant(), o.File.ToLowerInvariant())).ToHashSet();
    }

    public static DlcLoadOrder FromFiles(IEnumerable<(string Path, byte[] Content)> files)
    {
        // Materialized because the input is scanned three times.
        var all = files.ToList();

        // map: dlclist.xml - update.rpf's own (the live one) over a loose Mods copy
        var dlclistBytes = PickDlcList(all.Where(f => IsFile(f.Path, "dlclist.xml")));
        var listRank = ParseDlcList(dlclistBytes);

        var packs = new List<DlcPackInfo>();

        // setup2.xml: both orders, per pack; a dlc_patch copy wins over any other
        // copy of the same pack.
        foreach (var setups in all
            .Where(f => IsFile(f.Path, "setup2.xml") && PackOfSetup(f.Path) is not null)
            .GroupBy(f => PackOfSetup(f.Path)!))
        {
            // True sorts first, so a dlc_patch copy wins. Otherwise the stable sort keeps the
            // first copy in input order.
            var (order, minorOrder) = ParseSetup(setups.OrderByDescending(s => IsDlcPatch(s.Path)).First().Content);
            // -1 marks a pack that dlclist.xml does not name.
            packs.Add(new DlcPackInfo(setups.Key, order, minorOrder,
                listRank.GetValueOrDefault(setups.Key, -1)));
        }

        // content.xml: overlay archives, mounted archives and which packs deploy
        // content at all; a dlc_patch copy wins over any other copy of the same pack.
        var overlayArchives = new List<(string, string)>();
        var mountedArchives = new List<(string, string)>();
        var packsWithContent = new List<string>();
        foreach (var content in all
            .Where(f => IsFile(f.Path, "content.xml") && PackOfSetup(f.Path) is not null)
            .GroupBy(f => PackOfSetup(f.Path)!))
        {
            var set = content.OrderByDescending(c => IsDlcPatch(c.Path)).First();
            packsWithContent.Add(content.Key);
            overlayArchives.AddRange(ParseOverlayArchives(set.Content).Select(a => (content.Key, a)));
            mountedArchives.AddRange(ParseArchives(set.Content).Select(a => (content.Key, a)));
        }

        // From files, mount information always exists. Only packs with a content.xml can report
        // archives as unmounted.
        return new DlcLoadOrder(packs, overlayArchives, packsWithContent, mountedArchives);
    }

    /// <summary>Does content.xml load this archive for this pack at all? An archive can sit
    /// in a DLC folder and have zero effect — listings would show ghosts. True for packs without
    /// readable content.xml and when no mount information exists (no verified info: no ghost
    /// suppression).</summary>
    public bool IsMounted(string pack, string archive)
    {
        // An empty pack means an archive at the rpf root, which always counts as mounted.
        if (pack.Length == 0 || _mounted is null) return true;
        pack = pack.ToLowerInvariant();
        // A pack without content.xml has nothing to check against, so all its archives count as
        // mounted.
        return !_packsWithContent.Contains(pack) ||
               _mounted.Contains((pack, archive.ToLowerInvariant()));
    }

    /// <summary>True if the archive is an overlay in the owning pack's content.xml.
    /// Fallbacks for packs without content.xml: patch* packs and mppatchesng count as overlays.
    /// Archives at the rpf root (no pack) never do.</summary>
    public bool IsOverlay(string pack, string archive)
    {
        // Root archives are never overlays, even if their file name matches.
        if (pack.Length == 0) return false;
        pack = pack.ToLowerInvariant();
        if (_packsWithContent.Contains(pack))
            return _overlays.Contains((pack, archive.ToLowerInvariant()));
        // Only reached when the pack has no content.xml.
        return pack.StartsWith("patch", StringComparison.Ordinal) || pack == "mppatchesng";
    }

    /// <summary>Where the pack sits in the load order: 0 for archives at the rpf root,
    /// 1.. for known packs, <see cref="int.MaxValue"/> for unknown packs.</summary>
    public int Rank(string pack)
    {
        // int.MaxValue puts unknown packs after every ranked pack.
        if (pack.Length == 0) return 0;                // archive at rpf root: engine walks hardcoded roots
        return Ranks.TryGetValue(pack, out var r) ? r : int.MaxValue;
    }

    /// <summary>
    /// Built on first use and cached. Positions start at 1 because Rank reserves 0 for root
    /// archives. Example: listed pack A with order 5 and unlisted pack B with order 1 give A=1,
    /// B=2.
    /// </summary>
    private Dictionary<string, int> Ranks => _ranks ??= _packs.Values
        // Listed packs first, then by stamped order, minor order, list position and name.
        // Unlisted packs have no list position and sort last.
        .OrderBy(p => p.IsListed ? 0 : 1).ThenBy(p => p.Order).ThenBy(p => p.MinorOrder)
        .ThenBy(p => p.ListPosition).ThenBy(p => p.Name, StringComparer.Ordinal)
        .Select((p, i) => (p.Name, i + 1))
        .ToDictionary(p => p.Name, p => p.Item2, StringComparer.OrdinalIgnoreCase);

    internal static string? PackOfSetup(string path)
    {
        var parts = path.Split('\\', '/');
        // Stopping two short of the end keeps parts[i + 1] from being the file name.
        // "a/dlcpacks/mpx/setup2.xml" gives "mpx", while a file directly inside dlcpacks gives
        // null. The first matching segment wins.
        for (var i = 0; i < parts.Length - 2; i++)
            if (parts[i].Equals("dlcpacks", StringComparison.OrdinalIgnoreCase) ||
                parts[i].Equals("dlc_patch", StringComparison.OrdinalIgnoreCase))
                return parts[i + 1].ToLowerInvariant();
        return null;
    }

    internal static bool IsDlcPatch(string path) =>
        path.Contains("\\dlc_patch\\", StringComparison.OrdinalIgnoreCase);

    // POST-MERGE paths (pack-relative): anything under "update" belongs to the title update.
    internal static bool IsTitleUpdate(string relativePath) =>
        relativePath.StartsWith("update\\", StringComparison.OrdinalIgnoreCase) ||
        relativePath.StartsWith("update/", StringComparison.OrdinalIgnoreCase);

    // dlclist.xml: update.rpf's copy is the one the game reads.
    private static byte[]? PickDlcList(IEnumerable<(string Path, byte[] Content)> lists) =>
        lists.OrderByDescending(l => l.Path.Contains("\\update.rpf\\", StringComparison.OrdinalIgnoreCase))
             .Select(l => l.Content).FirstOrDefault();

    // dlclist.xml → package name → position (the game's selection list).
    internal static Dictionary<string, int> ParseDlcList(byte[]? bytes)
    {
        var ranks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A missing or malformed list yields an empty map, and every pack then gets -1.
        var doc = LoadXml(bytes);
        if (doc is null) return ranks;
        var index = 0;
        foreach (var item in doc.Descendants().Where(e => e.Name.LocalName.Equals("Item", StringComparison.OrdinalIgnoreCase)))
        {
            // Item text is a path: "dlcpacks:/x/" (game root content) or "x/" (update)
            var p = item.Value.Trim().TrimEnd('/', '\\');
            // ':' is a separator too, so "dlcpacks:/x/" trims to "dlcpacks:/x" and yields "x", the
            // same name as "x/".
            var slash = p.LastIndexOfAny(new[] { '/', '\\', ':' });
            var name = (slash >= 0 ? p[(slash + 1)..] : p).ToLowerInvariant();
            // index++ runs even when TryAdd rejects a repeated name, so a duplicate keeps its
            // first position and still uses up a slot; positions can have gaps.
            if (name.Length > 0) ranks.TryAdd(name, index++);
        }
        return ranks;
    }

    // setup2.xml: <DLCBootTuneData><order value="n"/><minorOrder value="n"/>
    internal static (int Order, int MinorOrder) ParseSetup(byte[]? bytes)
    {
        var root = LoadXml(bytes)?.Root;
        return (OrderValue("order"), OrderValue("minorOrder"));

        int OrderValue(string name)
        {
            var value = root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?.Attribute("value")?.Value;
            // A missing element, missing attribute or non-integer value counts as 0.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
    }

    // content.xml: archive items whose overlay value is "true".
    // (GenericData rels are NOT archives — no .rpf filename.)
    internal static IEnumerable<string> ParseOverlayArchives(byte[]? bytes) =>
        ParseArchives(bytes, overlaysOnly: true);

    // content.xml: the .rpf archives named by its items, in listing order.
    internal static IEnumerable<string> ParseArchives(byte[]? bytes, bool overlaysOnly = false)
    {
        var doc = LoadXml(bytes);
        if (doc is null) yield break;
        foreach (var item in doc.Descendants().Where(e => e.Name.LocalName == "Item"))
        {
            string? value(string name)
            {
                var el = item.Elements().FirstOrDefault(
                    e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
                // A value attribute takes precedence over the element's text.
                return el?.Attribute("value")?.Value ?? el?.Value;   // inline <Item> text too
            }

            var file = value("filename");
            if (file is null || !file.Trim().EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)) continue;
            if (overlaysOnly && !string.Equals(value("overlay"), "true", StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the lowercased file name is kept, so the same name in different folders becomes
            // one entry.
            yield return StudioPaths.GetFileName(file.Trim()).ToLowerInvariant();
        }
    }

    // Some content.xml ship no XML declaration (Encoding.UTF8 decodes UTF-8 without a BOM) -
    // so bail on empty/malformed input instead of merge-crashing.
    internal static XDocument? LoadXml(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            return XDocument.Parse(
                Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', '\0', ' ', '\r', '\n', '\t'));
        }
        catch (Exception ex) when (ex is XmlException or ArgumentException)
        {
            return null;
        }
    }

    internal static bool IsFile(string path, string name) =>
        StudioPaths.GetFileName(path).Equals(name, StringComparison.OrdinalIgnoreCase);
}
