using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// What a weapon model resolves to for display — the same shape the vehicle path hands the
/// viewport, so both routes converge on one bind/fit/body-wash implementation.
/// </summary>
/// <param name="LiveryRows">
/// Extra material rows the dressed-up finish's livery resolved to. Zero when nothing
/// carries a usable one.
/// </param>
internal sealed record WeaponMeshes(
    IReadOnlyList<PedShotMesh> Meshes,
    IReadOnlyList<string> MissingTextures,
    IReadOnlyList<string> Warnings,
    int TintRows = 0,
    bool IsPlaceholder = false,
    int LiveryRows = 0);
