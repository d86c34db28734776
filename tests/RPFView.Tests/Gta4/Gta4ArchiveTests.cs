using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;

namespace RPFView.Tests.Gta4;

/// <summary>
/// Each test instance gets its own temp folder and a fresh random key. Dispose deletes the folder
/// with everything in it.
/// </summary>
public sealed class Gta4ArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-gta4-").FullName;
    private readonly Gta4Key _key = new(RandomNumberGenerator.GetBytes(Gta4Key.Length));
    private readonly byte[] _text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("gta iv line\n", 500)));
    private readonly byte[] _noise = RandomNumberGenerator.GetBytes(3000);
    private readonly byte[] _model = Gta4Resource.Build(110, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray(), [7, 8, 9]);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// An empty GTA IV archive, made byte by byte: RPF2/RPF3 with only a root directory, or IMG3 with no items.
    /// With a key its table (and the IMG3 header block) is encrypted.
    /// </summary>
    private string MakeEmpty(string name, Gta4Key? key)
    {
        byte[] data;
        if (name.EndsWith(".img"))
        {
            // Only the first 16 bytes go through the key. The value written at offset 16 stays
            // plain.
            data = new byte[20];
            BinaryPrimitives.WriteUInt32LittleEndian(data, 0xA94E2A52);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), 3);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(16), 16);
            key?.Encrypt(data.AsSpan(0, 16));
        }
        else
        {
            // Everything after the 2048-byte header is the table, and only that part is encrypted.
            data = new byte[2048 + 32];
            // A name containing "rpf3" gives RPF3. Any other non-.img name gives RPF2.
            Encoding.ASCII.GetBytes(name.Contains("rpf3") ? "RPF3" : "RPF2").CopyTo(data, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), 32);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), 1);
            // The field at 16 is 1 when the table is encrypted and 0 when it is plain.
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), key is null ? 0u : 1u);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2048 + 8), 0x80000001);
            key?.Encrypt(data.AsSpan(2048));
        }
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static byte[] Read(RpfArchive archive, string inner)
        => archive.FindEntry(inner, out RpfArchive? owner) is RpfFileEntry file ? owner!.ExtractFile(file) : throw new FileNotFoundException(inner);

    [Theory]
    [InlineData("game.rpf")]
    [InlineData("audio_rpf3.rpf")]
    [InlineData("cdimages.img")]
    public void EncryptedArchive_EditsSaveInItsOwnFormatAndReopen(string name)
    {
        string path = MakeEmpty(name, _key);
        bool img = name.EndsWith(".img"), rpf3 = name.Contains("rpf3");
        // RPF3 stores hashes: known names come back, others as hash_XXXXXXXX.
        HashNames.Gta4Files.AddRange(["g4t_notes.txt", "g4t_model.wdr", "g4t_data", "g4t_inner.dat", "g4t_renamed.txt"]);
        // This name is never registered, so in RPF3 it can only be found by its formatted hash.
        string noise = rpf3 ? HashNames.FormatHash(Jenkins.Hash("g4t_noise.bin")) : "g4t_noise.bin";

        // Without the key, opening fails but still reports which encryption is needed.
        Assert.Equal(RpfEncryption.Gta4, Assert.Throws<RpfKeysRequiredException>(() => RpfArchive.Open(path, GtaKeys.Empty)).Encryption);
        using (var archive = RpfArchive.Open(path, GtaKeys.Empty, null, _key))
        {
            Assert.True(archive.IsGta4);
            Assert.False(archive.IsReadOnly);
            archive.AddFile(archive.Root, "g4t_notes.txt", _text, overwrite: false);
            archive.AddFile(archive.Root, "g4t_noise.bin", _noise, overwrite: false);
            archive.AddFile(archive.Root, "g4t_model.wdr", _model, overwrite: false);
            // IMG3 archives get no subfolder here. The expected entry lists at 105 differ
            // accordingly.
            if (!img)
                archive.AddFile(archive.CreateDirectory(archive.Root, "g4t_data"), "g4t_inner.dat", [1, 2, 3], overwrite: false);
            archive.Save(false, null, default);
        }

        // The table is encrypted again: no name shows in the file.
        Assert.DoesNotContain("g4t_", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        using (var archive = RpfArchive.Open(path, GtaKeys.Empty, null, _key))
        {
            Assert.Equal(RpfEncryption.Gta4, archive.Encryption);
            Assert.Equal(_text, Read(archive, "g4t_notes.txt"));
            Assert.Equal(_noise, Read(archive, noise));
            Assert.Equal(_model, Read(archive, "g4t_model.wdr"));
            var model = Assert.IsType<RpfResourceFileEntry>(archive.FindEntry("g4t_model.wdr", out _));
            Assert.Equal(110, model.Version);
            Assert.Equal(4999 % 256, archive.ExtractResource(model).SystemData[4999]);
            if (!img)
            {
                Assert.Equal([1, 2, 3], Read(archive, "g4t_data\\g4t_inner.dat"));
                // Compression is only checked for the RPF formats.
                Assert.True(((RpfBinaryFileEntry)archive.FindEntry("g4t_notes.txt", out _)!).IsCompressed);
                Assert.False(((RpfBinaryFileEntry)archive.FindEntry(noise, out _)!).IsCompressed);
            }

            // Rename, delete and replace in one save. The next reopen has to show all three.
            archive.Rename(archive.FindEntry("g4t_notes.txt", out _)!, "g4t_renamed.txt");
            archive.Delete(archive.FindEntry(noise, out _)!);
            archive.ReplaceFile((RpfFileEntry)archive.FindEntry("g4t_model.wdr", out _)!, Gta4Resource.Build(8, [5, 6], []));
            archive.Save(false, null, default);
        }

        using (var archive = RpfArchive.Open(path, GtaKeys.Empty, null, _key))
        {
            // The expected order is the root (empty name) first, then root children by name, then
            // the subfolder's file.
            Assert.Equal(img ? ["", "g4t_model.wdr", "g4t_renamed.txt"] : ["", "g4t_data", "g4t_model.wdr", "g4t_renamed.txt", "g4t_inner.dat"],
                archive.Entries.Select(e => e.Name));
            Assert.Equal(_text, Read(archive, "g4t_renamed.txt"));
            Assert.Equal(8, ((RpfResourceFileEntry)archive.FindEntry("g4t_model.wdr", out _)!).Version);
        }
    }

    [Fact]
    public void NestedArchive_IsReadOnly_AndNamesFromTheGameResolveRpf3Hashes()
    {
        // An unencrypted IMG3 with one file. Its bytes get embedded in the RPF3 below.
        using (var inner = RpfArchive.Open(MakeEmpty("inner.img", null), GtaKeys.Empty))
        {
            inner.AddFile(inner.Root, "g4t_zone.ide", [4, 5], overwrite: false);
            inner.Save(false, null, default);
        }
        byte[] innerBytes = File.ReadAllBytes(Path.Combine(_dir, "inner.img"));
        using (var audio = RpfArchive.Open(MakeEmpty("audio_rpf3.rpf", null), GtaKeys.Empty))
        {
            audio.AddFile(audio.Root, "g4t_zone_sounds.dat", [6], overwrite: false);
            audio.AddFile(audio.Root, "g4t_nested.img", innerBytes, overwrite: false);
            audio.Save(false, null, default);
        }

        // The install holds g4t_zone_sounds.dat as a file and g4t_zone.ide inside its IMG3.
        File.WriteAllBytes(Path.Combine(_dir, "g4t_zone_sounds.dat"), [0]);
        Assert.True(Gta4FileNames.LoadFromGame(_dir, default) >= 3);
        // The name without its extension must become a known hash as well.
        Assert.True(HashNames.Gta4Files.TryGetName(Jenkins.Hash("g4t_zone"), out _));

        using var archive = RpfArchive.Open(Path.Combine(_dir, "audio_rpf3.rpf"), GtaKeys.Empty);
        Assert.Equal(RpfEncryption.None, archive.Encryption);
        Assert.Equal([6], Read(archive, "g4t_zone_sounds.dat"));
        // The nested archive's name was never registered, so it is reached by hash.
        RpfArchive nested = archive.OpenNested((RpfBinaryFileEntry)archive.FindEntry(HashNames.FormatHash(Jenkins.Hash("g4t_nested.img")), out _)!);
        Assert.True(nested.IsReadOnly);
        Assert.Equal([4, 5], Read(nested, "g4t_zone.ide"));
        // An archive opened from inside another can be read but not changed.
        Assert.Throws<NotSupportedException>(() => nested.AddFile(nested.Root, "x.dat", [1], overwrite: false));
    }

    [Fact]
    public void FindInExecutable_FindsTheKeyByItsSha1()
    {
        byte[] key = RandomNumberGenerator.GetBytes(Gta4Key.Length);
        byte[] exe = RandomNumberGenerator.GetBytes(70_000);
        // An odd offset past the first 64 KiB, so the key is neither aligned nor near the start.
        key.CopyTo(exe, 65_537);
        string path = Path.Combine(_dir, "GTAIV.exe");
        File.WriteAllBytes(path, exe);

        Assert.Equal(key, Gta4Key.FindInExecutable(path, [SHA1.HashData(key)], default)!.KeySpan.ToArray());
        // A hash that matches nothing gives null rather than an exception.
        Assert.Null(Gta4Key.FindInExecutable(path, [SHA1.HashData(_noise)], default));
        Assert.Throws<FileNotFoundException>(() => Gta4Key.FindInExecutable(Path.Combine(_dir, "missing.exe"), default));
    }
}
