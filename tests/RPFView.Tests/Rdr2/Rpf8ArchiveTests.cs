/*
 * Assembles unencrypted RPF8 archives in memory, with a 16-byte header, 24-byte entries of three
 * 64-bit words and each entry's data padded to 16 bytes, writes them to a temporary folder and
 * opens them with RpfArchive.Open. MakeArchive covers a folder plus stored, deflated, resource,
 * Oodle-packed and nested entries, and the tests check paths, extraction, the read-only state and
 * the errors for a missing Oodle library and an encrypted table. The last test checks the RDR2 key
 * cache lookup and that key setup fails at a step that depends on the OS.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;

namespace RPFView.Tests.Rdr2;

public sealed class Rpf8ArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-rdr2-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>One table entry: its three words, and the stored bytes its offset points at (null for a directory).</summary>
    private sealed record Entry(ulong Word0, ulong Word1, ulong Word2, byte[]? Stored = null);

    /// <summary>
    /// Word 0 is the name hash with 0xFF at bit 40 and 0xFE at bit 48; word 2 gives the index of
    /// the first child and, from bit 32, how many children follow in a row.
    /// </summary>
    private static Entry Dir(uint hash, uint firstChild, uint childCount)
        => new((ulong)hash | 0xFFUL << 40 | 0xFEUL << 48, 0, firstChild | (ulong)childCount << 32);

    /// <summary>A file entry; the stored bytes are padded to 16 and placed by <see cref="Build"/>.</summary>
    private static Entry FileEntry(uint hash, byte extension, byte[] stored, int compressor, ulong word2, bool resource = false)
        => new((ulong)hash | 0xFFUL << 40 | (ulong)extension << 48 | (resource ? 1UL << 56 : 0),
            (ulong)compressor << 59, word2, stored);

    /// <summary>An unencrypted RPF8 archive: header, the 24-byte entries, then each entry's data at a 16-byte boundary.</summary>
    private static byte[] Build(params Entry[] entries)
    {
        var output = new MemoryStream();
        // The data region starts after the header and table rounded up to 16: with 7 entries that
        // is 16 + 168 = 184, rounded up to 192.
        output.Write(new byte[(16 + 24 * entries.Length + 15) & ~15]);
        // Entries go to a separate stream because word 1 needs each data offset, known only once
        // the data is written; the table is copied in at 16 at the end.
        var table = new BinaryWriter(new MemoryStream());
        foreach (Entry entry in entries)
        {
            ulong word1 = entry.Word1;
            if (entry.Stored is { } stored)
            {
                long offset = output.Position, length = (stored.Length + 15) & ~15;
                output.Write(stored);
                output.Write(new byte[length - stored.Length]);
                // Length and offset are stored in 16-byte units, the length in the low bits and
                // the offset from bit 28; a 5-byte stored file pads to 16, a length of 1.
                word1 |= (ulong)(length >> 4) | (ulong)(offset >> 4) << 28;
            }
            table.Write(entry.Word0);
            table.Write(word1);
            table.Write(entry.Word2);
        }
        byte[] bytes = output.ToArray();
        // Magic at 0 and entry count at 4; the other header bytes stay zero, and the encrypted
        // test sets byte 12 to 1.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, 0x52504638);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)entries.Length);
        ((MemoryStream)table.BaseStream).ToArray().CopyTo(bytes, 16);
        return bytes;
    }

    private static byte[] Deflate(byte[] data)
    {
        var output = new MemoryStream();
        // Raw deflate with no zlib header; leaveOpen keeps the output open, and disposing the
        // DeflateStream flushes its last block before ToArray.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// 50 copies of an 18-byte line, 900 bytes that deflate to far fewer.
    /// </summary>
    private readonly byte[] _text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("<Item>rdr2</Item>\n", 50)));

    /// <summary>
    /// Root: folder rdr2test_folder (a resource, a deflated file, an Oodle-compressed file), a stored file with an
    /// unknown name, and a nested archive holding one stored file. The names known through HashNames.Rdr2Files
    /// resolve; the extension ids are arbitrary.
    /// </summary>
    private string MakeArchive()
    {
        // The registered names make the folder and texture hashes resolve; the other hashes are
        // listed as hash_ plus eight hex digits.
        HashNames.Rdr2Files.AddRange(["rdr2test_folder", "rdr2test_texture"]);
        byte[] system = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray(), graphics = Enumerable.Repeat((byte)7, 32).ToArray();
        // The nested archive's root has one child, a 3-byte stored file; the whole nested archive
        // is stored uncompressed in the outer one.
        byte[] nested = Build(Dir(0, 1, 1), FileEntry(0xA1, 25, [5, 6, 7], 0, 3));
        string path = Path.Combine(_dir, "test.rpf");
        // Entry 0 is the root with children 1 to 3, and entry 1 is the folder with children 4 to
        // 6.
        File.WriteAllBytes(path, Build(
            Dir(0, 1, 3),
            Dir(Jenkins.Hash("rdr2test_folder"), 4, 3),
            FileEntry(0xDEADBEEF, 25, [1, 2, 3, 4, 5], 0, 5),
            FileEntry(0x12345678, 1, nested, 0, (ulong)nested.Length),
            // A resource's stored bytes start with a 16-byte header; flags give sizes 64 and 32 and resource id 2.
            FileEntry(Jenkins.Hash("rdr2test_texture"), 2, [.. new byte[16], .. Deflate([.. system, .. graphics])], 1, 64UL | (32UL | 2) << 32, resource: true),
            FileEntry(0xC0FFEE, 24, Deflate(_text), 1, (ulong)_text.Length),
            FileEntry(0xFACE, 9, new byte[32], 2, 100)));
        return path;
    }

    [Fact]
    public void UnencryptedArchive_ListsNamesAndExtractsEveryKindOfEntry()
    {
        using var archive = RpfArchive.Open(MakeArchive(), GtaKeys.Empty);
        Assert.True(archive.IsReadOnly);
        // The listing is in path order, not table order, and extension ids print as two hex
        // digits: 25 becomes ext_19 and 24 becomes ext_18.
        Assert.Equal(
            ["", "hash_12345678.ext_01", "hash_DEADBEEF.ext_19", "rdr2test_folder",
                @"rdr2test_folder\hash_0000FACE.ext_09", @"rdr2test_folder\hash_00C0FFEE.ext_18", @"rdr2test_folder\rdr2test_texture.ext_02"],
            archive.Entries.Select(e => e.Path));

        byte[] stored = archive.ExtractFile((RpfFileEntry)archive.FindEntry("hash_DEADBEEF.ext_19", out _)!);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, stored);
        Assert.Equal(_text, archive.ExtractFile((RpfFileEntry)archive.FindEntry(@"rdr2test_folder\hash_00C0FFEE.ext_18", out _)!));

        var texture = (RpfResourceFileEntry)archive.FindEntry(@"rdr2test_folder\rdr2test_texture.ext_02", out _)!;
        // Size is the 16-byte header plus 64 + 32 from the size flags, and the version is the
        // resource id 2.
        Assert.Equal((2, 16 + 96L), (texture.Version, texture.Size));
        var resource = archive.ExtractResource(texture);
        Assert.Equal((2, 7), (resource.Version, (int)resource.GraphicsData[31]));
        Assert.Equal(Enumerable.Range(0, 64).Select(i => (byte)i), resource.SystemData);

        // Extension ids are not known, so the nested archive is opened by its entry, not found by its name.
        RpfArchive nested = archive.OpenNested((RpfBinaryFileEntry)archive.FindEntry("hash_12345678.ext_01", out _)!);
        Assert.Equal(new byte[] { 5, 6, 7 }, nested.ExtractFile((RpfFileEntry)nested.FindEntry("hash_000000A1.ext_19", out _)!));
        // Adding a file to an RPF8 archive is refused.
        Assert.Throws<NotSupportedException>(() => archive.AddFile(archive.Root, "new.dat", [1], overwrite: false));
    }

    [Fact]
    public void OodleEntry_WithoutTheGameLibrary_SaysItWasNotFound()
    {
        using var archive = RpfArchive.Open(MakeArchive(), GtaKeys.Empty);
        var packed = (RpfFileEntry)archive.FindEntry(@"rdr2test_folder\hash_0000FACE.ext_09", out _)!;
        var error = Assert.Throws<InvalidDataException>(() => archive.ExtractFile(packed));
        // The error names the missing library and the archive's file name.
        Assert.Contains("oo2core_5_win64.dll was not found next to 'test.rpf'", error.Message);
    }

    [Fact]
    public void EncryptedTable_NeedsKeysEvenWithKeys()
    {
        byte[] bytes = Build(Dir(0, 0, 0));
        // Byte 12 set to 1 marks the table as encrypted; Open must ask for RDR2 keys both without
        // keys and with a key set it cannot use.
        bytes[12] = 1;
        string path = Path.Combine(_dir, "encrypted.rpf");
        File.WriteAllBytes(path, bytes);
        foreach (Rdr2Keys? keys in new[] { null, new Rdr2Keys([1, 2, 3]) })
            Assert.Equal(RpfEncryption.Rdr2, Assert.Throws<RpfKeysRequiredException>(() => RpfArchive.Open(path, GtaKeys.Empty, keys)).Encryption);
    }

    [Fact]
    public async Task KeySetup_OffWindows_EndsInKeySetupException_AndTheCacheIsPerExecutable()
    {
        string game = Path.Combine(_dir, "game"), cache = Path.Combine(_dir, "cache"), exe = Path.Combine(game, "RDR2.exe");
        Directory.CreateDirectory(game);
        File.WriteAllBytes(exe, [1, 2, 3]);
        // The cache is found through the executable: nothing is cached at first, saving into
        // CacheFolderOf(exe) makes it load, and rewriting the executable makes it miss again.
        Assert.Null(Rdr2KeyProvisioning.LoadCachedKeys(game, cache));
        new Rdr2Keys([9, 9]).Save(Rdr2KeyProvisioning.CacheFolderOf(exe, cache)!);
        Assert.NotNull(Rdr2KeyProvisioning.LoadCachedKeys(game, cache));
        File.WriteAllBytes(exe, [4, 5, 6]);
        Assert.Null(Rdr2KeyProvisioning.LoadCachedKeys(game, cache));

        // With the provider returning null, the failing step is UnknownGameVersion on Windows and
        // ReadGameMemory elsewhere.
        var error = await Assert.ThrowsAsync<KeySetupException>(() => Rdr2KeyProvisioning.SetUpAsync(game, cache, null, () => null, default));
        Assert.Equal(OperatingSystem.IsWindows() ? KeySetupStep.UnknownGameVersion : KeySetupStep.ReadGameMemory, error.Step);
    }
}
