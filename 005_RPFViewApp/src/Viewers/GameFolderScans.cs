/*
 * Process-wide caches of scan results, one dictionary per result type, keyed by the absolute path
 * from Path.GetFullPath and compared ignoring case, so different spellings of one folder share an
 * entry. Find methods only read and return null until the matching Scan method has stored a
 * result. Scan methods always run a fresh scan and overwrite the entry. Each dictionary is locked
 * only while it is read or written, not during the scan itself.
 */
using RPFView.App.Viewers.Studio;
using RPFView.App.Viewers.Weapons;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;

namespace RPFView.App.Viewers;

/// <summary>
/// Caches wardrobe and weapon scans per game folder for the rest of the session.
/// </summary>
internal static class GameFolderScans {
    private static readonly Dictionary<string, PedWardrobe> s_wardrobes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds both GTA V and GTA IV weapon scans, so scanning one folder with either method replaces
    /// the other's entry.
    /// </summary>
    private static readonly Dictionary<string, WeaponCatalog> s_weapons =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, Gta4Wardrobe> s_gta4Wardrobes =
        new(StringComparer.OrdinalIgnoreCase);

    public static PedWardrobe? FindWardrobe(string gameFolder)
        => Find(s_wardrobes, gameFolder);

    public static PedWardrobe ScanWardrobe(
        string gameFolder, GtaKeys keys, IProgress<string>? progress, CancellationToken ct)
    {
        string key = Key(gameFolder);
        // The normalized path, not the raw argument, is passed to the scan as well as used as the
        // key.
        return Store(s_wardrobes, key, PedWardrobe.Scan(key, keys, progress, ct));
    }

    public static Gta4Wardrobe? FindGta4Wardrobe(string gameFolder)
        => Find(s_gta4Wardrobes, gameFolder);

    public static Gta4Wardrobe ScanGta4Wardrobe(
        string gameFolder, Gta4Key key, IProgress<string>? progress, CancellationToken ct)
    {
        string path = Key(gameFolder);
        return Store(s_gta4Wardrobes, path, Gta4Wardrobe.Scan(path, key, progress, ct));
    }

    public static WeaponCatalog? FindWeapons(string gameFolder)
        => Find(s_weapons, gameFolder);

    public static WeaponCatalog ScanWeapons(
        string gameFolder, GtaKeys keys, IProgress<string>? progress, CancellationToken ct)
    {
        string key = Key(gameFolder);
        return Store(s_weapons, key, WeaponCatalog.Scan(key, keys, progress, ct));
    }

    public static WeaponCatalog ScanGta4Weapons(
        string gameFolder, Gta4Key key, IProgress<string>? progress, CancellationToken ct)
    {
        string path = Key(gameFolder);
        return Store(s_weapons, path, WeaponCatalog.ScanGta4(path, key, progress, ct));
    }

    private static readonly Dictionary<string, Studio.Rdr2Wardrobe> s_rdr2Wardrobes =
        new(StringComparer.OrdinalIgnoreCase);

    public static Studio.Rdr2Wardrobe? FindRdr2Wardrobe(string gameFolder) {
        lock (s_rdr2Wardrobes)
            return s_rdr2Wardrobes.GetValueOrDefault(Rdr2Key(gameFolder));
    }

    public static Studio.Rdr2Wardrobe ScanRdr2Wardrobe(
        string gameFolder, Rdr2Keys keys, IProgress<string>? progress, CancellationToken ct)
        => Store(
            s_rdr2Wardrobes, Rdr2Key(gameFolder),
            Studio.Rdr2Wardrobe.Scan(Key(gameFolder), keys, progress, ct));

    /// <summary>
    /// Appending HashNames.Rdr2Files.Count (for example "X:\game|N") makes earlier RDR2 scans miss
    /// once that count changes, so a rescan is needed.
    /// </summary>
    private static string Rdr2Key(string gameFolder)
        => $"{Key(gameFolder)}|{HashNames.Rdr2Files.Count}";

    private static string Key(string gameFolder) => Path.GetFullPath(gameFolder);

    private static T? Find<T>(Dictionary<string, T> scans, string gameFolder)
        where T : class
    {
        lock (scans)
            return scans.GetValueOrDefault(Key(gameFolder));
    }

    /// <summary>
    /// Runs after the scan has finished; when two scans of one folder overlap, the later store
    /// wins.
    /// </summary>
    private static T Store<T>(Dictionary<string, T> scans, string key, T scan) {
        lock (scans)
            scans[key] = scan;
        return scan;
    }
}
