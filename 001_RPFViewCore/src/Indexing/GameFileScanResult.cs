namespace RPFView.Core.Indexing;

/// <summary>
/// The result of scanning a game root.
/// </summary>
public sealed record GameFileScanResult(
    int ArchiveCount,
    int MatchCount,
    IReadOnlyList<string> Errors);
