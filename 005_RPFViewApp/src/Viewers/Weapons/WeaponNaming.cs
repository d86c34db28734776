namespace RPFView.App.Viewers.Weapons;

using System.Globalization;
using System.Windows.Media;

/// <summary>
/// What an attachment is called and where it goes, filed in one place.
///
/// The weapon screen and the automation both answer "where does this component go"
/// and "what is this group", so the answers are kept here. The names follow the
/// meta's own <c>GROUP_*</c> strings and the <c>WAP</c> / <c>AAP</c> stem
/// conventions used for attachment bone names.
/// </summary>
internal static class WeaponNaming
{
    /// <summary>The colours the game paints weapon liveries and camouflage with.</summary>
    public static readonly IReadOnlyList<WeaponLiveryColour> LiveryColours =
    [
        new WeaponLiveryColour(0, "Gray", Color.FromRgb(125, 125, 125)),
        new WeaponLiveryColour(1, "Dark Gray", Color.FromRgb(45, 45, 45)),
        new WeaponLiveryColour(2, "Black", Color.FromRgb(0, 0, 0)),
        new WeaponLiveryColour(3, "White", Color.FromRgb(255, 255, 255)),
        new WeaponLiveryColour(4, "Blue", Color.FromRgb(19, 38, 221)),
        new WeaponLiveryColour(5, "Cyan", Color.FromRgb(0, 231, 255)),
        new WeaponLiveryColour(6, "Aqua", Color.FromRgb(0, 166, 255)),
        new WeaponLiveryColour(7, "Cool Blue", Color.FromRgb(128, 170, 174)),
        new WeaponLiveryColour(8, "Dark Blue", Color.FromRgb(0, 39, 78)),
        new WeaponLiveryColour(9, "Royal Blue", Color.FromRgb(24, 45, 91)),
        new WeaponLiveryColour(10, "Plum", Color.FromRgb(68, 59, 86)),
        new WeaponLiveryColour(11, "Dark Purple", Color.FromRgb(93, 37, 118)),
        new WeaponLiveryColour(12, "Purple", Color.FromRgb(135, 0, 255)),
        new WeaponLiveryColour(13, "Red", Color.FromRgb(241, 23, 23)),
        new WeaponLiveryColour(14, "Wine Red", Color.FromRgb(93, 17, 20)),
        new WeaponLiveryColour(15, "Magenta", Color.FromRgb(163, 19, 70)),
        new WeaponLiveryColour(16, "Pink", Color.FromRgb(255, 117, 217)),
        new WeaponLiveryColour(17, "Salmon", Color.FromRgb(255, 125, 142)),
        new WeaponLiveryColour(18, "Hot Pink", Color.FromRgb(255, 0, 231)),
        new WeaponLiveryColour(19, "Rust Orange", Color.FromRgb(184, 52, 0)),
        new WeaponLiveryColour(20, "Brown", Color.FromRgb(96, 47, 0)),
        new WeaponLiveryColour(21, "Earth", Color.FromRgb(80, 64, 37)),
        new WeaponLiveryColour(22, "Orange", Color.FromRgb(222, 108, 27)),
        new WeaponLiveryColour(23, "Light Orange", Color.FromRgb(255, 147, 0)),
        new WeaponLiveryColour(24, "Dark Yellow", Color.FromRgb(255, 185, 0)),
        new WeaponLiveryColour(25, "Yellow", Color.FromRgb(255, 245, 0)),
        new WeaponLiveryColour(26, "Light Brown", Color.FromRgb(175, 144, 80)),
        new WeaponLiveryColour(27, "Lime Green", Color.FromRgb(14, 255, 23)),
        new WeaponLiveryColour(28, "Olive", Color.FromRgb(138, 182, 33)),
        new WeaponLiveryColour(29, "Moss", Color.FromRgb(69, 96, 31)),
        new WeaponLiveryColour(30, "Turquoise", Color.FromRgb(0, 208, 141)),
        new WeaponLiveryColour(31, "Dark Green", Color.FromRgb(0, 50, 9)),
    ];

    /// <summary>The name of a livery colour, by its index.</summary>
    public static string LiveryColourName(int index)
        => index >= 0 && index < LiveryColours.Count
            ? LiveryColours[index].Name
            : string.Create(CultureInfo.InvariantCulture, $"colour {index}");

    /// <summary>Every weapon group, in display order, by the name it is filed under.</summary>
    private static readonly (string, string)[] Groups =
    [
        ("GROUP_MELEE", "Melee"),
        ("GROUP_PISTOL", "Pistols"),
        ("GROUP_SMG", "SMGs"),
        ("GROUP_RIFLE", "Assault rifles"),
        ("GROUP_MG", "Machine guns"),
        ("GROUP_SHOTGUN", "Shotguns"),
        ("GROUP_SNIPER", "Sniper rifles"),
        ("GROUP_HEAVY", "Heavy weapons"),
        ("GROUP_THROWN", "Throwables"),
        ("GROUP_STUNGUN", "Stun guns"),
        ("GROUP_PETROLCAN", "Jerry cans"),
        ("GROUP_FIREEXTINGUISHER", "Fire extinguishers"),
        ("GROUP_PARACHUTE", "Parachutes"),
        ("GROUP_METALDETECTOR", "Metal detectors"),
        ("GROUP_DIGISCANNER", "Scanners"),
        ("GROUP_NIGHTVISION", "Night vision"),
        ("GROUP_TRANQILIZER", "Tranquilizers"),
    ];

    /// <summary>
    /// The position in the display order, ignoring case. A group not in the list gets
    /// Groups.Length, so every unknown group sorts after all known ones, and unknown groups tie
    /// with each other.
    /// </summary>
    public static int GroupOrder(string group)
    {
        var index = Array.FindIndex(Groups, g => g.Item1.Equals(group, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : Groups.Length;
    }

    /// <summary>The name a group is given on a page and in a path, by the name it is filed under in the meta.</summary>
    public static string GroupKey(string group)
    {
        // The name is trimmed, the prefix is dropped whatever its case, and the rest is
        // lowercased: " GROUP_PISTOL " gives "pistol".
        var name = group.Trim();
        if (name.StartsWith("GROUP_", StringComparison.OrdinalIgnoreCase))
            name = name[6..];
        // A bare "GROUP_" or a blank name leaves nothing, and it is filed under "other".
        return name.Length > 0 ? name.ToLowerInvariant() : "other";
    }

    /// <summary>
    /// A listed group takes its fixed title. An unlisted one is built from its key, so
    /// "GROUP_ASSAULT_RIFLE" becomes "Assault Rifle".
    /// </summary>
    public static string GroupTitle(string group)
    {
        foreach (var (filed, title) in Groups)
        {
            if (filed.Equals(group, StringComparison.OrdinalIgnoreCase))
                return title;
        }
        var key = GroupKey(group);
        // A key of "other" comes from an empty name or from GROUP_OTHER, and both show as "Other".
        return key == "other"
            ? "Other"
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.Replace('_', ' '));
    }

    /// <summary>
    /// The kind of attachment a slot is, by the stem of the bone it hangs on.
    ///
    /// This is not the names the game uses; it is the names the automation writes
    /// into file names, so that nobody has to know that a suppressor is called
    /// <c>AAP_SUPP_02</c> before they can pick one out of a folder.
    /// </summary>
    public static string SlotKey(WeaponSlot slot)
    {
        // All is true for a slot with no parts, so an empty slot is named camo. These two checks
        // run before the gun_root check, so a root slot holding only camouflage is also named camo
        // rather than body.
        var bone = slot.Bone.Trim();

        // A slot holding only camouflage or only finishes is named after those.
        if (slot.Parts.All(p => p.Kind == WeaponPartKind.Camo))
            return "camo";
        if (slot.Parts.All(p => p.Kind == WeaponPartKind.Finish))
            return "finish";

        // The gun's own root is not an attachment; it is where the whole weapon hangs.
        if (bone.Equals("gun_root", StringComparison.OrdinalIgnoreCase))
            return "body";

        var stem = bone;
        // The prefix check ignores case and always drops exactly three characters, so "WAPScop_2"
        // leaves "Scop_2".
        if (stem.StartsWith("WAP", StringComparison.OrdinalIgnoreCase) ||
            stem.StartsWith("AAP", StringComparison.OrdinalIgnoreCase))
            stem = stem[3..];

        // A trailing number after the last underscore is dropped.
        var cut = stem.LastIndexOf('_');
        // The test cut > 0 keeps a stem whose only underscore is its first character. "Scop_2"
        // becomes "Scop", while "gun_gripr" stays whole because "gripr" is not all digits. A lone
        // trailing "_" is also cut, since All is true on an empty suffix.
        if (cut > 0 && stem[(cut + 1)..].All(char.IsAsciiDigit))
            stem = stem[..cut];

        // Stems not listed here pass through lowercased, so a new bone still gives a usable
        // file-name word.
        return stem.ToLowerInvariant() switch
        {
            "clip" => "clip",
            "scop" or "scope" => "scope",
            "supp" => "muzzle",
            "flsh" or "flshlasr" => "flashlight",
            "grip" or "gun_gripr" => "grip",
            "barrel" => "barrel",
            var other => other,
        };
    }

    /// <summary>
    /// Titles follow the key. An unknown key shows the bone as the slot spells it, untrimmed and in
    /// its own case.
    /// </summary>
    public static string SlotTitle(WeaponSlot slot) => SlotKey(slot) switch
    {
        "clip" => "Magazine",
        "scope" => "Scope",
        "muzzle" => "Muzzle",
        "flashlight" => "Flashlight",
        "grip" => "Grip",
        "barrel" => "Barrel",
        "camo" => slot.Parts.Any(p => p.Name.EndsWith("_SLIDE", StringComparison.OrdinalIgnoreCase))
            ? "Slide camo"
            : "Camo",
        "finish" => "Finish",
        "body" => "Finish and camo",
        _ => slot.Bone,
    };

    /// <summary>
    /// The slot and part on this weapon that hold the slide (or non-slide) counterpart
    /// of a camouflage, if there is one.
    /// </summary>
    public static (WeaponSlot Slot, WeaponPart Part)? MatchingCamo(WeaponEntry weapon, WeaponPart camo)
    {
        // Only camouflage has a slide counterpart, so any other part gives null.
        if (camo.Kind != WeaponPartKind.Camo)
            return null;

        // The counterpart differs only by the _SLIDE suffix.
        var match = camo.Name.EndsWith("_SLIDE", StringComparison.OrdinalIgnoreCase)
            ? camo.Name[..^"_SLIDE".Length]
            : camo.Name + "_SLIDE";

        foreach (var slot in weapon.Slots)
        {
            // The counterpart must sit in a different slot from the camo itself. "X_SLIDE" is
            // looked for as "X" and the other way round, ignoring case, and the first slot in
            // weapon order wins.
            if (slot.Parts.Contains(camo))
                continue;
            var part = slot.Parts.FirstOrDefault(p => p.Name.Equals(match, StringComparison.OrdinalIgnoreCase));
            if (part != null)
                return (slot, part);
        }
        return null;
    }
}
