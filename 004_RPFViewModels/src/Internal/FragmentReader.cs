/*
 * Turns a fragment resource into model drawables: the main drawable is read first, and its parsed
 * state (skeleton, LOD mesh lists, material list, geometry cache) is then extended by child, cloth
 * and borrowed-wheel meshes before BuildLods finalises it. Child meshes are either merged as they
 * are or kept in bone-local space and placed with the bone's absolute transform. Wheel bones
 * without their own drawable get a copy of another wheel, picked by axle, flipped for side and
 * scaled for height. Extra drawables from the fragment's drawable array follow as separate list
 * entries after the main one. The RDR2 layout uses other offsets and adds only the main drawable
 * and its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using RPFView.Core.Resources;

namespace RPFView.Models.Internal;

/// <summary>
/// <c>fragType</c> reading: the main drawable carries the skeleton and LODs, child drawables
/// attach to the skeleton through their bone tag, and the cloth drawable and the drawable array
/// are added as well.
/// </summary>
internal static class FragmentReader
{
    /// <summary>
    /// Upper bound on the entry count read from the file for the drawable array, so a corrupt count
    /// cannot drive a huge pointer read.
    /// </summary>
    private const int MaxDrawableArray = 256;

    /// <summary>
    /// Returns the main drawable first, then any array drawables; an empty list when the fragment
    /// has neither an LOD drawable nor a cloth drawable.
    /// </summary>
    public static List<ModelDrawable> Read(ParseContext ctx, ulong root, string fallbackName)
    {
        var r = ctx.Reader;
        if (ctx.Rdr2) return ReadRdr2(ctx, root, fallbackName);

        r.GetSpan(root, 304);
        var drawableLodPtr = r.ReadUInt64(root + 48);
        var clothPtr = r.ReadUInt64(root + 248);
        var fragName = DrawableReader.CleanName(ctx.TryReadString(r.ReadUInt64(root + 88), 256)) ??
            fallbackName;
        var result = new List<ModelDrawable>();

        // With no LOD drawable, the cloth drawable serves as the main one and is then not merged a
        // second time below.
        var mainPtr = drawableLodPtr != 0 ? drawableLodPtr : clothPtr;
        if (mainPtr == 0) return result;

        var main = DrawableReader.Read(ctx, mainPtr, DrawableKind.Fragment, fragName, true, null);
        try { AddPhysicsChildren(ctx, root, mainPtr, main); }
        catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn($"Fragment children: {ex.Message}"); }
        if (drawableLodPtr != 0 && clothPtr != 0 && clothPtr != drawableLodPtr)
        {
            try { MergeDrawable(ctx, clothPtr, main, "cloth"); }
            catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn($"Cloth drawable: {ex.Message}"); }
        }

        // Must run after children and cloth are appended to the LOD mesh lists, or their meshes
        // would be missing from the built LODs.
        main.BuildLods();
        result.Add(main.Drawable);

        AddDrawableArray(ctx, root, fragName, main, result);
        return result;
    }

    private static List<ModelDrawable> ReadRdr2(ParseContext ctx, ulong root, string fallbackName)
    {
        var r = ctx.Reader;
        r.GetSpan(root, 160);
        var drawable = r.ReadUInt64(root + 32);
        var fragName = DrawableReader.CleanName(ctx.TryReadString(r.ReadUInt64(root + 64), 256)) ?? fallbackName;
        // The name is read before this check, but a null drawable still yields an empty list.
        if (drawable == 0) return [];

        var parsed = DrawableReader.Read(ctx, drawable, DrawableKind.Fragment, fragName, true, null);
        try { AddRdr2PhysicsChildren(ctx, root, drawable, parsed); }
        catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn($"Fragment children: {ex.Message}"); }
        parsed.BuildLods();

        return [parsed.Drawable];
    }

    /// <summary>
    /// Adds a second drawable's meshes to every LOD level of the main one, sharing its skeleton and
    /// geometry cache; namePrefix is passed on to ReadLods for the merged meshes.
    /// </summary>
    private static void MergeDrawable(ParseContext ctx, ulong pointer, ParsedDrawable main, string namePrefix)
    {
        var header = DrawableHeader.Read(ctx, pointer, DrawableKind.Fragment);
        if (!header.HasGeometry(ctx)) return;
        // Runs before ReadLods so the offset it returns can shift the new meshes' material
        // indexes.
        var (materialOffset, mergedMaterials) = AppendMaterials(ctx, header, main);

        var lods = DrawableReader.ReadLods(ctx, header, main.Skeleton, mergedMaterials, null, main.Geometries, materialOffset, namePrefix);
        for (var level = 0; level < DrawableHeader.LodCount; level++) main.LodMeshes[level].AddRange(lods[level]);
    }

    /// <summary>
    /// Fragment drawables can use their own shader group; their materials are appended
    /// so the mesh material indexes stay valid.
    /// </summary>
    private static (int MaterialOffset, int MaterialCount) AppendMaterials(
        ParseContext ctx, DrawableHeader header, ParsedDrawable main)
    {
        // A missing or shared shader group needs no new materials: the offset is 0 and the count
        // is the main material count.
        if (header.ShaderGroup == 0 || header.ShaderGroup == main.Header.ShaderGroup)
            return (0, main.Drawable.Materials.Count);

        var materials = ShaderGroupReader.ReadMaterials(ctx, header.ShaderGroup);
        // Example: with 5 existing materials and a group of 3 indexed 0..2, the copies get indexes
        // 5, 6 and 7 and the result is (5, 3).
        var offset = main.Drawable.Materials.Count;
        foreach (var material in materials)
        {
            main.Drawable.Materials.Add(new ModelMaterial
            {
                Index = offset + material.Index,
                ShaderHash = material.ShaderHash,
                ShaderName = material.ShaderName,
                DiffuseTexture = material.DiffuseTexture,
                NormalTexture = material.NormalTexture,
                SpecularTexture = material.SpecularTexture,
                TextureParameters = material.TextureParameters,
                RenderBucket = material.RenderBucket,
            });
        }


        return (offset, materials.Count);
    }

    /// <summary>
    /// Reads a standalone drawable that uses the main one as its parent; drawables with no LODs are
    /// dropped, and data errors become a warning tagged with the name.
    /// </summary>
    private static void TryAddExtra(ParseContext ctx, ulong pointer, string name, ParsedDrawable parent, List<ModelDrawable> result)
    {
        try
        {
            var extra = DrawableReader.Read(ctx, pointer, DrawableKind.Fragment, name, true, parent);
            if (extra.Drawable.Lods.Count > 0) result.Add(extra.Drawable);
        }
        catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn($"{name}: {ex.Message}"); }
    }

    /// <summary>
    /// Fragment-level drawable array; each entry is added as its own drawable, not merged into the
    /// main one.
    /// </summary>
    private static void AddDrawableArray(ParseContext ctx, ulong root, string name, ParsedDrawable main, List<ModelDrawable> result)
    {
        var r = ctx.Reader;
        try
        {
            var drawablePtr = r.ReadUInt64(root + 56);
            var namePtr = r.ReadUInt64(root + 64);
            var count = (int)Math.Min(r.ReadUInt32(root + 72), MaxDrawableArray);
            if (drawablePtr == 0 || count == 0) return;

            var drawables = r.ReadUInt64Array(drawablePtr, count);
            // Names are optional: when the name table is absent or its count*8 bytes fail IsValid,
            // every entry falls back to a generated name.
            var names = namePtr != 0 && r.IsValid(namePtr, count * 8) ? r.ReadUInt64Array(namePtr, count) : [];

            for (var i = 0; i < count; i++)
            {
                // Null slots and the pointer already read as the main drawable are skipped.
                if (drawables[i] == 0 || drawables[i] == main.Header.Pointer) continue;
                var extraName = i < names.Length ? DrawableReader.CleanName(ctx.TryReadString(names[i], 256)) : null;
                // Example: entry 2 of fragment "door" with no readable name becomes "door_2".
                extraName ??= $"{name}_{i}";
                TryAddExtra(ctx, drawables[i], extraName, main, result);
            }
        }
        catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn($"Fragment drawable array: {ex.Message}"); }
    }

    /// <summary>
    /// Child items attach through the fragment's physics item array.
    /// </summary>
    private static void AddPhysicsChildren(ParseContext ctx, ulong root, ulong primaryPtr, ParsedDrawable main)
    {
        var r = ctx.Reader;
        // Chain: fragment root to type child, then to archetype, then to the item pointer array
        // and its byte-sized count, so at most 255 items.
        var typeChildPtr = r.ReadUInt64(root + 240);
        if (typeChildPtr == 0) return;

        var archetype = r.ReadUInt64(typeChildPtr + 16);
        if (archetype == 0) return;
        var items = r.ReadUInt64(archetype + 208);
        var count = (int)r.ReadByte(archetype + 285);
        if (items == 0 || count == 0) return;

        var itemPtrs = r.ReadUInt64Array(items, count);
        var entries = new List<(int Index, ushort Tag, ulong Drawable)>(count);
        for (var i = 0; i < count; i++)
        {
            if (itemPtrs[i] == 0) continue;
            // Keeps the array index i so unresolved bones and warnings can still be named; each
            // item supplies a bone tag and a drawable pointer.
            entries.Add((i, r.ReadUInt16(itemPtrs[i] + 18), r.ReadUInt64(itemPtrs[i] + 160)));
        }

        PlaceChildren(ctx, primaryPtr, main, entries);
    }

    /// <summary>
    /// RDR2 child items live on the physics LOD: an item array, an item index array and a drawable array.
    /// </summary>
    private static void AddRdr2PhysicsChildren(ParseContext ctx, ulong root, ulong primaryPtr, ParsedDrawable main)
    {
        var r = ctx.Reader;
        // Chain: fragment root to LOD group to its LOD at +16, which holds the item array plus
        // parallel per-child arrays of item indexes and drawable pointers.
        var lodGroup = r.ReadUInt64(root + 144);
        if (lodGroup == 0) return;
        var lod1 = r.ReadUInt64(lodGroup + 16);
        if (lod1 == 0) return;

        var items = r.ReadUInt64(lod1 + 200);
        var indexes = r.ReadUInt64(lod1 + 272);
        var tags = r.ReadUInt64(lod1 + 280);
        var itemCount = (int)r.ReadByte(lod1 + 320);
        var count = (int)r.ReadByte(lod1 + 326);
        if (items == 0 || indexes == 0 || tags == 0 || itemCount == 0 || count == 0) return;

        var itemPtrs = r.ReadUInt64Array(items, itemCount);
        var boneIndexes = r.ReadUInt16Array(indexes, count);
        var tagPtrs = r.ReadUInt64Array(tags, count);

        var entries = new List<(int Index, ushort Tag, ulong Drawable)>(count);
        for (var i = 0; i < count; i++)
        {
            // Each child picks its item through the index array; out-of-range indexes and null
            // items are skipped rather than failing the whole set.
            if (boneIndexes[i] >= itemPtrs.Length || itemPtrs[boneIndexes[i]] == 0) continue;
            var tag = r.ReadUInt16(itemPtrs[boneIndexes[i]] + 14);
            // Alternate wheel variants (wheel*_fast / wheel*_mod) must not shadow the base wheel.
            if (main.Skeleton.TagToIndex.TryGetValue(tag, out var bone) && IsAlternateWheelBone(main.Skeleton.Bones[bone].Name))
                continue;
            // The drawable pointer comes from the array read at +280, at the same position i as
            // the index entry.
            entries.Add((i, tag, tagPtrs[i]));
        }

        PlaceChildren(ctx, primaryPtr, main, entries);
    }

    /// <summary>
    /// Examples: "wheel_lf_fast" and "WHEEL_RR_MOD" match; "wheel_lf" does not.
    /// </summary>
    internal static bool IsAlternateWheelBone(string boneName)
    {
        return boneName.StartsWith("wheel", StringComparison.OrdinalIgnoreCase) &&
               (boneName.EndsWith("_fast", StringComparison.OrdinalIgnoreCase) ||
                boneName.EndsWith("_mod", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shared placement step for both layouts: reads every child, places those with local meshes at
    /// their bones, then fills remaining wheel bones with copies.
    /// </summary>
    private static void PlaceChildren(ParseContext ctx, ulong primaryPtr, ParsedDrawable main,
        List<(int Index, ushort Tag, ulong Drawable)> entries)
    {
        var skeleton = main.Skeleton;
        var children = new List<Child>(entries.Count);
        // Seeded with the main drawable's pointer so a child pointing back at it is not added
        // twice; a repeated child pointer likewise yields a child with no meshes.
        var seenDrawables = new HashSet<ulong> { primaryPtr };

        foreach (var (index, tag, drawablePtr) in entries)
        {
            // A failing child is warned about and left out; the rest are still placed.
            try { children.Add(ReadChild(ctx, tag, drawablePtr, index, main, seenDrawables)); }
            catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn($"Fragment child {index}: {ex.Message}"); }
        }

        // Wheel children without their own geometry reuse the model of a wheel from another axle or side.
        foreach (var child in children.Where(c => c.LocalLods != null))
        {
            // Children with local meshes always have a bone index above 0, so this lookup is in
            // range.
            var placement = skeleton.Absolute[child.Bone];
            AppendPlaced(main, child.LocalLods!, placement, child.BoneName);
        }

        var wheelSources = children.Where(c => c.LocalLods != null && IsWheel(c.BoneName)).ToList();
        if (wheelSources.Count == 0) return;
        // Bones that already carry a wheel are marked used, so each wheel bone receives at most
        // one model and borrowers never stack on the same bone.
        var used = new HashSet<int>(wheelSources.Select(s => s.Bone));
        foreach (var child in children.Where(c => c.LocalLods == null && IsWheel(c.BoneName)))
        {
            if (!used.Add(child.Bone)) continue;
            // Example: a target "wheel_rr" has axle key "r"; with only "wheel_lf" as a source (key
            // "f"), the rear lookup fails and the front wheel at index 0 is used.
            var source = wheelSources[SelectWheelSource(wheelSources.Select(s => s.BoneName).ToList(), child.BoneName)];
            // The borrowed wheel is turned for the other side and scaled to the target bone's height.
            var placement = WheelPlacement(skeleton, source, child);
            AppendPlaced(main, source.LocalLods!, placement, child.BoneName);
        }
    }

    private static Child ReadChild(ParseContext ctx, ushort tag, ulong drawablePtr, int index,
        ParsedDrawable main, HashSet<ulong> seenDrawables)
    {
        var skeleton = main.Skeleton;
        // Unknown tags map to -1 and take the name "child{index}", so the child can neither be
        // placed nor count as a wheel.
        if (!skeleton.TagToIndex.TryGetValue(tag, out var boneIndex)) boneIndex = -1;
        var boneName = boneIndex >= 0 ? skeleton.Bones[boneIndex].Name : $"child{index}";
        var child = new Child { Bone = boneIndex, BoneName = boneName };

        // A null or already seen drawable returns a bare child; if it sits on a wheel bone it
        // later borrows another wheel.
        if (drawablePtr == 0 || !seenDrawables.Add(drawablePtr)) return child;

        var header = DrawableHeader.Read(ctx, drawablePtr, DrawableKind.Fragment);
        if (!header.HasGeometry(ctx)) return child;

        var (materialOffset, mergedMaterials) = AppendMaterials(ctx, header, main);
        // Children on a real non-root bone keep their meshes in local space on the child, so
        // PlaceChildren can apply the bone transform once.
        if (boneIndex > 0)
        {
            child.LocalLods = DrawableReader.ReadLods(ctx, header, skeleton, mergedMaterials, Matrix4x4.Identity,
                main.Geometries, materialOffset, null);
        }
        else
        {
            // Children on the root bone or without a bone are merged into the main drawable as they are.
            var lods = DrawableReader.ReadLods(ctx, header, skeleton, mergedMaterials, null,
                main.Geometries, materialOffset, null);
            for (var level = 0; level < DrawableHeader.LodCount; level++) main.LodMeshes[level].AddRange(lods[level]);
        }
        return child;
    }

    /// <summary>
    /// Copies every mesh of every LOD level through the placement matrix; names become bone plus
    /// mesh name, e.g. "wheel_lf_tyre".
    /// </summary>
    private static void AppendPlaced(ParsedDrawable main, List<ModelMesh>[] localLods, Matrix4x4 placement, string boneName)
    {
        for (var level = 0; level < DrawableHeader.LodCount; level++)
        {
            foreach (var mesh in localLods[level])
                main.LodMeshes[level].Add(DrawableReader.TransformMesh(mesh, placement, $"{boneName}_{mesh.Name}"));
        }
    }

    /// <summary>
    /// Placement of a wheel borrowed from another bone, using the tyre radius of the source's
    /// first non-empty LOD level.
    /// </summary>
    private static Matrix4x4 WheelPlacement(SkeletonInfo skeleton, Child source, Child target)
    {
        // Falls back to the first non-empty level when LOD 0 is empty; if all are empty the radius
        // is 0 and no scaling is applied.
        return WheelPlacement(skeleton.Absolute[source.Bone].Translation,
            skeleton.Absolute[target.Bone], WheelRadius(source.LocalLods![0].Count > 0
                ? source.LocalLods[0] : source.LocalLods.FirstOrDefault(l => l.Count > 0)));
    }

    /// <summary>
    /// Placement of a wheel model on the target bone: turned half a turn about Z when the sides differ,
    /// and scaled so its tyre reaches the ground height implied by the source bone and radius.
    /// </summary>
    internal static Matrix4x4 WheelPlacement(Vector3 src, Matrix4x4 dst, float radius)
    {
        // A wheel taken from the opposite side is turned half a turn about Z.
        var transform = Matrix4x4.Identity;
        // Both X positions must be off the centre line by more than 0.001, so a wheel on the
        // centre line is never flipped.
        if (MathF.Abs(src.X) > 0.001f && MathF.Abs(dst.Translation.X) > 0.001f &&
            MathF.Sign(src.X) != MathF.Sign(dst.Translation.X))
            transform = Matrix4x4.CreateRotationZ(MathF.PI);

        if (radius > 0.001f)
        {
            // The tyre bottom of the source wheel serves as the ground.
            var groundHeight = src.Z - radius;
            // Example: source Z 0.4 and radius 0.35 give ground 0.05; a target at Z 0.47 gives
            // (0.47-0.05)/0.35 = 1.2, inside (0.5, 2.5) and more than 0.02 from 1, so it is
            // applied.
            var scale = (dst.Translation.Z - groundHeight) / radius;
            if (float.IsFinite(scale) && scale > 0.5f && scale < 2.5f && MathF.Abs(scale - 1) > 0.02f)
                transform = Matrix4x4.CreateScale(scale) * transform;
        }

        // Scale and flip act in the wheel's local space before the target bone's absolute
        // transform moves it into place.
        return transform * dst;
    }

    /// <summary>Tyre radius of a LOD level: the largest vertex distance from the wheel's X axis.</summary>
    internal static float WheelRadius(List<ModelMesh> meshes)
    {
        // A null level (no non-empty LOD found) gives radius 0, which WheelPlacement treats as no
        // scaling.
        if (meshes == null) return 0;
        var maxRadiusSquared = 0f;
        foreach (var mesh in meshes)
            foreach (var position in mesh.Positions)
            {
                // Distance from the X axis ignores X, the axle direction; e.g. a vertex at Y 0.3,
                // Z 0.4 gives radius 0.5, and non-finite values are skipped.
                var radiusSquared = position.Y * position.Y + position.Z * position.Z;
                if (radiusSquared > maxRadiusSquared && float.IsFinite(radiusSquared)) maxRadiusSquared = radiusSquared;
            }

        return MathF.Sqrt(maxRadiusSquared);
    }

    /// <summary>
    /// Picks the source wheel for a target bone: the same axle first, then the rear or front axle,
    /// otherwise the first source.
    /// </summary>
    internal static int SelectWheelSource(IReadOnlyList<string> sourceBones, string targetBone)
    {
        // Returns the first source whose axle key equals the given key, or -1.
        static int IndexOfAxle(IReadOnlyList<string> bones, string axle)
        {
            for (var i = 0; i < bones.Count; i++)
                if (AxleKey(bones[i]) == axle) return i;
            return -1;
        }

        var targetAxle = AxleKey(targetBone);
        var found = IndexOfAxle(sourceBones, targetAxle);
        if (found >= 0) return found;

        // Mid and rear axles try the rear key, then the front; a front axle tries front, then
        // rear; any other key goes straight to the first source.
        var mirror = targetAxle.StartsWith('m') || targetAxle.StartsWith('r') ? ("r", "f")
            : targetAxle.StartsWith('f') ? ("f", "r") : ((string, string)?)null;
        if (mirror is { } m)
        {
            found = IndexOfAxle(sourceBones, m.Item1);
            if (found < 0) found = IndexOfAxle(sourceBones, m.Item2);
            if (found >= 0) return found;
        }

        return 0;
    }

    internal static bool IsWheel(string boneName) =>
        boneName.StartsWith("wheel_", StringComparison.OrdinalIgnoreCase);

    /// <summary>Axle key of a wheel bone: the lower-cased name after its first seven characters.</summary>
    private static string AxleKey(string boneName)
    {
        // Names of seven characters or fewer are lower-cased whole; for "wheel_lm1" the key is
        // "m1", and for "wheel_lf" it is "f".
        if (boneName.Length <= 7) return boneName.ToLowerInvariant();
        return boneName[7..].ToLowerInvariant();
    }

    /// <summary>
    /// Per-child state shared by ReadChild and PlaceChildren.
    /// </summary>
    private sealed class Child
    {
        /// <summary>
        /// Skeleton bone index, or -1 when the tag did not resolve.
        /// </summary>
        public required int Bone { get; init; }
        public required string BoneName { get; init; }
        /// <summary>
        /// Bone-local meshes per LOD level; null when the child had no new geometry or was merged
        /// directly into the main drawable.
        /// </summary>
        public List<ModelMesh>[]? LocalLods { get; set; }
    }
}
