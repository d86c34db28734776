namespace RPFView.App.Services;

/// <summary>result of an update check.</summary>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string? Version,
    string? Message);
