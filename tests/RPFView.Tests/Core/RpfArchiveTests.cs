using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Core.Indexing;
using RPFView.Core.Resources;

namespace RPFView.Tests.Core;

public sealed class RpfArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-core-").FullName;
    /// <summary>
    /// 600 copies of an 18-byte line make 10,800 bytes that compress well, so the file is stored
    /// deflated; random noise is stored as is.
    /// </summary>
    private readonly byte[] _text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("compressible line\n", 600)));
    /// <summary>
    /// Encrypt finds noise.bin's record by this size of 3000, so no other entry may have it; only
    /// 3000 &amp; ~15 = 2992 bytes get encrypted.
    /// </summary>
    private readonly byte[] _noise = RandomNumberGenerator.GetBytes(3000);

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>An archive with data\text.txt (deflated), data\noise.bin (stored) and root file top.dat, saved.</summary>
    private string MakeArchive(string name)
    {
        string path = PathOf(name);
        using var archive = RpfArchive.CreateNew(path, GtaKeys.Empty, overwrite: false);
        RpfDirectoryEntry data = archive.CreateDirectory(archive.Root, "data");
        archive.AddFile(data, "text.txt", _text, overwrite: false);
        archive.AddFile(data, "noise.bin", _noise, overwrite: false);
        archive.AddFile(archive.Root, "top.dat", [1, 2, 3], overwrite: false);
        archive.Save(false, null, default);
        return path;
    }

    private static byte[] Read(RpfArchive archive, string inner)
        => archive.FindEntry(inner, out RpfArchive? owner) is RpfFileEntry file ? owner!.ExtractFile(file) : throw new FileNotFoundException(inner);

    [Fact]
    public void CreatedArchive_SavesAndReadsBackEveryByte()
    {
        byte[] nestedBytes = File.ReadAllBytes(MakeArchive("inner.rpf"));
        // Byte i of the system data is i % 256; the read-back below checks index 4999.
        byte[] resource = ResourceFile.BuildRsc7(2, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray(), [9, 8, 7]);
        byte[] script = ResourceFile.BuildRsc7(10, RandomNumberGenerator.GetBytes(9000), []);
        string path = MakeArchive("outer.rpf");
        using (var archive = RpfArchive.Open(path, GtaKeys.Empty))
        {
            archive.AddFile(archive.Root, "model.ydr", resource, overwrite: false);
            archive.AddFile(archive.Root, "plain.ysc", script, overwrite: false);
            archive.AddFile(archive.Root, "inner.rpf", nestedBytes, overwrite: false);
            // An edit inside the (still pending) nested archive is written with the parent.
            RpfArchive nested = archive.OpenNested((RpfBinaryFileEntry)archive.Root.FindChild("inner.rpf"));
            nested.AddFile(nested.Root, "added.txt", [42], overwrite: false);
            // Opening the same entry again returns the same instance, so the pending edit is not
            // lost.
            Assert.Same(nested, archive.OpenNested((RpfBinaryFileEntry)archive.Root.FindChild("inner.rpf")));
            Assert.True(archive.IsDirty);
            archive.Save(createBackup: true, null, default);
            Assert.False(archive.IsDirty);
        }

        Assert.True(File.Exists(path + ".bak"));
        using var reopened = RpfArchive.Open(path, GtaKeys.Empty);
        Assert.Equal(RpfEncryption.Open, reopened.Encryption);
        // The entries are listed as the root, then its children by name, then the children of
        // data.
        Assert.Equal(["", "data", "inner.rpf", "model.ydr", "plain.ysc", "top.dat", "noise.bin", "text.txt"], reopened.Entries.Select(e => e.Name));
        // A script resource is probed: one whose payload inflates is not encrypted.
        Assert.False(((RpfFileEntry)reopened.FindEntry("plain.ysc", out _)!).IsEncrypted);
        Assert.Equal(script, Read(reopened, "plain.ysc"));
        Assert.Equal(_text, Read(reopened, "data\\text.txt"));
        Assert.True(((RpfBinaryFileEntry)reopened.FindEntry("data\\text.txt", out _)!).IsCompressed);
        Assert.False(((RpfBinaryFileEntry)reopened.FindEntry("data\\noise.bin", out _)!).IsCompressed);
        Assert.Equal(_noise, Read(reopened, "data\\noise.bin"));
        Assert.Equal([1, 2, 3], Read(reopened, "top.dat"));
        Assert.Equal(resource, Read(reopened, "model.ydr"));
        var ydr = (RpfResourceFileEntry)reopened.FindEntry("model.ydr", out _)!;
        Assert.Equal(2, ydr.Version);
        // 4999 % 256 = 135.
        Assert.Equal(4999 % 256, reopened.ExtractResource(ydr).SystemData[4999]);
        Assert.Equal(_text, Read(reopened, "inner.rpf\\data\\text.txt"));
        Assert.Equal([42], Read(reopened, "inner.rpf\\added.txt"));
        // FullPath joins the archive's disk path and the inner path with a backslash, through the
        // nested archive as well.
        Assert.Equal(path + "\\inner.rpf\\data\\text.txt", reopened.FindEntry("inner.rpf\\data\\text.txt", out _)!.FullPath);

        string extracted = PathOf("text.out");
        reopened.ExtractToFile((RpfFileEntry)reopened.FindEntry("data\\text.txt", out _)!, extracted);
        Assert.Equal(_text, File.ReadAllBytes(extracted));
    }

    [Fact]
    public void ResourceOf16MiBOrMore_KeepsItsSizeInItsStoredHeader()
    {
        // The record's 24-bit size saturates at 0xFFFFFF; the real size is then spread over the stored header.
        byte[] big = ResourceFile.BuildRsc7(2, RandomNumberGenerator.GetBytes(17 << 20), [1]);
        using var archive = RpfArchive.Open(MakeArchive("big.rpf"), GtaKeys.Empty);
        archive.AddFile(archive.Root, "big.ydr", big, overwrite: false);
        archive.Save(false, null, default);
        // A second save copies the stored resource.
        archive.Rename(archive.FindEntry("top.dat", out _)!, "top2.dat");
        // A second save has to rebuild the size from the stored header, not from the saturated
        // record.
        archive.Save(false, null, default);

        var entry = (RpfResourceFileEntry)archive.FindEntry("big.ydr", out _)!;
        Assert.Equal(big.Length, entry.Size);
        Assert.Equal(big, archive.ExtractFile(entry));
    }

    [Fact]
    public void RenameAndDelete_AreUndoneBySnapshot_AndSaved()
    {
        using var archive = RpfArchive.Open(MakeArchive("edit.rpf"), GtaKeys.Empty);
        RpfArchive.EditSnapshot before = archive.CaptureEditSnapshot();
        archive.Rename(archive.FindEntry("data\\text.txt", out _)!, "a.txt");
        archive.Delete(archive.FindEntry("top.dat", out _)!);
        // After the rename, a.txt sorts before noise.bin.
        Assert.Equal(["a.txt", "noise.bin"], ((RpfDirectoryEntry)archive.FindEntry("data", out _)!).Children.Select(c => c.Name));
        Assert.Null(archive.FindEntry("top.dat", out _));
        Assert.Equal(_text, Read(archive, "data\\a.txt"));

        string? reason = null;
        Assert.True(archive.CanRestoreEditSnapshot(before, ref reason));
        archive.RestoreEditSnapshot(before);
        Assert.False(archive.IsDirty);
        Assert.Equal(["", "data", "top.dat", "noise.bin", "text.txt"], archive.Entries.Select(e => e.Name));
        Assert.Equal("data\\text.txt", archive.FindEntry("data\\text.txt", out _)!.Path);

        archive.Rename(archive.FindEntry("data", out _)!, "zz");
        archive.Save(false, null, default);
        // Once the archive is saved, the earlier snapshot can no longer be restored.
        Assert.False(archive.CanRestoreEditSnapshot(before, ref reason));
        Assert.Equal(_text, Read(archive, "zz\\text.txt"));
    }

    [Fact]
    public void Save_IsRefused_WhenAnotherWriterChangedTheFile()
    {
        string path = MakeArchive("shared.rpf");
        using var archive = RpfArchive.Open(path, GtaKeys.Empty);
        archive.AddFile(archive.Root, "mine.txt", [1], overwrite: false);
        Assert.False(archive.HasChangedOnDisk());
        // FileShare.ReadWrite lets this second writer open the file while the archive still has it
        // open; the file grows by 512 bytes.
        using (var other = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            other.SetLength(other.Length + 512);
        long changed = new FileInfo(path).Length;

        Assert.True(archive.HasChangedOnDisk());
        Assert.Throws<RpfArchiveChangedException>(() => archive.Save(false, null, default));
        // The refused save leaves the file exactly as the other writer left it.
        Assert.Equal(changed, new FileInfo(path).Length);
        archive.DiscardChanges();
        Assert.False(archive.IsDirty);
        Assert.Null(archive.Root.FindChild("mine.txt"));
    }

    [Fact]
    public void AesArchive_IsReadWithTheKey_AndNeedsIt()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] file = File.ReadAllBytes(MakeArchive("aes.rpf"));
        using var aes = Aes.Create();
        aes.Key = key;
        // ECB without padding, in place, on whole 16-byte blocks; the same transform serves both
        // the data and the table.
        BlockTransform encrypt = block => aes.EncryptEcb(block, block, PaddingMode.None);
        Encrypt(file, encrypt, encrypt);
        // Offset 12 of the header holds the encryption type.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), (uint)RpfEncryption.Aes);
        string path = PathOf("encrypted.rpf");
        File.WriteAllBytes(path, file);

        using (var archive = RpfArchive.Open(path, new GtaKeys(key, null, null)))
        {
            Assert.Equal(RpfEncryption.Aes, archive.Encryption);
            Assert.True(((RpfFileEntry)archive.FindEntry("data\\noise.bin", out _)!).IsEncrypted);
            Assert.Equal(_noise, Read(archive, "data\\noise.bin"));
            Assert.Equal(_text, Read(archive, "data\\text.txt"));
            // A save writes the archive decrypted.
            archive.Rename(archive.FindEntry("top.dat", out _)!, "top2.dat");
            archive.Save(false, null, default);
        }
        // Opening with no keys proves that the save wrote the archive decrypted.
        using (var saved = RpfArchive.Open(path, GtaKeys.Empty))
            Assert.Equal(_noise, Read(saved, "data\\noise.bin"));

        // WriteWith changes only the type field of the encrypted bytes, so an open without keys
        // must name the type it needs.
        Assert.Equal(RpfEncryption.Aes, Assert.Throws<RpfKeysRequiredException>(
            () => RpfArchive.Open(WriteWith(file, RpfEncryption.Aes), GtaKeys.Empty)).Encryption);
        Assert.Equal(RpfEncryption.Ng, Assert.Throws<RpfKeysRequiredException>(
            () => RpfArchive.Open(WriteWith(file, RpfEncryption.Ng), GtaKeys.Empty)).Encryption);
    }

    [Fact]
    public void NgArchive_IsReadWithTheKeyChosenByNameAndLength()
    {
        // Tables that make type-A rounds the identity and type-B rounds a byte permutation (out[i] = in[Perm[i]],
        // of order 4), and one key of 0x5A bytes: 17 rounds then decrypt as Perm applied 14 times (= twice, its own
        // inverse) and one XOR with 0x5A, so a block is encrypted by XOR and Perm applied twice.
        int[] perm = [0, 13, 10, 7, 4, 1, 14, 11, 8, 5, 2, 15, 12, 9, 6, 3];
        uint[][][] tables = [.. Enumerable.Range(0, 17).Select(_ => Enumerable.Range(0, 16)
            .Select(t => Enumerable.Range(0, 256).Select(b => (uint)b << (8 * (t % 4))).ToArray()).ToArray())];
        byte[] file = File.ReadAllBytes(MakeArchive("ng.rpf"));
        // 101 keys of 272 bytes, which is 17 rounds × 16 bytes.
        byte[][] keys = [.. Enumerable.Range(0, 101).Select(_ => new byte[272])];
        // The table's key index is (hash of the archive name + file length + 61) % 101, computed
        // in wrapping uint arithmetic; encryption does not change the length.
        keys[unchecked(Jenkins.Hash("ng.rpf") + (uint)file.Length + 61) % 101].AsSpan().Fill(0x5A);

        // An entry's key is chosen by its name and its uncompressed size.
        keys[unchecked(Jenkins.Hash("noise.bin") + (uint)_noise.Length + 61) % 101].AsSpan().Fill(0xA5);
        Encrypt(file, Ng(0xA5), Ng(0x5A));
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), (uint)RpfEncryption.Ng);
        string path = PathOf("ng.rpf");
        File.WriteAllBytes(path, file);

        using var archive = RpfArchive.Open(path, new GtaKeys(null, keys, tables));
        Assert.Equal(RpfEncryption.Ng, archive.Encryption);
        Assert.Equal(_noise, Read(archive, "data\\noise.bin"));

        BlockTransform Ng(byte xor) => data =>
        {
            for (var block = 0; block + 16 <= data.Length; block += 16)
            {
                byte[] plain = data.Slice(block, 16).ToArray();
                for (var i = 0; i < 16; i++)
                    data[block + perm[perm[i]]] = (byte)(plain[i] ^ xor);
            }
        };
    }

    /// <summary>Marks data\noise.bin (stored plain) encrypted and encrypts its whole blocks, then the table of contents.</summary>
    private void Encrypt(byte[] file, BlockTransform noise, BlockTransform table)
    {
        // The entry count is at offset 4, and the 16-byte records start at offset 16.
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4));
        for (var i = 0; i < count; i++)
        {
            Span<byte> record = file.AsSpan(16 + i * 16, 16);
            if (BinaryPrimitives.ReadUInt32LittleEndian(record[8..]) == _noise.Length)
            {
                // The top 24 bits of the record's first eight bytes give a 512-byte block number;
                // block 3 starts at offset 1536.
                noise(file.AsSpan((int)(BinaryPrimitives.ReadUInt64LittleEndian(record) >> 40) * 512, _noise.Length & ~15));
                BinaryPrimitives.WriteUInt32LittleEndian(record[12..], 1);
            }
        }
        // The span covers count × 16 record bytes plus the length stored at offset 8, cut down to
        // whole 16-byte blocks.
        table(file.AsSpan(16, (int)(count * 16 + BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(8))) & ~15));
    }

    private string WriteWith(byte[] file, RpfEncryption encryption)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), (uint)encryption);
        string path = PathOf($"needs-{encryption}.rpf");
        File.WriteAllBytes(path, file);
        return path;
    }

    [Fact]
    public void NonRpf7Header_IsRefused_NotMisread()
    {
        // 64 zero bytes do not carry an RPF7 header, so the open must fail instead of reading
        // garbage.
        File.WriteAllBytes(PathOf("junk.rpf"), new byte[64]);
        Assert.Throws<InvalidDataException>(() => RpfArchive.Open(PathOf("junk.rpf"), GtaKeys.Empty));
    }

    [Fact]
    public async Task GameIndex_ListsArchiveContents_AndFindsThem()
    {
        Directory.CreateDirectory(PathOf("game"));
        File.Move(MakeArchive("one.rpf"), PathOf(Path.Combine("game", "one.rpf")));
        File.WriteAllText(PathOf(Path.Combine("game", "loose.txt")), "x");

        GameIndex index = await GameIndex.BuildAsync(PathOf("game"), GtaKeys.Empty);
        Assert.Empty(index.Errors);
        IndexedEntry hit = Assert.Single(index.Search("noise ext:bin"));
        // VirtualPath is the archive's disk path followed by the inner path, joined with
        // backslashes.
        Assert.Equal(Path.Combine(index.RootFolder, "one.rpf") + "\\data\\noise.bin", hit.VirtualPath);
        Assert.Equal(_noise.Length, hit.Size);
        Assert.Contains(index.Search("data"), e => e.IsDirectory);
    }

    [Fact]
    public void Jenkins_IsTheCaseFoldingJoaat()
    {
        Assert.Equal(0u, Jenkins.Hash(""));
        Assert.Equal(0xF1FE2B71u, Jenkins.Hash("DiffuseSampler"));
        Assert.Equal(0x2B5170FDu, Jenkins.Hash("texturesampler"));
        Assert.Equal(0x46B7C64Fu, Jenkins.Hash("BUMPSAMPLER"));
        Assert.Equal(0x608799C6u, Jenkins.Hash("SpecSampler"));
        // The hash ignores case and treats / and \ as the same character.
        Assert.Equal(Jenkins.Hash("a/b"), Jenkins.Hash("A\\B"));
    }
}
