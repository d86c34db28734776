using System.Collections.Concurrent;
using RPFView.Core.Indexing;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Services;

/// <summary>
/// Finds the textures a model names but does not embed. A model's resolver looks, in order, in the
/// dictionaries next to it (<see cref="FileTypes.GetModelTextureDictionaryNames"/>), in the
/// dictionaries last opened in the app, in the dictionaries GTA IV's item definitions give the model,
/// in the RDR2 archetype dictionaries, in the shared vehicle dictionary, in same-named dictionaries
/// elsewhere in the game (through the search index), and last, for RDR2, in every dictionary the
/// RDR2 texture index knows to hold the name. Decoded dictionaries are kept in an
/// <see cref="LruCache{TKey,TValue}"/>. Thread-safe: resolvers may run on several threads at once.
/// </summary>
public sealed class TextureResolverService
{
    /// <summary>Texture bytes kept decoded when no budget is given.</summary>
    public const long DefaultCacheBytes = 512L * 1024 * 1024;

    /// <summary>How many dictionaries opened in the app are searched.</summary>
    private const int MaxOpened = 8;

    /// <summary>How many same-named dictionaries of the game are tried per name, nearest first.</summary>
    private const int MaxIndexMatches = 4;

    /// <summary>The dictionary vehicles share.</summary>
    private const string VehicleShare = "vehshare.ytd";

    private readonly ArchiveSessionManager _sessions;
    private readonly GameIndexService _index;
    private readonly Func<string?> _gameFolder;
    private readonly Func<string, string?>? _redirect;
    private readonly LruCache<string, TextureDictionary> _dictionaries;
    /// <summary>Paths that could not be read as dictionaries, so they are not read again.</summary>
    private readonly ConcurrentDictionary<string, bool> _unreadable = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    /// <summary>Most recently opened first.</summary>
    private readonly List<string> _opened = [];
    private (GameIndex Index, Dictionary<string, List<string>> Paths)? _byName;
    private volatile Rdr2Holder? _rdr2;

    private sealed record Rdr2Holder(Rdr2TextureIndex Index, string? GameFolder);

    /// <param name="sessions">Reads the dictionaries.</param>
    /// <param name="index">The search index, for same-named dictionaries elsewhere in the game.</param>
    /// <param name="gameFolder">The game folder (GTA IV item definitions are read from it).</param>
    /// <param name="dictionaryCacheSize">How many decoded dictionaries are kept.</param>
    /// <param name="dictionaryCacheBytes">How many texture bytes they may hold; null for <see cref="DefaultCacheBytes"/>.</param>
    /// <param name="archiveRedirect">Gives, for an archive file, the copy to read instead (e.g. its
    /// copy in the mods folder); null when archives are read where they are.</param>
    public TextureResolverService(ArchiveSessionManager sessions, GameIndexService index, Func<string?> gameFolder,
        int dictionaryCacheSize, long? dictionaryCacheBytes, Func<string, string?>? archiveRedirect)
    {
        _sessions = sessions;
        _index = index;
        _gameFolder = gameFolder;
        _redirect = archiveRedirect;
        _dictionaries = new LruCache<string, TextureDictionary>(dictionaryCacheSize, dictionaryCacheBytes ?? DefaultCacheBytes,
            d => d.Textures.Sum(t => (long)(t?.Data?.Length ?? 0)), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The RDR2 texture index in use, or null.</summary>
    public Rdr2TextureIndex? Rdr2Index => _rdr2?.Index;

    /// <summary>Uses <paramref name="index"/> for models under <paramref name="gameFolder"/> (any model when null).</summary>
    public void SetRdr2Index(Rdr2TextureIndex? index, string? gameFolder = null)
        => _rdr2 = index is null ? null : new Rdr2Holder(index, gameFolder);

    /// <summary>Makes a dictionary the app just opened available to resolvers without reading it again.</summary>
    public void RegisterOpenedDictionary(string virtualPath, TextureDictionary dictionary)
    {
        var key = VirtualPaths.Normalize(virtualPath);
        _dictionaries.Set(key, dictionary);
        _unreadable.TryRemove(key, out _);
        lock (_gate)
        {
            _opened.RemoveAll(p => string.Equals(p, key, StringComparison.OrdinalIgnoreCase));
            _opened.Insert(0, key);
            if (_opened.Count > MaxOpened) _opened.RemoveRange(MaxOpened, _opened.Count - MaxOpened);
        }
    }

    /// <summary>Forgets every decoded dictionary (archives were edited or saved).</summary>
    public void InvalidateCache()
    {
        _dictionaries.Clear();
        _unreadable.Clear();
    }

    /// <summary>The texture lookup for the model at <paramref name="modelVirtualPath"/>.</summary>
    public TextureResolver CreateResolver(string modelVirtualPath)
    {
        var model = VirtualPaths.Normalize(modelVirtualPath);
        // The places to look are worked out on the first lookup, and once.
        var own = new Lazy<IReadOnlyList<string>>(() => OwnDictionaries(model));
        var others = new Lazy<IReadOnlyList<string>>(() => OtherDictionaries(model).Except(own.Value, StringComparer.OrdinalIgnoreCase).ToList());
        return name =>
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            List<string> opened;
            lock (_gate) opened = [.. _opened];
            foreach (var path in own.Value.Concat(opened).Concat(others.Value))
                if (Load(path)?.Find(name) is { } texture)
                    return texture;
            if (Rdr2For(model) is { } rdr2)
                foreach (var path in rdr2.Find(name).Take(MaxIndexMatches))
                    if (Load(path)?.Find(name) is { } texture)
                        return texture;
            return null;
        };
    }

    /// <summary>The model's own dictionaries, next to it.</summary>
    private static IReadOnlyList<string> OwnDictionaries(string model)
    {
        var folder = VirtualPaths.GetParent(model);
        return folder is null ? [] : FileTypes.GetModelTextureDictionaryNames(VirtualPaths.GetName(model))
            .Select(name => VirtualPaths.Combine(folder, name)).ToList();
    }

    /// <summary>The dictionaries the game gives the model, then shared and same-named ones elsewhere.</summary>
    private IReadOnlyList<string> OtherDictionaries(string model)
    {
        var name = VirtualPaths.GetName(model);
        var folder = VirtualPaths.GetParent(model) ?? model;
        var names = new List<string>();
        var paths = new List<string>();
        if (FileTypes.IsGta4Model(name) && _gameFolder() is { Length: > 0 } game)
        {
            // GTA IV's .ide files name the model's dictionary and its parents.
            foreach (var dictionary in Gta4ItemDefinitions.ForGame(game).TextureDictionariesOf(Path.GetFileNameWithoutExtension(name)))
                names.Add(dictionary + ".wtd");
        }
        if (Rdr2For(model) is { } rdr2)
            paths.AddRange(rdr2.DictionariesOfModel(name));
        if (FileTypes.GetExtension(name) == ".yft")
            names.Add(VehicleShare);
        names.AddRange(FileTypes.GetModelTextureDictionaryNames(name));
        foreach (var dictionary in names)
        {
            paths.Add(VirtualPaths.Combine(folder, dictionary));
            paths.AddRange(FindInIndex(dictionary, model));
        }
        return paths;
    }

    /// <summary>Dictionaries of that file name in the search index, those sharing the longest path with the model first.</summary>
    private IEnumerable<string> FindInIndex(string fileName, string model)
    {
        var index = _index.Index;
        if (index is null) return [];
        Dictionary<string, List<string>> byName;
        lock (_gate)
        {
            if (_byName is not { } known || !ReferenceEquals(known.Index, index))
            {
                var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in index.Entries)
                {
                    if (entry.IsDirectory || !FileTypes.IsTextureDictionary(entry.Name)) continue;
                    if (!map.TryGetValue(entry.Name, out var list)) map[entry.Name] = list = [];
                    list.Add(entry.VirtualPath);
                }
                _byName = known = (index, map);
            }
            byName = known.Paths;
        }
        return byName.TryGetValue(fileName, out var found)
            ? found.OrderByDescending(p => SharedLength(VirtualPaths.Normalize(p), model)).Take(MaxIndexMatches).ToList()
            : [];
    }

    private static int SharedLength(string a, string b)
    {
        var i = 0;
        while (i < a.Length && i < b.Length && char.ToLowerInvariant(a[i]) == char.ToLowerInvariant(b[i])) i++;
        return i;
    }

    private Rdr2TextureIndex? Rdr2For(string model)
        => _rdr2 is { } rdr2 && (rdr2.GameFolder is null || VirtualPaths.IsUnder(model, rdr2.GameFolder)) ? rdr2.Index : null;

    /// <summary>The decoded dictionary at <paramref name="virtualPath"/>, or null when there is none or it cannot be read.</summary>
    private TextureDictionary? Load(string virtualPath)
    {
        var key = VirtualPaths.Normalize(virtualPath);
        if (_dictionaries.TryGet(key, out var cached)) return cached;
        if (_unreadable.ContainsKey(key)) return null;
        try
        {
            var dictionary = TextureDictionary.FromRsc7(_sessions.ReadFile(Redirect(key), PreviewService.MaxTextureBytes));
            _dictionaries.Set(key, dictionary);
            return dictionary;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Most candidates simply do not exist; they are remembered until the cache is invalidated.
            _unreadable[key] = true;
            return null;
        }
    }

    /// <summary>The path in the archive's redirected copy, when it has one.</summary>
    private string Redirect(string path)
    {
        if (_redirect is null || !ArchiveSessionManager.TrySplitArchivePath(path, out var archive, out var inner, out _, out _))
            return path;
        return _redirect(archive) is { } copy ? (inner.Length == 0 ? copy : VirtualPaths.Combine(copy, inner)) : path;
    }
}
