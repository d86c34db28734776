namespace RPFView.App.Viewers.Weapons;

/// <summary>How a weapon part is recoloured — by swapping a whole palette texture (kept at the source slot) or by tinting a single component's texture in place.</summary>
internal enum WeaponPaletteKind
{
    /// <summary>
    /// Zero member, so an unset palette kind reads as None.
    /// </summary>
    None,
    Palette,
    TintPalette
}
