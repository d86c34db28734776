using System.Buffers.Binary;
using System.Security.Cryptography;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;

namespace RPFView.Tests.Keys;

public sealed class KeyProvisioningTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rpfview-keys-").FullName;
    private readonly string _game, _cache;
    private readonly byte[] _aes = RandomNumberGenerator.GetBytes(GtaKeys.AesKeyLength);
    private readonly byte[] _ngKeys = RandomNumberGenerator.GetBytes(GtaKeys.NgKeysFileLength);
    private readonly byte[] _ngTables = RandomNumberGenerator.GetBytes(GtaKeys.NgTablesFileLength);
    private readonly byte[] _lut = RandomNumberGenerator.GetBytes(GtaKeys.HashLutLength);

    public KeyProvisioningTests()
    {
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        _cache = Path.Combine(_root, "cache");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Makes common.rpf in the game folder, its table of contents AES-encrypted with <paramref name="aesKey"/> unless null.</summary>
    private void MakeArchive(byte[]? aesKey)
    {
        var path = Path.Combine(_game, "common.rpf");
        using (var archive = RpfArchive.CreateNew(path, GtaKeys.Empty, overwrite: true))
        {
            archive.AddFile(archive.Root, "readme.txt", "hello"u8.ToArray(), overwrite: false);
            archive.Save(createBackup: false, progress: null, CancellationToken.None);
        }
        if (aesKey == null)
            return;
        var bytes = File.ReadAllBytes(path);
        // The field at 4 counts 16-byte entries and the field at 8 adds a byte length. For
        // example, 2 entries and 20 bytes give 52.
        int tocLength = 16 * BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)) + BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
        using var aes = Aes.Create();
        aes.Key = aesKey;
        // ECB without padding needs whole blocks. Rounding down (52 to 48) leaves any tail of
        // fewer than 16 bytes plain.
        var toc = bytes.AsSpan(16, tocLength & ~15);
        aes.EncryptEcb(toc, toc, PaddingMode.None);
        // Marks the archive as AES-encrypted so the reader tries the key.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), (uint)RpfEncryption.Aes);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Makes GTA5.exe: random bytes with the AES key at <paramref name="offset"/>.</summary>
    private string MakeExecutable(int length, int offset)
    {
        var exe = RandomNumberGenerator.GetBytes(length);
        _aes.CopyTo(exe, offset);
        var path = Path.Combine(_game, "GTA5.exe");
        File.WriteAllBytes(path, exe);
        return path;
    }

    /// <summary>
    /// The key data file: the SHA-1 of the AES key, then the NG keys, the NG tables and the hash
    /// LUT. The executable search matches that SHA-1.
    /// </summary>
    private byte[] MagicDat() => [.. SHA1.HashData(_aes), .. _ngKeys, .. _ngTables, .. _lut];

    private GtaKeys Keys(byte[]? aes = null) => GtaKeys.FromRaw(aes ?? _aes, _ngKeys, _ngTables, null);

    /// <summary>
    /// UseCache is false so the full setup runs. Null inputs pass through the ! operator to reach
    /// the "required" checks.
    /// </summary>
    private KeySetupRequest Request(byte[]? magicDat, KeySetupLog? log = null) =>
        new() { GameFolder = _game, CacheFolder = _cache, MagicDat = magicDat!, UseCache = false, Log = log! };

    [Fact]
    public void CachedKeys_MissingFolder_IsMissing()
    {
        var result = KeyProvisioning.LoadCachedKeys(_game, _cache);
        Assert.Equal(CachedKeysState.Missing, result.State);
        Assert.Null(result.Keys);
    }

    [Fact]
    public void CachedKeys_WithoutNgFiles_IsIncomplete()
    {
        // Only the AES key is saved. The missing NG files make the cache Incomplete, and the
        // message names the NG key file.
        new GtaKeys(_aes, null, null).SaveToFolder(_cache);
        var result = KeyProvisioning.LoadCachedKeys(_game, _cache);
        Assert.Equal(CachedKeysState.Incomplete, result.State);
        Assert.Contains(GtaKeys.NgKeyFileName, result.Message);
        Assert.Null(result.Keys);
    }

    [Fact]
    public void CachedKeys_WrongSizeFile_IsUnreadable()
    {
        Keys().SaveToFolder(_cache);
        File.WriteAllBytes(Path.Combine(_cache, GtaKeys.NgKeyFileName), new byte[100]);
        var result = KeyProvisioning.LoadCachedKeys(_game, _cache);
        Assert.Equal(CachedKeysState.Unreadable, result.State);
        Assert.Null(result.Keys);
    }

    [Theory]
    [InlineData("same", CachedKeysState.Valid)]
    [InlineData("other", CachedKeysState.Mismatch)]
    [InlineData("none", CachedKeysState.Unverified)]
    public void CachedKeys_AreVerifiedWithTheGamesArchives(string archiveKey, CachedKeysState expected)
    {
        Keys().SaveToFolder(_cache);
        // "same" uses the cached key, "other" a random one. "none" leaves the archive plain, so
        // nothing can be checked and the state is Unverified.
        MakeArchive(archiveKey switch { "same" => _aes, "other" => RandomNumberGenerator.GetBytes(32), _ => null });
        var log = new KeySetupLog();

        var result = KeyProvisioning.LoadCachedKeys(_game, _cache, log);

        Assert.Equal(expected, result.State);
        // Keys come back in every state except Mismatch.
        Assert.Equal(expected != CachedKeysState.Mismatch, result.Keys != null);
        Assert.Contains(log.Format(), line => line.Contains("common.rpf") && line.Contains(expected == CachedKeysState.Mismatch ? "do not decrypt" : ": ok"));
    }

    [Fact]
    public async Task SetUp_FindsTheKeyInTheExecutable_VerifiesAndCaches()
    {
        MakeExecutable(100_000, 0x1230);
        MakeArchive(_aes);
        var log = new KeySetupLog();

        var keys = await KeyProvisioning.SetUpAsync(Request(MagicDat(), log), CancellationToken.None);

        Assert.Equal(_aes, keys.AesKey);
        // The tables hold 4-byte elements, so element count × 4 must equal the file length.
        Assert.Equal(_ngTables.Length, keys.NgDecryptTables!.Sum(r => r.Sum(t => t.Length)) * 4);
        Assert.Equal(_lut, keys.HashLut);
        // Setup wrote the cache, and it now loads as Valid.
        Assert.Equal(CachedKeysState.Valid, KeyProvisioning.LoadCachedKeys(_game, _cache).State);
        Assert.Equal(Path.Combine(_game, "GTA5.exe"), Assert.Single(log.Executables).Path);
    }

    [Fact]
    public void FindWindowBySha1_FindsAnUnalignedKeyAcrossReadBuffers()
    {
        // The key straddles the 1 MiB read buffer, at an offset that is not a multiple of 16.
        int offset = (1 << 20) - 13;
        // The file is 4 KiB longer than the buffer, so the key fits entirely within it. The offset
        // is 1,048,563.
        var exe = MakeExecutable((1 << 20) + 4096, offset);
        var sha1 = SHA1.HashData(_aes);

        // An aligned-only search must miss this offset.
        Assert.Equal(-1, KeyProvisioning.FindWindowBySha1(exe, sha1, unaligned: false, CancellationToken.None));
        Assert.Equal(offset, KeyProvisioning.FindWindowBySha1(exe, sha1, unaligned: true, CancellationToken.None));
    }

    [Fact]
    public async Task SetUp_WithoutExecutable_FailsReadingIt()
    {
        var ex = await Assert.ThrowsAsync<KeySetupException>(() => KeyProvisioning.SetUpAsync(Request(MagicDat()), CancellationToken.None));
        // With a valid key data file, the first failure is the missing GTA5.exe.
        Assert.Equal((KeySetupStep.ReadExecutable, KeySetupErrorKind.NotFound), (ex.Step, ex.Kind));
    }

    [Fact]
    public async Task SetUp_WithoutKeyDataFile_SaysItIsRequired()
    {
        MakeExecutable(4096, 0x100);
        // The executable exists, so the failure comes from the absent key data file.
        var ex = await Assert.ThrowsAsync<KeySetupException>(() => KeyProvisioning.SetUpAsync(Request(null), CancellationToken.None));
        Assert.Equal((KeySetupStep.MagicDatRequired, KeySetupErrorKind.NotFound), (ex.Step, ex.Kind));
    }

    [Fact]
    public async Task SetUp_WrongSizeKeyDataFile_IsBadData()
    {
        MakeExecutable(4096, 0x100);
        // One byte short of the expected length is reported as BadData while decoding.
        var ex = await Assert.ThrowsAsync<KeySetupException>(() => KeyProvisioning.SetUpAsync(Request(MagicDat()[..^1]), CancellationToken.None));
        Assert.Equal((KeySetupStep.MagicDatDecode, KeySetupErrorKind.BadData), (ex.Step, ex.Kind));
    }

    [Fact]
    public async Task SetUp_KeyNotInExecutable_Fails()
    {
        // The executable holds no copy of the key.
        File.WriteAllBytes(Path.Combine(_game, "GTA5.exe"), new byte[4096]);
        var ex = await Assert.ThrowsAsync<KeySetupException>(() => KeyProvisioning.SetUpAsync(Request(MagicDat()), CancellationToken.None));
        Assert.Equal((KeySetupStep.AesKeySearch, KeySetupErrorKind.KeyNotInExecutable), (ex.Step, ex.Kind));
    }

    [Fact]
    public async Task SetUp_KeyThatDoesNotDecryptTheArchives_FailsVerification()
    {
        MakeExecutable(4096, 0x100);
        MakeArchive(RandomNumberGenerator.GetBytes(32));
        var ex = await Assert.ThrowsAsync<KeySetupException>(() => KeyProvisioning.SetUpAsync(Request(MagicDat()), CancellationToken.None));
        Assert.Equal((KeySetupStep.Verify, KeySetupErrorKind.KeysDoNotMatch), (ex.Step, ex.Kind));
        // A failed verification must not leave a cache behind.
        Assert.False(Directory.Exists(_cache));
    }
}
