/*
 * Exports one level of detail of a ModelDrawable as a single binary glTF file, with PNG textures
 * and mesh data packed into one binary buffer. Write first embeds a PNG for each diffuse texture
 * of the materials in use, then appends each mesh's cleaned vertex attributes and indices through
 * AddView, recording buffer views and accessors by their list positions. Primitive records tie
 * those indices together for each mesh. BuildJson turns the lists into the glTF JSON, whose
 * numeric references must match those list positions. WriteContainer then frames the JSON and
 * binary data as GLB chunks, so every view has to be appended before the JSON reads the buffer
 * length.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RPFView.Models.Internal;

/// <summary>
/// Minimal glTF 2.0 binary writer. One scene, one root node, one mesh per mesh object,
/// PNG images stored in the binary buffer rather than in external files so the
/// result is a single self-contained file. No third-party code or package.
/// </summary>
internal static class GlbWriter
{
    private const uint GlbMagic = 0x46546C67;    // "glTF"
    /// <summary>
    /// The chunk type tags, like the magic, are written as little-endian 32-bit values by
    /// WriteContainer.
    /// </summary>
    private const uint JsonChunkType = 0x4E4F534A;
    private const uint BinChunkType = 0x004E4942;
    /// <summary>
    /// These become a buffer view's target: vertex attributes use ArrayBuffer, index data uses
    /// ElementArrayBuffer, and embedded image views get no target at all.
    /// </summary>
    private const int ArrayBuffer = 34962;
    private const int ElementArrayBuffer = 34963;
    /// <summary>
    /// Component types stored in each accessor; UnsignedByte is used only for vertex colour, always
    /// paired with normalized set to true.
    /// </summary>
    private const int FloatType = 5126;
    private const int UnsignedByte = 5121;
    private const int UnsignedInt = 5125;
    /// <summary>
    /// glTF custom vertex attribute name for per-vertex colour.
    /// </summary>
    internal const string VertexColorAttribute = "_COLOR0";

    /// <summary>
    /// The whole file is assembled in memory, and the destination is opened only in WriteContainer.
    /// A cancellation or exception before that point leaves no file from this call, though the
    /// parent directory may already exist.
    /// </summary>
    public static void Write(ModelDrawable drawable, int lodIndex, string glbPath, TextureResolver resolver, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var meshes = ExportSupport.GetMeshes(drawable, lodIndex);
        ArgumentException.ThrowIfNullOrWhiteSpace(glbPath);
        // GetDirectoryName returns null for a root path, so the fallback creates the current
        // directory instead, which already exists.
        var destination = Path.GetFullPath(glbPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");

        // One shared binary chunk for the whole file: every buffer view offset points into it, and
        // its final WrittenCount becomes the single buffer's byteLength.
        var bin = new ArrayBufferWriter<byte>(1 << 16);
        var views = new List<BufferView>();
        var accessors = new List<Accessor>();
        var primitives = new List<Primitive>();
        var textures = new ExportTextureSource(drawable, resolver, ct);

        // Materials used by at least one mesh, with their diffuse textures re-encoded as PNG.
        var usedMaterials = meshes.Select(m => m.MaterialIndex).Distinct()
            .Where(i => i >= 0 && i < drawable.Materials.Count).Order().ToList();
        // Slots are positions in the glTF materials array, in ascending source index order;
        // negative or out-of-range material indices were filtered above, so meshes using them get
        // no slot.
        var materialSlot = new Dictionary<int, int>();                    // material -> slot
        var images = new List<(string Name, int View)>();                 // shared textures
        // Lookup is case-insensitive, so materials naming the same diffuse texture share one
        // embedded PNG; for example, materials 0 and 3 both naming tex_a produce a single image at
        // index 0.
        var imageForTexture = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Parallel to usedMaterials by slot; null means the material has no embedded base colour
        // image.
        var materialImages = new List<int?>();
        foreach (var materialIndex in usedMaterials)
        {
            var material = drawable.Materials[materialIndex];
            int? image = null;
            if (material.DiffuseTexture is { } name)
            {
                // A name whose PNG could not be produced is not cached, so GetPng is tried again
                // for each later material naming it.
                if (imageForTexture.TryGetValue(name, out var existing)) image = existing;
                else if (textures.GetPng(name) is { } png)
                {
                    // Image views get no target because they hold neither vertex nor index data.
                    var view = AddView(bin, views, png, null);
                    image = images.Count;
                    images.Add((name, view));
                    imageForTexture[name] = image.Value;
                }
            }
            // Every used material takes a slot even without an image, which keeps materialImages
            // aligned with usedMaterials for BuildJson.
            materialSlot[materialIndex] = materialImages.Count;
            materialImages.Add(image);
        }

        foreach (var mesh in meshes)
        {
            ct.ThrowIfCancellationRequested();
            // The position count sets the vertex count; normals, UVs and colours are written only
            // when their array length matches it exactly.
            var vertexCount = mesh.Positions.Length;

            var positions = new Vector3[vertexCount];
            // The bounds start inverted so the first position replaces them; glTF requires min and
            // max on the POSITION accessor.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            for (var v = 0; v < vertexCount; v++)
            {
                // A position with a non-finite component is replaced by the origin before axis
                // conversion, so the bounds are measured in the converted coordinates.
                var p = ExportSupport.ToYUp(ExportSupport.IsFinite(mesh.Positions[v]) ? mesh.Positions[v] : Vector3.Zero);
                positions[v] = p;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var positionAccessor = AddAccessor(accessors, AddView(bin, views, AsBytes(positions), ArrayBuffer), FloatType, vertexCount, "VEC3", false, [min.X, min.Y, min.Z], [max.X, max.Y, max.Z]);

            int? normal = null;
            if (mesh.Normals is { Length: var normalCount } normals && normalCount == vertexCount)
            {
                var converted = new Vector3[vertexCount];
                for (var v = 0; v < vertexCount; v++)
                {
                    var n = normals[v];
                    var length = ExportSupport.IsFinite(n) ? n.Length() : 0f;
                    // A normal with a non-finite component or a length of 1e-6 or less becomes +Y.
                    // Any other normal is scaled to unit length before conversion; for example,
                    // (0,0,2) becomes (0,0,1) and then goes through ToYUp.
                    converted[v] = length > 1e-6f ? ExportSupport.ToYUp(n / length) : Vector3.UnitY;
                }
                normal = AddAccessor(accessors, AddView(bin, views, AsBytes(converted), ArrayBuffer), FloatType, vertexCount, "VEC3");
            }

            int? texCoord = null;
            if (mesh.TexCoords is { Length: var texCoordCount } uvs && texCoordCount == vertexCount)
            {
                var cleared = new Vector2[vertexCount];
                for (var v = 0; v < vertexCount; v++)
                    cleared[v] = new Vector2(float.IsFinite(uvs[v].X) ? uvs[v].X : 0, float.IsFinite(uvs[v].Y) ? uvs[v].Y : 0);
                texCoord = AddAccessor(accessors, AddView(bin, views, AsBytes(cleared), ArrayBuffer), FloatType, vertexCount, "VEC2");
            }

            // Vertex colour, written as normalised unsigned bytes.
            int? color = null;
            if (mesh.Colors is { Length: var colorCount } colors && colorCount == vertexCount)
            {
                var bytes = new byte[vertexCount * 4];
                for (var v = 0; v < vertexCount; v++)
                    BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(v * 4), colors[v]);
                color = AddAccessor(accessors, AddView(bin, views, bytes, ArrayBuffer), UnsignedByte, vertexCount, "VEC4", normalized: true);
            }

            // Indices are emitted as UNSIGNED_INT rather than shortened.
            var indexBytes = new byte[mesh.Indices.Length * 4];
            // Each index is cast to uint and written as four bytes, so the index view is four
            // bytes per index.
            for (var i = 0; i < mesh.Indices.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(indexBytes.AsSpan(i * 4), (uint)mesh.Indices[i]);
            var indexAccessor = AddAccessor(accessors, AddView(bin, views, indexBytes, ElementArrayBuffer), UnsignedInt, mesh.Indices.Length, "SCALAR");

            // Meshes whose material index was filtered out find no slot and are written without a
            // material.
            var material = materialSlot.TryGetValue(mesh.MaterialIndex, out var m) ? (int?)m : null;
            primitives.Add(new Primitive(mesh.Name, positionAccessor, normal, texCoord, color, indexAccessor, material));
        }

        // Runs only after every view is appended, since bin.WrittenCount, including the last
        // view's padding, becomes the buffer length.
        var json = BuildJson(drawable, lodIndex, usedMaterials, materialImages, images, primitives, accessors, views, bin.WrittenCount);
        ct.ThrowIfCancellationRequested();
        WriteContainer(destination, json, bin.WrittenSpan);
    }

    /// <summary>Appends a zero-padded (4-byte aligned per glTF spec) buffer view and returns its index.</summary>
    private static int AddView(ArrayBufferWriter<byte> bin, List<BufferView> views, ReadOnlySpan<byte> data, int? target)
    {
        // The offset is taken before writing; because every earlier view was padded, it is always
        // a multiple of 4.
        var offset = bin.WrittenCount;
        bin.Write(data);
        // glTF requires each buffer view offset to be a multiple of its element size; 4 covers
        // every type used here (UNSIGNED_INT indices and float attributes).
        var padding = (4 - bin.WrittenCount % 4) % 4;
        // Padding brings the buffer to the next multiple of 4; for example, 10 written bytes need
        // 2 zero bytes, and 12 need none.
        if (padding > 0)
        {
            var span = bin.GetSpan(padding);
            span[..padding].Clear();
            bin.Advance(padding);
        }
        // The view's length is the unpadded data length, so the padding bytes belong to no view.
        views.Add(new BufferView(offset, data.Length, target));
        return views.Count - 1;
    }

    /// <summary>
    /// Returns the new accessor's index for use in Primitive; only POSITION accessors are given min
    /// and max.
    /// </summary>
    private static int AddAccessor(List<Accessor> accessors, int view, int componentType, int count, string type,
        bool normalized = false, float[]? min = null, float[]? max = null)
    {
        accessors.Add(new Accessor(view, componentType, count, type, normalized, min, max));
        return accessors.Count - 1;
    }

    /// <summary>
    /// Reinterprets a blittable array as bytes. glTF mandates little-endian data, and
    /// BitConverter.IsLittleEndian is the only endian check that matters for it here.
    /// </summary>
    private static ReadOnlySpan<byte> AsBytes<T>(T[] data)
        where T : unmanaged
    {
        if (!BitConverter.IsLittleEndian)
            throw new PlatformNotSupportedException("GLB export requires a little-endian platform.");
        // Returns a view over the array's own memory; AddView then copies those bytes into the
        // shared buffer.
        return MemoryMarshal.AsBytes(data.AsSpan());
    }

    /// <summary>
    /// Relies on fixed index conventions: node 0 is the root, node i+1 refers to mesh i, mesh i
    /// comes from primitive i, texture i uses image i, and every texture uses sampler 0.
    /// </summary>
    private static byte[] BuildJson(ModelDrawable drawable, int lodIndex, List<int> usedMaterials, List<int?> materialImages,
        List<(string Name, int View)> images, List<Primitive> primitives, List<Accessor> accessors, List<BufferView> views, int binLength)
    {
        var buffer = new ArrayBufferWriter<byte>(1 << 14);
        // Default options produce compact, unindented JSON.
        using (var json = new Utf8JsonWriter(buffer, default(JsonWriterOptions)))
        {
            json.WriteStartObject();
            json.WriteStartObject("asset");
            json.WriteString("version", "2.0");
            json.WriteString("generator", "RPFView");
            json.WriteEndObject();
            json.WriteNumber("scene", 0);
            json.WriteStartArray("scenes");
            json.WriteStartObject();
            json.WriteString("name", drawable.Name);
            json.WriteStartArray("nodes");
            json.WriteNumberValue(0);
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteEndArray();

            json.WriteStartArray("nodes");
            json.WriteStartObject();
            // The root node name falls back to "High" when lodIndex is past the end of the
            // drawable's Lods list.
            var lodName = lodIndex < drawable.Lods.Count ? drawable.Lods[lodIndex].Name : "High";
            json.WriteString("name", $"{drawable.Name}_{lodName}");
            // With no primitives, the root node is written without a children array.
            if (primitives.Count > 0)
            {
                json.WriteStartArray("children");
                for (var i = 0; i < primitives.Count; i++) json.WriteNumberValue(i + 1);
                json.WriteEndArray();
            }
            json.WriteEndObject();
            for (var i = 0; i < primitives.Count; i++)
            {
                json.WriteStartObject();
                json.WriteString("name", primitives[i].Name);
                json.WriteNumber("mesh", i);
                json.WriteEndObject();
            }
            json.WriteEndArray();

            // Each mesh holds exactly one triangle primitive, and optional attributes are listed
            // only when an accessor was created for them.
            if (primitives.Count > 0)
            {
                json.WriteStartArray("meshes");
                foreach (var primitive in primitives)
                {
                    json.WriteStartObject();
                    json.WriteString("name", primitive.Name);
                    json.WriteStartArray("primitives");
                    json.WriteStartObject();
                    json.WriteStartObject("attributes");
                    json.WriteNumber("POSITION", primitive.Position);
                    if (primitive.Normal is { } normalAccessor) json.WriteNumber("NORMAL", normalAccessor);
                    if (primitive.TexCoord is { } texCoordAccessor) json.WriteNumber("TEXCOORD_0", texCoordAccessor);
                    if (primitive.Color is { } colorAccessor) json.WriteNumber(VertexColorAttribute, colorAccessor);
                    json.WriteEndObject();
                    json.WriteNumber("indices", primitive.Indices);
                    if (primitive.Material is { } materialIndex) json.WriteNumber("material", materialIndex);
                    json.WriteNumber("mode", 4); // TRIANGLES
                    json.WriteEndObject();
                    json.WriteEndArray();
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }

            if (usedMaterials.Count > 0)
            {
                json.WriteStartArray("materials");
                for (var slot = 0; slot < usedMaterials.Count; slot++)
                {
                    var material = drawable.Materials[usedMaterials[slot]];
                    json.WriteStartObject();
                    // The name combines the material's Index as two digits with its shader name;
                    // for example, index 3 and shader "glass" give "03_glass".
                    json.WriteString("name", $"{material.Index:D2}_{material.ShaderName}");
                    json.WriteStartObject("pbrMetallicRoughness");
                    if (materialImages[slot] is { } image)
                    {
                        json.WriteStartObject("baseColorTexture");
                        json.WriteNumber("index", image);
                        json.WriteEndObject();
                    }
                    // Every material is given a fixed non-metallic factor and a roughness of 0.8,
                    // whether or not it has a texture.
                    json.WriteNumber("metallicFactor", 0);
                    json.WriteNumber("roughnessFactor", 0.8);
                    json.WriteEndObject();
                    var alphaMode = AlphaModeFor(material.ShaderName);
                    // OPAQUE is the glTF default, so it is left out and only MASK or BLEND is
                    // written.
                    if (alphaMode != "OPAQUE") json.WriteString("alphaMode", alphaMode);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }

            if (images.Count > 0)
            {
                // A single sampler with fixed filter and wrap values, shared by every texture
                // through sampler index 0.
                json.WriteStartArray("samplers");
                json.WriteStartObject();
                json.WriteNumber("magFilter", 9729);
                json.WriteNumber("minFilter", 9987);
                json.WriteNumber("wrapS", 10497);
                json.WriteNumber("wrapT", 10497);
                json.WriteEndObject();
                json.WriteEndArray();

                json.WriteStartArray("images");
                foreach (var (name, view) in images)
                {
                    json.WriteStartObject();
                    json.WriteString("name", name);
                    // Each image points at its buffer view inside the binary chunk instead of a
                    // URI, which keeps the file self-contained.
                    json.WriteNumber("bufferView", view);
                    json.WriteString("mimeType", "image/png");
                    json.WriteEndObject();
                }
                json.WriteEndArray();

                json.WriteStartArray("textures");
                for (var i = 0; i < images.Count; i++)
                {
                    json.WriteStartObject();
                    json.WriteNumber("sampler", 0);
                    json.WriteNumber("source", i);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }

            if (accessors.Count > 0)
            {
                json.WriteStartArray("accessors");
                foreach (var accessor in accessors)
                {
                    json.WriteStartObject();
                    json.WriteNumber("bufferView", accessor.View);
                    json.WriteNumber("componentType", accessor.ComponentType);
                    if (accessor.Normalized) json.WriteBoolean("normalized", true);
                    json.WriteNumber("count", accessor.Count);
                    json.WriteString("type", accessor.Type);
                    // Bounds are written only when both arrays are present, which in this file
                    // means position accessors.
                    if (accessor.Min is not null && accessor.Max is not null)
                    {
                        json.WriteStartArray("min");
                        foreach (var value in accessor.Min) json.WriteNumberValue(value);
                        json.WriteEndArray();
                        json.WriteStartArray("max");
                        foreach (var value in accessor.Max) json.WriteNumberValue(value);
                        json.WriteEndArray();
                    }
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }

            if (views.Count > 0)
            {
                json.WriteStartArray("bufferViews");
                foreach (var view in views)
                {
                    json.WriteStartObject();
                    json.WriteNumber("buffer", 0);
                    json.WriteNumber("byteOffset", view.Offset);
                    json.WriteNumber("byteLength", view.Length);
                    // Views without a target, namely the image views, omit the target property.
                    if (view.Target is { } target) json.WriteNumber("target", target);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }

            // The buffer entry is omitted when nothing was written, matching WriteContainer, which
            // then writes no BIN chunk.
            if (binLength > 0)
            {
                json.WriteStartArray("buffers");
                json.WriteStartObject();
                json.WriteNumber("byteLength", binLength);
                json.WriteEndObject();
                json.WriteEndArray();
            }
            json.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>Best-effort alpha mode from a shader name; glass and alpha cutouts rely on this.</summary>
    private static string AlphaModeFor(string shaderName)
    {
        // Cutout is checked first, so a name containing both words, such as alpha_cutout, becomes
        // MASK rather than BLEND.
        if (shaderName.Contains("cutout", StringComparison.OrdinalIgnoreCase)) return "MASK";
        if (shaderName.Contains("alpha", StringComparison.OrdinalIgnoreCase)
            || shaderName.Contains("glass", StringComparison.OrdinalIgnoreCase)
            || shaderName.Contains("decal", StringComparison.OrdinalIgnoreCase)) return "BLEND";
        return "OPAQUE";
    }

    private static void WriteContainer(string path, byte[] json, ReadOnlySpan<byte> bin)
    {
        // Each chunk is padded to a multiple of 4; for example, 1001 bytes of JSON get 3 bytes of
        // padding.
        var jsonPadding = (4 - json.Length % 4) % 4;
        var binPadding = (4 - bin.Length % 4) % 4;
        // Total is the 12-byte header plus the 8-byte JSON chunk header and padded JSON, plus 8
        // bytes and the padded binary data when there is any; it is checked before the file is
        // opened.
        var total = 12L + 8 + json.Length + jsonPadding + (bin.Length > 0 ? 8 + bin.Length + binPadding : 0);
        if (total > uint.MaxValue) throw new InvalidOperationException("The model is too large for a GLB file.");

        // FileMode.Create replaces any existing file at the path.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        // Header, then the JSON chunk padded with spaces and the BIN chunk padded with zeros,
        // both required by the GLB spec; every integer in the container is little-endian.
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(header, GlbMagic);
        // Container version 2, followed by the total file length checked above.
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], 2);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint)total);
        stream.Write(header);

        Span<byte> chunkHeader = stackalloc byte[8];
        // The chunk length includes its padding, so readers step over it to the next chunk.
        BinaryPrimitives.WriteUInt32LittleEndian(chunkHeader, (uint)(json.Length + jsonPadding));
        BinaryPrimitives.WriteUInt32LittleEndian(chunkHeader[4..], JsonChunkType);
        stream.Write(chunkHeader);
        stream.Write(json);
        // JSON padding uses spaces so the chunk remains valid JSON text.
        for (var i = 0; i < jsonPadding; i++) stream.WriteByte((byte)' ');

        if (bin.Length > 0)
        {
            // The binary chunk header reuses the same 8-byte span, overwritten with this chunk's
            // padded length and type.
            BinaryPrimitives.WriteUInt32LittleEndian(chunkHeader, (uint)(bin.Length + binPadding));
            BinaryPrimitives.WriteUInt32LittleEndian(chunkHeader[4..], BinChunkType);
            stream.Write(chunkHeader);
            stream.Write(bin);
            for (var i = 0; i < binPadding; i++) stream.WriteByte(0);
        }
    }

    /// <summary>
    /// Offset and Length are byte positions within the shared binary chunk; a null Target marks an
    /// image view.
    /// </summary>
    private sealed record BufferView(int Offset, int Length, int? Target);

    /// <summary>
    /// View indexes into the views list, and Min and Max are set only for positions.
    /// </summary>
    private sealed record Accessor(int View, int ComponentType, int Count, string Type, bool Normalized, float[]? Min, float[]? Max);

    /// <summary>
    /// Each field except Name and Material is an accessor index; the nullable ones are null when
    /// that attribute was skipped.
    /// </summary>
    private sealed record Primitive(string Name, int Position, int? Normal, int? TexCoord, int? Color, int Indices, int? Material);
}
