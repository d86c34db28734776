/*
 * Reads model data through ctx.Reader and builds ModelDrawable objects from a single drawable, a
 * dictionary of drawables or a fragment. Each entry point goes through ReadParts, which collects
 * materials, an embedded texture dictionary, bones and per-LOD mesh lists into a Parts object.
 * Assemble then copies those parts and the header bounds into the result. For fragments, child
 * drawables are merged into the main Parts first: their material indices are shifted past the main
 * materials and their meshes are moved by the main skeleton's absolute bone matrices. Data errors
 * in one LOD, model, geometry, shader or child become warnings on ctx instead of ending the whole
 * read.
 */
using System.Numerics;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.Models.Internal;

// GTA IV drawables: 16-bit indices; embedded textures live in a dictionary
// pointed to by the shader group.
internal static class Gta4ModelReader
{
    /// <summary>
    /// These are semantic hashes that ReadShader compares against. The first two both fill the
    /// diffuse slot; the other two fill the normal and specular slots.
    /// </summary>
    private const uint TextureSampler = 0x2B5170FD;
    private const uint DiffuseSampler = 0xF1FE2B71;
    private const uint BumpSampler = 0x46B7C64F;
    private const uint SpecSampler = 0x608799C6;
    /// <summary>
    /// This is the offset in the fragment root of the main drawable pointer. ReadFragment checks
    /// that it is readable before it reads it.
    /// </summary>
    private const ulong FragmentDrawableOffset = 0xB4;
    /// <summary>
    /// This is the byte size of one bone record. ReadSkeleton uses it to step through the bone
    /// array and to turn a parent pointer back into an index.
    /// </summary>
    private const int BoneSize = 0xE0;

    // ---- Drawables ---------------------------------------------------------

    public static ModelDrawable ReadDrawable(ParseContext ctx, ulong p, string name)
    {
        // A plain drawable starts its material indices at zero, because no other materials come
        // before it.
        return Assemble(ctx, p, name, ReadParts(ctx, p, 0));
    }

    /// <summary>
    /// Gathers everything from the drawable at p except the header bounds. materialOffset is added
    /// to each local material index, so meshes point into a combined list. When the drawable has no
    /// shader group and shared is given, the offset resets to 0 and local indices point straight
    /// into shared, so a fragment child without shaders reuses the main materials.
    /// </summary>
    private static Parts ReadParts(ParseContext ctx, ulong p, int materialOffset, IReadOnlyList<ModelMaterial>? shared = null)
    {
        var r = ctx.Reader;
        // Every header field read here and in Assemble lies inside these 0x80 bytes; the last one
        // is the radius at 0x70.
        if (!r.IsValid(p, 0x80)) throw new ResourceFormatException($"Invalid drawable pointer 0x{p:X}.");
        var parts = new Parts();

        uint sg = r.ReadUInt32(p + 0x08);
        int materialCount;
        if (sg == 0 && shared is not null)
        {
            materialOffset = 0;
            materialCount = shared.Count;
        }
        else
        {
            // ReadShaderGroup returns an empty list for sg == 0. A drawable with neither a shader
            // group nor shared materials therefore gets materialCount 0, and each of its meshes
            // gets material -1.
            var group = ReadShaderGroup(ctx, sg, materialOffset);
            parts.Materials.AddRange(group.Materials);
            parts.Embedded = group.Textures;
            materialCount = group.Materials.Count;
        }

        parts.Bones.AddRange(ReadSkeleton(ctx, r.ReadUInt32(p + 0x0C)));

        // For each lod index, the model list pointer is one of four uints from 0x40 and the
        // distance one of four floats from 0x50. For example, lod 2 reads p+0x48 and p+0x58.
        for (int lod = 0; lod < DrawableHeader.LodCount; lod++)
        {
            // The distance is stored even for an empty LOD, but Assemble drops LODs that have no
            // meshes.
            parts.Distances[lod] = r.ReadSingle(p + 0x50 + (ulong)lod * 4);
            uint list = r.ReadUInt32(p + 0x40 + (ulong)lod * 4);
            if (list == 0) continue;
            string lodName = DrawableHeader.LodNames[lod];
            // There are two catch levels. A bad model list loses only that LOD; a bad single model
            // loses only that model.
            try
            {
                var models = ReadPointers(r, list);
                for (int m = 0; m < models.Length; m++)
                {
                    if (models[m] == 0) continue;
                    try { ReadModel(ctx, models[m], m, materialCount, materialOffset, parts.Lods[lod]); }
                    catch (Exception ex) when (ParseContext.IsDataError(ex))
                    { ctx.Warn($"{lodName} model {m}: {ex.Message}"); }
                }
            }
            catch (Exception ex) when (ParseContext.IsDataError(ex))
            { ctx.Warn(lodName + " model list: " + ex.Message); }
        }

        return parts;
    }

    /// <summary>
    /// Holds the result of ReadParts apart from ModelDrawable, so fragment children can be merged
    /// in before assembly. Lods and Distances have four slots, indexed like
    /// DrawableHeader.LodNames.
    /// </summary>
    private sealed class Parts
    {
        public List<ModelMaterial> Materials { get; } = new();
        public TextureDictionary? Embedded { get; set; }
        public List<ModelBone> Bones { get; } = new();
        public List<ModelMesh>[] Lods { get; } = { new(), new(), new(), new() };
        public float[] Distances { get; } = new float[4];

        /// <summary>
        /// AddChildren treats a child that produced no meshes in any LOD the same as a missing
        /// child.
        /// </summary>
        public bool HasGeometry => Lods.Any(l => l.Count > 0);
    }

    /// <summary>
    /// Bounds and radius always come from p. For a fragment they are the main drawable's values,
    /// not widened to cover placed children.
    /// </summary>
    private static ModelDrawable Assemble(ParseContext ctx, ulong p, string name, Parts parts)
    {
        var r = ctx.Reader;
        var drawable = new ModelDrawable
        {
            Name = name,
            EmbeddedTextures = parts.Embedded,
            BoundingCenter = ReadVector3(r, p + 0x10),
            BoundsMin = ReadVector3(r, p + 0x20),
            BoundsMax = ReadVector3(r, p + 0x30),
            BoundingRadius = r.ReadSingle(p + 0x70),
        };
        drawable.Materials.AddRange(parts.Materials);
        drawable.Bones.AddRange(parts.Bones);
        for (int lod = 0; lod < DrawableHeader.LodCount; lod++)
        {
            // LODs with no meshes are skipped, so positions in drawable.Lods need not match lod
            // indices.
            if (parts.Lods[lod].Count == 0) continue;
            var l = new ModelLod { Name = DrawableHeader.LodNames[lod], Distance = parts.Distances[lod] };
            l.Meshes.AddRange(parts.Lods[lod]);
            drawable.Lods.Add(l);
        }
        return drawable;
    }

    // ---- Dictionaries ------------------------------------------------------

    internal static string EntryName(uint hash)
    {
        // The file-name table takes priority; the shared resolver is the fallback.
        return HashNames.Gta4Files.TryGetName(hash, out string name) ? name : HashNames.Shared.Resolve(hash);
    }

    /// <summary>
    /// Entry names come from a parallel hash array at root+0x10, with a 16-bit count at 0x14. If
    /// reading it fails, only the names are lost. Entries beyond it are named like props_3 for
    /// baseName props and index 3.
    /// </summary>
    public static List<ModelDrawable> ReadDictionary(ParseContext ctx, ulong root, string baseName)
    {
        var r = ctx.Reader;

        uint[] names = [];
        try
        {
            uint namesPtr = r.ReadUInt32(root + 0x10);
            int nameCount = r.ReadUInt16(root + 0x14);
            if (namesPtr != 0 && nameCount > 0 && r.IsValid(namesPtr, nameCount * 4))
                names = r.ReadUInt32Array(namesPtr, nameCount);
        }
        catch (ResourceFormatException) { }

        // drawables[i] pairs with names[i]. Null slots are skipped without shifting that pairing.
        var drawables = ReadPointers(r, root + 0x18);
        var result = new List<ModelDrawable>(drawables.Length);
        for (int i = 0; i < drawables.Length; i++)
        {
            if (drawables[i] == 0) continue;
            string entryName = i < names.Length ? EntryName(names[i]) : $"{baseName}_{i}";
            try { result.Add(ReadDrawable(ctx, drawables[i], entryName)); }
            catch (Exception ex) when (ParseContext.IsDataError(ex))
            { ctx.Warn($"Drawable {i} ({entryName}): {ex.Message}"); }
        }
        return result;
    }

    // ---- Fragments ---------------------------------------------------------

    public static ModelDrawable ReadFragment(ParseContext ctx, ulong root, string baseName)
    {
        var r = ctx.Reader;
        // A root too short to hold the pointer is treated as having no drawable.
        uint drawable = r.IsValid(root + FragmentDrawableOffset, 4)
            ? r.ReadUInt32(root + FragmentDrawableOffset) : 0;
        if (drawable == 0)
            throw new ResourceFormatException("The fragment has no drawable.");

        // Children are merged after the main parts exist, because they need its bones and its
        // current material count.
        Parts main = ReadParts(ctx, drawable, 0);
        try { AddChildren(ctx, root, drawable, main); }
        catch (Exception ex) when (ParseContext.IsDataError(ex)) { ctx.Warn("Fragment children: " + ex.Message); }
        return Assemble(ctx, drawable, baseName, main);
    }

    /// <summary>
    /// Each child record holds a bone index at +0x0E and a drawable pointer at +0x90. Children with
    /// geometry have their meshes placed at that bone's absolute matrix inside main. Wheel bones
    /// whose child produced no geometry are filled afterwards by copying a parsed wheel.
    /// </summary>
    private static void AddChildren(ParseContext ctx, ulong root, uint mainPtr, Parts main)
    {
        var r = ctx.Reader;
        uint childrenPtr = r.ReadUInt32(root + 0xD4);
        // The count is a single byte, so at most 255 children are read.
        int childCount = r.ReadByte(root + 0x1F2);
        if (childrenPtr == 0 || childCount == 0) return;

        var childPtrs = r.ReadUInt32Array(childrenPtr, childCount);
        // Absolute matrices are computed once from the main bones. Child skeletons are never added
        // to main.Bones.
        var main_abs = SkeletonReader.ComputeAbsolute(main.Bones);

        // Seeding the set with mainPtr stops a child that points back at the main drawable from
        // duplicating it. A repeated pointer leaves childParts null, so a wheel bone with such a
        // child lands in bareWheels.
        var seen = new HashSet<uint> { mainPtr }; // tyres share one model across children
        var parsed = new List<(int Bone, Parts Parts)>();
        var bareWheels = new List<int>();

        for (int i = 0; i < childPtrs.Length; i++)
        {
            if (childPtrs[i] == 0) continue;
            int boneIndex = r.ReadUInt16(childPtrs[i] + 0x0E);
            // An out-of-range bone falls back to 0, which counts as no bone. The child is then not
            // a wheel, gets identity placement and is named childN.
            if (boneIndex >= main.Bones.Count) boneIndex = 0;
            bool isWheel = boneIndex > 0 && FragmentReader.IsWheel(main.Bones[boneIndex].Name);

            uint child = r.ReadUInt32(childPtrs[i] + 0x90);
            Parts? childParts = null;
            if (child != 0 && seen.Add(child))
            {
                // Using main.Materials.Count as the offset counts materials from earlier children
                // too. For example, with 5 materials already present, child material 1 becomes 6.
                try { childParts = ReadParts(ctx, child, main.Materials.Count, main.Materials); }
                catch (Exception ex) when (ParseContext.IsDataError(ex))
                { ctx.Warn($"Fragment child {i}: {ex.Message}"); }
            }

            if (childParts is null || !childParts.HasGeometry)
            {
                if (isWheel) bareWheels.Add(boneIndex);
                continue;
            }

            // Child meshes index into the main model's materials.
            main.Materials.AddRange(childParts.Materials);
            // Only the first embedded texture dictionary found is kept; dictionaries from later
            // children are dropped.
            main.Embedded ??= childParts.Embedded;

            if (isWheel) parsed.Add((boneIndex, childParts));

            // Bone 0, or an index past the matrix array, leaves the child meshes unmoved.
            Matrix4x4 placement = boneIndex > 0 && boneIndex < main_abs.Length
                ? main_abs[boneIndex] : Matrix4x4.Identity;
            Place(main, childParts, placement, boneIndex > 0 ? main.Bones[boneIndex].Name : $"child{i}");
        }

        // Without at least one parsed wheel there is no mesh to copy onto bare wheels.
        if (parsed.Count == 0) return;
        var sourceIndices = new HashSet<int>(parsed.Select(w => w.Bone));
        var sourceNames = parsed.Select(w => main.Bones[w.Bone].Name).ToList();
        foreach (int bone in bareWheels)
        {
            // Add also rejects bones that already have a parsed wheel or that appear twice in
            // bareWheels.
            if (!sourceIndices.Add(bone)) continue;
            // The selected donor's first non-empty LOD gives the radius. Its meshes are then
            // reused at the bare wheel's matrix, anchored by the donor's bone translation.
            var source = parsed[FragmentReader.SelectWheelSource(sourceNames, main.Bones[bone].Name)];
            float radius = FragmentReader.WheelRadius(source.Parts.Lods.FirstOrDefault(l => l.Count > 0));
            Matrix4x4 placement = FragmentReader.WheelPlacement(main_abs[source.Bone].Translation, main_abs[bone], radius);
            Place(main, source.Parts, placement, main.Bones[bone].Name);
        }
    }

    /// <summary>
    /// Identity placement reuses the mesh object unchanged. Otherwise a transformed copy is created
    /// with a prefixed name, such as child3_model0_geometry1.
    /// </summary>
    private static void Place(Parts main, Parts child, Matrix4x4 placement, string name)
    {
        for (int lod = 0; lod < DrawableHeader.LodCount; lod++)
            foreach (var mesh in child.Lods[lod])
                main.Lods[lod].Add(placement.IsIdentity ? mesh : DrawableReader.TransformMesh(mesh, placement, name + "_" + mesh.Name));
    }

    /// <summary>
    /// The material map holds one 16-bit local shader index per geometry and is used only if the
    /// whole array is readable. A local index outside 0..materialCount-1 gives -1; otherwise the
    /// offset is added, so local 2 with offset 5 gives 7.
    /// </summary>
    private static void ReadModel(ParseContext ctx, uint mp, int modelIndex, int materialCount, int materialOffset, List<ModelMesh> output)
    {
        var r = ctx.Reader;
        var geometries = ReadPointers(r, mp + 0x04);
        uint materialsPtr = r.ReadUInt32(mp + 0x10);
        // The single skinned byte applies to every geometry of this model.
        bool skinned = r.ReadByte(mp + 0x15) != 0;
        ushort[] materialMap = materialsPtr != 0 && r.IsValid(materialsPtr, geometries.Length * 2)
            ? r.ReadUInt16Array(materialsPtr, geometries.Length) : Array.Empty<ushort>();

        for (int g = 0; g < geometries.Length; g++)
        {
            if (geometries[g] == 0) continue;
            int local = g < materialMap.Length ? materialMap[g] : -1;
            int material = local >= 0 && local < materialCount ? local + materialOffset : -1;
            string name = $"model{modelIndex}_geometry{g}";
            try
            {
                var mesh = ReadGeometry(ctx, geometries[g], name, material, skinned);
                if (mesh is not null) output.Add(mesh);
            }
            catch (Exception ex) when (ParseContext.IsDataError(ex))
            { ctx.Warn(name + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns null when buffers, vertices or at least three indices are missing, and ReadModel
    /// then skips the geometry silently. An unsupported primitive type or vertex layout throws, and
    /// ReadModel turns that into a warning.
    /// </summary>
    private static ModelMesh? ReadGeometry(ParseContext ctx, uint gp, string name, int material, bool skinned)
    {
        var r = ctx.Reader;
        uint vertexBuffer = r.ReadUInt32(gp + 0x0C);
        uint indexBuffer = r.ReadUInt32(gp + 0x1C);
        if (vertexBuffer == 0 || indexBuffer == 0) return null;

        int primitiveType = r.ReadUInt16(gp + 0x36);
        if (primitiveType != 3)
            throw new ResourceFormatException($"Unsupported primitive type {primitiveType}.");

        int vertexCount = r.ReadUInt16(vertexBuffer + 0x04);
        uint vertexPtr = r.ReadUInt32(vertexBuffer + 0x08);
        int stride = (int)r.ReadUInt32(vertexBuffer + 0x0C);
        uint declarationPtr = r.ReadUInt32(vertexBuffer + 0x10);
        // A zero count or stride in the vertex buffer falls back to the copies in the geometry
        // header at 0x34 and 0x3C.
        if (vertexCount == 0) vertexCount = r.ReadUInt16(gp + 0x34);
        if (stride == 0) stride = r.ReadUInt16(gp + 0x3C);
        if (vertexCount == 0 || vertexPtr == 0 || declarationPtr == 0) return null;

        // The declaration's flags and type mask define the layout. The layout must contain a
        // position and fit inside the stride.
        uint flags = r.ReadUInt32(declarationPtr);
        ulong types = r.ReadUInt64(declarationPtr + 8);
        var layout = VertexLayout.Create(flags, types);
        if (!layout.Has(VertexSemantic.Position) || stride == 0 || !layout.FitsIn(stride))
            throw new ResourceFormatException($"Unsupported vertex declaration (flags 0x{flags:X}, types 0x{types:X16}, stride {stride}).");

        // checked makes a count above int.MaxValue throw instead of wrapping to a negative value.
        int indexCount = checked((int)r.ReadUInt32(indexBuffer + 4));
        uint indices = r.ReadUInt32(indexBuffer + 8);
        if (indexCount < 3 || indices == 0) return null;

        // The span covers exactly count times stride bytes; for example, 1000 vertices at stride
        // 32 request 32000 bytes. checked makes an overflowing product throw.
        var vertices = r.GetSpan(vertexPtr, checked(vertexCount * stride));
        ushort[] triangles = r.ReadUInt16Array(indices, indexCount);
        return DrawableReader.BuildMesh(ctx, name, layout, vertices, vertexCount, stride, triangles, material, skinned, null);
    }

    /// <summary>
    /// A failed texture dictionary only loses textures. A failed shader keeps its slot as a
    /// placeholder material, so later indices still match shader positions.
    /// </summary>
    private static (List<ModelMaterial> Materials, TextureDictionary? Textures) ReadShaderGroup(ParseContext ctx, uint sg, int materialOffset)
    {
        var materials = new List<ModelMaterial>();
        if (sg == 0) return (materials, null);

        var r = ctx.Reader;
        TextureDictionary? textures = null;
        uint dictionary = r.ReadUInt32(sg + 0x04);
        if (dictionary != 0)
        {
            try { textures = TextureDictionary.ReadGta4(r, dictionary); }
            catch (ResourceFormatException ex) { ctx.Warn("Embedded textures: " + ex.Message); }
        }

        var shaders = ReadPointers(r, sg + 0x08);
        for (int i = 0; i < shaders.Length; i++)
        {
            try { materials.Add(ReadShader(ctx, shaders[i], materialOffset + i)); }
            catch (Exception ex) when (ParseContext.IsDataError(ex))
            {
                ctx.Warn($"Shader {i}: {ex.Message}");
                materials.Add(new ModelMaterial { Index = materialOffset + i, ShaderName = $"shader_{i}" });
            }
        }
        return (materials, textures);
    }

    /// <summary>
    /// The shader name is the file-name string at +0x44 without its extension, or the formatted
    /// name hash if that string cannot be read. Parameters are read from three parallel arrays:
    /// parameter pointers, one flag byte each, and semantic hashes.
    /// </summary>
    private static ModelMaterial ReadShader(ParseContext ctx, uint sp, int index)
    {
        var r = ctx.Reader;
        uint nameHash = r.ReadUInt32(sp + 0x28);
        string shaderName = ctx.TryReadString(r.ReadUInt32(sp + 0x44), 512) is { } file
            ? Path.GetFileNameWithoutExtension(file) : HashNames.FormatHash(nameHash);

        var textures = new Dictionary<string, string>();
        string? diffuse = null, normal = null, specular = null;

        int parameterCount = (int)r.ReadUInt32(sp + 0x1C);
        uint sampleTypes = r.ReadUInt32(sp + 0x14);
        uint duplicates = r.ReadUInt32(sp + 0x24);
        uint semantics = r.ReadUInt32(sp + 0x34);
        // The bound below 256 and the range checks skip every parameter when the header looks
        // wrong, instead of throwing.
        if (parameterCount > 0 && parameterCount < 256
            && r.IsValid(sampleTypes, parameterCount * 4)
            && r.IsValid(duplicates, parameterCount)
            && r.IsValid(semantics, parameterCount * 4))
        {
            for (int p = 0; p < parameterCount; p++)
            {
                if (r.ReadByte(duplicates + (uint)p) != 0) continue;
                uint parameter = r.ReadUInt32(sampleTypes + (uint)p * 4);
                if (parameter == 0 || !r.IsValid(parameter, 24)) continue;

                // The name string is at +0x14 of a parameter record. Parameters for which Gta4Name
                // returns null are skipped.
                string? texture = GameTexture.Gta4Name(ctx.TryReadString(r.ReadUInt32(parameter + 0x14), 512));
                if (texture is null) continue;

                uint semantic = r.ReadUInt32(semantics + (uint)p * 4);
                string parameterName = HashNames.Shared.Resolve(semantic);
                // textures.Add throws on repeats; one wrongly named texture must not drop the whole material.
                textures[parameterName] = texture;
                // ??= keeps the first texture found for each slot.
                switch (semantic)
                {
                    case TextureSampler: diffuse ??= texture; break;
                    case DiffuseSampler: diffuse ??= texture; break;
                    case BumpSampler: normal ??= texture; break;
                    case SpecSampler: specular ??= texture; break;
                }
            }
        }

        return new ModelMaterial
        {
            Index = index,
            ShaderHash = nameHash,
            ShaderName = shaderName,
            DiffuseTexture = diffuse ?? textures.Values.FirstOrDefault(t => t != normal && t != specular),
            NormalTexture = normal,
            SpecularTexture = specular,
            TextureParameters = textures,
            RenderBucket = BucketOf(shaderName),
        };
    }

    private static byte BucketOf(string shader)
    {
        // The checks run in order, so a name containing both decal and alpha goes to bucket 2.
        if (shader.Contains("decal", StringComparison.OrdinalIgnoreCase)) return 2;
        if (shader.Contains("cutout", StringComparison.OrdinalIgnoreCase)) return 3;
        if (shader.Contains("alpha", StringComparison.OrdinalIgnoreCase) || shader.Contains("glass", StringComparison.OrdinalIgnoreCase)) return RenderBucketKind.Alpha;
        return RenderBucketKind.Opaque;
    }

    // ---- Skeleton (224-byte bones) -----------------------------------------

    private static List<ModelBone> ReadSkeleton(ParseContext ctx, uint skeleton)
    {
        // The bone array pointer is at +0x00 and a 16-bit count at +0x14. Any read error clears
        // the list, so callers get either all bones or none.
        var bones = new List<ModelBone>();
        if (skeleton == 0) return bones;
        var r = ctx.Reader;
        try
        {
            uint data = r.ReadUInt32(skeleton + 0x00);
            int count = r.ReadUInt16(skeleton + 0x14);
            if (data == 0 || count == 0 || !r.IsValid(data, count * BoneSize)) return bones;

            for (int i = 0; i < count; i++)
            {
                ulong b = data + (ulong)i * BoneSize;
                uint parentOffset = r.ReadUInt32(b + 0x10);
                // Parents are stored as pointers. A pointer maps to an index only if it lands
                // exactly on a record inside the array: data+0x1C0 gives 2, while data+0x1C4 or
                // null gives -1.
                int parent = parentOffset >= data && (parentOffset - data) % BoneSize == 0
                    && (parentOffset - data) / BoneSize < (uint)count ? (int)((parentOffset - data) / BoneSize) : -1;
                // The rotation is four floats from +0x40, in X, Y, Z, W order.
                var rotation = new Quaternion(r.ReadSingle(b + 0x40), r.ReadSingle(b + 0x44),
                    r.ReadSingle(b + 0x48), r.ReadSingle(b + 0x4C));
                bones.Add(new ModelBone
                {
                    Name = ctx.TryReadString(r.ReadUInt32(b + 0x00), 512) ?? $"bone_{i}",
                    Index = i,
                    ParentIndex = parent,
                    Tag = r.ReadUInt16(b + 0x16),
                    Translation = ReadVector3(r, b + 0x20),
                    // A zero quaternion normalizes to NaN and poisons every vertex through it.
                    Rotation = rotation.LengthSquared() > 1e-6f ? Quaternion.Normalize(rotation) : Quaternion.Identity,
                });
            }
        }
        catch (ResourceFormatException ex) { ctx.Warn("Skeleton: " + ex.Message); bones.Clear(); }
        return bones;
    }

    // ---- Shared helpers ----------------------------------------------------

    private static uint[] ReadPointers(ResourceReader r, ulong header)
    {
        // The header is a 32-bit array pointer followed by a 16-bit count. A null pointer or a
        // zero count yields an empty array.
        uint array = r.ReadUInt32(header);
        int count = r.ReadUInt16(header + 4);
        return array != 0 && count != 0 ? r.ReadUInt32Array(array, count) : Array.Empty<uint>();
    }

    private static Vector3 ReadVector3(ResourceReader r, ulong p)
    {
        // Reads three consecutive floats as X, Y and Z.
        return new Vector3(r.ReadSingle(p), r.ReadSingle(p + 4), r.ReadSingle(p + 8));
    }
}
