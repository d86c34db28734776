using RPFView.Core.Hashing;

namespace RPFView.Meta;

/// <summary>
/// The ped a shop item is for.
/// </summary>
public enum ShopItemPed
{
    Male,
    Female,
    Animal
}

/// <summary>
/// One asset variation of a shop item: the drawable, albedo, normal, material and palette hashes and its three tints.
/// </summary>
public sealed record ShopItemAsset(uint Drawable, uint Albedo, uint Normal, uint Material, uint Palette,
    byte Tint0, byte Tint1, byte Tint2);

/// <summary>
/// One buyable clothing item: its name hash, the ped it's for (male or female), whether it comes from an online
/// ("Mp") list, its shop category, and its asset variations.
/// </summary>
public sealed record ShopItem(uint Name, ShopItemPed Ped, bool Online, uint Category,
    IReadOnlyList<ShopItemAsset> Assets);

/// <summary>
/// Parses a clothing shop item list (a meta file converted to XML) which pairs each shop item (name hash, ped,
/// online flag, category) with its asset variations (drawable/texture/etc hashes and tints). Everything outside
/// the <c>shopItem*</c> ped lists is ignored.
/// </summary>
public static class ClothingShopItems
{
    public const string RootName = "MetaPedShopItemList";
    /// <summary>
    /// The names file is read once, on the first NameOf call, and then cached for the life of the
    /// process.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, string>> s_names = new(LoadNames);

    public static IReadOnlyList<ShopItem> Read(string fileName, byte[] fileBytes)
    {
        var xml = MetaConverter.ToXml(fileName, fileBytes);
        var items = new List<ShopItem>();
        // DTDs are prohibited and no resolver is set, so the converted XML cannot pull in external
        // entities.
        using var reader = System.Xml.XmlReader.Create(new StringReader(xml), new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null
        });
        var document = new System.Xml.XmlDocument { XmlResolver = null };
        document.Load(reader);
        var root = document.DocumentElement;
        // A file whose root is not a shop item list gives an empty list rather than an error.
        if (root is null || root.Name != RootName)
        {
            return items;
        }

        foreach (var list in root.ChildNodes.OfType<System.Xml.XmlElement>())
        {
            if (!TryParseList(list.Name, out var ped, out var online))
            {
                continue;
            }

            foreach (var entry in list.ChildNodes.OfType<System.Xml.XmlElement>())
            {
                var name = Hash(entry["name"]);
                // Entries without a usable name are dropped entirely, along with their assets.
                if (name == 0)
                {
                    continue;
                }

                var assets = new List<ShopItemAsset>();
                var assetsNode = entry["assets"];
                if (assetsNode is not null)
                {
                    foreach (var asset in assetsNode.ChildNodes.OfType<System.Xml.XmlElement>())
                    {
                        var a = new ShopItemAsset(Hash(asset["drawable"]), Hash(asset["albedo"]), Hash(asset["normal"]),
                            Hash(asset["material"]), Hash(asset["palette"]), Byte(asset["tint0"]), Byte(asset["tint1"]), Byte(asset["tint2"]));
                        // Variations with no drawable are skipped, so an item can end up with an
                        // empty asset list.
                        if (a.Drawable != 0)
                        {
                            assets.Add(a);
                        }
                    }
                }

                // A missing shopCategory gives category 0, which CategoryOf reports as an unknown
                // "hash_00000000".
                items.Add(new ShopItem(name, ped, online, Hash(entry["shopCategory"]), assets));
            }
        }

        return items;
    }

    // shopItem<Ped>Sp / shopItem<Ped>Mp -> the ped; a trailing "Mp" means online-only.
    private static bool TryParseList(string name, out ShopItemPed ped, out bool online)
    {
        // out parameters must be assigned on every path, so Male is only a placeholder when the
        // method returns false.
        ped = ShopItemPed.Male;
        online = name.EndsWith("Mp", StringComparison.Ordinal);
        const string Prefix = "shopItem";
        // A name ending in neither "Mp" nor "Sp" is rejected. A bare "shopItemMp" passes this
        // check, but its slice is empty and fails to parse.
        if (!name.StartsWith(Prefix, StringComparison.Ordinal) || (!online && !name.EndsWith("Sp", StringComparison.Ordinal)))
        {
            return false;
        }

        // This strips the prefix and the two-letter suffix, so "shopItemFemaleMp" gives "Female".
        // Enum.TryParse is case-sensitive here, so "shopItemmaleSp" is rejected. It also accepts
        // numeric text, so "shopItem1Sp" parses as Female.
        var gender = name[Prefix.Length..^2];
        return Enum.TryParse(gender, out ped);
    }

    /// <summary>
    /// The original clothing name behind a name hash, when the names file (see <see cref="LoadNames"/>) has it; else null.
    /// </summary>
    public static string? NameOf(uint itemHash) => s_names.Value.GetValueOrDefault(itemHash);

    /// <summary>
    /// One entry per known clothing name, keyed by its Jenkins hash, from the embedded Rdr2ClothingNames.txt
    /// (blank lines and lines starting with '#' are skipped).
    /// </summary>
    private static Dictionary<uint, string> LoadNames()
    {
        var names = new Dictionary<uint, string>();
        using var stream = typeof(ClothingShopItems).Assembly.GetManifestResourceStream("RPFView.Meta.Rdr2ClothingNames.txt");
        if (stream is null)
        {
            // If the resource is missing, every NameOf lookup returns null rather than throwing.
            return names;
        }

        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0 && trimmed[0] != '#')
            {
                // TryAdd keeps the first name for a hash, so a later duplicate or colliding line
                // is ignored.
                names.TryAdd(Jenkins.Hash(trimmed), trimmed);
            }
        }

        return names;
    }

    // The shop list categories in display order: the label whose hash the list stores, and its display text.
    private static readonly (string Label, string Text)[] Categories =
    [
        ("hats", "Hats"), ("eyewear", "Eyewear"), ("masks", "Masks"), ("neckwear", "Neckwear"), ("neckties", "Neckties"),
        ("shirts_full", "Shirts"), ("vests", "Vests"), ("coats", "Coats"), ("coats_closed", "Coats (closed)"),
        ("ponchos", "Ponchos"), ("cloaks", "Cloaks"), ("dresses", "Dresses"), ("skirts", "Skirts"), ("aprons", "Aprons"),
        ("suspenders", "Suspenders"), ("gloves", "Gloves"), ("gauntlets", "Gauntlets"), ("pants", "Pants"), ("chaps", "Chaps"),
        ("boots", "Boots"), ("boot_accessories", "Boot accessories"), ("spats", "Spats"),
        ("belts", "Belts"), ("belt_buckles", "Belt buckles"), ("gunbelts", "Gun belts"), ("gunbelt_accs", "Gun belt accessories"),
        ("holsters_left", "Holsters (left)"), ("holsters_right", "Holsters (right)"), ("holsters_crossdraw", "Holsters (cross-draw)"), ("holsters_knife", "Knife holsters"),
        ("satchels", "Satchels"), ("loadouts", "Loadouts"), ("ammo_pistols", "Pistol ammo belts"), ("ammo_rifles", "Rifle ammo belts"),
        ("armor", "Armor"), ("badges", "Badges"), ("accessories", "Accessories"),
        ("jewelry_rings_left", "Rings (left hand)"), ("jewelry_rings_right", "Rings (right hand)"), ("jewelry_bracelets", "Bracelets"), ("talisman_belt", "Talismans (belt)"), ("talisman_holster", "Talismans (holster)"), ("talisman_satchel", "Talismans (satchel)"), ("talisman_wrist", "Talismans (wrist)"),
        ("hair", "Hair"), ("hair_accessories", "Hair accessories"),
        ("heads", "Heads"), ("eyes", "Eyes"), ("teeth", "Teeth"), ("bodies_upper", "Upper bodies"), ("bodies_lower", "Lower bodies"),
        ("horse_saddles", "Saddles"), ("horse_blankets", "Saddle blankets"), ("saddle_horns", "Saddle horns"), ("saddle_stirrups", "Stirrups"), ("horse_saddlebags", "Saddlebags"), ("horse_bedrolls", "Bedrolls"), ("saddle_lanterns", "Saddle lanterns"), ("horse_bridles", "Bridles"), ("horse_manes", "Manes"), ("horse_tails", "Tails"), ("horse_shoes", "Horseshoes"), ("horse_accessories", "Horse accessories"),
    ];

    /// <summary>
    /// The order is the index in Categories, so reordering that array changes display order.
    /// ToDictionary throws if two labels hash the same.
    /// </summary>
    private static readonly Dictionary<uint, (string Label, string Text, int Order)> s_categories = Categories
        .Select((c, i) => (Hash: Jenkins.Hash(c.Label), c.Label, c.Text, i))
        .ToDictionary(c => c.Hash, c => (c.Label, c.Text, c.i));

    /// <summary>
    /// The shop list category behind a category hash, with its display order (falls back to a
    /// <c>hash_XXXXXXXX</c> label and display text, ordered after all known categories, for anything unknown).
    /// </summary>
    public static (string Label, string Text, int Order) CategoryOf(uint categoryHash) =>
        s_categories.TryGetValue(categoryHash, out var category)
            ? category
            : ($"hash_{categoryHash:X8}", $"Other ({categoryHash:X8})", Categories.Length);

    // A hash is either the original name (Jenkins-hashed) or a raw hash kept as its hash_XXXXXXXX label.
    private static uint Hash(System.Xml.XmlElement? e)
    {
        // A missing element and an empty or whitespace-only one both give 0, which callers treat
        // as "absent".
        var text = e?.InnerText.Trim() ?? "";
        if (text.Length == 0)
        {
            return 0;
        }

        // A value like "hash_1A2B3C4D" is parsed as hex and returned as the raw hash instead of
        // being hashed as text, so unresolved names round-trip to the same value. If the hex part
        // fails to parse, the whole string is Jenkins-hashed like any other name.
        if (text.StartsWith("hash_", StringComparison.Ordinal) && uint.TryParse(text.AsSpan(5), global::System.Globalization.NumberStyles.HexNumber, global::System.Globalization.CultureInfo.InvariantCulture, out var raw))
        {
            return raw;
        }

        return Jenkins.Hash(text);
    }

    /// <summary>
    /// A missing tint element, a missing value attribute, or anything outside 0-255 gives 255
    /// rather than failing.
    /// </summary>
    private static byte Byte(System.Xml.XmlElement? e) => byte.TryParse(e?.GetAttribute("value"), global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : (byte)255;
}
