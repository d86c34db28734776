namespace RPFView.App.Viewers.Studio;

/// <summary>
/// One model family inside a <c>.ydd</c>, for example MPSUMMER with twelve models over six collections. The
/// drawable index restarts at 0 for every collection, so it is the only thing telling them apart.
/// </summary>
internal sealed record PedCollection(string Name, string DlcName, string Pack, int Position)
{
    /// <summary>
    /// An empty Pack marks the base collection; Pack must not be null, or IsBase and PackLabel
    /// throw.
    /// </summary>
    public bool IsBase => Pack.Length == 0;

    /// <summary>Pack name, or "base" for the base collection, for the group headers.</summary>
    public string PackLabel => IsBase ? "base" : Pack;
}
