using System.Windows.Media.Media3D;

namespace RPFView.App.Viewers;

/// <summary>One mesh of a LOD as a frozen WPF mesh, with what was wrong with its data.</summary>
public sealed class BuiltMesh
{
    public string Name { get; init; } = "";

    /// <summary>The mesh's index in the LOD's Meshes.</summary>
    public int SourceIndex { get; init; }

    public int MaterialIndex { get; init; } = -1;

    /// <summary>Null when nothing of the mesh can be drawn.</summary>
    public MeshGeometry3D? Geometry { get; init; }

    public Rect3D Bounds { get; init; } = Rect3D.Empty;
    public int VertexCount { get; init; }
    public int TriangleCount { get; init; }
    public bool IsSkinned { get; init; }

    /// <summary>What was dropped or missing; "no triangles" for a mesh that simply has none.</summary>
    public string? Warning { get; init; }
}
