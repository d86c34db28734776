/*
 * Turns GTA IV collision bounds in a resource into ModelDrawable meshes, either one bound from a
 * root pointer or every non-null bound in a dictionary. Each top-level bound gets its own
 * BoundsMeshBuilder, and AddBound walks it recursively. Spheres and capsules go to the builder as
 * round shapes, boxes and geometry go through AddPolygons, and composites recurse into their
 * children with accumulated transforms. Unknown shape types, excess nesting and bad vertex indices
 * become warnings on the ParseContext, as do data errors in a dictionary entry.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RPFView.Core.Resources;

namespace RPFView.Models.Internal;

internal static class Gta4BoundsReader {
    /// <summary>
    /// Composites at depths 0 to 3 are expanded, and one reached at depth 4 is skipped with a
    /// warning, which also bounds recursion when child pointers loop.
    /// </summary>
    private const int MaxDepth = 4;

    public static ModelDrawable ReadSingle(ParseContext ctx, ulong root, string name,
        IReadOnlyList<string>? materialNames) {
        // The bound pointer sits 8 bytes into the root structure.
        return ReadBound(ctx, ctx.Reader.ReadUInt32(root + 8), name, materialNames);
    }

    public static List<ModelDrawable> ReadDictionary(ParseContext ctx, ulong root, string baseName,
        IReadOnlyList<string>? materialNames) {
        ResourceReader reader = ctx.Reader;
        uint nameArray = reader.ReadUInt32(root + 16);
        int nameCount = reader.ReadUInt16(root + 20);
        uint[] names = Array.Empty<uint>();
        // Names are optional: a missing or out-of-range name table leaves the array empty, so
        // entries fall back to baseName_i.
        if (nameArray != 0 && nameCount > 0 && reader.IsValid(nameArray, nameCount * 4)) {
            names = reader.ReadUInt32Array(nameArray, nameCount);
        }
        uint boundArray = reader.ReadUInt32(root + 24);
        int boundCount = reader.ReadUInt16(root + 28);
        uint[] bounds = boundCount > 0 && boundArray != 0
            ? reader.ReadUInt32Array(boundArray, boundCount)
            : Array.Empty<uint>();
        List<ModelDrawable> result = new(bounds.Length);
        for (int i = 0; i < bounds.Length; i++) {
            // Null slots are skipped, so the result can hold fewer drawables than the table has
            // entries, and list positions need not match i.
            if (bounds[i] == 0) {
                continue;
            }
            string name = i < names.Length ? Gta4ModelReader.EntryName(names[i]) : baseName + "_" + i;
            // A data error costs only that entry; other exceptions still propagate.
            try {
                result.Add(ReadBound(ctx, bounds[i], name, materialNames));
            } catch (Exception ex) when (ParseContext.IsDataError(ex)) {
                ctx.Warn($"Collision {i} ({name}): {ex.Message}");
            }
        }
        return result;
    }

    // GTA IV collision shapes: sphere, capsule, box and mesh-like bounds.
    private static ModelDrawable ReadBound(ParseContext ctx, ulong bound, string name,
        IReadOnlyList<string>? materialNames) {
        ResourceReader reader = ctx.Reader;
        BoundsMeshBuilder builder = new(materialNames, isGta4: true);
        // The root starts at identity with an empty path and depth 0; composite children extend
        // the path with 1-based indices, giving part names such as 2.1.geometry.
        AddBound(ctx, bound, Matrix4x4.Identity, builder, "", 0);

        // The box and sphere come from the root bound's own header, not from the built faces; the
        // maximum is stored before the minimum.
        Vector3 boundsMin = reader.ReadVector3(bound + 32);
        Vector3 boundsMax = reader.ReadVector3(bound + 16);
        Vector3 center = reader.ReadVector3(bound + 48);
        float radius = reader.ReadSingle(bound + 8);
        return builder.ToDrawable(name, boundsMin, boundsMax, center, radius);
    }

    private static void AddBound(ParseContext ctx, ulong bound, Matrix4x4 transform, BoundsMeshBuilder builder,
        string path, int depth) {
        ResourceReader reader = ctx.Reader;
        byte type = reader.ReadByte(bound + 4);
        switch (type) {
            case 0:
                // Spheres pass a zero half-length, so they use the same AddRound call as capsules.
                builder.AddRound($"{path}sphere", reader.ReadVector3(bound + 48), reader.ReadSingle(bound + 128), 0, transform);
                break;
            case 1:
                builder.AddRound($"{path}capsule", reader.ReadVector3(bound + 48), reader.ReadSingle(bound + 128),
                    reader.ReadSingle(bound + 144) / 2f, transform);
                break;
            case 3:
            case 4:
            case 10:
                // Type 3 is named box and reads no material table; types 4 and 10 are named
                // geometry and may carry one.
                AddPolygons(ctx, bound, transform, builder, $"{path}{(type == 3 ? "box" : "geometry")}", type != 3);
                break;
            case 12: {
                if (depth >= MaxDepth) {
                    ctx.Warn("Composite collisions nested too deeply.");
                    break;
                }
                uint childPointers = reader.ReadUInt32(bound + 128);
                uint childMatrices = reader.ReadUInt32(bound + 132);
                int count = reader.ReadUInt16(bound + 144);
                for (int i = 0; i < count; i++) {
                    uint child = reader.ReadUInt32(childPointers + (ulong)(i * 4));
                    if (child == 0) {
                        continue;
                    }
                    // Without a matrix array, every child keeps its parent's transform.
                    Matrix4x4 childMatrix = childMatrices != 0
                        ? BoundsMeshBuilder.ReadChildMatrix(reader, childMatrices + (ulong)(i * 64))
                        : Matrix4x4.Identity;
                    // With System.Numerics row vectors, childMatrix * transform applies the
                    // child's matrix first and then the parent's, so nested offsets accumulate
                    // toward the root.
                    AddBound(ctx, child, childMatrix * transform, builder, $"{path}{i + 1}.", depth + 1);
                }
                break;
            }
            default:
                ctx.Warn($"Collision type {type} is not shown.");
                break;
        }
    }

    private static void AddPolygons(ParseContext ctx, ulong bound, Matrix4x4 transform, BoundsMeshBuilder builder,
        string name, bool hasMaterials) {
        ResourceReader reader = ctx.Reader;
        uint polygonArray = reader.ReadUInt32(bound + 140);
        Vector3 quantum = reader.ReadVector3(bound + 144);
        Vector3 center = reader.ReadVector3(bound + 160);
        uint vertexData = reader.ReadUInt32(bound + 176);
        int vertexCount = reader.ReadInt32(bound + 200);
        int polyCount = reader.ReadInt32(bound + 204);
        uint materialData = hasMaterials ? reader.ReadUInt32(bound + 208) : 0;
        int materialCount = materialData == 0 ? 0 : reader.ReadInt32(bound + 216);
        // A bound with no vertices or polygons, or with a null array, adds nothing and raises no
        // warning.
        if (vertexCount <= 0 || polyCount <= 0 || vertexData == 0 || polygonArray == 0) {
            return;
        }
        ReadOnlySpan<byte> shortData = reader.GetSpan(vertexData, checked(vertexCount * 6));
        Vector3[] vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++) {
            Vector3 coded = new(BitConverter.ToInt16(shortData.Slice(i * 6, 2)),
                BitConverter.ToInt16(shortData.Slice(i * 6 + 2, 2)),
                BitConverter.ToInt16(shortData.Slice(i * 6 + 4, 2)));
            // Each vertex is a signed 16-bit triple scaled by quantum and offset by center. For
            // example, coded (100, -50, 0) with quantum (0.01, 0.01, 0.01) and center (1, 2, 3)
            // becomes (2, 1.5, 3) before the transform.
            vertices[i] = Vector3.Transform(coded * quantum + center, transform);
        }
        uint[] polyMaterials = materialCount > 0 ? reader.ReadUInt32Array(materialData, materialCount) : Array.Empty<uint>();
        ReadOnlySpan<byte> polygons = reader.GetSpan(polygonArray, checked(polyCount * 32));
        Matrix4x4 normalTransform = transform;
        normalTransform.M41 = 0;
        normalTransform.M42 = 0;
        normalTransform.M43 = 0;
        int invalid = 0;
        for (int i = 0; i < polyCount; i++) {
            ReadOnlySpan<byte> poly = polygons.Slice(i * 32, 32);
            // Normalizing after the transform keeps normals at unit length when a child matrix
            // scales.
            Vector3 normal = Vector3.Normalize(Vector3.TransformNormal(new Vector3(
                BitConverter.ToSingle(poly), BitConverter.ToSingle(poly[4..]), BitConverter.ToSingle(poly[8..])),
                normalTransform));
            int material = poly[12];
            // The surface type is the low byte of the material entry. Boxes, bounds without a
            // table, and indices past its end get -1.
            int surfaceType = material < polyMaterials.Length ? (int)polyMaterials[material] & 0xff : -1;
            int v0 = BitConverter.ToUInt16(poly[16..]);
            int v1 = BitConverter.ToUInt16(poly[18..]);
            int v2 = BitConverter.ToUInt16(poly[20..]);
            int v3 = BitConverter.ToUInt16(poly[22..]);
            // A polygon is a triangle only when its fourth index is 0 and its last two bytes are
            // 0xffff; any other polygon is read as a quad.
            bool triangle = v3 == 0 && BitConverter.ToUInt16(poly[30..]) == 0xffff;
            // Out-of-range indices drop the polygon instead of throwing, and the fourth index is
            // checked only for quads.
            if (v0 >= vertexCount || v1 >= vertexCount || v2 >= vertexCount || !triangle && v3 >= vertexCount) {
                invalid++;
                continue;
            }
            BoundsMesh mesh = builder.MeshFor(name, surfaceType);
            if (triangle) {
                mesh.AddFace(normal, [vertices[v0], vertices[v1], vertices[v2]]);
            } else {
                mesh.AddFace(normal, [vertices[v0], vertices[v1], vertices[v2], vertices[v3]]);
            }
        }
        if (invalid > 0) {
            // One warning per polygon set reports how many polygons were dropped.
            ctx.Warn($"{name}: {invalid} polygon(s) with invalid vertex indices were skipped.");
        }
    }
}
