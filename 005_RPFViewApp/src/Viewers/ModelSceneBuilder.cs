/*
 * Turns each mesh of a model LOD into a MeshGeometry3D, dropping non-finite positions and
 * triangles that cannot be drawn and describing the losses in the mesh's warning, then sums the
 * counts into a BuiltLod. Every geometry and edge list is frozen before it is returned, which lets
 * a worker thread build it and the UI thread draw it. Union combines the bounds of built meshes,
 * NiceStep rounds a length to a tidy step, and BuildEdges turns built geometries into line-segment
 * point pairs, capped at a given count.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RPFView.Models;

namespace RPFView.App.Viewers;

/// <summary>Builds frozen WPF meshes from model LODs (off the UI thread), and the wireframe and grid figures the viewers draw.</summary>
public static class ModelSceneBuilder
{
    /// <summary>
    /// Cancellation is checked before each mesh, so a mesh already started runs to its end. The
    /// vertex total counts every position, dropped ones included, while the triangle total counts
    /// only kept triangles.
    /// </summary>
    public static BuiltLod Build(ModelLod lod, CancellationToken ct)
    {
        var meshes = new List<BuiltMesh>(lod.Meshes.Count);
        int vertices = 0, triangles = 0;
        for (int i = 0; i < lod.Meshes.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            BuiltMesh mesh = BuildMesh(lod.Meshes[i], i);
            meshes.Add(mesh);
            vertices += mesh.VertexCount;
            triangles += mesh.TriangleCount;
        }

        return new BuiltLod { Meshes = meshes, Vertices = vertices, Triangles = triangles };
    }

    /// <summary>
    /// Positions that are not finite and triangles that name such a position or an index outside
    /// the vertices are dropped, and the warning says how many. Normals and UVs are used only when
    /// there is one per vertex.
    /// </summary>
    private static BuiltMesh BuildMesh(ModelMesh mesh, int index)
    {
        string name = string.IsNullOrEmpty(mesh.Name) ? $"mesh_{index}" : mesh.Name;
        var positions = mesh.Positions ?? [];
        var indices = mesh.Indices ?? [];
        var problems = new List<string>();

        // Marks each vertex with any NaN or infinite coordinate, so triangles using it can be
        // dropped below.
        var bad = new bool[positions.Length];
        int badVertices = 0;
        for (int i = 0; i < positions.Length; i++)
        {
            var p = positions[i];
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z))
            {
                bad[i] = true;
                badVertices++;
            }
        }

        // The capacity rounds down to whole triangles: 10 indices give 9, and the tenth value is
        // reported as trailing.
        var kept = new Int32Collection(indices.Length - indices.Length % 3);
        int outOfRange = 0, onBadVertex = 0;
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            int a = indices[t], b = indices[t + 1], c = indices[t + 2];
            // The uint casts turn negative indices into huge values, so one comparison rejects
            // both. A triangle that is out of range and also on a bad vertex counts only as out of
            // range.
            if ((uint)a >= (uint)positions.Length || (uint)b >= (uint)positions.Length || (uint)c >= (uint)positions.Length)
                outOfRange++;
            else if (bad[a] || bad[b] || bad[c])
                onBadVertex++;
            else
            {
                kept.Add(a);
                kept.Add(b);
                kept.Add(c);
            }
        }

        // For example, 2 bad positions used by 1 triangle give "2 invalid vertex positions (1
        // triangle dropped)".
        if (badVertices > 0)
            problems.Add($"{badVertices} invalid vertex position{(badVertices == 1 ? "" : "s")} ({onBadVertex} triangle{(onBadVertex == 1 ? "" : "s")} dropped)");
        if (outOfRange > 0)
            problems.Add($"{outOfRange} triangle{(outOfRange == 1 ? "" : "s")} with indices out of range dropped");
        if (indices.Length % 3 != 0)
            problems.Add($"{indices.Length % 3} trailing index value{(indices.Length % 3 == 1 ? "" : "s")} ignored");

        // With nothing kept there is no geometry, the bounds stay empty and TriangleCount is 0.
        // "no triangles" is used only when nothing else was wrong.
        if (kept.Count == 0)
        {
            return new BuiltMesh
            {
                Name = name, SourceIndex = index, MaterialIndex = mesh.MaterialIndex,
                VertexCount = positions.Length, IsSkinned = mesh.IsSkinned,
                Warning = problems.Count > 0 ? string.Join("; ", problems) : "no triangles",
            };
        }

        // Dropped positions stay in the list (at the origin), so the kept indices still point right.
        var points = new Point3DCollection(positions.Length);
        // Only finite points widen the box, so the origin placeholders do not stretch it.
        Rect3D bounds = Rect3D.Empty;
        for (int i = 0; i < positions.Length; i++)
        {
            var p = positions[i];
            var point = bad[i] ? new Point3D() : new Point3D(p.X, p.Y, p.Z);
            points.Add(point);
            if (!bad[i]) bounds.Union(point);
        }

        var geometry = new MeshGeometry3D { Positions = points, TriangleIndices = kept };
        // A non-finite normal becomes a zero vector instead of discarding the whole set; a count
        // mismatch drops all normals.
        if (mesh.Normals is { } normals && normals.Length == positions.Length)
        {
            var list = new Vector3DCollection(normals.Length);
            foreach (var n in normals)
                list.Add(float.IsFinite(n.X) && float.IsFinite(n.Y) && float.IsFinite(n.Z) ? new Vector3D(n.X, n.Y, n.Z) : new Vector3D());
            geometry.Normals = list;
        }
        if (mesh.TexCoords is { } uvs && uvs.Length == positions.Length)
        {
            var list = new PointCollection(uvs.Length);
            foreach (var uv in uvs)
                list.Add(float.IsFinite(uv.X) && float.IsFinite(uv.Y) ? new System.Windows.Point(uv.X, uv.Y) : new System.Windows.Point());
            geometry.TextureCoordinates = list;
        }
        // A frozen geometry is read-only and can be used from a thread other than the one that
        // built it.
        geometry.Freeze();

        return new BuiltMesh
        {
            Name = name, SourceIndex = index, MaterialIndex = mesh.MaterialIndex, Geometry = geometry, Bounds = bounds,
            VertexCount = positions.Length, TriangleCount = kept.Count / 3, IsSkinned = mesh.IsSkinned,
            Warning = problems.Count > 0 ? string.Join("; ", problems) : null,
        };
    }

    /// <summary>The box around every mesh that has bounds; empty when none has.</summary>
    public static Rect3D Union(IEnumerable<BuiltMesh> meshes)
    {
        Rect3D bounds = Rect3D.Empty;
        foreach (var mesh in meshes)
        {
            if (!mesh.Bounds.IsEmpty)
                bounds.Union(mesh.Bounds);
        }
        return bounds;
    }

    /// <summary>The nearest of 1, 2 and 5 times a power of ten: 0.37 gives 0.5, 140 gives 100.</summary>
    public static double NiceStep(double value)
    {
        if (!double.IsFinite(value) || value <= 0)
            return 1;
        // For example, 8 gives power 1 and fraction 8, which is not below 7.5, so the result is
        // 10.
        double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
        double fraction = value / power;
        double nice = fraction < 1.5 ? 1 : fraction < 3.5 ? 2 : fraction < 7.5 ? 5 : 10;
        return nice * power;
    }

    /// <summary>
    /// Every triangle edge once (an edge shared by two triangles is drawn once), as two points per
    /// edge; stops at <paramref name="maxEdges"/> and says so through <paramref name="limited"/>.
    /// </summary>
    public static Point3DCollection BuildEdges(IReadOnlyList<MeshGeometry3D> geometries, int maxEdges, CancellationToken ct, out bool limited)
    {
        limited = false;
        var points = new Point3DCollection();
        int edges = 0;
        foreach (var geometry in geometries)
        {
            var positions = geometry.Positions;
            var indices = geometry.TriangleIndices;
            // The set is made anew for each geometry, so an edge is only matched against edges of
            // the same geometry.
            var seen = new HashSet<long>();
            for (int t = 0; t + 2 < indices.Count; t += 3)
            {
                // t steps by 3, so this check runs once every 4096 triangles.
                if ((t & 0xFFF) == 0)
                    ct.ThrowIfCancellationRequested();
                for (int k = 0; k < 3; k++)
                {
                    int a = indices[t + k], b = indices[t + (k + 1) % 3];
                    // The smaller index goes in the high half, so a-b and b-a give one key; the
                    // uint cast stops the low half from sign-extending over it.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (!seen.Add(key))
                        continue;
                    // The cap is tested only for a new edge, so limited is true only when at least
                    // one edge was left out.
                    if (edges == maxEdges)
                    {
                        limited = true;
                        points.Freeze();
                        return points;
                    }
                    points.Add(positions[a]);
                    points.Add(positions[b]);
                    edges++;
                }
            }
        }
        points.Freeze();
        return points;
    }
}
