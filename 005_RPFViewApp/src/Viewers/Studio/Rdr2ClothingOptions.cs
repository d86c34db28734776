namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Inputs for an RDR2 clothing render pass.
/// </summary>
internal sealed record Rdr2ClothingOptions
{
    /// <summary>Render resolution in pixels. 512 is the default.</summary>
    public int Size { get; init; } = 512;

    /// <summary>
    /// Camera angle for each shot; with no initializer it is the enum's default member.
    /// </summary>
    public PedShotAngle Angle { get; init; }

    /// <summary>Directory to write the rendered sprites into.</summary>
    public required string OutputFolder { get; init; }

    public required Rdr2ShotNamePattern Pattern { get; init; }

    /// <summary>When true, skip drawables whose output file already exists (resumable batches).</summary>
    public bool SkipExisting { get; init; } = false;

    /// <summary>Additionally skip drawables flagged as placeholder meshes. Defaults <c>true</c>.</summary>
    public bool SkipPlaceholders { get; init; } = true;

    /// <summary>
    /// Image encoding for the sprites; unset, it takes the enum's default member, and Quality
    /// matters only when this is JPEG.
    /// </summary>
    public PedShotFormat Format { get; init; }

    /// <summary>JPEG quality, 0-100; ignored for PNG.</summary>
    public int Quality { get; init; } = 90;

    /// <summary>
    /// Defaults to false, so rendering stays off background workers unless a caller opts in.
    /// </summary>
    public bool UseWorkers { get; init; } = false;
}
