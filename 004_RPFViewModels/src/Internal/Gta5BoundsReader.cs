/*
 * Builds a collision mesh from a bound tree inside a loaded resource, reading every field through
 * ctx.Reader at absolute addresses. Read starts at the root, and AddBound recurses through
 * composite bounds, multiplying each child's matrix into its parent's transform. AddPolygons turns
 * each geometry bound's quantized vertices and 16-byte polygon records into faces or lathe shapes.
 * These go into one shared BoundsMeshBuilder, grouped by a dotted path name and a material id.
 * Unsupported types, excessive nesting, bad vertex indices and unknown shapes are reported through
 * ctx.Warn instead of stopping the read.
 */
using System.Buffers.Binary;
using System.Numerics;
using RPFView.Core.Resources;

namespace RPFView.Models.Internal;

internal static class Gta5BoundsReader
{
    /// <summary>
    /// The string is split on single spaces, so a doubled or trailing space would add an empty
    /// entry and shift every later name by one position.
    /// </summary>
    internal static readonly IReadOnlyList<string> MaterialNames = (
        "DEFAULT CONCRETE CONCRETE_POTHOLE CONCRETE_DUSTY TARMAC TARMAC_PAINTED TARMAC_POTHOLE RUMBLE_STRIP BREEZE_BLOCK ROCK ROCK_MOSSY STONE COBBLESTONE BRICK MARBLE PAVING_SLAB SANDSTONE_SOLID SANDSTONE_BRITTLE SAND_LOOSE SAND_COMPACT SAND_WET SAND_TRACK SAND_UNDERWATER SAND_DRY_DEEP SAND_WET_DEEP ICE ICE_TARMAC SNOW_LOOSE SNOW_COMPACT SNOW_DEEP SNOW_TARMAC " +
        "GRAVEL_SMALL GRAVEL_LARGE GRAVEL_DEEP GRAVEL_TRAIN_TRACK DIRT_TRACK MUD_HARD MUD_POTHOLE MUD_SOFT MUD_UNDERWATER MUD_DEEP MARSH MARSH_DEEP SOIL CLAY_HARD CLAY_SOFT GRASS_LONG GRASS GRASS_SHORT HAY BUSHES TWIGS LEAVES WOODCHIPS TREE_BARK METAL_SOLID_SMALL METAL_SOLID_MEDIUM METAL_SOLID_LARGE METAL_HOLLOW_SMALL " +
        "METAL_HOLLOW_MEDIUM METAL_HOLLOW_LARGE METAL_CHAINLINK_SMALL METAL_CHAINLINK_LARGE METAL_CORRUGATED_IRON METAL_GRILLE METAL_RAILING METAL_DUCT METAL_GARAGE_DOOR METAL_MANHOLE WOOD_SOLID_SMALL WOOD_SOLID_MEDIUM WOOD_SOLID_LARGE WOOD_SOLID_POLISHED WOOD_FLOOR_DUSTY WOOD_HOLLOW_SMALL WOOD_HOLLOW_MEDIUM " +
        "WOOD_HOLLOW_LARGE WOOD_CHIPBOARD WOOD_OLD_CREAKY WOOD_HIGH_DENSITY WOOD_LATTICE CERAMIC ROOF_TILE ROOF_FELT FIBREGLASS TARPAULIN PLASTIC PLASTIC_HOLLOW PLASTIC_HIGH_DENSITY PLASTIC_CLEAR PLASTIC_HOLLOW_CLEAR PLASTIC_HIGH_DENSITY_CLEAR FIBREGLASS_HOLLOW RUBBER RUBBER_HOLLOW LINOLEUM LAMINATE CARPET_SOLID " +
        "CARPET_SOLID_DUSTY CARPET_FLOORBOARD CLOTH PLASTER_SOLID PLASTER_BRITTLE CARDBOARD_SHEET CARDBOARD_BOX PAPER FOAM FEATHER_PILLOW POLYSTYRENE LEATHER TVSCREEN SLATTED_BLINDS GLASS_SHOOT_THROUGH GLASS_BULLETPROOF GLASS_OPAQUE PERSPEX CAR_METAL CAR_PLASTIC CAR_SOFTTOP CAR_SOFTTOP_CLEAR CAR_GLASS_WEAK " +
        "CAR_GLASS_MEDIUM CAR_GLASS_STRONG CAR_GLASS_BULLETPROOF CAR_GLASS_OPAQUE WATER BLOOD OIL PETROL FRESH_MEAT DRIED_MEAT EMISSIVE_GLASS EMISSIVE_PLASTIC VFX_METAL_ELECTRIFIED VFX_METAL_WATER_TOWER VFX_METAL_STEAM VFX_METAL_FLAME PHYS_NO_FRICTION PHYS_GOLF_BALL PHYS_TENNIS_BALL PHYS_CASTER PHYS_CASTER_RUSTY " +
        "PHYS_CAR_VOID PHYS_PED_CAPSULE PHYS_ELECTRIC_FENCE PHYS_ELECTRIC_METAL PHYS_BARBED_WIRE PHYS_POOLTABLE_SURFACE PHYS_POOLTABLE_CUSHION PHYS_POOLTABLE_BALL BUTTOCKS THIGH_LEFT SHIN_LEFT FOOT_LEFT THIGH_RIGHT SHIN_RIGHT FOOT_RIGHT SPINE0 SPINE1 SPINE2 SPINE3 CLAVICLE_LEFT UPPER_ARM_LEFT LOWER_ARM_LEFT HAND_LEFT " +
        "CLAVICLE_RIGHT UPPER_ARM_RIGHT LOWER_ARM_RIGHT HAND_RIGHT NECK HEAD ANIMAL_DEFAULT CAR_ENGINE PUDDLE CONCRETE_PAVEMENT BRICK_PAVEMENT PHYS_DYNAMIC_COVER_BOUND VFX_WOOD_BEER_BARREL WOOD_HIGH_FRICTION ROCK_NOINST BUSHES_NOINST METAL_SOLID_ROAD_SURFACE STUNT_RAMP_SURFACE " +
        "TEMP_01 TEMP_02 TEMP_03 TEMP_04 TEMP_05 TEMP_06 TEMP_07 TEMP_08 TEMP_09 TEMP_10 TEMP_11 TEMP_12 TEMP_13 TEMP_14 TEMP_15 TEMP_16 TEMP_17 TEMP_18 TEMP_19 TEMP_20 TEMP_21 TEMP_22 TEMP_23 TEMP_24 TEMP_25 TEMP_26 TEMP_27 TEMP_28 TEMP_29 TEMP_30")
        .Split(' ');

    /// <summary>
    /// Composites at depth 4 are warned about and not expanded, so at most four composite levels
    /// below the root are walked. This also bounds the recursion if child pointers loop.
    /// </summary>
    private const int MaxDepth = 4;
    private const int PolygonSize = 16;
    /// <summary>
    /// This is 1/√2, the cosine of 45°, used for the diagonal points and normals of the rounded
    /// lathe profiles.
    /// </summary>
    private const float Diagonal = 0.70710677f;

    /// <summary>
    /// The whole tree is added first, with an empty path, depth 0 and the identity transform. Then
    /// the drawable is built from three vectors and a float taken from the root header.
    /// </summary>
    public static ModelDrawable Read(ParseContext ctx, ulong root, string name)
    {
        var reader = ctx.Reader;
        var builder = new BoundsMeshBuilder(MaterialNames, false);
        AddBound(ctx, root, Matrix4x4.Identity, builder, "", 0);
        return builder.ToDrawable(name,
            reader.ReadVector3(root + 0x30),
            reader.ReadVector3(root + 0x20),
            reader.ReadVector3(root + 0x50),
            reader.ReadSingle(root + 0x14));
    }

    /// <summary>
    /// Path names grow by child number. For a root composite whose first child is a composite whose
    /// second child is geometry, the geometry is named "1.2.geometry". A lone geometry root is just
    /// "geometry".
    /// </summary>
    private static void AddBound(ParseContext ctx, ulong bound, Matrix4x4 transform,
        BoundsMeshBuilder builder, string path, int depth)
    {
        var reader = ctx.Reader;
        var type = reader.ReadByte(bound + 0x10);

        switch (type)
        {
            case 4: // geometry
            case 8: // BVH: same structure (vertices, polygons, materials)
                AddPolygons(ctx, bound, transform, builder, path + "geometry");
                break;
            case 10: // composite: children and their transforms
                if (depth >= MaxDepth)
                {
                    ctx.Warn("Composite collisions nested too deeply.");
                    break;
                }
                // The child array holds 8-byte pointers, and the matrix array holds one 64-byte
                // matrix per child at the same index.
                var childArray = reader.ReadUInt64(bound + 0x70);
                var matricesArray = reader.ReadUInt64(bound + 0x78);
                var childCount = reader.ReadUInt16(bound + 0xa0);
                for (var i = 0; i < childCount; i++)
                {
                    var childBound = reader.ReadUInt64(childArray + (ulong)(i * 8));
                    // A null child is skipped, but its index is still used up, so later siblings
                    // keep their numbers in the path.
                    if (childBound == 0) continue;
                    var childMatrix = matricesArray != 0
                        ? BoundsMeshBuilder.ReadChildMatrix(reader, matricesArray + (ulong)(i * 64))
                        : Matrix4x4.Identity;
                    // System.Numerics uses row vectors, so childMatrix * transform applies the
                    // child's local matrix first and then the parent chain.
                    AddBound(ctx, childBound, childMatrix * transform,
                        builder, $"{path}{i + 1}.", depth + 1);
                }
                break;
            default:
                ctx.Warn($"Collision type {type} is not shown.");
                break;
        }
    }

    // Quantized polygons. Kind from the low three bits of the first byte.
    private static void AddPolygons(ParseContext ctx, ulong bound, Matrix4x4 transform,
        BoundsMeshBuilder builder, string name)
    {
        var reader = ctx.Reader;
        var polygonArray = reader.ReadUInt64(bound + 0x88);
        var quantum = reader.ReadVector3(bound + 0x90);
        var center = reader.ReadVector3(bound + 0xa0);
        var vertexArray = reader.ReadUInt64(bound + 0xb0);
        var vertexCount = reader.ReadInt32(bound + 0xd0);
        var polygonCount = reader.ReadInt32(bound + 0xd4);
        var materialArray = reader.ReadUInt64(bound + 0xf0);
        var perPolygonMaterialArray = reader.ReadUInt64(bound + 0x118);
        // Without a material array the count is zero, so every polygon ends up with material -1.
        var materialCount = materialArray != 0 ? reader.ReadByte(bound + 0x120) : 0;

        // Empty or missing data returns silently, without a warning and without creating any mesh
        // for this bound.
        if (vertexCount <= 0 || polygonCount <= 0 || vertexArray == 0 || polygonArray == 0) return;

        // Each vertex is three little-endian int16 values, 6 bytes in all. The checked product throws
        // instead of wrapping for very large counts.
        var vertexData = reader.GetSpan(vertexArray, checked(vertexCount * 6));
        var positions = new Vector3[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            var q = new Vector3(BinaryPrimitives.ReadInt16LittleEndian(vertexData.Slice(i * 6)),
                BinaryPrimitives.ReadInt16LittleEndian(vertexData.Slice(i * 6 + 2)),
                BinaryPrimitives.ReadInt16LittleEndian(vertexData.Slice(i * 6 + 4)));
            // Dequantization example: q = (100, -50, 0), quantum = (0.01, 0.01, 0.01) and center =
            // (1, 2, 3) give (2, 1.5, 3) before the transform. Positions are stored already in
            // root space.
            positions[i] = Vector3.Transform(q * quantum + center, transform);
        }

        var materials = new int[materialCount];
        for (var i = 0; i < materialCount; i++)
            materials[i] = reader.ReadByte(materialArray + (ulong)(i * 8));

        // This is one byte per polygon, used as an index into materials. When the array is absent,
        // every polygon uses index 0.
        var perPolygon = perPolygonMaterialArray != 0 ? reader.GetSpan(perPolygonMaterialArray, polygonCount) : default;
        var polygons = reader.GetSpan(polygonArray, checked(polygonCount * PolygonSize));
        var skipped = 0;
        var unknownShapes = 0;
        for (var p = 0; p < polygonCount; p++)
        {
            var poly = polygons.Slice(p * PolygonSize, PolygonSize);
            var materialIndex = perPolygon.IsEmpty ? 0 : perPolygon[p];
            // An index past the table gives -1 rather than failing, so the polygon is still drawn.
            var material = materialIndex < materials.Length ? materials[materialIndex] : -1;
            // Kinds 5 to 7 are only counted. This guarantees AddPolygon sees 0 to 4.
            var kind = poly[0] & 7;
            if (kind > 4)
                unknownShapes++;
            else if (!AddPolygon(builder.MeshFor(name, material), poly, kind, positions))
                skipped++;
        }
        if (skipped > 0)
            ctx.Warn($"{name}: {skipped} polygon(s) with invalid vertex indices were skipped.");
        if (unknownShapes > 0)
            ctx.Warn($"{name}: {unknownShapes} polygon(s) of an unknown type were skipped.");
    }

    /// <summary>
    /// Returns false only when a referenced vertex index is out of range, which the caller counts
    /// as skipped. The record layout depends on the kind: triangle indices sit at offsets 4, 6 and
    /// 8; sphere, capsule and cylinder keep an index at 2 and a float radius at 4.
    /// </summary>
    private static bool AddPolygon(BoundsMesh mesh, ReadOnlySpan<byte> poly, int kind, Vector3[] positions)
    {
        var count = positions.Length;
        switch (kind)
        {
            case 0: // triangle
            {
                // Only triangle indices drop the top bit, so 0x8005 refers to vertex 5. Other
                // kinds compare the raw 16-bit value.
                var i0 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(4)) & 0x7fff;
                var i1 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(6)) & 0x7fff;
                var i2 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(8)) & 0x7fff;
                if (i0 >= count || i1 >= count || i2 >= count) return false;
                var a = positions[i0]; var b = positions[i1]; var c = positions[i2];
                // The normal follows a→b→c winding. A zero-area triangle gets UnitZ instead of a
                // NaN normal.
                mesh.AddFace(UnitOrUp(Vector3.Cross(b - a, c - a)), a, b, c);
                return true;
            }
            case 1: // sphere
            {
                var center = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(2));
                if (center >= count) return false;
                AddSphere(mesh, positions[center], BinaryPrimitives.ReadSingleLittleEndian(poly.Slice(4)));
                return true;
            }
            case 3: // box: 4 corners
            {
                var p0 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(4));
                var p1 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(6));
                var p2 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(8));
                var p3 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(10));
                if (p0 >= count || p1 >= count || p2 >= count || p3 >= count) return false;
                AddBox(mesh, positions[p0], positions[p1], positions[p2], positions[p3]);
                return true;
            }
            // Because the caller filters kinds above 4, this branch sees only 2 or 4. The second
            // index sits at 8, after the radius at 4.
            default: // 2 capsule, 4 cylinder: 2 indices + radius
            {
                var i0 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(2));
                var i1 = BinaryPrimitives.ReadUInt16LittleEndian(poly.Slice(8));
                if (i0 >= count || i1 >= count) return false;
                var r = BinaryPrimitives.ReadSingleLittleEndian(poly.Slice(4));
                if (kind == 2) AddCapsule(mesh, positions[i0], positions[i1], r);
                else AddCylinder(mesh, positions[i0], positions[i1], r);
                return true;
            }
        }
    }

    /// <summary>
    /// The four points are box corners. The axis vectors below are half their sums and differences,
    /// so the six faces are centre ± w, ± u and ± v.
    /// </summary>
    private static void AddBox(BoundsMesh mesh, Vector3 pW, Vector3 pU, Vector3 pV, Vector3 pO)
    {
        // Center and half-axes from the four corners; v is flipped so the axes are right-handed.
        var center = (pW + pU + pV + pO) / 4; var w = (pW + pU - pV - pO) / 4;
        var u = (pW - pU + pV - pO) / 4; var v = (pW - pU - pV + pO) / 4;
        // If w, u and v form a left-handed set, v is flipped. The face calls below rely on a
        // right-handed set so that Cross(u, v) in AddBoxFace points outward.
        if (Vector3.Dot(Vector3.Cross(w, u), v) < 0) v = -v;
        // Each pair of in-plane axes is ordered so that their cross product points along the
        // outward offset. For example, Cross(u, v) lies along w, and Cross(v, u) along -w.
        AddBoxFace(mesh, center, w, u, v);
        AddBoxFace(mesh, center, -w, v, u);
        AddBoxFace(mesh, center, u, v, w);
        AddBoxFace(mesh, center, -u, w, v);
        AddBoxFace(mesh, center, v, w, u);
        AddBoxFace(mesh, center, -v, u, w);
    }

    private static void AddBoxFace(BoundsMesh mesh, Vector3 center, Vector3 @out, Vector3 u, Vector3 v)
    {
        var c = center + @out;
        mesh.AddFace(UnitOrUp(Vector3.Cross(u, v)), c - u - v, c + u - v, c + u + v, c - u + v);
    }

    private static void AddSphere(BoundsMesh mesh, Vector3 center, float r)
    {
        // The profile goes from the top pole through a 45° point to the equator and down to the
        // bottom pole, each point with a matching 2D normal. For r = 2, d ≈ 1.414.
        var d = r * Diagonal;
        mesh.AddLathe([(0, r, 0, 1), (d, d, Diagonal, Diagonal), (r, 0, 1, 0), (d, -d, Diagonal, -Diagonal), (0, -r, 0, -1)],
            Matrix4x4.CreateTranslation(center));
    }

    private static void AddCapsule(BoundsMesh mesh, Vector3 a, Vector3 b, float r)
    {
        // h is half the axis length. For endpoints 4 apart and r = 1, the straight side spans
        // heights 2 to -2 and the rounded tips reach 3 and -3.
        var h = Vector3.Distance(a, b) / 2;
        var d = r * Diagonal;
        mesh.AddLathe([(0, h + r, 0, 1), (d, h + d, Diagonal, Diagonal), (r, h, 1, 0), (r, -h, 1, 0), (d, -h - d, Diagonal, -Diagonal), (0, -h - r, 0, -1)],
            BetweenPoints(a, b));
    }

    private static void AddCylinder(BoundsMesh mesh, Vector3 a, Vector3 b, float r)
    {
        var h = Vector3.Distance(a, b) / 2;
        // The rim points repeat with an up or down normal and then a sideways one, so the caps and
        // the side do not share normals.
        mesh.AddLathe([(0, h, 0, 1), (r, h, 0, 1), (r, h, 1, 0), (r, -h, 1, 0), (r, -h, 0, -1), (0, -h, 0, -1)],
            BetweenPoints(a, b));
    }

    // Frame with Y along a→b, centred between the points, so lathe's radius along X is the width.
    private static Matrix4x4 BetweenPoints(Vector3 a, Vector3 b)
    {
        var y = b - a;
        // Coincident endpoints fall back to UnitY, which avoids normalizing a zero vector.
        y = y.LengthSquared() > 0 ? Vector3.Normalize(y) : Vector3.UnitY;
        // The helper axis switches to UnitX when y is close to Z, so the cross product never nears
        // zero. For y = (0, 0, 1) it picks UnitX, giving x = (0, 1, 0).
        var x = Vector3.Normalize(Vector3.Cross(y, MathF.Abs(y.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX));
        var z = Vector3.Cross(x, y);
        var center = (a + b) / 2;
        // The rows are the x, y and z axes followed by the centre, so with row vectors a local +Y
        // point lands on the a→b line.
        return new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, center.X, center.Y, center.Z, 1);
    }

    /// <summary>
    /// Used for both triangle and box faces, so degenerate geometry always gets a usable unit
    /// normal.
    /// </summary>
    private static Vector3 UnitOrUp(Vector3 normal) =>
        normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitZ;
}
