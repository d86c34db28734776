namespace RPFView.App.Viewers.Weapons;

/// <summary>One of the four canonical Thumbnails angles every weapon preview is shot from.</summary>
internal enum WeaponShotAngle
{
    /// <summary>
    /// Zero member; the implicit values run 0 to 3 in this order.
    /// </summary>
    SideRight,
    SideLeft,
    ThreeQuarter,
    Top
}
