/*
 * Immutable result holding named and unnamed counts, files read, warnings and a cancellation flag.
 */
namespace RPFView.App.Services;

/// <summary>
/// Record equality compares Warnings by list reference, not by its contents.
/// </summary>
public sealed record Rdr2NameResult(
    int Unnamed,
    int Named,
    int FilesRead,
    IReadOnlyList<string> Warnings,
    bool Cancelled);
