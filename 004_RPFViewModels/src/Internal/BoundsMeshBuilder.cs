using System.Globalization;
using System.Numerics;
using RPFView.Core;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.Models.Internal;

/// <summary>
/// Collision bounds as a renderable drawable. Faces are gathered into
/// one mesh per part and material. Each material gets a small solid
/// texture coloured by its name or by its index. All meshes that have
/// geometry go into a single <c>Collision</c> LOD.
/// </summary>
internal sealed class BoundsMeshBuilder
{
    private readonly IReadOnlyList<string>? _materialNames;
    private readonly bool _isGta4;
    private const int SphereSegments = 16, SphereRings = 8;

    /// <summary>
    /// Meshes are keyed by part and material, so faces with the same pair share one mesh whatever
    /// order they arrive in.
    /// </summary>
    private readonly Dictionary<(string Part, int Material), BoundsMesh> _meshes = new();
    private readonly Dictionary<int, int> _materialIndex = new();
    private readonly List<ModelMaterial> _materials = new();
    private readonly List<GameTexture> _textures = new();

    public BoundsMeshBuilder(IReadOnlyList<string>? materialNames, bool isGta4)
    {
        _materialNames = materialNames;
        _isGta4 = isGta4;
    }

    public ModelDrawable ToDrawable(string name, Vector3 boundsMin, Vector3 boundsMax,
        Vector3 center, float radius)
    {
        var drawable = new ModelDrawable
        {
            Name = name,
            BoundsMin = boundsMin, BoundsMax = boundsMax,
            BoundingCenter = center, BoundingRadius = radius,
            EmbeddedTextures = new TextureDictionary(_textures, null),
        };
        drawable.Materials.AddRange(_materials);

        // Meshes that received no faces are dropped. A builder with none at all yields a drawable
        // with no LOD, though its materials and textures are still added.
        var meshes = _meshes.Values.Where(m => m.Indices.Count > 0).Select(m => m.Build()).ToList();
        if (meshes.Count > 0)
        {
            const string LodName = "Collision";
            var lod = new ModelLod { Name = LodName };
            lod.Meshes.AddRange(meshes);
            drawable.Lods.Add(lod);
        }
        return drawable;
    }

    public BoundsMesh MeshFor(string part, int material)
    {
        if (!_meshes.TryGetValue((part, material), out var mesh))
        {
            // The mesh name uses the material's display name. MaterialIndexOf registers the
            // material and its texture the first time it is seen.
            mesh = new BoundsMesh(part + " · " + MaterialName(material), MaterialIndexOf(material));
            _meshes.Add((part, material), mesh);
        }
        return mesh;
    }

    /// <summary>
    /// A round shape: a sphere, or a capsule when halfLength is not zero.
    /// It is traced as rings of a unit sphere scaled by the radius. The
    /// upper hemisphere is lifted by halfLength and the lower one is
    /// lowered by it.
    /// </summary>
    public void AddRound(string part, Vector3 center, float radius, float halfLength, Matrix4x4 transform)
    {
        // Round shapes use material -1, which gives the grey "shape" material whatever their real
        // surface is.
        var mesh = MeshFor(part, -1);
        var rows = new List<(int Ring, float HalfTo)>();
        // The rings run from the upper pole to the equator, lifted by
        // halfLength. They then run from the equator to the lower pole,
        // lowered by it.
        for (int s = 0; s <= SphereRings / 2; s++) rows.Add((s, halfLength));
        // Ring SphereRings / 2 is added twice, once with each offset. For a capsule, this pair
        // forms the cylinder band between the hemispheres.
        for (int s = SphereRings / 2; s <= SphereRings; s++) rows.Add((s, -halfLength));
        for (int h = 0; h + 1 < rows.Count; h++)
        {
            // For a sphere, the doubled equator rows coincide, and a band between them would have
            // zero height.
            if (rows[h].Ring == rows[h + 1].Ring && halfLength == 0) continue; // the equator
            for (int k = 0; k < SphereSegments; k++)
            {
                // At the poles, two corners coincide, so each pole quad becomes a degenerate
                // triangle plus a real one.
                mesh.AddSmoothFace(
                    [(SpherePoint(rows[h].Ring, k), rows[h].HalfTo),
                     (SpherePoint(rows[h].Ring, k + 1), rows[h].HalfTo),
                     (SpherePoint(rows[h + 1].Ring, k + 1), rows[h + 1].HalfTo),
                     (SpherePoint(rows[h + 1].Ring, k), rows[h + 1].HalfTo)],
                    center, radius, transform);
            }
        }
    }

    /// <summary>
    /// A child's transform, stored as four rows of three at a 16-byte
    /// stride, as the 4x4 it composes to.
    /// </summary>
    public static Matrix4x4 ReadChildMatrix(ResourceReader r, ulong p)
    {
        var i = r.ReadVector3(p); var j = r.ReadVector3(p + 16); var k = r.ReadVector3(p + 32); var w = r.ReadVector3(p + 48);
        // The fourth row is the translation, and the fourth column is filled as 0, 0, 0, 1.
        return new Matrix4x4(i.X, i.Y, i.Z, 0, j.X, j.Y, j.Z, 0, k.X, k.Y, k.Z, 0, w.X, w.Y, w.Z, 1);
    }

    // Ring 0 is the upper pole and the last ring is the lower one.
    private static Vector3 SpherePoint(int ring, int segment)
    {
        // Y is the axis, with phi running from 0 at the upper pole to pi at the lower. For
        // example, ring 4 of 8 gives phi = pi/2, which is the equator.
        double phi = Math.PI * ring / SphereRings, theta = 2 * Math.PI * segment / SphereSegments;
        return new Vector3((float)(Math.Sin(phi) * Math.Cos(theta)), (float)Math.Cos(phi), (float)(Math.Sin(phi) * Math.Sin(theta)));
    }

    private int MaterialIndexOf(int material)
    {
        if (_materialIndex.TryGetValue(material, out var index)) return index;
        index = _materials.Count;
        // Texture names depend only on the material index, or "shape" for -1, so each index gets
        // exactly one texture.
        string diffuse = "collision_" + (material < 0 ? "shape"
            : material.ToString(CultureInfo.InvariantCulture));
        _materials.Add(new ModelMaterial { Index = index, ShaderName = MaterialName(material), DiffuseTexture = diffuse });
        _textures.Add(SolidTexture(diffuse, ColorOf(material)));
        _materialIndex.Add(material, index);
        return index;
    }

    private string MaterialName(int material)
    {
        if (material < 0) return "shape";
        // Indices beyond the name list, or with no list at all, fall back to "material N".
        return _materialNames is { } names && material < names.Count
            ? names[material] : $"material {material}";
    }

    /// <summary>
    /// A material's colour, by its name where the name reads as a
    /// surface that has a colour, and by its index where it does not.
    /// </summary>
    private (byte R, byte G, byte B) ColorOf(int material)
    {
        if (material < 0) return (176, 176, 176);
        var name = MaterialName(material);
        // The first word that matches in table order wins, so the order of entries decides between
        // names like "LEAD" and "LEAVES".
        foreach (var (word, red, green, blue) in NamedColors)
            if (name.Contains(word, StringComparison.OrdinalIgnoreCase)) return (red, green, blue);
        // Stepping the hue by the golden ratio fraction spreads neighbouring indices apart. Index
        // 1 gives hue 0.618, and index 2 gives 0.236.
        return Hsv((material * 0.618033988749895) % 1, 0.3, 0.8);
    }

    private static (byte R, byte G, byte B) Hsv(double h, double s, double v)
    {
        // h lies in [0, 1), so i runs from 0 to 5. The modulo guards the case where h * 6 rounds
        // up to 6.
        double i = Math.Floor(h * 6), f = h * 6 - i;
        double p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
        var (r, g, b) = ((int)i % 6) switch
        {
            0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q),
        };
        return ((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    private GameTexture SolidTexture(string name, (byte R, byte G, byte B) color)
    {
        // Opaque: every pixel has a full alpha.
        var data = new byte[4 * 4 * 4];
        for (int i = 0; i < data.Length; i += 4)
        {
            data[i] = color.B; data[i + 1] = color.G; data[i + 2] = color.R; data[i + 3] = 0xff;
        }
        return new GameTexture
        {
            Name = name, NameHash = Jenkins.Hash(name),
            Width = 4, Height = 4, Stride = 16, Format = TextureFormat.A8R8G8B8,
            RawFormat = 21, IsGta4 = _isGta4, Data = data,
        };
    }

    private static readonly (string Word, byte R, byte G, byte B)[] NamedColors =
    {
        ("WATER", 79, 143, 208), ("GLASS", 156, 216, 232), ("GRASS", 111, 168, 78),
        ("LEAVES", 94, 150, 70), ("BUSH", 94, 150, 70), ("TREE", 122, 91, 58),
        ("WOOD", 169, 124, 80), ("TARMAC", 90, 93, 99), ("BRICK", 168, 90, 72),
        ("BREEZE", 181, 176, 164),
        ("METAL", 134, 154, 174), ("IRON", 134, 154, 174), ("LEAD", 134, 154, 174), ("RAIL", 134, 154, 174),
        ("MUD", 125, 101, 72), ("DIRT", 160, 130, 90), ("SAND", 212, 192, 142),
        ("GRAVEL", 158, 152, 140), ("ROCK", 142, 136, 128), ("STONE", 168, 164, 156),
        ("MARBLE", 214, 210, 202), ("PAVING", 180, 174, 162), ("CONCRETE", 184, 182, 176),
        ("PLASTER", 216, 210, 194), ("TILE", 200, 196, 186),
        ("CARPET", 154, 111, 138), ("FABRIC", 154, 111, 138), ("CLOTH", 154, 111, 138),
        ("PLASTIC", 224, 184, 90), ("RUBBER", 74, 74, 74), ("CARDBOARD", 196, 160, 108),
        ("PAPER", 232, 226, 208),
    };
}

internal sealed class BoundsMesh
{
    public List<int> Indices { get; } = new();
    private readonly List<Vector3> _positions = new();
    private readonly List<Vector3> _normals = new();

    public BoundsMesh(string name, int materialIndex) { _name = name; _material = materialIndex; }

    public void AddFace(Vector3 normal, params ReadOnlySpan<Vector3> corners)
    {
        int first = _positions.Count;
        foreach (var corner in corners) { _positions.Add(corner); _normals.Add(normal); }
        // The polygon is fanned from its first corner, so corners must be convex and in winding
        // order. Fewer than three corners add vertices but no triangles.
        for (int i = 1; i + 1 < corners.Length; i++)
        {
            Indices.Add(first); Indices.Add(first + i); Indices.Add(first + i + 1);
        }
    }

    private static readonly Vector2 Center = new(0.5f, 0.5f);

    public ModelMesh Build() => new()
    {
        Name = _name,
        Positions = _positions.ToArray(),
        Normals = _normals.ToArray(),
        TexCoords = Enumerable.Repeat(Center, _positions.Count).ToArray(),
        Indices = Indices.ToArray(),
        MaterialIndex = _material,
    };

    private const int LatheSegments = 8;

    public void AddSmoothFace(ReadOnlySpan<(Vector3 Ring, float HalfTo)> corners,
        Vector3 center, float radius, Matrix4x4 transform)
    {
        int first = _positions.Count;
        foreach (var (ring, halfTo) in corners)
        {
            // The half-length offset is added along local Y before the transform. The normal uses
            // the unit ring point alone, so it ignores the offset.
            _positions.Add(Vector3.Transform(center + ring * radius + new Vector3(0, halfTo, 0), transform));
            _normals.Add(Vector3.Normalize(Vector3.TransformNormal(ring, transform)));
        }
        // The quad is split along corners 0 to 2, as two triangles sharing that diagonal.
        Indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
    }

    public void AddLathe(ReadOnlySpan<(float Radius, float HalfLength, float Nx, float Ny)> rows, Matrix4x4 placement)
    {
        int first = _positions.Count;
        foreach (var (radius, halfLength, nx, ny) in rows)
        {
            for (int segment = 0; segment < LatheSegments; segment++)
            {
                double theta = 2 * Math.PI * segment / LatheSegments;
                float cos = (float)Math.Cos(theta), sin = (float)Math.Sin(theta);
                _positions.Add(Vector3.Transform(new Vector3(radius * cos, halfLength, radius * sin), placement));
                // Normals are not normalised here, unlike AddSmoothFace.
                _normals.Add(Vector3.TransformNormal(new Vector3(nx * cos, ny, nx * sin), placement));
            }
        }

        // Neighbouring rows that coincide add nothing. A row of zero
        // radius is a pole, and the triangle that would collapse onto it
        // is left out.
        for (int row = 0; row + 1 < rows.Length; row++)
        {
            if (rows[row].Radius == rows[row + 1].Radius && rows[row].HalfLength == rows[row + 1].HalfLength) continue;
            for (int segment = 0; segment < LatheSegments; segment++)
            {
                // The last segment wraps around to segment 0 to close the ring.
                int s = (segment + 1) % LatheSegments;
                int aa = first + row * LatheSegments + segment, ab = first + row * LatheSegments + s;
                int ba = first + (row + 1) * LatheSegments + s, bb = first + (row + 1) * LatheSegments + segment;
                // Each triangle is kept only when the row it reaches has a real ring. At a pole
                // row of zero radius, its vertices all share one point.
                if (rows[row + 1].Radius != 0) Indices.AddRange(new[] { aa, ba, bb });
                if (rows[row].Radius != 0) Indices.AddRange(new[] { aa, ab, ba });
            }
        }
    }

    private readonly string _name;
    private readonly int _material;
}
