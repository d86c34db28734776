using System;

namespace RPFView.App.Viewers;

/// <summary>
/// Optional workflow controls for host-implemented viewer saves. The default
/// options preserve the existing explicit-save contract with replacement
/// confirmation enabled.
/// </summary>
public sealed record HostSaveOptions
{
    public string? ExpectedContentStamp { get; init; }
    public Action? BeforeWrite { get; init; }
    /// <summary>
    /// Defaults to true; callers must set false to skip replace confirmation.
    /// </summary>
    public bool ConfirmReplace { get; init; } = true;
}
