using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Indexing;
using RPFView.Core.Resources;
using RPFView.Meta;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// What a shot of a clothing item is named after: the item, and the list it came from.
/// </summary>
internal sealed record Rdr2ShotSubject(Rdr2ClothingItem Item)
{
    /// <summary>"male", "female" or "animal" — whose list the item is in.</summary>
    public string Ped => Item.Item.Ped == RPFView.Meta.ShopItemPed.Male ? "male" : Item.Item.Ped == RPFView.Meta.ShopItemPed.Female ? "female" : "animal";

    /// <summary>"story" or "online" — how the game tells the two lists apart.</summary>
    public string Mode => Item.Item.Online ? "online" : "story";
}

/// <summary>
/// RDR2 shot names: the pattern's text with its <c>{placeholders}</c> replaced by what an item
/// knows about itself — compiled by <see cref="NameTemplate"/>, which the shot modes share.
///
/// <c>{item}</c> is the item's own name (<c>CLOTHING_ITEM_M_GLOVES_000_TINT_001</c>);
/// <c>{category}</c> the category the game files it under (<c>gloves</c>), <c>{ped}</c> and <c>{mode}</c>
/// where the list came from.
/// </summary>
internal sealed class Rdr2ShotNamePattern
{
    public const string DefaultText = "{category}/{item}";

    /// <summary>Every placeholder with what it means and a value to show in the popup.</summary>
    public static readonly IReadOnlyList<(string Name, string Description, string Example)> Placeholders =
    [
        ("item", "Item name (its hash \"hash_…\" when the name is not known)", "CLOTHING_ITEM_M_GLOVES_000_TINT_001"),
        ("number", "Item hash as scripts write it (RedM, a signed number)", "745251899"),
        ("hash", "Item hash as 8 hex digits", "2C6BA43B"),
        ("category", "Category as the game names it", "gloves"),
        ("categoryName", "Category for people", "Gloves"),
        ("ped", "\"male\", \"female\" or \"animal\"", "male"),
        ("mode", "\"story\" or \"online\"", "online"),
    ];

    private readonly NameTemplate _template;

    private Rdr2ShotNamePattern(NameTemplate template)
    {
        _template = template;
    }

    public string Text => _template.Text;

    /// <summary>
    /// Without the item, number or hash in the pattern, two items in one category can get the same
    /// name. Ped and mode alone do not tell items apart.
    /// </summary>
    public bool MayCollide => !_template.UsedNames.Contains("item") && !_template.UsedNames.Contains("number") && !_template.UsedNames.Contains("hash");

    /// <summary>Popup presets, each with an example of the name it gives.</summary>
    public static readonly IReadOnlyList<PedShotNamePreset> Presets =
    [
        new("Item names", "gloves/CLOTHING_ITEM_M_GLOVES_000_TINT_001.png", "{category}/{item}", false, false),
        new("Item names per ped", "male_online/gloves/CLOTHING_ITEM_M_GLOVES_000_TINT_001.png", "{ped}_{mode}/{category}/{item}", false, false),
        new("Script numbers (RedM)", "gloves/745251899.png · the hash scripts pass to the game", "{category}/{number}", false, false),
        new("Hashes", "gloves/2C6BA43B.png", "{category}/{hash}", false, false),
    ];

    public static bool TryParse(string text, out Rdr2ShotNamePattern? pattern, out string error)
    {
        pattern = null;
        // No placeholder is required, so any text made of known placeholders parses.
        if (!NameTemplate.TryParse(text, Placeholders.Select(p => p.Name).ToList(), [], out var template, out error))
            return false;
        pattern = new Rdr2ShotNamePattern(template);
        return true;
    }

    public static Rdr2ShotNamePattern Parse(string text)
        => TryParse(text, out var pattern, out var error) ? pattern! : throw new FormatException(error);

    public string Format(Rdr2ShotSubject subject, string extension = ".png")
    {
        ArgumentNullException.ThrowIfNull(subject);
        // The item's name is passed as well, so the template has a value that identifies the item.
        return _template.Format((name, _) => Value(subject, name), extension, subject.Item.Name);
    }

    /// <summary>
    /// Placeholder names are matched case-insensitively, which is why "categoryName" is looked up
    /// as "categoryname". An unknown name gives an empty string.
    /// </summary>
    private static string Value(Rdr2ShotSubject s, string name) => name.ToLowerInvariant() switch
    {
        "item" => s.Item.Name,
        "number" => s.Item.ScriptNumber,
        "hash" => s.Item.Hash,
        "category" => s.Item.Category,
        "categoryname" => s.Item.CategoryTitle,
        "ped" => s.Ped,
        "mode" => s.Mode,
        _ => "",
    };
}

/// <summary>An item of the shop, with its name and the category it is filed under.</summary>
internal sealed record Rdr2ClothingItem(RPFView.Meta.ShopItem Item, string Name, string Category, string CategoryTitle)
{
    /// <summary>The item's hash as 8 hex digits.</summary>
    public string Hash => Item.Name.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The same hash as a signed number — how RedM's scripts pass clothes.
    /// </summary>
    public string ScriptNumber => ((int)Item.Name).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A group of items — one folder of the list.</summary>
internal sealed record Rdr2ClothingCategory(string Key, string Title, int Order, IReadOnlyList<Rdr2ClothingItem> Items);

/// <summary>The game's clothing, as the game orders it: which items a ped can wear, where each one's drawable is.</summary>
internal sealed class Rdr2Wardrobe
{
    /// <summary>
    /// The name hash of <c>shop_items.ymt</c> — the game keeps the whole clothing list in one file.
    /// A game folder may hold several copies of it; the one with the greatest path is read (<see cref="Scan"/>).
    /// </summary>
    public const uint ShopItemsFile = 0x7ECB_1FB5;

    private static readonly (RPFView.Meta.ShopItemPed Ped, bool Online, string Label)[] Lists =
    [
        (RPFView.Meta.ShopItemPed.Male, false, "Male (story)"),
        (RPFView.Meta.ShopItemPed.Female, false, "Female (story)"),
        (RPFView.Meta.ShopItemPed.Male, true, "Male (online)"),
        (RPFView.Meta.ShopItemPed.Female, true, "Female (online)"),
        (RPFView.Meta.ShopItemPed.Animal, false, "Horses and animals (story)"),
        (RPFView.Meta.ShopItemPed.Animal, true, "Horses and animals (online)"),
    ];

    private readonly IReadOnlyDictionary<(uint Hash, string Extension), string> _files;
    private readonly IReadOnlyDictionary<uint, string> _dictionaryEntries;
    /// <summary>What each list holds, by category — a list with nothing in it is left out.</summary>
    private readonly Dictionary<string, IReadOnlyList<Rdr2ClothingCategory>> _categories = new(StringComparer.Ordinal);

    public Rdr2Wardrobe(IEnumerable<RPFView.Meta.ShopItem> items, IReadOnlyDictionary<(uint, string), string> files, IReadOnlyDictionary<uint, string> dictionaryEntries)
    {
        ArgumentNullException.ThrowIfNull(items);
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _dictionaryEntries = dictionaryEntries ?? throw new ArgumentNullException(nameof(dictionaryEntries));
        var shop = items.ToList();
        var peds = new List<string>();
        // Lists is walked in its declared order, which gives Peds its order.
        foreach (var (ped, online, label) in Lists)
        {
            // Items with no assets are left out, so a category never lists an item that has
            // nothing to show.
            var categories = (from i in shop
                              where i.Ped == ped && i.Online == online && i.Assets.Count > 0
                              let c = RPFView.Meta.ClothingShopItems.CategoryOf(i.Category)
                              select (Key: c.Label, Title: c.Text, Order: c.Order, Item: new Rdr2ClothingItem(i, RPFView.Meta.ClothingShopItems.NameOf(i.Name) ?? HashNames.FormatHash(i.Name), c.Label, c.Text)))
                .GroupBy(x => x.Key, StringComparer.Ordinal)
                .Select(g => new Rdr2ClothingCategory(g.Key, g.First().Title, g.First().Order, [.. g.Select(x => x.Item).OrderBy(x => x.Name, StringComparer.Ordinal)]))
                .OrderBy(c => c.Order).ThenBy(c => c.Title, StringComparer.Ordinal).ToList();
            // A list with no wearable items gets no label in Peds and no entry in the categories,
            // so CategoriesOf returns empty for it.
            if (categories.Count == 0)
                continue;
            peds.Add(label);
            _categories[label] = categories;
        }
        Peds = peds;
    }

    /// <summary>A list's categories in the game's order; none for a list that is not known.</summary>
    public IReadOnlyList<Rdr2ClothingCategory> CategoriesOf(string ped) => _categories.GetValueOrDefault(ped) ?? [];

    /// <summary>The lists in the game's own order (story male, story female, online male, online female, then the animals').</summary>
    public IReadOnlyList<string> Peds { get; }

    /// <summary>
    /// An item's drawable — its own <c>.ydd</c>, or else the drawable dictionary that holds it
    /// (<paramref name="entry"/> is then the hash to look for in it).
    /// </summary>
    public string? DrawableOf(uint hash, out uint? entry)
    {
        entry = null;
        // An item's own .ydd takes precedence. Only when there is none is the dictionary table
        // consulted, and then entry is set so the caller knows to look inside the file.
        if (_files.TryGetValue((hash, ".ydd"), out var file))
            return file;
        if (!_dictionaryEntries.TryGetValue(hash, out var owner))
            return null;
        entry = hash;
        return owner;
    }

    /// <summary>The item's textures — a <c>.ytd</c> by the same hash.</summary>
    public string? TextureFileOf(uint hash) => _files.GetValueOrDefault((hash, ".ytd"));

    /// <summary>
    /// A file's name as the game hashes it — Jenkins hash of the name without its extension, except a
    /// <c>hash_…</c> name, which is the hash its 8 hex digits spell.
    /// </summary>
    internal static uint NameHashOf(string name, bool hasExtension = false)
    {
        var stem = hasExtension ? Path.GetFileNameWithoutExtension(name) : name;
        // A "hash_" stem is exactly 13 characters: the prefix and 8 hex digits. Any other length,
        // or digits that do not parse, falls through to the Jenkins hash of the whole stem.
        if (stem.Length == 13
            && stem.StartsWith("hash_", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(stem.AsSpan(5), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var raw))
            return raw;
        return Jenkins.Hash(stem);
    }

    /// <summary>
    /// Reads the clothes out of the game folder: every <c>.ydd</c> and <c>.ytd</c> the archives hold,
    /// and the shop list.
    ///
    /// A drawable the list names may sit in a drawable dictionary rather than a file of its own, so the
    /// dictionaries in the folders that hold the list's drawables are read too.
    /// </summary>
    /// <param name="ct"><see cref="OperationCanceledException"/> as soon as it is cancelled.</param>
    public static Rdr2Wardrobe Scan(string gameFolder, Rdr2Keys keys, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var files = new System.Collections.Concurrent.ConcurrentDictionary<(uint Hash, string Extension), string>();
        byte[]? shopItems = null;
        string? shopItemsPath = null;
        var lockShop = new object();
        progress?.Report("Listing the game's clothing files…");
        // The clothing files are listed with the given keys. The .ymt files are read only for the
        // shop list and are never added to the file table.
        GameFileScanner.Scan(gameFolder, GtaKeys.Empty, ["*.ydd", "*.ytd", "*.ymt"], file =>
        {
            var ext = Path.GetExtension(file.Name).ToLowerInvariant();
            var hash = NameHashOf(file.Name, hasExtension: true);
            if (ext == ".ymt")
            {
                if (hash != ShopItemsFile)
                    return;
                lock (lockShop)
                    if (shopItemsPath is null || string.CompareOrdinal(file.RelativePath, shopItemsPath) > 0)
                    {
                        shopItems = file.ReadAllBytes();
                        shopItemsPath = file.RelativePath;
                    }
                return;
            }
            // When two archives hold a file with the same hash and extension, the ordinally
            // greater virtual path wins whatever order the scanner visits them in, so the result
            // does not depend on thread timing.
            files.AddOrUpdate((hash, ext), file.VirtualPath, (_, old) => string.CompareOrdinal(file.VirtualPath, old) > 0 ? file.VirtualPath : old);
        }, null, progress, ct, rdr2Keys: keys);

        // Without the shop list there is nothing to group, so the scan fails instead of returning
        // an empty wardrobe.
        if (shopItems is null)
            throw new InvalidDataException("The game folder has no clothing list (the shop items of update_4.rpf).");
        progress?.Report("Reading the clothing list…");
        var items = RPFView.Meta.ClothingShopItems.Read("shop_items.ymt", shopItems);
        // The folders whose drawables the list names — only their dictionaries are clothes dictionaries.
        var archives = (from i in items
                        from a in i.Assets
                        let drawable = files.GetValueOrDefault((a.Drawable, ".ydd"))
                        where drawable is not null
                        select Path.GetDirectoryName(drawable)).OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = new System.Collections.Concurrent.ConcurrentDictionary<uint, string>();
        progress?.Report("Reading the clothing models' tables…");
        GameFileScanner.Scan(gameFolder, GtaKeys.Empty, ["*.ydd"], file =>
        {
            // Only dictionaries in folders that hold one of the list's drawables are opened. Every
            // other .ydd is skipped without reading its bytes.
            if (!archives.Contains(Path.GetDirectoryName(file.VirtualPath)!))
                return;
            try
            {
                foreach (var hash in DictionaryHashes(file.ReadAllBytes()))
                    entries.AddOrUpdate(hash, file.VirtualPath, (_, old) => string.CompareOrdinal(file.VirtualPath, old) > 0 ? file.VirtualPath : old);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or ArgumentException) { }
        }, null, null, ct, rdr2Keys: keys);
        return new(items, files, entries);
    }

    /// <summary>
    /// A drawable dictionary's hashes — the array that names every drawable the dictionary holds,
    /// read off a <c>.ydd</c>'s own data (RSC7 or RSC8).
    /// </summary>
    internal static uint[] DictionaryHashes(byte[] fileBytes)
    {
        var reader = new ResourceReader(ResourceFile.IsRsc8(fileBytes) ? ResourceFile.FromRsc8(fileBytes) : ResourceFile.FromRsc7(fileBytes));
        var (hashesBlock, count, _) = reader.ReadArrayHeader(0x5000_0020);
        // An empty, missing or implausibly large array (more than 4096 entries) gives no hashes
        // rather than reading past the data.
        return count != 0 && hashesBlock != 0 && count <= 4096
            ? reader.ReadUInt32Array(hashesBlock, count)
            : [];
    }
}
