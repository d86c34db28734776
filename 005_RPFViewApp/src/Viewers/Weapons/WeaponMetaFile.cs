/*
 * Reads a weapon meta XML document into three lists: weapons, components and tint sets. Every Item
 * element anywhere in the document is routed by its type attribute, so weapons and components are
 * collected in a single pass. Tint sets are collected in a second pass over TintSpecValues
 * elements. The helpers Text, Number and Bool read trimmed child text or value attributes with the
 * invariant culture. Missing pieces drop the entry rather than failing the whole parse.
 */
using System.Globalization;
using System.Xml.Linq;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// Weapons, components and tint sets read from a weapon meta XML document. Weapons are
/// <c>CWeaponInfo</c> items, components are items whose type starts with
/// <c>CWeaponComponent</c>, and tint sets come from <c>TintSpecValues</c> elements that
/// define their rows rather than reference them.
/// </summary>
internal sealed record WeaponMetaFile(
    IReadOnlyList<WeaponInfo> Weapons,
    IReadOnlyList<WeaponComponentInfo> Components,
    IReadOnlyList<WeaponTintSet> TintSets)
{
    public static readonly WeaponMetaFile Empty = new([], [], []);

    public static WeaponMetaFile Parse(byte[] bytes)
    {
        // When the loader yields no document, the shared Empty instance is returned instead of
        // three new empty lists.
        if (DlcLoadOrder.LoadXml(bytes) is not { } document)
            return Empty;

        var weapons = new List<WeaponInfo>();
        var components = new List<WeaponComponentInfo>();
        var tintSets = new List<WeaponTintSet>();
        foreach (var item in document.Descendants("Item"))
        {
            // A missing type becomes an empty string, which matches no case, so the item is
            // skipped.
            var type = item.Attribute("type")?.Value ?? "";
            switch (type)
            {
                // If ParseWeapon returns null, the next case is tried, but "CWeaponInfo" lacks the
                // component prefix, so the item is simply dropped.
                case "CWeaponInfo" when ParseWeapon(item) is { } weapon:
                    weapons.Add(weapon);
                    break;
                // Every type with this prefix counts as a component, and the full type string is
                // kept on the result.
                case { } kind when kind.StartsWith("CWeaponComponent", StringComparison.Ordinal)
                    && ParseComponent(item, kind) is { } component:
                    components.Add(component);
                    break;
            }
        }

        // Only the defining element: a reference carries nothing to parse.
        foreach (var container in document.Descendants("TintSpecValues")
            .Where(e => e.Attribute("ref") == null))
        {
            foreach (var item in container.Elements("Item"))
            {
                var name = Text(item, "Name");
                // Rows without a name are skipped, because the name is what weapons reference.
                if (name.Length == 0)
                    continue;
                var shines = item.Element("Tints")?.Elements("Item").Select(ParseShine).ToList() ?? [];
                tintSets.Add(new WeaponTintSet(name, shines));
            }
        }

        return new WeaponMetaFile(weapons, components, tintSets);
    }

    private static WeaponInfo? ParseWeapon(XElement item)
    {
        var name = Text(item, "Name");
        var model = Text(item, "Model");
        // A weapon needs both a name and a model; lacking either, it is left out of the list.
        if (name.Length == 0 || model.Length == 0)
            return null;

        var points = new List<WeaponAttachPoint>();
        foreach (var point in item.Element("AttachPoints")?.Elements("Item") ?? [])
        {
            var bone = Text(point, "AttachBone");
            var choices = point.Element("Components")?.Elements("Item")
                .Select(c => new WeaponAttachChoice(Text(c, "Name"), Bool(c.Element("Default"))))
                .Where(c => c.Name.Length > 0)
                .ToList() ?? [];
            // An attach point is kept only with a bone and at least one named component choice.
            if (bone.Length > 0 && choices.Count > 0)
                points.Add(new WeaponAttachPoint(bone, choices));
        }

        // A blank ref becomes null and any other ref is trimmed, so " Set1 " is stored as "Set1".
        var tintReference = item.Element("TintSpecValues")?.Attribute("ref")?.Value;
        return new WeaponInfo(name, model, Text(item, "Group"),
            string.IsNullOrWhiteSpace(tintReference) ? null : tintReference.Trim(), points);
    }

    private static WeaponComponentInfo? ParseComponent(XElement item, string type)
    {
        var name = Text(item, "Name");
        if (name.Length == 0)
            return null;

        // A missing or non-integer TintIndexOverride value leaves the override null.
        int? tintOverride = int.TryParse(
            item.Element("TintIndexOverride")?.Attribute("value")?.Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsedTint) ? parsedTint : null;

        // Keys ignore case, and TryAdd keeps the first model when a component name repeats.
        var extras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var extra in item.Element("ExtraComponents")?.Elements("Item") ?? [])
        {
            var bone = Text(extra, "ComponentName");
            var extraModel = Text(extra, "ComponentModel");
            if (bone.Length > 0 && extraModel.Length > 0)
                extras.TryAdd(bone, extraModel);
        }

        return new WeaponComponentInfo(name, type, Text(item, "Model"), tintOverride, extras);
    }

    private static WeaponTintShine? ParseShine(XElement tint)
    {
        if (Number(tint.Element("SpecIntMult")) is not { } intensity
            || tint.Element("Spec2Color")?.Attribute("value")?.Value.Trim() is not { } hex)
            return null;
        // The colour may carry a `0x` prefix.
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hex = hex[2..];
        // For "0xFF8040", packed is 0xFF8040, giving R=255, G=128 and B=64; each byte cast keeps
        // only the low eight bits, so any digits above the six are ignored.
        if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
            return null;

        // Spec2ColorInt falls back to 1.0 when it is missing or unreadable.
        return new WeaponTintShine(intensity, Number(tint.Element("Spec2ColorInt")) ?? 1.0,
            (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
    }

    /// <summary>
    /// NaN and infinities parse successfully but are rejected here, so callers only ever see finite
    /// numbers or null.
    /// </summary>
    private static double? Number(XElement? element) =>
        double.TryParse(element?.Attribute("value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture,
            out var value) && double.IsFinite(value)
            ? value
            : null;

    private static string Text(XElement parent, string name) =>
        parent.Element(name)?.Value.Trim() ?? "";

    /// <summary>
    /// The value attribute wins over the element text; only "true" in any case gives true, so "1"
    /// reads as false.
    /// </summary>
    private static bool Bool(XElement? element) =>
        (element?.Attribute("value")?.Value ?? element?.Value.Trim()) is { } value
        && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
