/*
 * Holds the ped slot tables and turns ped file names into PedDrawableName and PedTextureName
 * records. Slots and PropSlots are joined into AllSlots, which feeds a case-insensitive lookup by
 * key. C# runs these static initializers in the order they are written, so moving SlotsByKey or
 * AllSlots above the lists they read would leave them reading null. Both parsers first cut an
 * accepted extension off with Stem, then try the prop pattern before the component pattern. They
 * return null when neither matches. RaceRank supplies a sort order for the race codes that texture
 * names carry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// The file naming conventions of a GTA V peds.rpf - component slots, drawable
/// and texture names, variations and props, and how to read and build them.
/// </summary>
internal static partial class PedNaming
{
    /// <summary>Drawable names of props start with "p_".</summary>
    public const string PropPrefix = "p_";

    /// <summary>The first display-order number used for props.</summary>
    public const int PropOrderBase = 100;

    /// <summary>The component slots, in the game's natural clothing order.</summary>
    public static readonly IReadOnlyList<PedSlotInfo> Slots =
    [
        new("head", 0, "Head", "Head and face"),
        new("berd", 1, "Beard / mask", "Beards and masks"),
        new("hair", 2, "Hair", "Hair styles"),
        new("uppr", 3, "Upper body", "Torso and arms (skin for freemode peds)"),
        new("lowr", 4, "Pants", "Lower body: pants, shorts, skirts"),
        new("hand", 5, "Hands", "Hands, gloves, bags and parachutes"),
        new("feet", 6, "Shoes", "Feet and shoes"),
        new("teef", 7, "Teeth", "Teeth, scarves, chains and ties"),
        new("accs", 8, "Accessories", "Accessories and undershirts"),
        new("task", 9, "Task / armour", "Body armour and task gear"),
        new("decl", 10, "Decals", "Decals and badges"),
        new("jbib", 11, "Tops", "Jackets, shirts and other tops"),
        new("suse", 12, "Suits", "GTA IV: jackets and suit tops worn over the upper body"),
        new("sus2", 13, "Suits 2", "GTA IV: a second layer of suit parts"),
        new("face", 14, "Face", "GTA IV: face parts"),
    ];

    /// <summary>
    /// Prop order numbers run from 100 to 112, so every prop sorts after every component, whose
    /// numbers run from 0 to 14.
    /// </summary>
    public static readonly IReadOnlyList<PedSlotInfo> PropSlots =
    [
        new(PropPrefix + "head", PropOrderBase, "Hats", "Hats, helmets and other headwear"),
        new(PropPrefix + "eyes", PropOrderBase + 1, "Glasses", "Glasses and goggles"),
        new(PropPrefix + "ears", PropOrderBase + 2, "Ears", "Earrings and earpieces"),
        new(PropPrefix + "mouth", PropOrderBase + 3, "Mouth", "Mouth props"),
        new(PropPrefix + "lhand", PropOrderBase + 4, "Left hand", "Left hand props"),
        new(PropPrefix + "rhand", PropOrderBase + 5, "Right hand", "Right hand props"),
        new(PropPrefix + "lwrist", PropOrderBase + 6, "Watches", "Left wrist: watches"),
        new(PropPrefix + "rwrist", PropOrderBase + 7, "Bracelets", "Right wrist: bracelets"),
        new(PropPrefix + "hip", PropOrderBase + 8, "Hip", "Hip props"),
        new(PropPrefix + "lfoot", PropOrderBase + 9, "Left foot", "Left foot props"),
        new(PropPrefix + "rfoot", PropOrderBase + 10, "Right foot", "Right foot props"),
        new(PropPrefix + "ph_lhand", PropOrderBase + 11, "Left hand (phone)", "Phone props in the left hand"),
        new(PropPrefix + "ph_rhand", PropOrderBase + 12, "Right hand (phone)", "Phone props in the right hand"),
    ];

    /// <summary>Components followed by props - the order the variation tree uses.</summary>
    public static readonly IReadOnlyList<PedSlotInfo> AllSlots = [.. Slots, .. PropSlots];

    /// <summary>The slots of a brand-new freemode outfit.</summary>
    public static readonly IReadOnlyList<string> DefaultOutfitSlots =
        ["head", "hair", "uppr", "lowr", "hand", "feet", "jbib"];

    /// <summary>
    /// ToDictionary throws during type initialization if two slots share a key ignoring case;
    /// lookups such as "HEAD" find the "head" slot, while "p_head" remains a separate key.
    /// </summary>
    private static readonly Dictionary<string, PedSlotInfo> SlotsByKey =
        AllSlots.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);

    // <slot>_<3-digit index>_<kind>[_<alternate>],
    // kind = r (regular), u (universal) or m (GTA IV).
    [GeneratedRegex(@"^(?<slot>head|berd|hair|uppr|lowr|hand|feet|teef|accs|task|decl|jbib|suse|sus2|face)_(?<index>\d{3})_(?<kind>[urm])(?:_(?<alt>\d{1,3}))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DrawableRegex();

    // <slot>_diff_<3-digit index>_<letter>_<race>.
    [GeneratedRegex(@"^(?<slot>head|berd|hair|uppr|lowr|hand|feet|teef|accs|task|decl|jbib|suse|sus2|face)_diff_(?<index>\d{3})_(?<letter>[a-z])_(?<race>[a-z]{3})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TextureRegex();

    // Props ("p_" prefixed) have their own schemes - and their textures
    // may leave out the race, so the race is optional.
    [GeneratedRegex(@"^p_(?<anchor>head|eyes|ears|mouth|lhand|rhand|lwrist|rwrist|hip|lfoot|rfoot|ph_lhand|ph_rhand)_(?<index>\d{3})(?:_(?<alt>\d{1,3}))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PropDrawableRegex();

    /// <summary>
    /// A missing race leaves the race group unmatched; ParseTexture then stores "", which RaceRank
    /// ranks 0 and PedTextureName treats as universal.
    /// </summary>
    [GeneratedRegex(@"^p_(?<anchor>head|eyes|ears|mouth|lhand|rhand|lwrist|rwrist|hip|lfoot|rfoot|ph_lhand|ph_rhand)_diff_(?<index>\d{3})_(?<letter>[a-z])(?:_(?<race>[a-z]{3}))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PropTextureRegex();

    /// <summary>
    /// A null key or one not in AllSlots gives null rather than throwing.
    /// </summary>
    public static PedSlotInfo? GetSlot(string? key) =>
        key is not null && SlotsByKey.TryGetValue(key, out var slot) ? slot : null;

    public static PedDrawableName? ParseDrawable(string fileName)
    {
        // Accepts ".ydd" and ".wdr" names, as well as names with no dot at all.
        var stem = Stem(fileName, ".ydd") ?? Stem(fileName, ".wdr");
        if (stem is null)
        {
            return null;
        }

        // Example: "p_head_002_1.ydd" gives slot "p_head", Index 2 and Alternate 1; the kind flags
        // play no part because IsProp empties the kind letter.
        var prop = PropDrawableRegex().Match(stem);
        if (prop.Success)
        {
            return new PedDrawableName(
                PropPrefix + prop.Groups["anchor"].Value.ToLowerInvariant(),
                int.Parse(prop.Groups["index"].Value, CultureInfo.InvariantCulture),
                true,
                prop.Groups["alt"].Success ? int.Parse(prop.Groups["alt"].Value, CultureInfo.InvariantCulture) : 0);
        }

        // Example: "hair_001_u_1" gives slot "hair", Index 1, IsUniversal true and Alternate 1;
        // "head_000_m" sets IsKindM instead.
        var match = DrawableRegex().Match(stem);
        if (!match.Success)
        {
            return null;
        }

        // The alternate has at most three digits and the index exactly three, so neither int.Parse
        // call can overflow; a missing alternate becomes 0.
        var alternate = match.Groups["alt"].Success
            ? int.Parse(match.Groups["alt"].Value, CultureInfo.InvariantCulture)
            : 0;
        // The slot is lowercased so that stems and labels built from it stay lowercase even when
        // the file name is not.
        return new PedDrawableName(
            match.Groups["slot"].Value.ToLowerInvariant(),
            int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture),
            match.Groups["kind"].Value.Equals("u", StringComparison.OrdinalIgnoreCase),
            alternate)
        {
            IsKindM = match.Groups["kind"].Value.Equals("m", StringComparison.OrdinalIgnoreCase),
        };
    }

    public static PedTextureName? ParseTexture(string name)
    {
        // Accepts ".ytd", ".wtd" and ".dds"; the first call already succeeds for a name without a
        // dot.
        var stem = Stem(name, ".ytd") ?? Stem(name, ".wtd") ?? Stem(name, ".dds");
        if (stem is null)
        {
            return null;
        }

        var prop = PropTextureRegex().Match(stem);
        if (prop.Success)
        {
            // The letter is lowercased, so a file variation "B" still gives a VariationNumber of
            // 1.
            return new PedTextureName(
                PropPrefix + prop.Groups["anchor"].Value.ToLowerInvariant(),
                int.Parse(prop.Groups["index"].Value, CultureInfo.InvariantCulture),
                char.ToLowerInvariant(prop.Groups["letter"].Value[0]),
                prop.Groups["race"].Success ? prop.Groups["race"].Value.ToLowerInvariant() : "");
        }

        var match = TextureRegex().Match(stem);
        if (!match.Success)
        {
            return null;
        }

        // Example: "head_diff_000_a_whi.dds" gives slot "head", Index 0, Letter 'a' and Race
        // "whi".
        return new PedTextureName(
            match.Groups["slot"].Value.ToLowerInvariant(),
            int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture),
            char.ToLowerInvariant(match.Groups["letter"].Value[0]),
            match.Groups["race"].Value.ToLowerInvariant());
    }

    /// <summary>The order used for races: universal, white, black, latino, chinese, pakistani, arab, paleto, unknown. Returns 0-8.</summary>
    public static int RaceRank(string race) => race.ToLowerInvariant() switch
    {
        "uni" or "" => 0,
        "whi" => 1,
        "bla" => 2,
        "lat" => 3,
        "chi" => 4,
        "pak" => 5,
        "ara" => 6,
        "pal" => 7,
        _ => 8,
    };

    /// <summary>The file short name without its extension, when it has the expected one.</summary>
    private static string? Stem(string? name, string extension)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // The extension test runs on what GetCatalogName returns for the trimmed name, not on the
        // raw input.
        var shortName = StudioPaths.GetCatalogName(name.Trim());
        var dot = shortName.LastIndexOf('.');
        if (dot < 0)
        {
            // A name without a dot is returned whole, so callers accept extensionless stems for
            // any extension.
            return shortName;
        }

        // The span starts at the dot, so the extension must include its leading dot; the
        // comparison ignores case, so ".YDD" matches ".ydd".
        if (!shortName.AsSpan(dot).Equals(extension.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return shortName[..dot];
    }
}
