using System.Windows;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// One weapon's current dress-up — which part sits in each attachment socket plus the
/// bake-time tint row.
/// A value that copies out rather than sharing: every edit builds a fresh parts list.
/// </summary>
internal sealed record WeaponLook(WeaponEntry Weapon, int Tint, IReadOnlyList<WeaponPart> Parts)
{
    /// <summary>Livery colour index carried with the look.</summary>
    public int LiveryColour { get; init; }

    /// <summary>
    /// Each slot's stock part — the look a weapon opens in.
    /// </summary>
    public static WeaponLook Default(WeaponEntry weapon, int tint = 0)
        => new(weapon, tint, weapon.Slots.Select(s => s.Default).ToList());

    /// <summary>A copy with one socket's part swapped.</summary>
    public WeaponLook With(WeaponSlot slot, WeaponPart part)
    {
        int at = IndexOf(slot);
        if (at < 0) return this;   // an edit for a weapon since swapped out
        // Copies the list so earlier looks keep their own parts unchanged.
        var parts = Parts.ToList();
        parts[at] = part;
        return this with { Parts = parts };
    }

    /// <summary>
    /// A copy with <paramref name="part"/> slotted into whichever socket accepts it — a
    /// camo also pulls the weapon's matching variant, when there is one. A pattern with no
    /// match is worn all the same.
    /// </summary>
    public WeaponLook With(WeaponPart part)
    {
        // When several sockets list the same part, the first one in slot order takes it.
        var slot = Weapon.Slots.FirstOrDefault(s => s.Parts.Contains(part));
        if (slot is null) return this;   // an edit for a weapon since swapped out
        var look = With(slot, part);
        // The variant goes on after the pattern, so a pattern with no match stays worn; a variant
        // whose slot this weapon lacks leaves the look unchanged.
        if (WeaponNaming.MatchingCamo(Weapon, part) is { } camo)
            look = look.With(camo.Slot, camo.Part);
        return look;
    }

    /// <summary>
    /// The dressed-up finish, or null for a weapon with none.
    /// </summary>
    public WeaponPart? Finish => Parts.FirstOrDefault(p => p?.Kind == WeaponPartKind.Finish);

    /// <summary>
    /// The tint row this weapon reads at the moment — the finish's own route first, the
    /// bake-time row after.
    /// </summary>
    public int EffectiveTint
        => Finish?.Info.TintIndexOverride is int route && route >= 0 ? route : Tint;

    /// <summary>
    /// Matches slots by reference, so a slot equal in value but taken from another weapon's list
    /// yields -1.
    /// </summary>
    private int IndexOf(WeaponSlot slot)
    {
        for (int i = 0; i < Weapon.Slots.Count; i++)
            if (ReferenceEquals(Weapon.Slots[i], slot)) return i;
        return -1;
    }
}
