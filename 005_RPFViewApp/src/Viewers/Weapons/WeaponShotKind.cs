namespace RPFView.App.Viewers.Weapons;

/// <summary>What a weapon Thumbnails shot depicts — the plain weapon preview, or the same part with one entry swapped in (a tint, a component, a camo file, or a newly-loaded finish).</summary>
internal enum WeaponShotKind
{
    /// <summary>
    /// Zero member, so a default shot is the plain weapon preview.
    /// </summary>
    Weapon,
    Tint,
    Component,
    Camo,
    Finish
}
