using System.Collections.Generic;
using System.Linq;
using RPFView.Models;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// A model the viewer can draw as one weapon part, with its component info, its kind and the pack
/// it comes from.
/// </summary>
internal sealed record WeaponPart(WeaponComponentInfo Info, WeaponPartKind Kind, HostFile Model, string Pack)
{
    public string Name => Info.Name;
}

/// <summary>One attachment bone and the parts that can be fitted to it.</summary>
internal sealed record WeaponSlot(string Bone, IReadOnlyList<WeaponPart> Parts, WeaponPart Default)
{
    /// <summary>The label shown in the viewer's attachment picker.</summary>
    public string Title => WeaponNaming.SlotTitle(this);

    /// <summary>The identity of this bone's attachment.</summary>
    public string Key => WeaponNaming.SlotKey(this);
}

/// <summary>One weapon the viewer can offer, with the parts each attachment point can take.</summary>
internal sealed record WeaponEntry(
    WeaponInfo Info,
    HostFile Model,
    string Pack,
    int TintCount,
    IReadOnlyList<WeaponSlot> Slots)
{
    /// <summary>The weapon's name.</summary>
    public string Name => Info.Name;

    /// <summary>The model name, lowercased.</summary>
    public string ModelName => Info.Model.ToLowerInvariant();

    /// <summary>The key the weapon is grouped by.</summary>
    public string GroupKey => WeaponNaming.GroupKey(Info.Group);

    /// <summary>The label shown for the weapon's group.</summary>
    public string GroupTitle => WeaponNaming.GroupTitle(Info.Group);

    /// <summary>The pack the weapon comes from, or <c>base</c> when there is none.</summary>
    public string PackLabel => Pack.Length > 0 ? Pack : "base";

    /// <summary>
    /// Every slot's parts in slot order; a part offered by several slots appears once per slot.
    /// </summary>
    public IEnumerable<WeaponPart> Parts => Slots.SelectMany(s => s.Parts);

    /// <summary>The shine of each tint, by tint index; an entry may be null.</summary>
    public IReadOnlyList<WeaponTintShine?> TintShines { get; init; }
        = System.Array.Empty<WeaponTintShine?>();

    /// <summary>
    /// Negative or past-the-end tints give null, the same as a tint with no shine.
    /// </summary>
    public WeaponTintShine? ShineOf(int tint)
        => tint >= 0 && tint < TintShines.Count ? TintShines[tint] : null;

    /// <summary>
    /// Lets list controls without a template show the weapon's name.
    /// </summary>
    public override string ToString() => Name;
}
