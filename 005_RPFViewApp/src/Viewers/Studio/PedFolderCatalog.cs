/*
 * Indexes the files of one ped folder, or of several collections merged together, into lookup
 * tables: drawables per slot, texture variations per slot and catalog index, files per catalog
 * name, and drawables per virtual path. Build narrows the files to the folder and BuildMerged
 * keeps them grouped by collection. Both then call Index once, which fills every table and sets
 * Models, TextureDictionaries and Slots. The query methods only read those tables, for stepping
 * through drawables, resolving textures and picking free variation letters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RPFView.App.Viewers.Studio;

internal sealed class PedFolderCatalog
{
    /// <summary>
    /// Each list is sorted by Index and then by Alternate when Index finishes, so the first entry
    /// for an index is its lowest alternate.
    /// </summary>
    private readonly Dictionary<string, List<PedDrawableEntry>> _drawables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys use the catalog index, which is already offset for earlier collections, not the index
    /// in the file name. The tuple compares the slot with the default ordinal comparer, so the
    /// slot's case must match the parsed one.
    /// </summary>
    private readonly Dictionary<(string Slot, int Index), List<PedVariationEntry>> _variations = [];
    /// <summary>
    /// The first file for a catalog name wins. In a merged catalog it is filled only for a single
    /// group or for groups without a collection.
    /// </summary>
    private readonly Dictionary<string, HostFile> _byName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by VirtualPath ignoring case; TryAdd keeps the first entry when paths repeat.
    /// </summary>
    private readonly Dictionary<string, PedDrawableEntry> _byPath = new(StringComparer.OrdinalIgnoreCase);

    private PedFolderCatalog(string folder, IReadOnlyList<HostFile> files)
    {
        Folder = folder;
        Files = files;
    }

    public string Folder { get; }
    
    public IReadOnlyList<HostFile> Files { get; }

    public IReadOnlyList<HostFile> Models { get; private set; } = [];
    public IReadOnlyList<HostFile> TextureDictionaries { get; private set; } = [];
    public IReadOnlyList<PedSlotInfo> Slots { get; private set; } = [];
    public IReadOnlyList<PedCollection> Collections { get; private init; } = [];

    public bool IsPedComponentFolder => Slots.Count > 0;

    /// <summary>
    /// The Count guard is needed because All returns true on an empty list, which would mark an
    /// empty folder as a prop folder.
    /// </summary>
    public bool IsPropFolder => Slots.Count > 0 && Slots.All(s => s.IsProp);
    
    public bool IsMerged { get; private init; }
    
    public string FolderName => StudioPaths.GetFileName(Folder);

    public bool IsStream { get; private init; }
    
    public bool IsGta4 => Models.Any(m => m.Name.EndsWith(".wdr", StringComparison.OrdinalIgnoreCase));
    
    public static PedFolderCatalog Build(string folder, IEnumerable<HostFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // A null folder is treated as the empty folder name.
        folder ??= "";
        var all = files.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name)).ToList();

        // this folder holds streamed files directly
        bool isStream = all.Any(f => StudioPaths.IsStreamName(f.Name)
                                     && StudioPaths.AreEqual(StudioPaths.GetCatalogFolder(f.VirtualPath), folder));

        // In stream mode only stream-named files whose catalog folder matches are kept, so plain
        // files in that folder are dropped. Otherwise only non-stream files directly in the folder
        // are kept.
        all = all.Where(isStream
                ? f => StudioPaths.IsStreamName(f.Name)
                       && StudioPaths.AreEqual(StudioPaths.GetCatalogFolder(f.VirtualPath), folder)
                : f => !StudioPaths.IsStreamName(f.Name)
                       && StudioPaths.AreEqual(StudioPaths.GetFolder(f.VirtualPath), folder))
            .ToList();

        // IsStream has to be set here, before Index runs and before PathOf is called.
        var catalog = new PedFolderCatalog(folder, all) { IsStream = isStream };
        catalog.Index([(null, all)]);
        return catalog;
    }

    public string PathOf(string name)
    {
        // In stream mode the path is built from a related file's directory plus FolderName, a
        // caret and the name. For FolderName "x" and name "y.ytd" that gives dir\x^y.ytd. The
        // directory comes from the first variation, else the drawable at that index, else the
        // slot's first drawable, else Folder.
        if (!IsStream) return StudioPaths.Combine(Folder, name);

        var texture = PedNaming.ParseTexture(name);
        var owner = texture == null
            ? null
            : GetVariations(texture.Slot, texture.Index).FirstOrDefault()?.File
              ?? GetDrawable(texture.Slot, texture.Index)?.File
              ?? GetDrawables(texture.Slot).FirstOrDefault()?.File;
        var dir = StudioPaths.GetFolder(owner?.VirtualPath ?? Folder);
        return StudioPaths.Combine(dir, FolderName + "^" + name);
    }

    /// <summary>Merge every collection's model and texture dicts into one catalog.</summary>
    public static PedFolderCatalog BuildMerged(
        string? ped, IEnumerable<(PedCollection? Collection, IReadOnlyList<HostFile> Files)> collections)
    {
        ArgumentNullException.ThrowIfNull(collections);
        
        // Null and blank-named files are removed per group; there is no folder filtering here,
        // unlike Build.
        var groups = collections
            .Select(c => (c.Collection, (IReadOnlyList<HostFile>)c.Files.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name)).ToList()))
            .ToList();
        var catalog = new PedFolderCatalog(ped ?? "", groups.SelectMany(g => g.Item2).ToList())
        {
            IsMerged = true,
            Collections = groups.Select(g => g.Collection).ToList()
        };
        catalog.Index(groups);
        return catalog;
    }

    /// <summary>
    /// An empty file list yields a non-stream catalog with no slots.
    /// </summary>
    public static PedFolderCatalog Empty(string folder) => Build(folder, []);

    private void Index(IReadOnlyList<(PedCollection? Collection, IReadOnlyList<HostFile> Files)> groups)
    {
        var models = new List<HostFile>();
        var dicts = new List<HostFile>();
        // open indexes keep climbing per slot group by group so collections never collide
        var openNext = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var (collection, files) in groups)
        {
            // Per group, the highest drawable index plus one for each slot. This is the block the
            // group uses up.
            var reserved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                // When several collections are merged, names are not registered, so FindFile
                // returns nothing for them.
                if ((collection == null || groups.Count == 1) && !_byName.ContainsKey(StudioPaths.GetCatalogName(file.Name)))
                    _byName[StudioPaths.GetCatalogName(file.Name)] = file;
                
                if (StudioPaths.IsModel(file.Name))
                {
                    models.Add(file);
                    var drawable = PedNaming.ParseDrawable(file.Name);
                    if (drawable == null) continue;

                    if (!_drawables.TryGetValue(drawable.Slot, out var list))
                        _drawables[drawable.Slot] = list = [];

                    // Drawables are shifted by the indexes used in earlier groups. If collection A
                    // has slot drawables 0 to 2, it reserves 3, so collection B's drawable 0
                    // becomes Index 3 and its drawable 1 becomes Index 4.
                    var entry = new PedDrawableEntry(drawable, file)
                    {
                        Index = (openNext.GetValueOrDefault(drawable.Slot)) + drawable.Index,
                        Collection = collection
                    };
                    list.Add(entry);
                    _byPath.TryAdd(file.VirtualPath, entry);

                    reserved[drawable.Slot] = Math.Max(
                        reserved.GetValueOrDefault(drawable.Slot), drawable.Index + 1);
                }
                else if (StudioPaths.IsTextureDictionary(file.Name))
                {
                    dicts.Add(file);
                    var texture = PedNaming.ParseTexture(file.Name);
                    if (texture == null) continue;
                    
                    // Textures use the same group offset as drawables, so a texture keys to the
                    // catalog index of its drawable.
                    var key = (texture.Slot, openNext.GetValueOrDefault(texture.Slot) + texture.Index);
                    if (!_variations.TryGetValue(key, out var list))
                        _variations[key] = list = [];
                    list.Add(new PedVariationEntry(texture, file));
                }
            }

            // The offset advances only after the whole group, so every file in the group shares
            // one offset. Slots that have only textures reserve nothing.
            foreach (var (slot, max) in reserved)
                openNext[slot] = openNext.GetValueOrDefault(slot) + max;
        }

        foreach (var list in _drawables.Values)
            list.Sort((a, b) => a.Index != b.Index
                ? a.Index.CompareTo(b.Index)
                : a.Alternate.CompareTo(b.Alternate));
        foreach (var list in _variations.Values) list.Sort(CompareVariations);

        Models = models.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        TextureDictionaries = dicts.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Slots keep the AllSlots order and include only slots that have at least one parsed
        // drawable.
        Slots = PedNaming.AllSlots.Where(s => _drawables.ContainsKey(s.Key)).ToList();
    }

    private static int CompareVariations(PedVariationEntry a, PedVariationEntry b)
    {
        // Orders by race rank, then by race name ordinally, then by letter.
        int byRace = PedNaming.RaceRank(a.Race).CompareTo(PedNaming.RaceRank(b.Race));
        if (byRace != 0) return byRace;
        int race = string.CompareOrdinal(a.Race, b.Race);
        return race != 0 ? race : a.Letter.CompareTo(b.Letter);
    }

    public HostFile? FindFile(string name)
        => _byName.GetValueOrDefault(StudioPaths.GetCatalogName(name));

    /// <summary>Texture dictionary named after a texture: same name, .ytd first, then .wtd.</summary>
    public HostFile? FindDictionaryNamedAfter(string textureName)
    {
        if (string.IsNullOrWhiteSpace(textureName)) return null;
        var name = textureName.Trim();
        // A trailing .dds is stripped so the dictionary name matches the texture's base name.
        if (name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return FindFile(name + ".ytd") ?? FindFile(name + ".wtd");
    }

    public IReadOnlyList<PedVariationEntry> GetVariationsFor(string slot, int index, string? preferredRace)
    {
        var all = GetVariations(slot, index);
        // With no race, or no variations, the stored list is returned as it is rather than as a
        // copy.
        if (preferredRace == null || all.Count == 0) return all;

        // preferred race first, rest after - but keep every entry reachable
        return all.Where(v => v.Race.Equals(preferredRace, StringComparison.OrdinalIgnoreCase))
            .Concat(all.Where(v => !v.Race.Equals(preferredRace, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public IReadOnlyList<PedDrawableEntry> GetDrawables(string slot)
        => _drawables.TryGetValue(slot, out var list) ? list : [];

    /// <summary>
    /// Distinct keeps first appearances, and the list is sorted, so the indexes come out ascending.
    /// StepDrawable relies on this.
    /// </summary>
    public IReadOnlyList<int> GetDrawableIndexes(string slot)
        => GetDrawables(slot).Select(d => d.Index).Distinct().ToList();

    public PedDrawableEntry? GetDrawable(string slot, int index)
        => GetDrawables(slot).FirstOrDefault(d => d.Index == index);

    public IReadOnlyList<PedDrawableEntry> GetAlternates(string slot, int index)
        => GetDrawables(slot).Where(d => d.Index == index).ToList();

    public PedDrawableEntry? FindDrawable(string pathOrName)
    {
        // Slashes are turned into backslashes before the lookup, which matches VirtualPath
        // ignoring case.
        if (!string.IsNullOrEmpty(pathOrName)
            && _byPath.TryGetValue(pathOrName.Replace('/', '\\'), out var byPath)) return byPath;

        // fallback would hand back the same index in some collection
        if (IsMerged) return null;
        
        // The file name must parse as a drawable and then match an entry's file name exactly,
        // ignoring case.
        var name = StudioPaths.GetFileName(pathOrName);
        var parsed = PedNaming.ParseDrawable(name);
        return parsed == null
            ? null
            : GetDrawables(parsed.Slot).FirstOrDefault(d => d.File.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Next (+1) or previous (-1) drawable in a slot, wrapping around.</summary>
    public PedDrawableEntry? StepDrawable(string slot, int currentIndex, int direction)
    {
        var indexes = GetDrawableIndexes(slot);
        if (indexes.Count == 0) return null;

        var forward = direction >= 0;
        var at = -1;
        for (var i = 0; i < indexes.Count; i++)
        {
            if (indexes[i] == currentIndex)
            {
                at = i;
                break;
            }
        }
        // current index not present (slot cleared) - start from the matching end
        int target;
        if (at >= 0)
        {
            // The double modulo wraps negatives. With three indexes, at 0 and going backward,
            // ((0-1)%3+3)%3 gives 2, the last one.
            target = ((at + (forward ? 1 : -1)) % indexes.Count + indexes.Count) % indexes.Count;
        }
        else
        {
            // With indexes [0,2,5] and current 3, forward finds 5 and backward finds 2. With
            // current 7, forward finds nothing and falls back to position 0.
            target = forward
                ? indexes.ToList().FindIndex(v => v > currentIndex)
                : indexes.ToList().FindLastIndex(v => v < currentIndex);
            if (target < 0) target = forward ? 0 : indexes.Count - 1;
        }

        return GetDrawable(slot, indexes[target]);
    }

    public IReadOnlyList<PedVariationEntry> GetVariations(string slot, int index)
        => _variations.TryGetValue((slot, index), out var list) ? list : [];

    /// <summary>The variation of this drawable that a texture name refers to.</summary>
    public PedVariationEntry? FindVariationOf(PedDrawableEntry drawable, string textureName)
    {
        var texture = PedNaming.ParseTexture(textureName);
        if (texture == null || !texture.Slot.Equals(drawable.Slot, StringComparison.OrdinalIgnoreCase)) return null;
        
        // The texture's parsed index goes through the drawable's CatalogIndexOf, so variations are
        // looked up under the same offset key that Index used.
        return GetVariations(texture.Slot, drawable.CatalogIndexOf(texture.Index))
            .FirstOrDefault(v => v.TextureName.Equals(texture.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Lowest free variation letter.</summary>
    public char? NextFreeLetter(string slot, int index, string race, Func<char, bool>? isTaken = null)
    {
        // A letter is skipped if a catalog variation uses it, if a folder file claims it, or if
        // the callback reports it. When all of a to z are used the result is null.
        var taken = GetVariations(slot, index).Select(v => v.Letter).ToHashSet();
        for (var letter = 'a'; letter <= 'z'; letter++)
            if (!taken.Contains(letter) && !HasVariationFile(slot, index, letter) && (isTaken?.Invoke(letter) != true)) return letter;
        return null;
    }

    /// <summary>Is there already a file claiming this letter - bare or with any suffix - in the folder?</summary>
    private bool HasVariationFile(string slot, int index, char letter)
    {
        var bare = PedTextureName.Format(slot, index, letter);
        // Matches catalog names that end in .ytd and are either exactly the bare name plus .ytd or
        // start with the bare name and an underscore.
        return Files.Select(f => StudioPaths.GetCatalogName(f.Name)).Any(name =>
            name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)
            && (name.StartsWith(bare + "_", StringComparison.OrdinalIgnoreCase)
                || name.Equals(bare + ".ytd", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>First drawable of each default outfit slot.</summary>
    public IReadOnlyList<PedDrawableEntry> GetDefaultOutfit()
    {
        var outfit = new List<PedDrawableEntry>();
        foreach (var slot in PedNaming.DefaultOutfitSlots)
        {
            // Takes the lowest index, lowest alternate drawable of each slot; slots without
            // drawables are left out of the outfit.
            var drawable = GetDrawables(slot).FirstOrDefault();
            if (drawable != null) outfit.Add(drawable);
        }
        return outfit;
    }
}
