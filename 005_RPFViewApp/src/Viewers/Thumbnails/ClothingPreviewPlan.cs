using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>What one clothing batch should render, with the pattern already parsed once
/// (null while it does not parse). Same-or-not is a shortcut only: the catalog and the
/// joined choices decide it.</summary>
internal sealed record ClothingPreviewPlan(
    PedFolderCatalog Catalog,
    IReadOnlyList<PedShotJob> Jobs,
    PedShotAngle Angle,
    IReadOnlyDictionary<string, double> Turns,
    bool SkipPlaceholders,
    PedShotNamePattern? Pattern,
    PedShotFormat Format,
    string Choices)
{
    /// <summary>Renders could have been copied straight across when this holds.</summary>
    public bool SameAs(ClothingPreviewPlan? other) =>
        other is not null && ReferenceEquals(Catalog, other.Catalog) && Choices == other.Choices;

    /// <summary>The camera turn of a slot in degrees; 0 for a slot that is not turned.</summary>
    public double TurnOf(string slotKey) => Turns.GetValueOrDefault(slotKey);
}
