/*
 * Immutable settings for a ped shot run: which slots to use, image size and angle, per-slot turns,
 * output folder, naming, skip rules, format and quality.
 */
namespace RPFView.App.Viewers.Studio;

internal sealed record PedShotOptions
{
    public required IReadOnlyList<string> SlotKeys { get; init; }
    /// <summary>
    /// On by default, as is SkipPlaceholders; IncludeAlternates, SkipExisting and UseWorkers start
    /// false.
    /// </summary>
    public bool AllVariations { get; init; } = true;
    public bool IncludeAlternates { get; init; }
    public int Size { get; init; } = 512;
    public PedShotAngle Angle { get; init; }

    /// <summary>
    /// Per-slot turn. A slot missing from the map turns 0.
    /// </summary>
    public IReadOnlyDictionary<string, double> SlotTurns { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// Uses the map's own key comparer; with the default empty map every key gives 0.0.
    /// </summary>
    public double TurnOf(string slotKey) => SlotTurns.GetValueOrDefault(slotKey);
    public required string OutputFolder { get; init; }
    public required PedShotNamePattern Pattern { get; init; }
    public bool SkipExisting { get; init; }
    public bool SkipPlaceholders { get; init; } = true;

    /// <summary>The export format.</summary>
    public PedShotFormat Format { get; init; }

    /// <summary>
    /// The image quality.
    /// </summary>
    public int Quality { get; init; } = 90;

    public bool UseWorkers { get; init; }
}
