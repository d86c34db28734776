using System;
using System.Buffers.Binary;
using System.IO;
using RPFView.Core.Hashing;

namespace RPFView.Core.Crypto;

/// <summary>
/// The decryption keys and lookup state used to decrypt encrypted RPF archives (AES and/or NG/Jenkins).
/// </summary>
/// <remarks>
/// <para>
/// This type never downloads keys from anywhere: users supply their own legally-obtained copies as the raw key
/// files (<see cref="FromRaw"/> / <see cref="LoadFromFolder"/>).
/// </para>
/// <para>
/// Raw sizes: AES key 32 bytes; NG keys 101 x 272 bytes = 27472; NG decrypt tables 17 rounds x 16 tables x 256
/// 32-bit words = 278528 bytes; hash LUT 256 bytes.
/// </para>
/// </remarks>
public sealed class GtaKeys
{
    /// <summary>Required length (bytes) of the AES key.</summary>
    public const int AesKeyLength = 32;

    /// <summary>Number of NG keys (GTA V uses 101; each individual archive selects one by index).</summary>
    public const int NgKeyCount = 101;

    /// <summary>Byte length (272) of each NG key.</summary>
    public const int NgKeyLength = 272;

    /// <summary>Number of NG decryption rounds (17).</summary>
    public const int NgRounds = 17;

    /// <summary>Decryption tables per NG round (16), each a 256-entry word LUT.</summary>
    public const int NgTablesPerRound = 16;

    /// <summary>Raw file size (bytes) of the NG decrypt tables.</summary>
    public const int NgTablesFileLength = 278528;

    /// <summary>Raw file size (bytes) of the NG keys blob.</summary>
    public const int NgKeysFileLength = NgKeyCount * NgKeyLength;

    /// <summary>Length (256) of the Jenkins byte lookup table.</summary>
    public const int HashLutLength = 256;

    /// <summary>Canonical key file name inside a keys folder.</summary>
    public const string AesKeyFileName = "gtav_aes_key.dat";

    /// <summary>Canonical key file name inside a keys folder.</summary>
    public const string NgKeyFileName = "gtav_ng_key.dat";

    /// <summary>Canonical key file name inside a keys folder.</summary>
    public const string NgDecryptTablesFileName = "gtav_ng_decrypt_tables.dat";

    /// <summary>Canonical key file name inside a keys folder.</summary>
    public const string HashLutFileName = "gtav_hash_lut.dat";

    /// <summary>Number of 32-bit words in one NG key (272 bytes / 4 = 68).</summary>
    internal const int NgKeyWords = NgKeyLength / 4;

    // Storage invariants:
    //  - _ngKeyBytes / _ngTableBytes are the RAW file images (flat blobs as stored on disk).
    //  - NgKeyWordsFlat is the hot-path view of the same NG keys (68 words per key).
    //  - NgTablesFlat is the hot-path view of the decrypt tables: [round * 16 + table] * 256 + byte.
    private readonly byte[]? _aesKey;
    private readonly byte[]? _ngKeyBytes;
    private readonly byte[]? _ngTableBytes;
    private readonly byte[] _hashLut;
    private readonly bool _hasCustomLut;

    /// <summary>
    /// These arrays are handed out without copying. Code in this assembly must treat them as
    /// read-only, because public getters promise callers independent copies.
    /// </summary>
    internal readonly uint[]? NgKeyWordsFlat;
    internal readonly uint[]? NgTablesFlat;

    /// <summary>
    /// Creates a key set from already-parsed data. Pass <c>null</c> for any key material you do not have.
    /// </summary>
    /// <param name="aesKey">AES key bytes (<see cref="AesKeyLength"/> bytes), or <c>null</c>.</param>
    /// <param name="ngKeys">
    /// 101 NG key blobs of <see cref="NgKeyLength"/> bytes each, or <c>null</c>. This format packs all NG keys
    /// into one blob (27472 bytes) because GTA V selects a key per archive header; there is no per-file key import.
    /// </param>
    /// <param name="ngDecryptTables">
    /// [17 rounds][16 tables][256] NG decrypt tables, or <c>null</c>.
    /// </param>
    /// <param name="hashLut">256-byte Jenkins byte LUT; <c>null</c> uses GTA V's standard table.</param>
    public GtaKeys(byte[]? aesKey, byte[][]? ngKeys, uint[][][]? ngDecryptTables, byte[]? hashLut = null)
    {
        // AES key: just remember a private copy.
        if (aesKey != null)
        {
            if (aesKey.Length != AesKeyLength)
                throw new ArgumentException($"The AES key must be {AesKeyLength} bytes (got {aesKey.Length}).", nameof(aesKey));

            // The copy keeps later changes to the caller's array from altering the stored key.
            _aesKey = (byte[])aesKey.Clone();
        }

        // NG keys: take the raw byte blobs as given (clones, so the caller's arrays stay independent) and also
        // build the uint[]-based hot-path view used by the managed NG decryptor. Both are kept: the raw form is
        // what SaveToFolder writes back out byte-identically, the hot-path view is what the crypto code uses.
        if (ngKeys != null)
        {
            if (ngKeys.Length != NgKeyCount)
                throw new ArgumentException($"Expected {NgKeyCount} NG keys (got {ngKeys.Length}).", nameof(ngKeys));

            // Key i is packed at byte i * 272, so key 100 starts at 27200 and the blob ends at
            // 27472.
            var blob = new byte[NgKeysFileLength];
            for (var i = 0; i < NgKeyCount; i++)
            {
                var key = ngKeys[i];
                // A null entry is rejected with the same message as a wrong-sized one, so every
                // slot of the blob is filled.
                if (key == null || key.Length != NgKeyLength)
                    throw new ArgumentException($"NG key {i} must be {NgKeyLength} bytes.", nameof(ngKeys));

                key.CopyTo(blob, i * NgKeyLength);
            }

            _ngKeyBytes = blob;
            // 27472 bytes / 4 = 6868 words with nothing left over. Key i occupies words i * 68
            // through i * 68 + 67.
            NgKeyWordsFlat = ToWords(blob);
        }

        // NG decrypt tables: validate the jagged shape (17 x 16 x 256), flatten into the hot-path array, and keep
        // a matching raw 278528-byte blob (per word: unsigned little-endian) for byte-identical round-trips.
        if (ngDecryptTables != null)
        {
            // Each level of the jagged array is validated before it is copied, so a malformed
            // input throws before any partial state is stored.
            if (ngDecryptTables.Length != NgRounds)
                throw new ArgumentException($"Expected {NgRounds} NG table rounds (got {ngDecryptTables.Length}).", nameof(ngDecryptTables));

            // 17 rounds x 16 tables x 256 entries = 69632 words. At 4 bytes each that is 278528
            // bytes, exactly NgTablesFileLength. HashLutLength is reused here only because both
            // counts are 256.
            var flat = new uint[NgRounds * NgTablesPerRound * HashLutLength];
            for (var round = 0; round < NgRounds; round++)
            {
                var roundTables = ngDecryptTables[round];
                // A null round array is reported with the same message as a wrong-sized one.
                if (roundTables == null || roundTables.Length != NgTablesPerRound)
                    throw new ArgumentException($"NG table round {round} must contain {NgTablesPerRound} tables.", nameof(ngDecryptTables));

                for (var table = 0; table < NgTablesPerRound; table++)
                {
                    var tableData = roundTables[table];
                    // Every table must have exactly 256 entries, one per possible byte value.
                    if (tableData == null || tableData.Length != HashLutLength)
                        throw new ArgumentException($"NG table {round}/{table} must contain {HashLutLength} entries.", nameof(ngDecryptTables));

                    // Table (round, table) lands at (round * 16 + table) * 256. For example, round
                    // 2, table 3 starts at word 8960. NgDecryptTables and the decryptor rely on
                    // this same layout.
                    tableData.CopyTo(flat, (round * NgTablesPerRound + table) * HashLutLength);
                }
            }

            NgTablesFlat = flat;

            // flat.Length * 4 equals NgTablesFileLength, so the last write at offset 278524 fits
            // exactly.
            var tablesBytes = new byte[NgTablesFileLength];
            for (var i = 0; i < flat.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(tablesBytes.AsSpan(i * 4), flat[i]);

            _ngTableBytes = tablesBytes;
        }

        // The hash LUT is a single byte array used as-is: keep a copy if one was given, otherwise GTA V's standard
        // 256-byte table (keys without their own LUT still hash GTA filenames with the standard one).
        // Invariant kept for SaveToFolder: the LUT is written out exactly when it was supplied here.
        if (hashLut != null)
        {
            // Only length is checked; any 256 byte values are accepted as a LUT.
            if (hashLut.Length != HashLutLength)
                throw new ArgumentException($"The hash LUT must be {HashLutLength} bytes (got {hashLut.Length}).", nameof(hashLut));

            _hashLut = (byte[])hashLut.Clone();
            // The flag records that a LUT was supplied, even if its bytes match the standard
            // table. SaveToFolder writes the LUT file only when this is set.
            _hasCustomLut = true;
        }
        else
        {
            // ToArray gives this instance its own copy, so nothing done through this key set
            // touches the shared default table.
            _hashLut = Jenkins.DefaultLookupTable.ToArray();
        }
    }

    /// <summary>
    /// The canonical empty key set: no AES key, no NG keys, no decrypt tables, and the default hash LUT.
    /// Shared safely because it is immutable and exposes no mutable state.
    /// </summary>
    private static readonly GtaKeys EmptyKeys = new(aesKey: null, ngKeys: null, ngDecryptTables: null);

    /// <summary>The empty key set (no keys, default hash LUT).</summary>
    public static GtaKeys Empty => EmptyKeys;

    /// <summary>AES key bytes, or <c>null</c> if absent.</summary>
    public byte[]? AesKey => _aesKey == null ? null : (byte[])_aesKey.Clone();

    /// <summary>The 101 NG key blobs (each <see cref="NgKeyLength"/> bytes), or <c>null</c> if absent.</summary>
    public byte[][]? NgKeys
    {
        get
        {
            if (_ngKeyBytes == null)
                return null;

            // Each call returns fresh arrays sliced from the raw blob, so changes a caller makes
            // never reach the stored keys.
            var keys = new byte[NgKeyCount][];
            for (var i = 0; i < NgKeyCount; i++)
                keys[i] = _ngKeyBytes.AsSpan(i * NgKeyLength, NgKeyLength).ToArray();

            return keys;
        }
    }

    /// <summary>The NG decrypt tables ([17][16][256]) rebuilt from the flat hot-path store, or <c>null</c> if absent.</summary>
    public uint[][][]? NgDecryptTables
    {
        get
        {
            if (NgTablesFlat == null)
                return null;

            var tables = new uint[NgRounds][][];
            for (var round = 0; round < NgRounds; round++)
            {
                tables[round] = new uint[NgTablesPerRound][];
                for (var table = 0; table < NgTablesPerRound; table++)
                    tables[round][table] = NgTablesFlat.AsSpan((round * NgTablesPerRound + table) * HashLutLength, HashLutLength).ToArray();
            }

            return tables;
        }
    }

    /// <summary>The active 256-byte hash LUT (GTA V standard table when no custom LUT was set).</summary>
    public byte[] HashLut => (byte[])_hashLut.Clone();

    /// <summary>Internal span view of the active hash LUT (no copy; used by the decryptor).</summary>
    internal ReadOnlySpan<byte> HashLutSpan => _hashLut;

    /// <summary>Internal span view of the AES key bytes (no copy; empty span when absent).</summary>
    internal ReadOnlySpan<byte> AesKeySpan => _aesKey;

    /// <summary>Whether an AES key is present (required for AES archives).</summary>
    public bool HasAesKey => _aesKey != null;

    /// <summary>Whether both NG keys and decrypt tables are present (required for NG archives).</summary>
    public bool HasNgKeys => NgKeyWordsFlat != null && NgTablesFlat != null;

    /// <summary>
    /// Builds a key set from the four raw key files as read off disk.
    /// </summary>
    /// <param name="aesKey">Raw <c>gtav_aes_key.dat</c> bytes, or <c>null</c>.</param>
    /// <param name="ngKeysFile">Raw <c>gtav_ng_key.dat</c> bytes (must be 27472), or <c>null</c>.</param>
    /// <param name="ngTablesFile">Raw <c>gtav_ng_decrypt_tables.dat</c> bytes (must be 278528), or <c>null</c>.</param>
    /// <param name="hashLut">Raw <c>gtav_hash_lut.dat</c> bytes (must be 256), or <c>null</c> for the standard table.</param>
    /// <exception cref="InvalidDataException">Any supplied blob the wrong size.</exception>
    public static GtaKeys FromRaw(byte[]? aesKey, byte[]? ngKeysFile, byte[]? ngTablesFile, byte[]? hashLut)
    {
        // All sizes are checked before any slicing, so a short file surfaces as
        // InvalidDataException naming the file rather than as an out-of-range error from AsSpan.
        CheckLength(aesKey, AesKeyLength, AesKeyFileName);
        CheckLength(ngKeysFile, NgKeysFileLength, NgKeyFileName);
        CheckLength(ngTablesFile, NgTablesFileLength, NgDecryptTablesFileName);
        CheckLength(hashLut, HashLutLength, HashLutFileName);

        byte[][]? ngKeys = null;
        if (ngKeysFile != null)
        {
            ngKeys = new byte[NgKeyCount][];
            for (var i = 0; i < NgKeyCount; i++)
                ngKeys[i] = ngKeysFile.AsSpan(i * NgKeyLength, NgKeyLength).ToArray();
        }

        uint[][][]? tables = null;
        if (ngTablesFile != null)
        {
            tables = new uint[NgRounds][][];
            // The offset walks the file in the same round-major, table, entry order that the
            // constructor flattens and re-serialises. This is what makes a load-then-save produce
            // byte-identical tables.
            var offset = 0;
            for (var round = 0; round < NgRounds; round++)
            {
                tables[round] = new uint[NgTablesPerRound][];
                for (var table = 0; table < NgTablesPerRound; table++)
                {
                    var tableData = new uint[HashLutLength];
                    for (var i = 0; i < HashLutLength; i++)
                    {
                        // Values are read as unsigned little-endian, matching how the constructor
                        // writes them back.
                        tableData[i] = BinaryPrimitives.ReadUInt32LittleEndian(ngTablesFile.AsSpan(offset));
                        offset += 4;
                    }

                    tables[round][table] = tableData;
                }
            }
        }

        // The constructor repeats the shape checks; by this point they always pass because the
        // sizes were already verified.
        return new GtaKeys(aesKey, ngKeys, tables, hashLut);
    }

    /// <summary>
    /// Loads whatever key files exist in a folder. AES/NG keys are required (at least one must be present); the
    /// NG decrypt tables and hash LUT are optional.
    /// </summary>
    /// <param name="folder">Folder containing the key files.</param>
    /// <exception cref="ArgumentException"><paramref name="folder"/> is null/empty.</exception>
    /// <exception cref="FileNotFoundException">Neither <c>gtav_aes_key.dat</c> nor <c>gtav_ng_key.dat</c> is present.</exception>
    /// <exception cref="InvalidDataException">A key file exists but is the wrong size.</exception>
    public static GtaKeys LoadFromFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);

        // When the folder itself does not exist, neither required key file can be read, which is reported
        // below as missing key files.
        bool folderExists = Directory.Exists(folder);
        // Skipping the reads when the folder is missing sends that case to the
        // FileNotFoundException below.
        var aesKey = folderExists ? ReadOrNull(AesKeyFileName) : null;
        var ngKeys = folderExists ? ReadOrNull(NgKeyFileName) : null;
        // The exception's file name points at the AES key path, even though either file alone
        // would have been enough.
        if (aesKey == null && ngKeys == null)
            throw new FileNotFoundException(
                $"No GTA V key files ({AesKeyFileName}, {NgKeyFileName}) were found in '{folder}'.",
                Path.Combine(folder, AesKeyFileName));

        // This is reached only after a required key file was read, so the folder exists here.
        // Absent optional files simply yield null.
        var tables = ReadOrNull(NgDecryptTablesFileName);
        var hashLut = ReadOrNull(HashLutFileName);

        return FromRaw(aesKey, ngKeys, tables, hashLut);

        // Reads a file from the key folder, or returns null when the file is absent.
        byte[]? ReadOrNull(string name)
        {
            var path = Path.Combine(folder, name);
            // Exists-then-read is not atomic. A file removed in between still throws from
            // ReadAllBytes.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }

    /// <summary>
    /// Writes the key set back out in the same raw format (identical bytes to what was loaded or supplied).
    /// Only absent optional data is skipped: e.g. tables are written only when they were supplied.
    /// </summary>
    /// <param name="folder">Destination folder (created if missing).</param>
    /// <exception cref="ArgumentException"><paramref name="folder"/> is null/empty.</exception>
    public void SaveToFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);

        // The directory must exist before any temp file is created beside a target.
        // CreateDirectory does nothing when it is already there.
        Directory.CreateDirectory(folder);

        // Each key family is only written when its raw form is present; partial key sets simply save fewer files.
        if (_aesKey != null)
            WriteAtomic(Path.Combine(folder, AesKeyFileName), _aesKey);

        // The raw blob is written rather than re-encoding NgKeyWordsFlat, so the saved bytes are
        // exactly those that were supplied.
        if (_ngKeyBytes != null)
            WriteAtomic(Path.Combine(folder, NgKeyFileName), _ngKeyBytes);

        if (_ngTableBytes != null)
            WriteAtomic(Path.Combine(folder, NgDecryptTablesFileName), _ngTableBytes);

        // The standard table is never written. A folder loaded without a LUT file therefore saves
        // back without one too.
        if (_hasCustomLut)
            WriteAtomic(Path.Combine(folder, HashLutFileName), _hashLut);
    }

    /// <summary>Writes <paramref name="path"/> atomically: bytes go to a unique temp file next to it and are then moved over the target, so an interrupted save can never leave a torn key file behind.</summary>
    /// <param name="path">Final file path.</param>
    /// <param name="data">Bytes to write.</param>
    /// <exception cref="IOException">The move (or the temp write) failed.</exception>
    private static void WriteAtomic(string path, byte[] data)
    {
        // Unique per-write temp in the (necessarily existing) target directory, so interrupted saves cannot
        // collide and the final move is within one volume (atomic).
        var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, data);
            // overwrite: true lets a save replace existing key files. Without it, a second save to
            // the same folder would throw.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // move succeeded -> temp no longer exists; move failed -> clean it up (ignore races/permissions,
            // the target file is in whatever state the move left it in).
            if (File.Exists(tmp))
            {
                // Only these two exception types are ignored during cleanup. Any exception from
                // the write or move still propagates after the finally block runs.
                try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Validates an optional raw key blob against its fixed file size; <c>null</c> (key absent) always passes.
    /// </summary>
    /// <param name="data">Raw bytes, or <c>null</c>.</param>
    /// <param name="expected">Required size in bytes.</param>
    /// <param name="fileName">File name used in the error message.</param>
    /// <exception cref="InvalidDataException">The blob is present but the wrong size.</exception>
    private static void CheckLength(byte[]? data, int expected, string fileName)
    {
        // Null means the key is absent and is not an error. An empty array is present with length
        // 0 and is rejected.
        if (data != null && data.Length != expected)
            throw new InvalidDataException($"{fileName} must be {expected:N0} bytes (got {data.Length:N0}).");
    }

    /// <summary>
    /// Reinterprets a byte blob as little-endian uint32 words (trailing bytes ignored).
    /// </summary>
    /// <param name="bytes">Source blob (length should be a multiple of 4).</param>
    /// <returns>Newly allocated word array.</returns>
    private static uint[] ToWords(byte[] bytes)
    {
        // Integer division drops up to 3 trailing bytes. Every blob passed in here has a length
        // that is a multiple of 4.
        var words = new uint[bytes.Length / 4];
        for (var i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i * 4));

        return words;
    }
}
