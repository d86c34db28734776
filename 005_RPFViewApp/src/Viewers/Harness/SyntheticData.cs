/*
 * Builds reproducible assets for the viewer harness: texture metadata with computed pixels, a
 * texture dictionary, a model with several drawables (some broken), an XML string and a byte blob.
 * Texture creates the metadata, and its Data array holds only zeros. Decode computes the visible
 * pixels from the texture's size, the mip level and NameHash, so the same inputs always give the
 * same image. Dictionary and Model mix good entries with edge cases, and Resolve supplies the one
 * texture that Model's materials expect from outside the embedded dictionary.
 */
using System.IO;
using System.Numerics;
using System.Text;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Harness;

/// <summary>
/// Deterministic synthetic assets for the UX harness. No game resources — every capture must be
/// reproducible and freely shareable.
/// </summary>
internal static class SyntheticData
{
    /// <summary>Raw format value the synthetic decoder rejects (corrupt-texture test).</summary>
    public const uint BrokenFormat = 0xBAD0BAD0;

    /// <summary>
    /// Procedural texture pattern for a synthetic texture at the given mip level, as BGRA pixels.
    /// </summary>
    public static byte[] Decode(GameTexture texture, int level)
    {
        // The check runs before any size math, so a texture built with raw: BrokenFormat throws at
        // every mip level. This is how the dictionary's broken_texture entry fails.
        if (texture.RawFormat == BrokenFormat)
            throw new InvalidDataException("Synthetic decode failure (corrupt block data).");

        // Each mip halves both sides and stops at 1. A 1024x512 texture gives 128x64 at level 3
        // and 1x1 at level 10.
        int w = Math.Max(1, texture.Width >> level), h = Math.Max(1, texture.Height >> level);
        var pixels = new byte[w * h * 4];
        // NameHash mod 4 picks the pattern. Dictionary's hashes 0 to 3 give checker, radial, waves
        // and stripes, and hash 6 wraps back to waves.
        int style = (int)(texture.NameHash % 4);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Sampling at pixel centres keeps u and v strictly inside 0..1, so the u*255 and
                // v*255 casts never reach 256.
                double u = (x + 0.5) / w, v = (y + 0.5) / h;
                byte r, g, b, a = 255;
                switch (style)
                {
                    case 0: // checker
                        // An 8x8 grid covers the image at any size. Blue alternates between 220
                        // and 40 per cell, while red and green ramp with u and v.
                        bool c = ((int)(u * 8) + (int)(v * 8)) % 2 == 0;
                        r = (byte)(u * 255); g = (byte)(v * 255); b = c ? (byte)220 : (byte)40;
                        break;
                    case 1: // radial with alpha falloff
                        double d = Math.Sqrt((u - .5) * (u - .5) + (v - .5) * (v - .5));
                        r = 250; g = 170; b = 40;
                        // Alpha is 255 within about 0.19 of the centre and falls to 0 at distance
                        // 0.5. For example, at d = 0.3 it is 0.2*2*255*1.6 = 163.
                        a = (byte)Math.Clamp((.5 - d) * 2 * 255 * 1.6, 0, 255);
                        break;
                    case 2: // gradient noise-free waves
                        // Plus or minus 100 around 128 keeps the channels in 28..228, so the byte
                        // cast never wraps.
                        r = (byte)(128 + 100 * Math.Sin(u * Math.PI * 6));
                        g = (byte)(128 + 100 * Math.Cos(v * Math.PI * 6));
                        b = 255;
                        break;
                    default: // stripes
                        // Stripes are w/16 pixels wide, which is 4 pixels for a 64-wide texture.
                        // Max(1, ...) avoids dividing by zero for widths under 16.
                        bool st = (x / Math.Max(1, w / 16)) % 2 == 0;
                        r = (byte)(st ? 30 : 200); g = 90; b = (byte)(v * 255);
                        break;
                }
                int i = (y * w + x) * 4;
                // Each pixel is stored as B, G, R, A, row-major with no padding, so a row is w*4
                // bytes.
                pixels[i] = b; pixels[i + 1] = g; pixels[i + 2] = r; pixels[i + 3] = a;
            }
        return pixels;
    }

    /// <summary>
    /// Builds metadata only. Data is a zero-filled array of w*h bytes, with a minimum of 16, or
    /// null when data is false. Format is always DXT5, and raw only decides whether Decode throws.
    /// </summary>
    public static GameTexture Texture(string name, int w, int h, int mips, uint hash,
        bool data = true, uint raw = 0x15) => new()
        {
            Name = name, NameHash = hash, Width = w, Height = h, MipLevels = mips,
            Stride = w * 4, Format = TextureFormat.DXT5, RawFormat = raw,
            Data = data ? new byte[Math.Max(16, w * h)] : null,
        };

    public static TextureDictionary Dictionary(int count)
    {
        // Seven fixed entries cover styles 0 to 3, a texture with no data, one that Decode rejects
        // and a 4096x4096 single-mip image. The loop starts at Count, so a count of seven or less
        // returns just these. Above that, entry i is 32<<(i%5) by 32<<((i+1)%5) with hash i; for
        // example, i = 7 gives 128x256.
        var textures = new List<GameTexture>
        {
            Texture("vehicle_generic_detail", 1024, 512, 11, 0),
            Texture("prop_alpha_circle", 256, 256, 9, 1),
            Texture("normal_waves_n", 512, 512, 10, 2),
            Texture("stripes_tall", 64, 256, 7, 3),
            Texture("reference_only", 128, 128, 1, 4, data: false),
            Texture("broken_texture", 256, 256, 1, 5, raw: BrokenFormat),
            Texture("huge_4k_single_mip", 4096, 4096, 1, 6),
        };

        // Many textures, to exercise the dictionary tree.
        for (int i = textures.Count; i < count; i++)
            textures.Add(Texture($"generated_texture_{i:D4}", 32 << (i % 5), 32 << ((i + 1) % 5), 4, (uint)i));

        return new TextureDictionary(textures);
    }

    public static ModelFile Model()
    {
        // The model holds three drawables: a well-formed one with two LODs, a dense one that
        // contains a corrupt mesh, and one with no materials or LODs.
        var model = new ModelFile { Type = ModelFileType.Drawable, Name = "synthetic.ydd", ResourceVersion = 165 };
        // checker_d lives in the good drawable's own dictionary, so material 0 finds it there.
        var embedded = new TextureDictionary(new[] { Texture("checker_d", 256, 256, 9, 0) });

        var good = new ModelDrawable
        {
            Name = "prop_synthetic_hi", EmbeddedTextures = embedded,
            BoundsMin = new(-1.5f, -1.5f, 0), BoundsMax = new(1.5f, 1.5f, 2),
        };
        good.Materials.Add(new() { Index = 0, ShaderName = "normal_spec", DiffuseTexture = "checker_d" });
        // stripes_ext is not embedded, and Resolve is the only code here that returns it.
        good.Materials.Add(new() { Index = 1, ShaderName = "default", DiffuseTexture = "stripes_ext" }); // external
        // Nothing here supplies does_not_exist: it is not embedded and Resolve returns null for
        // it.
        good.Materials.Add(new() { Index = 2, ShaderName = "emissive", DiffuseTexture = "does_not_exist" });

        // High (distance 30) and Medium (distance 80) place meshes in the same spots. Medium drops
        // the torus and cuts the sphere to 12x6 segments.
        var high = new ModelLod { Name = "High", Distance = 30 };
        high.Meshes.Add(Box("box", new(-1.5f, -.5f, 0), new(-.5f, .5f, 1), 0));
        high.Meshes.Add(Sphere("sphere", new(.8f, 0, .7f), .7f, 48, 24, 1));
        high.Meshes.Add(Torus("torus", new(0, 0, 1.6f), .9f, .18f, 64, 16, 2));
        var medium = new ModelLod { Name = "Medium", Distance = 80 };
        medium.Meshes.Add(Box("box_lod", new(-1.5f, -.5f, 0), new(-.5f, .5f, 1), 0));
        medium.Meshes.Add(Sphere("sphere_lod", new(.8f, 0, .7f), .7f, 12, 6, 1));
        good.Lods.Add(high);
        good.Lods.Add(medium);

        var dense = new ModelDrawable { Name = "prop_synthetic_dense" };
        dense.Materials.Add(new() { Index = 0, ShaderName = "default", DiffuseTexture = "checker_d" });
        var densemeshlod = new ModelLod { Name = "High" };
        // 256 slices by 128 stacks give 2*256*128 = 65,536 triangles over 257*129 = 33,153
        // vertices.
        densemeshlod.Meshes.Add(Sphere("dense_sphere", new(0, 0, 1), 1, 256, 128, 0)); // ~65k tris
        // A mesh with corrupt data: a NaN position, out-of-range indices and material.
        densemeshlod.Meshes.Add(new ModelMesh
        {
            Name = "corrupt", Positions = new[] { new Vector3(float.NaN, 0, 0), new(1, 0, 0), new(0, 1, 0) },
            Indices = new[] { 0, 1, 2, 0, 5, 9, -1, 2, 1 }, MaterialIndex = 7,
        });
        // dense sets no EmbeddedTextures, so checker_d is embedded only in the good drawable.
        dense.Lods.Add(densemeshlod);

        var empty = new ModelDrawable { Name = "empty_drawable" };

        model.Drawables.Add(good);
        model.Drawables.Add(dense);
        model.Drawables.Add(empty);
        return model;
    }

    public static GameTexture? Resolve(string name) => name.Equals("stripes_ext", StringComparison.OrdinalIgnoreCase)
        ? Texture("stripes_ext", 128, 128, 8, 3)
        : null;

    /// <summary>
    /// Each face gets its own four vertices, so normals stay flat per face. A box therefore has 24
    /// vertices and 36 indices.
    /// </summary>
    private static ModelMesh Box(string name, Vector3 min, Vector3 max, int material)
    {
        var pos = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>(); var idx = new List<int>();
        // Adds a quad from corner o along edges a and b. i is read before adding, so the indices
        // (0,1,2) and (0,2,3) point at the four new vertices.
        void Face(Vector3 o, Vector3 a, Vector3 b, Vector3 n)
        {
            int i = pos.Count;
            pos.AddRange(new[] { o, o + a, o + a + b, o + b });
            nrm.AddRange(new[] { n, n, n, n });
            uv.AddRange(new[] { new Vector2(0, 1), new(1, 1), new(1, 0), new(0, 0) });
            idx.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        // s is the box size. Each call below starts at one corner and spans two of the three axes.
        var s = max - min;
        Face(min, new(s.X, 0, 0), new(0, 0, s.Z), -Vector3.UnitY);
        Face(new(max.X, max.Y, min.Z), new(-s.X, 0, 0), new(0, 0, s.Z), Vector3.UnitY);
        Face(new(min.X, max.Y, min.Z), new(0, -s.Y, 0), new(0, 0, s.Z), -Vector3.UnitX);
        Face(new(max.X, min.Y, min.Z), new(0, s.Y, 0), new(0, 0, s.Z), Vector3.UnitX);
        Face(new(min.X, min.Y, max.Z), new(s.X, 0, 0), new(0, s.Y, 0), Vector3.UnitZ);
        Face(new(min.X, max.Y, min.Z), new(s.X, 0, 0), new(0, -s.Y, 0), -Vector3.UnitZ);
        return new ModelMesh { Name = name, Positions = pos.ToArray(), Normals = nrm.ToArray(), TexCoords = uv.ToArray(), Indices = idx.ToArray(), MaterialIndex = material };
    }

    private static ModelMesh Sphere(string name, Vector3 c, float r, int slices, int stacks, int material)
    {
        var pos = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>(); var idx = new List<int>();
        for (int j = 0; j <= stacks; j++)
        {
            // phi runs from 0 at +Z to pi at -Z. Each row repeats its first vertex at the seam so
            // u can reach 1, which gives (stacks+1)*(slices+1) vertices.
            double phi = Math.PI * j / stacks;
            for (int i = 0; i <= slices; i++)
            {
                double th = 2 * Math.PI * i / slices;
                var n = new Vector3((float)(Math.Sin(phi) * Math.Cos(th)), (float)(Math.Sin(phi) * Math.Sin(th)), (float)Math.Cos(phi));
                pos.Add(c + n * r); nrm.Add(n); uv.Add(new((float)i / slices, (float)j / stacks));
            }
        }
        for (int j = 0; j < stacks; j++) for (int i = 0; i < slices; i++)
        {
            // a is in this row and b is the same column in the next row. Each cell becomes
            // triangles (a,b,a+1) and (a+1,b,b+1).
            int a = j * (slices + 1) + i, b = a + slices + 1;
            idx.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
        }
        return new ModelMesh { Name = name, Positions = pos.ToArray(), Normals = nrm.ToArray(), TexCoords = uv.ToArray(), Indices = idx.ToArray(), MaterialIndex = material };
    }

    /// <summary>
    /// Builds a ring of radius R around the Z axis through c, with a tube of radius r. Unlike Box
    /// and Sphere, it sets no normals.
    /// </summary>
    private static ModelMesh Torus(string name, Vector3 c, float R, float r, int seg, int side, int material)
    {
        var pos = new List<Vector3>(); var uv = new List<Vector2>(); var idx = new List<int>();
        for (int i = 0; i <= seg; i++)
        {
            double th = 2 * Math.PI * i / seg;
            for (int j = 0; j <= side; j++)
            {
                double phi = 2 * Math.PI * j / side;
                pos.Add(c + new Vector3((float)((R + r * Math.Cos(phi)) * Math.Cos(th)), (float)((R + r * Math.Cos(phi)) * Math.Sin(th)), (float)(r * Math.Sin(phi))));
                // u is scaled by 4, so the texture repeats four times around the ring.
                uv.Add(new((float)i / seg * 4, (float)j / side));
            }
        }
        for (int i = 0; i < seg; i++) for (int j = 0; j < side; j++)
        {
            int a = i * (side + 1) + j, b = a + side + 1;
            idx.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
        }
        return new ModelMesh { Name = name, Positions = pos.ToArray(), TexCoords = uv.ToArray(), Indices = idx.ToArray(), MaterialIndex = material };
    }

    /// <summary>A large, structured XML document for the syntax-highlighted viewer.</summary>
    public static string Xml(int items)
    {
        // Item i has lodDist 100+i, flags 7*i, a five-digit name and a comment. For example, item
        // 3 reads 103.0, 21 and prop_item_00003.
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CMapTypes>\n  <archetypes>\n");
        for (int i = 0; i < items; i++)
            sb.Append($"    <Item type=\"CBaseArchetypeDef\">\n      <lodDist value=\"{100 + i}.0\" />\n" +
                $"      <flags value=\"{i * 7}\" />\n      <name>prop_item_{i:D5}</name>\n      <!-- comment {i} -->\n    </Item>\n");
        sb.Append("  </archetypes>\n</CMapTypes>\n");
        return sb.ToString();
    }

    public static byte[] Bytes(int length)
    {
        var data = new byte[length];
        // A fixed seed gives identical bytes on every run. Only the first 1 MiB is random, and
        // anything past it stays zero.
        new Random(1234).NextBytes(data.AsSpan(0, Math.Min(length, 1 << 20)));
        // An RSC7-looking header so the inspector has something plausible to show.
        Encoding.ASCII.GetBytes("RSC7 synthetic header — hello hex viewer!").CopyTo(data, 0);
        // Bytes 48 to 63 are zeroed after the random fill and the header, but only when the buffer
        // is longer than 64.
        if (length > 64) Array.Clear(data, 48, 16); // a zero run for highlight tests
        return data;
    }
}
