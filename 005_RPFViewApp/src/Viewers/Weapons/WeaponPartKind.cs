namespace RPFView.App.Viewers.Weapons;

/// <summary>Which kind of weapon part a dropdown entry defines or previews — grey component tints, checkered camo files, or a metallic finish.</summary>
internal enum WeaponPartKind
{
    /// <summary>
    /// Zero member, so default(WeaponPartKind) is Component, the grey tints.
    /// </summary>
    Component,
    Camo,
    Finish
}
