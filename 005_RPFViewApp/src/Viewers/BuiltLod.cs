namespace RPFView.App.Viewers;

/// <summary>A LOD's meshes as built for display, with their totals.</summary>
public sealed class BuiltLod
{
    public IReadOnlyList<BuiltMesh> Meshes { get; init; } = Array.Empty<BuiltMesh>();
    public int Vertices { get; init; }
    public int Triangles { get; init; }
}
