/*
 * Builds a small GTA V game folder on disk once for a test class and runs the command-line app in
 * process against it. The constructor writes GTA5.exe and a key file, encodes a texture, builds
 * lang.rpf outside the game folder, and stores its bytes inside x64a.rpf together with metadata,
 * an RBF file, the texture dictionary, a model and a collision. The model and collision are
 * hand-built resource blocks made by the byte helpers at the end. Run swaps the app's text and
 * binary output and its data paths for ones below Root, so no test reaches a real install or a
 * real names file.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using RPFView.Cli;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.Tests.Cli;

/// <summary>
/// A small GTA V game folder, built once for the CLI tests: GTA5.exe, x64a.rpf (OPEN) with weapon
/// metadata, an RBF file, a texture dictionary, a model and a collision next to it, and a nested lang.rpf
/// holding american.gxt2; the keys (a made-up AES key) lie in a folder beside the game.
/// </summary>
public sealed class CliGameFolder : IDisposable
{
    /// <summary>
    /// Unique temp folder; Dispose removes it with everything below it.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("rpfview-cli-").FullName;
    public string Game => Path.Combine(Root, "game");
    public string Keys => Path.Combine(Root, "keys");
    public string HashNamesFile => Path.Combine(Root, "names", "hashnames.txt");

    /// <summary>
    /// Plain ASCII, so its string length equals its UTF-8 byte count, which the find test expects
    /// as the size.
    /// </summary>
    public const string WeaponsMeta = "<CWeaponInfoBlob>\n  <Name>WEAPON_PISTOL</Name>\n</CWeaponInfoBlob>\n";
    public readonly byte[] Loadouts = Encoding.UTF8.GetBytes("<CPedLoadouts />\n");
    public readonly byte[] Gxt2 = Gxt2Table(Jenkins.Hash("CLI_HELLO"), "Hello there");
    /// <summary>One 64 x 64 texture (test_diffuse) with five mip levels.</summary>
    public readonly byte[] Ytd;

    public CliGameFolder()
    {
        Directory.CreateDirectory(Game);
        Directory.CreateDirectory(Keys);
        // Two bytes only; the ls test expects this file's size to be 2.
        File.WriteAllBytes(Path.Combine(Game, "GTA5.exe"), "MZ"u8.ToArray());
        File.WriteAllBytes(Path.Combine(Keys, "gtav_aes_key.dat"), RandomNumberGenerator.GetBytes(32));
        var pixels = new byte[64 * 64 * 4];
        // Every 4-byte pixel gets 255 in bytes 2 and 3 and 0 elsewhere, so the texture is one
        // solid colour.
        for (int i = 0; i < pixels.Length; i += 4) pixels[i + 2] = pixels[i + 3] = 255;
        Ytd = TextureDictionaryWriter.Build([TextureEncoder.Encode("test_diffuse", pixels, 64, 64,
            new TextureEncodeOptions { Format = TextureFormat.A8R8G8B8 })]);

        // The nested archive is saved as its own file in Root, outside Game, and its bytes are
        // then added as a file entry, so the game folder holds only GTA5.exe and x64a.rpf.
        string lang = Path.Combine(Root, "lang.rpf");
        using (var nested = RpfArchive.CreateNew(lang, GtaKeys.Empty, true))
        {
            nested.AddFile(nested.Root, "american.gxt2", Gxt2, false);
            nested.Save(false, null, default);
        }
        using var archive = RpfArchive.CreateNew(Path.Combine(Game, "x64a.rpf"), GtaKeys.Empty, true);
        // Creates each named folder under the previous one, starting at the archive root:
        // Dir("common", "data", "ai") gives common\data\ai.
        RpfDirectoryEntry Dir(params string[] names) => names.Aggregate(archive.Root, archive.CreateDirectory);
        archive.AddFile(Dir("common", "data", "ai"), "weapons.meta", Encoding.UTF8.GetBytes(WeaponsMeta), false);
        var data = Dir("data");
        archive.AddFile(data, "loadouts.meta", Loadouts, false);
        // Hand-built RBF bytes; the convert and cat tests only look for a root element in the
        // decoded text.
        archive.AddFile(data, "test.rbf", [.. "RBF0"u8, 0, 0, 4, 0, .. "root"u8, 0, 0, 0, 0, 0, 0, 0xFF, 0xFF], false);
        var props = Dir("props");
        archive.AddFile(props, "test_prop.ytd", Ytd, false);
        // The model and collision blocks below are wrapped as RSC7 resources, each with an empty
        // final array.
        archive.AddFile(props, "test_prop.ydr", ResourceFile.BuildRsc7(ModelReader.DrawableVersion, Drawable(), []), false);
        archive.AddFile(props, "box.ybn", ResourceFile.BuildRsc7(ModelReader.BoundsVersion, Bounds(), []), false);
        archive.AddFile(archive.Root, "lang.rpf", File.ReadAllBytes(lang), false);
        archive.Save(false, null, default);
    }

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>The options that point a command at this game.</summary>
    public string[] G => ["--game", Game, "--keys", Keys];

    public sealed record Result(int Code, string Out, string Err, byte[] Binary);

    /// <summary>Runs the command line in process, with the app's data (index, names) kept below <see cref="Root"/>.</summary>
    public Result Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var binary = new MemoryStream();
        // DefaultGameFolder returning null keeps the app from finding an installed game, and the
        // empty LoadNames keeps it from loading names elsewhere; the index and name files go under
        // Root.
        var app = new CliApp(output, error)
        {
            DefaultGameFolder = _ => null,
            LoadNames = (_, _) => { },
            IndexFolder = Path.Combine(Root, "index"),
            HashNamesFile = HashNamesFile,
            Rdr2NamesFile = Path.Combine(Root, "names", "rdr2names.txt"),
            OpenBinaryOutput = () => binary,
        };
        int code = app.Run(args);
        // Carriage returns are removed from standard output only, so expected text can use \n on
        // any system; the error text stays as written.
        return new Result(code, output.ToString().Replace("\r", ""), error.ToString(), binary.ToArray());
    }

    private static byte[] Gxt2Table(uint hash, string text)
    {
        // A 16-byte header holds the tag, the value 1, the label hash and 16, which is where the
        // text begins because it is appended right after the header and ends with a zero byte.
        var table = new byte[16];
        "2TXG"u8.CopyTo(table);
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(8), hash);
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(12), 16);
        return [.. table, .. Encoding.UTF8.GetBytes(text), 0];
    }

    private static void U16(byte[] s, int o, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(o), v);
    private static void U32(byte[] s, int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(o), v);
    /// <summary>
    /// A pointer is ResourceReader.SystemBase plus an offset in the same buffer: Ptr(s, 16, 0x200)
    /// points at offset 0x200.
    /// </summary>
    private static void Ptr(byte[] s, int o, int target) => BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(o), ResourceReader.SystemBase + (ulong)target);
    private static void Vec(byte[] s, int o, Vector3 v) { BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(o), v.X); BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(o + 4), v.Y); BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(o + 8), v.Z); }

    /// <summary>
    /// A GTA V drawable "test_prop": one shader whose DiffuseSampler names test_diffuse (found in the
    /// test_prop.ytd next to it), and a High LOD with one quad (position, normal, UV).
    /// </summary>
    private static byte[] Drawable()
    {
        // The buffer starts zero-filled, so any field not written below reads as 0.
        var s = new byte[0x800];
        Ptr(s, 16, 0x200); Vec(s, 64, new Vector3(1, 1, 0)); Ptr(s, 80, 0x300); BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(112), 100);
        Ptr(s, 168, 0x180); "test_prop"u8.CopyTo(s.AsSpan(0x180));
        Ptr(s, 0x210, 0x240); U16(s, 0x218, 1); Ptr(s, 0x240, 0x260);
        Ptr(s, 0x260, 0x2A0); U32(s, 0x268, Jenkins.Hash("normal_spec")); s[0x270] = 1;
        Ptr(s, 0x2A8, 0x400); U32(s, 0x2B0, Jenkins.Hash("DiffuseSampler"));
        Ptr(s, 0x428, 0x430); "test_diffuse"u8.CopyTo(s.AsSpan(0x430));
        Ptr(s, 0x300, 0x320); U16(s, 0x308, 1); U16(s, 0x30A, 1); Ptr(s, 0x320, 0x340);
        Ptr(s, 0x348, 0x380); U16(s, 0x350, 1); Ptr(s, 0x360, 0x390); Ptr(s, 0x380, 0x500);
        Ptr(s, 0x518, 0x600); Ptr(s, 0x538, 0x680);
        U16(s, 0x608, 32); Ptr(s, 0x610, 0x700); U32(s, 0x618, 4); Ptr(s, 0x630, 0x660);
        U32(s, 0x660, 0x49); U16(s, 0x664, 32); BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(0x668), 6 | 6 << 12 | 5 << 24);
        U32(s, 0x688, 6); Ptr(s, 0x690, 0x6C0);
        // Two triangles, 0-1-2 and 0-2-3, cover the four corners of the quad.
        ushort[] indices = [0, 1, 2, 0, 2, 3];
        for (int i = 0; i < indices.Length; i++) U16(s, 0x6C0 + i * 2, indices[i]);
        Vector3[] corners = [new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0)];
        // Each vertex takes 32 bytes from 0x700: position at +0, normal at +12 (always +Z), and U
        // and V at +24 and +28, set to the corner's X and Y so the UV runs from 0 to 1 across the
        // quad.
        for (int v = 0; v < 4; v++)
        {
            Vec(s, 0x700 + v * 32, corners[v]); Vec(s, 0x70C + v * 32, Vector3.UnitZ);
            BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(0x718 + v * 32), corners[v].X);
            BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(0x71C + v * 32), corners[v].Y);
        }
        return s;
    }

    /// <summary>A GTA V collision (.ybn): one geometry bound with a TARMAC quad; it embeds a texture of its material's colour.</summary>
    private static byte[] Bounds()
    {
        var s = new byte[0x400];
        // The buffer starts zero-filled, so every field not set in this method stays 0.
        s[0x10] = 4; Vec(s, 0x20, new Vector3(1, 1, 0)); BinaryPrimitives.WriteSingleLittleEndian(s.AsSpan(0x14), 1);
        Ptr(s, 0x88, 0x200); Vec(s, 0x90, new Vector3(1)); Ptr(s, 0xb0, 0x180);
        U32(s, 0xd0, 4); U32(s, 0xd4, 2); Ptr(s, 0xf0, 0x1A0); s[0x120] = 1; s[0x1A0] = 4;
        // Four triples, one per quad corner, written from 0x180, the offset the pointer at 0xb0
        // targets.
        ushort[] corners = [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0];
        for (int i = 0; i < corners.Length; i++) U16(s, 0x180 + i * 2, corners[i]);
        U16(s, 0x206, 1); U16(s, 0x208, 2); U16(s, 0x216, 2); U16(s, 0x218, 3);
        return s;
    }
}
