/*
 * Builds GTA V resources by hand in zero-filled buffers, wraps them with ResourceFile.BuildRsc7,
 * and checks what ModelReader.FromRsc7 reads from a drawable, a fragment and a bounds file, then
 * exports through ModelExporter to OBJ and GLB in a temporary folder. Segment writes little-endian
 * values at offsets relative to its Base, and its pointers add the system base, so WriteDrawable
 * can lay the same drawable at 0 or inside a fragment. The exporters get a resolver that supplies
 * GameTextures by name; the bounds test passes one that finds nothing, to reach the embedded
 * fallback texture.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.Tests.Models;

public sealed class ModelReaderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes with all its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-models-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A system segment the test fills; offsets (and pointer targets) are relative to <see cref="Base"/>,
    /// pointers are 0x5000_0000 + offset.
    /// </summary>
    private sealed class Segment(int size)
    {
        public readonly byte[] Data = new byte[size];
        /// <summary>
        /// Added to every write offset and every pointer target; set it before writing, since
        /// earlier writes keep the offsets they were made with.
        /// </summary>
        public int Base;
        public void U8(int o, byte v) => Data[Base + o] = v;
        public void U16(int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Data.AsSpan(Base + o), v);
        public void U32(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Data.AsSpan(Base + o), v);
        public void U64(int o, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Data.AsSpan(Base + o), v);
        public void I32(int o, int v) => BinaryPrimitives.WriteInt32LittleEndian(Data.AsSpan(Base + o), v);
        /// <summary>
        /// With Base 0x800 and target 0x200 the pointer is SystemBase + 0xA00, so pointers stay
        /// correct wherever the block sits in Data.
        /// </summary>
        public void Ptr(int o, int target) => U64(o, ResourceReader.SystemBase + (ulong)(Base + target));
        public void F32(int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(Data.AsSpan(Base + o), v);
        public void Vec(int o, Vector3 v) { F32(o, v.X); F32(o + 4, v.Y); F32(o + 8, v.Z); }
        /// <summary>
        /// No terminator is written; the string ends at the buffer's zero bytes.
        /// </summary>
        public void Str(int o, string s) => Encoding.UTF8.GetBytes(s).CopyTo(Data, Base + o);
    }

    /// <summary>
    /// A GTA V legacy drawable in 0x800 bytes at <c>s.Base</c>: header, shader group with one alpha-bucket
    /// shader binding a diffuse and a vehicle palette, a High LOD with one model and one geometry (a quad of
    /// 4 vertices: position, normal, UV), and its vertex declaration.
    /// </summary>
    private static void WriteDrawable(Segment s)
    {
        s.Ptr(16, 0x200);                                   // shader group
        // The vectors at 48 and 64 span from the origin to (1, 1, 0), the extent of the quad's
        // corners.
        s.Vec(48, Vector3.Zero); s.Vec(64, new Vector3(1, 1, 0));
        s.Ptr(80, 0x300);                                   // High LOD model list
        s.F32(112, 100);
        // The name pointer leads to test_prop, which the reader returns as the drawable's name.
        s.Ptr(168, 0x180); s.Str(0x180, "test_prop");

        // The shader group lists one shader pointer at 0x240, which leads to the shader record at
        // 0x260.
        s.Ptr(0x200 + 16, 0x240); s.U16(0x200 + 24, 1);     // one shader
        s.Ptr(0x240, 0x260);
        s.Ptr(0x260, 0x2A0);                                // parameters
        s.U32(0x260 + 8, Jenkins.Hash("normal_spec"));
        // The 2 at byte 16 agrees with the two 16-byte parameter records at 0x2A0 and 0x2B0 and
        // the two hashes after them at 0x2C0; byte 17 is the bucket expected on the material.
        s.U8(0x260 + 16, 2); s.U8(0x260 + 17, RenderBucketKind.Alpha);
        s.Ptr(0x2A0 + 8, 0x400); s.Ptr(0x2B0 + 8, 0x440);   // two texture descriptors, then their hashes
        // The second hash names VehicleTint.PaletteParameter, which is how PaletteOf finds
        // test_palette in the test below.
        s.U32(0x2C0, Jenkins.Hash("DiffuseSampler")); s.U32(0x2C4, Jenkins.Hash(VehicleTint.PaletteParameter));
        s.Ptr(0x400 + 40, 0x430); s.Str(0x430, "test_diffuse");
        s.Ptr(0x440 + 40, 0x470); s.Str(0x470, "test_palette");

        // The LOD list holds one model at 0x320, leading to the model record at 0x340, whose
        // geometry list at 0x380 holds one geometry at 0x500.
        s.Ptr(0x300, 0x320); s.U16(0x308, 1); s.U16(0x30A, 1);
        s.Ptr(0x320, 0x340);
        s.Ptr(0x340 + 8, 0x380); s.U16(0x340 + 16, 1); s.Ptr(0x340 + 32, 0x390);
        s.Ptr(0x380, 0x500);                                // geometry; material map [0] at 0x390
        s.Ptr(0x500 + 24, 0x600); s.Ptr(0x500 + 56, 0x680);
        // Vertex buffer: stride 32 at +8, data at 0x700, 4 vertices and a declaration at 0x660; 32
        // bytes is 12 for the position, 12 for the normal and 8 for the UV written below.
        s.U16(0x600 + 8, 32); s.Ptr(0x600 + 16, 0x700); s.U32(0x600 + 24, 4); s.Ptr(0x600 + 48, 0x660);
        s.U32(0x660, 0x49); s.U16(0x664, 32);               // position, normal, texcoord0
        s.U64(0x668, 6 | 6 << 12 | 5 << 24);
        // Index buffer of 6 indices at 0x6C0: two triangles that share the diagonal from vertex 0
        // to vertex 2.
        s.U32(0x680 + 8, 6); s.Ptr(0x680 + 16, 0x6C0);
        ushort[] indices = [0, 1, 2, 0, 2, 3];
        for (int i = 0; i < indices.Length; i++) s.U16(0x6C0 + i * 2, indices[i]);
        Vector3[] corners = [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0)];
        // Each vertex is a corner, a +Z normal and a UV equal to the corner's x and y; the last
        // vertex ends at 0x780, inside the 0x800 block.
        for (int v = 0; v < 4; v++)
        {
            int o = 0x700 + v * 32;
            s.Vec(o, corners[v]); s.Vec(o + 12, Vector3.UnitZ); s.F32(o + 24, corners[v].X); s.F32(o + 28, corners[v].Y);
        }
    }

    /// <summary>
    /// Every pixel gets the same four bytes, packed at 4 bytes per pixel with no row padding.
    /// </summary>
    private static GameTexture Bgra(string name, int width, int height, params byte[] pixel)
    {
        var data = new byte[width * height * 4];
        for (int i = 0; i < data.Length; i += 4) pixel.CopyTo(data, i);
        return new GameTexture
        {
            Name = name, Width = width, Height = height, Stride = width * 4,
            Format = TextureFormat.A8R8G8B8, RawFormat = 21, Data = data,
        };
    }

    [Fact]
    public void Drawable_ReadsAndExportsToObjAndGlb_WithPaintBaked()
    {
        // The drawable fills the whole 0x800 segment at Base 0, and the graphics segment is empty.
        var s = new Segment(0x800);
        WriteDrawable(s);
        var file = ModelReader.FromRsc7(ResourceFile.BuildRsc7(ModelReader.DrawableVersion, s.Data, []), "test_prop.ydr");

        Assert.Equal(ModelFileType.Drawable, file.Type);
        var drawable = Assert.Single(file.Drawables);
        Assert.Equal("test_prop", drawable.Name);
        var lod = Assert.Single(drawable.Lods);
        Assert.Equal("High", lod.Name);
        var mesh = Assert.Single(lod.Meshes);
        Assert.Equal(4, mesh.Positions.Length);
        Assert.Equal([0, 1, 2, 0, 2, 3], mesh.Indices);
        Assert.Equal(new Vector3(1, 1, 0), mesh.Positions[2]);
        var material = Assert.Single(drawable.Materials);
        Assert.Equal("normal_spec", material.ShaderName);
        Assert.Equal("test_diffuse", material.DiffuseTexture);
        Assert.Equal(RenderBucketKind.Alpha, material.RenderBucket);
        // The palette binding resolves by name, so the paint is found.
        Assert.Equal("test_palette", VehicleTint.PaletteOf(material));

        // A grey control map and a 1 x 77 palette whose row 76 is red: the export bakes the red in.
        var textures = new Dictionary<string, GameTexture>
        {
            ["test_diffuse"] = Bgra("test_diffuse", 1, 1, 128, 128, 128, 255),
            ["test_palette"] = Bgra("test_palette", 1, 77, 10, 20, 200, 255),
        };
        GameTexture? Resolve(string name) => textures.GetValueOrDefault(name);
        // All 77 palette rows hold the same pixel, so the baked diffuse is that one colour
        // whichever row the exporter samples; the expected file is its 1 x 1 PNG.
        var painted = PngWriter.EncodeBgra([10, 20, 200, 255], 1, 1);

        var obj = Path.Combine(_dir, "prop.obj");
        ModelExporter.ExportObj(drawable, 0, obj, Resolve);
        var lines = File.ReadAllLines(obj);
        // The 4 vertices and 6 indices give 4 v lines and 2 f lines.
        Assert.Equal(4, lines.Count(l => l.StartsWith("v ")));
        Assert.Equal(2, lines.Count(l => l.StartsWith("f ")));
        Assert.Contains("mtllib prop.mtl", lines);
        var mtl = File.ReadAllText(Path.Combine(_dir, "prop.mtl"));
        // Substring(7) drops "map_Kd "; the named file, relative to the OBJ folder, must hold the
        // painted PNG rather than the grey diffuse.
        var map = mtl.Split('\n').Single(l => l.StartsWith("map_Kd ")).Substring(7).Trim();
        Assert.Equal(painted, File.ReadAllBytes(Path.Combine(_dir, map)));

        var glbPath = Path.Combine(_dir, "prop.glb");
        ModelExporter.ExportGlb(drawable, 0, glbPath, Resolve);
        var glb = File.ReadAllBytes(glbPath);
        // The GLB header is the glTF magic, version 2 and the total file length, then the first
        // chunk's length and its JSON type; the JSON text starts at byte 20.
        Assert.Equal(0x46546C67u, BinaryPrimitives.ReadUInt32LittleEndian(glb));
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(4)));
        Assert.Equal((uint)glb.Length, BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(8)));
        int jsonLength = BinaryPrimitives.ReadInt32LittleEndian(glb.AsSpan(12));
        Assert.Equal(0x4E4F534Au, BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(16)));
        using var json = JsonDocument.Parse(glb.AsMemory(20, jsonLength));
        var root = json.RootElement;
        // The single primitive's accessors must count the 4 positions and 6 indices of the quad.
        var primitive = Assert.Single(root.GetProperty("meshes").EnumerateArray()).GetProperty("primitives")[0];
        var accessors = root.GetProperty("accessors");
        Assert.Equal(4, accessors[primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()].GetProperty("count").GetInt32());
        Assert.Equal(6, accessors[primitive.GetProperty("indices").GetInt32()].GetProperty("count").GetInt32());
        Assert.Single(root.GetProperty("materials").EnumerateArray());
        Assert.Single(root.GetProperty("images").EnumerateArray());
        // The painted PNG must appear in the binary data after the JSON chunk.
        Assert.True(glb.AsSpan(20 + jsonLength).IndexOf(painted) >= 0);
    }

    [Fact]
    public void FragmentCloth_KeepsItsMaterialsRenderBucket()
    {
        // Fragment root at 0, an empty main drawable at 0x200, the cloth drawable (own shader group) at 0x800.
        var s = new Segment(0x1000);
        // The root pointers are written while Base is 0; Base then moves to 0x800 so
        // WriteDrawable's offsets and pointers land in the cloth drawable, and the main drawable
        // at 0x200 stays all zero.
        s.Ptr(48, 0x200); s.Ptr(248, 0x800);
        s.Base = 0x800;
        WriteDrawable(s);
        var file = ModelReader.FromRsc7(ResourceFile.BuildRsc7(ModelReader.FragmentVersion, s.Data, []), "car.yft");

        var drawable = Assert.Single(file.Drawables);
        Assert.Single(Assert.Single(drawable.Lods).Meshes);
        // The cloth drawable's own Alpha bucket must reach the single material.
        Assert.Equal(RenderBucketKind.Alpha, Assert.Single(drawable.Materials).RenderBucket);
    }

    /// <summary>A GTA V .ybn: one geometry bound with two TARMAC triangles (a quad).</summary>
    private static Segment BuildBounds()
    {
        var s = new Segment(0x400);
        s.U8(0x10, 4);                                      // geometry
        s.Vec(0x20, new Vector3(1, 1, 0)); s.F32(0x14, 1);
        s.Ptr(0x88, 0x200); s.Vec(0x90, new Vector3(1)); s.Ptr(0xb0, 0x180);
        // The counts give 4 vertices and 2 polygons; the vertices are 16-bit triplets at 0x180,
        // the corners (0,0,0), (1,0,0), (1,1,0) and (0,1,0).
        s.I32(0xd0, 4); s.I32(0xd4, 2);
        s.Ptr(0xf0, 0x1A0); s.U8(0x120, 1); s.U8(0x1A0, 4); // one material: TARMAC
        ushort[] corners = [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0];
        for (int i = 0; i < corners.Length; i++) s.U16(0x180 + i * 2, corners[i]);
        // Two 16-byte polygon records at 0x200 and 0x210, with vertex indices at +4, +6 and +8:
        // (0, 1, 2) and (0, 2, 3).
        s.U16(0x204, 0); s.U16(0x206, 1); s.U16(0x208, 2);
        s.U16(0x214, 0); s.U16(0x216, 2); s.U16(0x218, 3);
        return s;
    }

    [Fact]
    public void Bounds_BecomeCollisionLodWithSolidMaterialTexture()
    {
        var file = ModelReader.FromRsc7(ResourceFile.BuildRsc7(ModelReader.BoundsVersion, BuildBounds().Data, []), "box.ybn");

        Assert.Equal(ModelFileType.Bounds, file.Type);
        var drawable = Assert.Single(file.Drawables);
        // Bounds go into a LOD named Collision, and the two triangles give 6 indices.
        var mesh = Assert.Single(Assert.Single(drawable.Lods, l => l.Name == "Collision").Meshes);
        Assert.Equal(6, mesh.Indices.Length);
        var material = Assert.Single(drawable.Materials);
        Assert.Equal("TARMAC", material.ShaderName);
        // The material's diffuse name is the key of a texture embedded in the drawable itself.
        var texture = drawable.EmbeddedTextures!.Find(material.DiffuseTexture!)!;
        Assert.Equal(TextureFormat.A8R8G8B8, texture.Format);

        // The solid colour texture is the export's fallback when the resolver finds nothing.
        var obj = Path.Combine(_dir, "box.obj");
        // The resolver finds nothing, so the export writes the embedded texture; the expected PNG
        // is that texture decoded at 4 x 4 and named after the diffuse texture.
        ModelExporter.ExportObj(drawable, 0, obj, _ => null);
        Assert.Equal(PngWriter.EncodeBgra(TextureDecoder.DecodeToBgra(texture), 4, 4),
            File.ReadAllBytes(Path.Combine(_dir, material.DiffuseTexture + ".png")));
    }

    [Fact]
    public void CorruptResource_IsReportedAsMalformedModel()
    {
        var s = BuildBounds();
        s.I32(0xd0, int.MaxValue);                          // vertex count whose byte size overflows
        // The overflow must surface as ResourceFormatException, whose message starts with the file
        // name.
        var ex = Assert.Throws<ResourceFormatException>(() =>
            ModelReader.FromRsc7(ResourceFile.BuildRsc7(ModelReader.BoundsVersion, s.Data, []), "bad.ybn"));
        Assert.StartsWith("Malformed model resource 'bad.ybn':", ex.Message);
    }
}
