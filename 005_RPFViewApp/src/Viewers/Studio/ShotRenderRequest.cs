using System.Windows.Media.Media3D;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Everything a shot render needs, in one immutable value. <see cref="Run"/> draws the meshes
/// and encodes the bitmap in one call.
/// </summary>
internal sealed record ShotRenderRequest(
    IReadOnlyList<PedShotMesh> Meshes,
    int Size,
    Vector3D Look,
    Vector3D Up,
    Matrix3D? Orientation,
    PedShotFormat Format,
    int Quality,
    ShotLighting Lighting = ShotLighting.Clothing)
{
    /// <summary>Draws the meshes and encodes the bitmap in this process, on the calling thread.</summary>
    public byte[]? Run()
    {
        // The renderer may return null; the encoder is then skipped and Run returns null.
        var source = PedShotRenderer.Render(Meshes, Size, Look, Up, Orientation, 2, Lighting);
        // Encoding happens on the same thread as the draw, so the caller's thread holds both
        // steps.
        return source is null ? null : PedShotEncoder.Encode(source, Format, Quality);
    }
}
