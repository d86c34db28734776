using RPFView.App.Viewers.Studio;
using RPFView.App.Viewers.Weapons;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>What one weapon batch should render, with the patterns already
/// parsed once. Same-or-not is a shortcut only – equivalent patterns differ as
/// strings – and the extension takes the format's own spelling so the output
/// matches the weapon viewer's.</summary>
internal sealed record WeaponPreviewPlan(
    WeaponCatalog Catalog,
    IReadOnlyList<WeaponShotJob> Jobs,
    WeaponShotAngle Angle,
    bool LayFlat,
    WeaponShotNamePattern WeaponPattern,
    WeaponShotNamePattern TintPattern,
    WeaponShotNamePattern ComponentPattern,
    PedShotFormat Format,
    string Choices)
{
    /// <summary>Renders could have been copied straight across when this holds.</summary>
    public bool SameAs(WeaponPreviewPlan other) =>
        other is not null && ReferenceEquals(Catalog, other.Catalog) && Choices == other.Choices;

    /// <summary>One subject's file name.</summary>
    public string? NameOf(WeaponShotSubject subject) =>
        (subject.Kind switch
        {
            WeaponShotKind.Weapon => WeaponPattern,
            WeaponShotKind.Tint => TintPattern,
            _ => ComponentPattern
        })?.Format(subject, PedShotEncoder.ExtensionOf(Format));
}
