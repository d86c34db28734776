/*
 * Immutable records describing weapons: each weapon names its model, group and tint set, lists
 * bone attach points with component choices flagged as default, and components and tint sets carry
 * their own model and tint data.
 */
namespace RPFView.App.Viewers.Weapons;

internal sealed record WeaponInfo(
    string Name,
    string Model,
    string Group,
    string TintSet,
    IReadOnlyList<WeaponAttachPoint> AttachPoints);

internal sealed record WeaponAttachPoint(
    string Bone,
    IReadOnlyList<WeaponAttachChoice> Components);

internal sealed record WeaponAttachChoice(
    string Name,
    bool IsDefault);

internal sealed record WeaponComponentInfo(
    string Name,
    string InfoType,
    string Model,
    int? TintIndexOverride,
    IReadOnlyDictionary<string, string> ExtraComponentModels)
{
    /// <summary>
    /// Case-sensitive ordinal match on the exact type name, so any other casing yields false.
    /// </summary>
    public bool IsVariantModel => InfoType.Equals(
        "CWeaponComponentVariantModelInfo",
        StringComparison.Ordinal);
}

internal sealed record WeaponTintSet(
    string Name,
    IReadOnlyList<WeaponTintShine?> Tints)
{
    /// <summary>
    /// Includes null tint entries in the count.
    /// </summary>
    public int Count => Tints.Count;
}
