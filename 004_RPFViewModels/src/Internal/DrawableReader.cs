/*
 * Parses a drawable resource from the loaded resource image into a ModelDrawable: its header,
 * materials and embedded textures from the shader group, its skeleton, and then the meshes of each
 * LOD. Control runs Read, then ReadLods, ReadModel, ReadGeometry and BuildMesh. At each level a
 * data error is passed to ctx.Warn and skips only the part that failed, so the rest of the
 * drawable still loads. One HashSet of per-LOD geometry keys is filled during the walk so a
 * geometry is emitted at most once per LOD. Field offsets depend on the ctx.Rdr2 and ctx.Gen9
 * flags. TransformMesh and CleanName are standalone helpers.
 */
#nullable disable
using System.Numerics;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.Models.Internal;

/// <summary>Parses a drawable into the public model object.</summary>
internal static class DrawableReader
{
    /// <summary>
    /// Parses the drawable at <paramref name="pointer"/>. <paramref name="parent"/> is the drawable that
    /// references it as a child: a child with no shader group of its own shares the parent's materials, and a
    /// child with no skeleton of its own (or the parent's one) shares the parent's skeleton.
    /// </summary>
    public static ParsedDrawable Read(
        ParseContext ctx,
        ulong pointer,
        DrawableKind kind,
        string fallbackName,
        bool preferFallbackName = false,
        ParsedDrawable parent = null)
    {
        // The header is read first because every pointer used below (shader group, skeleton, LOD
        // lists) comes from it.
        DrawableHeader header = DrawableHeader.Read(ctx, pointer, kind);

        List<ModelMaterial> materials = [];
        TextureDictionary embedded = null;
        // With no shader group of its own, a child gets a new list holding the parent's material
        // references. Adding to this drawable's Materials therefore leaves the parent's list
        // untouched, while the embedded texture dictionary is shared as is.
        if (header.ShaderGroup == 0 && parent != null)
        {
            materials = [.. parent.Drawable.Materials];
            embedded = parent.Drawable.EmbeddedTextures;
        }
        else if (header.ShaderGroup != 0)
        {
            // A shader group that fails to parse leaves materials empty, but embedded textures are
            // still tried. With zero materials, every mesh's material index later becomes -1,
            // because ReadModel accepts only indices below materialCount.
            try
            {
                materials = ShaderGroupReader.ReadMaterials(ctx, header.ShaderGroup);
            }
            catch (Exception e) when (ParseContext.IsDataError(e))
            {
                ctx.Warn("Shader group: " + e.Message);
            }

            embedded = ShaderGroupReader.TryReadEmbeddedTextures(ctx, header.ShaderGroup);
        }

        SkeletonInfo skeleton = SkeletonInfo.Empty;
        // A child whose skeleton pointer is zero, or the same as the parent's, reuses the parent's
        // parsed skeleton instead of reading it again.
        if (parent is not null && (header.Skeleton == 0 || header.Skeleton == parent.Header.Skeleton))
        {
            skeleton = parent.Skeleton;
        }
        else if (header.Skeleton != 0)
        {
            // A skeleton that fails to parse is reported, and the drawable continues with
            // SkeletonInfo.Empty.
            try
            {
                skeleton = SkeletonReader.Read(ctx, header.Skeleton);
            }
            catch (Exception e) when (ParseContext.IsDataError(e))
            {
                ctx.Warn("Skeleton: " + e.Message);
            }
        }

        // The ?? binds tighter than ?:, so without preferFallbackName the cleaned header name is
        // used, and fallbackName only when CleanName returns null.
        var drawable = new ModelDrawable
        {
            Name = preferFallbackName ? fallbackName : CleanName(header.Name) ?? fallbackName,
            EmbeddedTextures = embedded,
            BoundsMin = header.Min,
            BoundsMax = header.Max,
            BoundingCenter = header.Center,
            BoundingRadius = header.Radius,
        };
        drawable.Materials.AddRange(materials);
        drawable.Bones.AddRange(skeleton.Bones);

        HashSet<ulong> geometries = [];
        // No override transform and no material offset here: each unskinned model is posed by its
        // own skeleton's bone, and material indices are bounded by this drawable's material count.
        List<ModelMesh>[] lods = ReadLods(ctx, header, skeleton, materials.Count, null, geometries);
        var parsed = new ParsedDrawable { Drawable = drawable, Header = header, Skeleton = skeleton, LodMeshes = lods };
        parsed.Geometries.UnionWith(geometries);
        // BuildLods runs last, after LodMeshes, Drawable and Geometries are all set.
        parsed.BuildLods();
        return parsed;
    }

    /// <summary>
    /// The key of a geometry within one LOD: the LOD index in the upper 32 bits and the low 32 bits of the
    /// geometry pointer below, so the same geometry is still kept when it appears in another LOD.
    /// </summary>
    public static ulong GeometryKey(int lod, ulong geometryPointer)
        => ((ulong)lod << 32) | (geometryPointer & 0xFFFFFFFFUL);

    /// <summary>
    /// For each LOD, reads the array of model pointers, skips repeats within that LOD and appends
    /// each model's meshes to that LOD's list. The geometries set is shared across all LODs and
    /// across callers' calls, keyed per LOD by GeometryKey. A missing or broken LOD list yields an
    /// empty list at that index.
    /// </summary>
    public static List<ModelMesh>[] ReadLods(
        ParseContext ctx,
        DrawableHeader header,
        SkeletonInfo skeleton,
        int materialCount,
        Matrix4x4? overrideTransform,
        HashSet<ulong> geometries,
        int materialOffset = 0,
        string namePrefix = null)
    {
        List<ModelMesh>[] lods =
        [
            [],
            [],
            [],
            [],
        ];
        HashSet<ulong> seenModels = [];

        for (int lod = 0; lod < DrawableHeader.LodCount; lod++)
        {
            lods[lod] = [];
            // Cleared per LOD, so a model pointer shared by two LODs is still read into each of
            // them.
            seenModels.Clear();
            ulong listPointer = header.LodLists[lod];
            if (listPointer == 0)
            {
                continue;
            }
            ulong[] modelPointers;
            try
            {
                (ulong dataPointer, ushort dataCount, ushort dataCapacity) = ctx.Reader.ReadArrayHeader(listPointer);
                // A zero count falls back to the capacity. For example, count 0 with capacity 3
                // reads three pointers, and any zero entries among them are skipped below.
                int count = dataCount != 0 ? dataCount : dataCapacity;
                modelPointers = count == 0 || dataPointer == 0
                    ? []
                    : ctx.Reader.ReadUInt64Array(dataPointer, count);
            }
            catch (Exception e) when (ParseContext.IsDataError(e))
            {
                // A broken list header loses only this LOD; the loop moves on to the next one.
                ctx.Warn($"{DrawableHeader.LodNames[lod]} model list: " + e.Message);
                continue;
            }

            for (int m = 0; m < modelPointers.Length; m++)
            {
                if (modelPointers[m] == 0 || !seenModels.Add(modelPointers[m]))
                {
                    continue;
                }

                try
                {
                    // m is the slot in the pointer array, so generated names keep the slot number
                    // even when earlier slots were skipped.
                    ReadModel(ctx, modelPointers[m], m, lod, skeleton, materialCount, overrideTransform, geometries, materialOffset, namePrefix, lods[lod]);
                }
                catch (Exception e) when (ParseContext.IsDataError(e))
                {
                    ctx.Warn($"{DrawableHeader.LodNames[lod]} model {m}: " + e.Message);
                }
            }
        }
        return lods;
    }

    /// <summary>
    /// Reads the model record at mp: the geometry pointer array at +8, its 16-bit count at +16, the
    /// index-to-material table at +32, and the skeleton binding word at +48 for RDR2 or +40
    /// otherwise.
    /// </summary>
    private static void ReadModel(
        ParseContext ctx,
        ulong mp,
        int modelIndex,
        int lod,
        SkeletonInfo skeleton,
        int materialCount,
        Matrix4x4? overrideTransform,
        HashSet<ulong> geometries,
        int materialOffset,
        string namePrefix,
        List<ModelMesh> output)
    {
        RPFView.Core.Resources.ResourceReader reader = ctx.Reader;
        ulong geometryPointer = reader.ReadUInt64(mp + 8);
        int geometryCount = reader.ReadUInt16(mp + 16);
        ulong indexPointer = reader.ReadUInt64(mp + 32);
        uint skeletonBinding = reader.ReadUInt32(mp + (ulong)(ctx.Rdr2 ? 48 : 40));
        // Bits 8–15 nonzero mark the model as skinned, and the top byte is the bone index. For
        // example, 0x05000100 is skinned with bone 5, while 0x03000000 is rigid under bone 3.
        bool hasSkin = ((skeletonBinding >> 8) & 0xFF) != 0;
        int boneIndex = (int)(skeletonBinding >> 24);
        if (geometryCount == 0 || geometryPointer == 0)
        {
            return;
        }

        ulong[] geometryPointers = reader.ReadUInt64Array(geometryPointer, geometryCount);
        // The material table is used only when all geometryCount 16-bit entries are readable;
        // otherwise it is empty and every geometry gets material -1.
        ushort[] indexToMaterial = indexPointer != 0 && reader.IsValid(indexPointer, geometryCount * 2)
            ? reader.ReadUInt16Array(indexPointer, geometryCount)
            : [];

        // A model without skinning is rigidly weighted to the bone it is stored under, so its vertices must
        // be posed by that bone's bind transform; without it the part would sit at the origin.
        Matrix4x4? transform = default;
        string prefix = namePrefix;
        if (!hasSkin)
        {
            // A caller's override transform takes precedence over the bone's, and in that case no
            // bone name is used as the prefix.
            if (overrideTransform.HasValue)
            {
                transform = overrideTransform;
            }
            else if (boneIndex < skeleton.Count)
            {
                // A bone index beyond the skeleton leaves the transform unset, so the vertices
                // stay as stored.
                transform = skeleton.Absolute[boneIndex];
                // The root bone (index 0) never renames meshes, and a caller-supplied prefix
                // always wins over the bone name.
                if (boneIndex > 0 && prefix == null)
                {
                    prefix = skeleton.Bones[boneIndex].Name;
                }
            }
        }

        // An identity transform is dropped so BuildMesh skips the per-vertex multiply.
        if (transform.HasValue && transform.Value.IsIdentity)
        {
            transform = null;
        }

        for (int g = 0; g < geometryCount; g++)
        {
            // Only the low 32 bits of the pointer enter the key. For example, LOD 2 with pointer
            // 0x512345678 gives key 0x212345678. The key is added before reading, so a geometry
            // that yields no mesh is not retried.
            if (geometryPointers[g] == 0 || !geometries.Add(GeometryKey(lod, geometryPointers[g])))
            {
                continue;
            }

            int mat = g < indexToMaterial.Length ? indexToMaterial[g] : -1;
            // Entries outside 0..materialCount-1 become -1, and valid ones are shifted by
            // materialOffset. For example, with 4 materials and offset 10, entry 2 becomes 12 and
            // entry 7 becomes -1.
            int material = mat >= 0 && mat < materialCount ? mat + materialOffset : -1;
            // Model 3, geometry 1 is named "model3_geometry1" with no prefix, or "door_geometry1"
            // with prefix "door".
            string name = prefix == null ? $"model{modelIndex}_geometry{g}" : $"{prefix}_geometry{g}";
            try
            {
                ModelMesh mesh = ReadGeometry(ctx, geometryPointers[g], name, material, hasSkin, transform);
                // A null result means the geometry had no buffers or no valid triangles; it is
                // skipped without a warning.
                if (mesh != null)
                {
                    output.Add(mesh);
                }
            }
            catch (Exception e) when (ParseContext.IsDataError(e))
            {
                ctx.Warn(name + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// Locates the vertex buffer and index buffer records through offsets that depend on the
    /// format, fills in count, stride and data pointer, builds the vertex layout, and hands
    /// everything to BuildMesh. It returns null when there is nothing to draw.
    /// </summary>
    private static ModelMesh ReadGeometry(
        ParseContext ctx,
        ulong gp,
        string name,
        int material,
        bool skinned,
        Matrix4x4? transform)
    {
        RPFView.Core.Resources.ResourceReader reader = ctx.Reader;
        ulong vertexDataPtr = reader.ReadUInt64(gp + (ulong)(ctx.Rdr2 ? 8 : 24));
        ulong indexInfoPtr = reader.ReadUInt64(gp + (ulong)(ctx.Rdr2 ? 16 : 56));
        if (vertexDataPtr == 0 || indexInfoPtr == 0)
        {
            return null;
        }

        ushort stride;
        ulong vertexBytesPtr, declPointer, indexElements;
        long vertexCount;
        // Gen9 records place count, stride and pointers differently. Indices are read as 16-bit
        // below, so any index size other than 0 or 2 is rejected.
        if (ctx.Gen9)
        {
            vertexCount = reader.ReadUInt32(vertexDataPtr + 8);
            stride = reader.ReadUInt16(vertexDataPtr + 12);
            vertexBytesPtr = reader.ReadUInt64(vertexDataPtr + 24);
            declPointer = reader.ReadUInt64(vertexDataPtr + 56);
            indexElements = reader.ReadUInt64(indexInfoPtr + 24);
            int indexSize = reader.ReadUInt16(indexInfoPtr + 12);
            if (indexSize != 0 && indexSize != 2)
            {
                throw new ResourceFormatException(
                    $"Unsupported index size {indexSize}.");
            }
        }
        else
        {
            // In the older layout, if the first vertex data pointer is zero, the second one at +32
            // is used.
            stride = reader.ReadUInt16(vertexDataPtr + 8);
            vertexBytesPtr = reader.ReadUInt64(vertexDataPtr + 16);
            vertexCount = reader.ReadUInt32(vertexDataPtr + 24);
            if (vertexBytesPtr == 0)
            {
                vertexBytesPtr = reader.ReadUInt64(vertexDataPtr + 32);
            }

            declPointer = reader.ReadUInt64(vertexDataPtr + 48);
            indexElements = reader.ReadUInt64(indexInfoPtr + 16);
        }

        // Outside RDR2, the geometry record also holds a vertex pointer, a 16-bit vertex count and
        // a stride. These are used only where the buffer's own fields are zero.
        if (!ctx.Rdr2)
        {
            if (vertexBytesPtr == 0)
            {
                vertexBytesPtr = reader.ReadUInt64(gp + 120);
            }

            if (vertexCount == 0)
            {
                vertexCount = reader.ReadUInt16(gp + 96);
            }

            if (stride == 0)
            {
                stride = reader.ReadUInt16(gp + 112);
            }
        }

        if (vertexCount == 0 || vertexBytesPtr == 0 || declPointer == 0)
        {
            return null;
        }

        VertexLayout layout;
        string layoutDescription;
        if (ctx.Rdr2)
        {
            layout = VertexLayout.CreateRdr2(reader.GetSpan(declPointer, VertexLayout.Gen9DeclarationSize), checked((int)vertexCount));
            layoutDescription = $"RDR2 declaration, stride {stride}";
        }
        else if (ctx.Gen9)
        {
            layout = VertexLayout.CreateGen9(reader.GetSpan(declPointer, VertexLayout.Gen9DeclarationSize));
            layoutDescription = $"gen9 declaration, stride {stride}";
        }
        else
        {
            // The older declaration holds a flags word, its own stride and a 64-bit type mask. Its
            // stride is used only when no earlier source supplied one.
            uint flags = reader.ReadUInt32(declPointer);
            ushort declStride = reader.ReadUInt16(declPointer + 4);
            ulong types = reader.ReadUInt64(declPointer + 8);
            layout = VertexLayout.Create(flags, types);
            if (stride == 0)
            {
                stride = declStride;
            }

            layoutDescription = $"flags 0x{flags:X}, types 0x{types:X16}, stride {stride}";
        }

        // A layout without positions, with zero stride, or whose elements overflow the stride is
        // thrown as a format error. ReadModel then reports it under the geometry's name.
        if (!layout.Has(VertexSemantic.Position) || stride == 0 || !layout.FitsIn(stride))
        {
            throw new ResourceFormatException(
                "Unsupported vertex declaration (" + layoutDescription + ").");
        }
        // The checked cast throws for a count that does not fit an int instead of wrapping it.
        int vcount = checked((int)vertexCount);
        // vertexBytesPtr points at the vertex bytes; the indices are read
        // from indexElements. The checked multiply turns an overflowing size into an exception.
        ReadOnlySpan<byte> vertexBytes = reader.GetSpan(vertexBytesPtr, checked(vcount * stride));

        int indexCount = checked((int)reader.ReadUInt32(indexInfoPtr + 8));
        // Trims to whole triangles, so 1000 indices become 999.
        indexCount -= indexCount % 3;
        if (indexCount == 0 || indexElements == 0)
        {
            return null;
        }

        ushort[] rawIndices = reader.ReadUInt16Array(indexElements, indexCount);
        return BuildMesh(ctx, name, layout, vertexBytes, vcount, stride, rawIndices, material, skinned, transform);
    }

    internal static ModelMesh BuildMesh(
        ParseContext ctx,
        string name,
        VertexLayout layout,
        ReadOnlySpan<byte> vertexBytes,
        int vcount,
        int stride,
        ushort[] rawIndices,
        int material,
        bool skinned,
        Matrix4x4? transform)
    {
        // Trimmed again here so that callers building meshes directly also get whole triangles
        // only.
        int triCount = rawIndices.Length - (rawIndices.Length % 3);
        int[] indices = new int[triCount];
        int kept = 0;
        int dropped = 0;
        for (int t = 0; t < triCount; t += 3)
        {
            int a = rawIndices[t], b = rawIndices[t + 1], c = rawIndices[t + 2];
            // A triangle with any index at or above vcount is dropped whole, and kept triangles
            // are compacted forward. For example, with 100 vertices, triangle (4, 99, 100) is
            // dropped.
            if (a >= vcount || b >= vcount || c >= vcount)
            {
                dropped++;
                continue;
            }

            indices[kept++] = a;
            indices[kept++] = b;
            indices[kept++] = c;
        }

        if (dropped > 0)
        {
            ctx.Warn($"{name}: dropped {dropped} triangles referencing vertices beyond {vcount}.");
            // The resize is needed only after drops; otherwise kept already equals the array
            // length.
            Array.Resize(ref indices, kept);
        }

        // If no triangle survives, null is returned and the caller skips this geometry.
        if (kept == 0)
        {
            return null;
        }

        // Positions cover every vertex, including unreferenced ones, so the kept indices stay
        // valid against the arrays.
        Vector3[] positions = new Vector3[vcount];
        VertexComponent positionType = layout.TypeOf(VertexSemantic.Position);
        for (int v = 0; v < vcount; v++)
        {
            VertexLayout.TryReadVector3(layout.Element(vertexBytes, v, VertexSemantic.Position, stride), positionType, out positions[v]);
        }

        Vector3[] normals = null;
        if (layout.Has(VertexSemantic.Normal))
        {
            VertexComponent normalType = layout.TypeOf(VertexSemantic.Normal);
            normals = new Vector3[vcount];
            for (int v = 0; v < vcount; v++)
            {
                // One unreadable vertex discards the whole normal array rather than leaving it
                // partly filled; UVs and colours follow the same rule.
                if (!VertexLayout.TryReadNormal(layout.Element(vertexBytes, v, VertexSemantic.Normal, stride), normalType, out normals[v]))
                {
                    normals = null;
                    break;
                }
            }
        }

        Vector2[] uvs = null;
        if (layout.Has(VertexSemantic.TexCoord0))
        {
            VertexComponent uvType = layout.TypeOf(VertexSemantic.TexCoord0);
            uvs = new Vector2[vcount];
            for (int v = 0; v < vcount; v++)
            {
                if (!VertexLayout.TryReadTexCoord(layout.Element(vertexBytes, v, VertexSemantic.TexCoord0, stride), uvType, out uvs[v]))
                {
                    uvs = null;
                    break;
                }
            }
        }

        uint[] colours = null;
        if (layout.Has(VertexSemantic.Colour0))
        {
            VertexComponent colourType = layout.TypeOf(VertexSemantic.Colour0);
            colours = new uint[vcount];
            for (int v = 0; v < vcount; v++)
            {
                if (!VertexLayout.TryReadColour(layout.Element(vertexBytes, v, VertexSemantic.Colour0, stride), colourType, out colours[v]))
                {
                    colours = null;
                    break;
                }
            }
        }

        // Only rigid meshes reach here with a transform. Skinned meshes keep their stored
        // positions.
        if (transform.HasValue)
        {
            Matrix4x4 m = transform.Value;
            for (int v = 0; v < vcount; v++)
            {
                positions[v] = Vector3.Transform(positions[v], m);
            }

            if (normals != null)
            {
                for (int v = 0; v < vcount; v++)
                {
                    // TransformNormal ignores translation. The result is renormalised because
                    // scale in the matrix changes its length, and near-zero vectors are left as
                    // they are to avoid dividing by almost nothing.
                    Vector3 n = Vector3.TransformNormal(normals[v], m);
                    float len = n.Length();
                    normals[v] = len > 1e-12f ? n / len : n;
                }
            }
        }

        return new ModelMesh
        {
            Name = name,
            Positions = positions,
            Normals = normals,
            TexCoords = uvs,
            Colors = colours,
            Indices = indices,
            MaterialIndex = material,
            IsSkinned = skinned,
        };
    }

    /// <summary>A copy of the mesh with <paramref name="m"/> applied (used for fragment children).</summary>
    public static ModelMesh TransformMesh(ModelMesh mesh, Matrix4x4 m, string name)
    {
        // New position and normal arrays are built, so the source mesh is unchanged. Texture
        // coordinates and colours are shared as the same array references.
        Vector3[] positions = new Vector3[mesh.Positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            positions[i] = Vector3.Transform(mesh.Positions[i], m);
        }

        Vector3[] normals = null;
        Vector3[] srcNormals = mesh.Normals;
        if (srcNormals != null)
        {
            normals = new Vector3[srcNormals.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                Vector3 n = Vector3.TransformNormal(srcNormals[i], m);
                float len = n.Length();
                normals[i] = len > 1e-12f ? n / len : n;
            }
        }

        // The index array is shared unless the matrix mirrors, in which case it is cloned first so
        // the source mesh keeps its own winding.
        int[] indices = mesh.Indices;
        if (m.GetDeterminant() < 0)
        {
            // A mirroring operation inverts the winding order; flip the triangles to keep the faces visible.
            indices = (int[])indices.Clone();
            // The t + 2 bound skips any trailing partial triangle.
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                (indices[t + 1], indices[t + 2]) = (indices[t + 2], indices[t + 1]);
            }
        }

        return new ModelMesh
        {
            Name = name,
            Positions = positions,
            Normals = normals,
            TexCoords = mesh.TexCoords,
            Colors = mesh.Colors,
            Indices = indices,
            MaterialIndex = mesh.MaterialIndex,
            IsSkinned = mesh.IsSkinned,
        };
    }

    /// <summary>A display-safe name: drops a ".#" suffix and any path that engine exports sometimes embed.</summary>
    public static string CleanName(string name)
    {
        // A null or blank name returns null, which lets Read fall back to its default name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        name = name.Trim();
        // Keeps the text after the last '/', '\\' or ':'. For example, "a/b/c.#dr" becomes
        // "c.#dr". A trailing separator is left in place, so "abc/" stays "abc/".
        int slash = name.LastIndexOfAny(['/', '\\', ':']);
        if (slash >= 0 && slash < name.Length - 1)
        {
            name = name[(slash + 1)..];
        }

        int dot = name.IndexOf(".#", StringComparison.Ordinal);
        // dot > 0 keeps a name that starts with ".#" whole. Otherwise "c.#dr" becomes "c".
        if (dot > 0)
        {
            name = name[..dot];
        }

        return name.Length == 0 ? null : name;
    }
}
