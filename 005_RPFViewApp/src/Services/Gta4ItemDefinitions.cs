using System.Collections.Concurrent;

namespace RPFView.App.Services;

/// <summary>
/// Which texture dictionaries a drawable model belongs to. GTA IV's `.ide` files map each model's
/// name to a texture dictionary, and their `txdp` entries give dictionaries a parent; both maps are
/// built from every `.ide` under the game folder.
/// </summary>
public sealed class Gta4ItemDefinitions
{
    /// <summary>How many parents are followed at most.</summary>
    private const int MaxParents = 8;

    private static readonly HashSet<string> ModelSections = new(StringComparer.OrdinalIgnoreCase)
    {
        "objs", "tobj", "anim", "tanm", "cars", "peds", "weap",
    };

    /// <summary>
    /// Lazy makes sure that when two callers race for the same folder, only one Load runs; GetOrAdd
    /// alone could call the factory twice. The key is the normalized folder, compared ignoring
    /// case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Gta4ItemDefinitions>> Loaded = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, string> _modelDictionaries;
    private readonly Dictionary<string, string> _parents;

    private Gta4ItemDefinitions(Dictionary<string, string> modelDictionaries, Dictionary<string, string> parents)
    {
        _modelDictionaries = modelDictionaries;
        _parents = parents;
    }

    /// <summary>How many models the loaded definitions map.</summary>
    public int ModelCount => _modelDictionaries.Count;

    /// <summary>Cached per game folder, so the definitions are parsed once, not per preview.</summary>
    public static Gta4ItemDefinitions ForGame(string gameFolder) =>
        Loaded.GetOrAdd(VirtualPaths.Normalize(gameFolder), folder => new Lazy<Gta4ItemDefinitions>(() => Load(folder))).Value;

    /// <summary>
    /// The dictionaries to search for <paramref name="modelName"/>'s textures, nearest first, or
    /// none when no `.ide` entry knows the model.
    /// </summary>
    public IReadOnlyList<string> TextureDictionariesOf(string modelName)
    {
        if (!_modelDictionaries.TryGetValue(modelName, out var dictionary))
        {
            return Array.Empty<string>();
        }

        var ancestry = new List<string> { dictionary };
        // Starting the list at the model's own dictionary means each parent is looked up on the
        // last entry added. The walk stops after at most eight parents, nine names in all, and on
        // any name already listed, so a cycle such as a→b→a ends instead of looping.
        while (ancestry.Count <= MaxParents && _parents.TryGetValue(ancestry[^1], out var parent) &&
               !ancestry.Contains(parent, StringComparer.OrdinalIgnoreCase))
        {
            ancestry.Add(parent);
        }

        return ancestry;
    }

    /// <summary>Builds the maps from every `.ide` under <paramref name="gameFolder"/>.</summary>
    public static Gta4ItemDefinitions Load(string gameFolder)
    {
        var models = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> files;
        try
        {
            // Skipping reparse points keeps the recursive walk from following links into loops or
            // out of the game folder.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            // False sorts before true, so files outside the episode folders come first; then the
            // path order makes the first-wins result the same on every run.
            files = Directory.EnumerateFiles(gameFolder, "*.ide", options).OrderBy(file => IsEpisode(gameFolder, file)).ThenBy(file => file, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            AppLog.Info("GTA IV item definitions unavailable: " + error.Message);
            files = Array.Empty<string>();
        }

        // The game folder's own data comes first, so shipped definitions win over an episode's.
        foreach (var file in files)
        {
            try
            {
                Parse(File.ReadLines(file), models, parents);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                AppLog.Info("'" + file + "' could not be read: " + error.Message);
            }
        }

        return new Gta4ItemDefinitions(models, parents);
    }

    /// <summary>Reads `.ide` lines; the first definition of a name wins within each map.</summary>
    internal static void Parse(IEnumerable<string> lines, Dictionary<string, string> models, Dictionary<string, string> parents)
    {
        string? section = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // The first non-comment line after an "end", or at the start, is taken as the section
            // name, whatever it says.
            if (section == null)
            {
                section = line;
                continue;
            }

            if (line.Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                section = null;
                continue;
            }

            // Splitting into at most three parts keeps any extra columns in the third field, which
            // is never read. For example "car, cartxd, 1, 2" gives the name "car" and the
            // dictionary "cartxd".
            var fields = line.Split(',', 3, StringSplitOptions.TrimEntries);
            if (fields.Length < 2 || fields[0].Length == 0 || fields[1].Length == 0)
            {
                continue;
            }

            if (section.Equals("txdp", StringComparison.OrdinalIgnoreCase))
            {
                // TryAdd keeps the first parent seen, and Load reads the base game before the
                // episodes.
                parents.TryAdd(fields[0], fields[1]);
            }
            else if (ModelSections.Contains(section) && !fields[1].Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                models.TryAdd(fields[0], fields[1]);
            }
        }
    }

    /// <summary>Whether the file lies in one of the episodes' folders.</summary>
    private static bool IsEpisode(string gameFolder, string file) =>
        Path.GetRelativePath(gameFolder, file).StartsWith("TLAD" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
        Path.GetRelativePath(gameFolder, file).StartsWith("TBoGT" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
