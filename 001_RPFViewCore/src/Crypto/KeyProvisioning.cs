using System.Buffers.Binary;
using System.Security.Cryptography;
using RPFView.Core.Archives;

namespace RPFView.Core.Crypto;

/// <summary>
/// GTA V key setup: the key cache, the AES key found in the game executable by its SHA-1, the key data file
/// (<see cref="KeySetupRequest.MagicDat"/>) decoded into the NG keys, and the check of the keys against the
/// game's archives. Nothing is downloaded: the key data file comes from the user.
/// </summary>
public static class KeyProvisioning
{
    /// <summary>
    /// The key cache used when no other folder is given: the app's key cache folder (AppPaths.KeyCacheFolder),
    /// the temporary folder standing in where the system has no local data folder.
    /// </summary>
    public static string DefaultKeyCacheFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify)
            is { Length: > 0 } local ? local : Path.GetTempPath(),
        "RPFView", "keys");

    /// <summary>The standard top-level GTA V archives, relative to the game folder, that the keys are checked with.</summary>
    public static IReadOnlyList<string> VerificationArchives { get; } =
        ["common.rpf", "x64a.rpf", Path.Combine("update", "update.rpf")];

    /// <summary>The game executables looked in, in order, after <see cref="KeySetupRequest.PreferredExecutable"/>.</summary>
    private static readonly string[] GameExecutables = ["GTA5.exe", "GTA5_Enhanced.exe"];

    /// <summary>The key files a complete cache holds (the hash LUT is optional).</summary>
    private static readonly string[] CacheFiles = [GtaKeys.AesKeyFileName, GtaKeys.NgKeyFileName, GtaKeys.NgDecryptTablesFileName];

    private const int Sha1Length = 20;

    // Nothing in the code fixes the layout of the key data file, so this code reads the plainest one: the raw key
    // files concatenated, NG keys (27472 bytes), NG decrypt tables (278528 bytes), hash LUT (256 bytes), optionally
    // preceded by the 20-byte SHA-1 of the AES key the executable holds.
    private const int MagicDatLength = GtaKeys.NgKeysFileLength + GtaKeys.NgTablesFileLength + GtaKeys.HashLutLength;

    /// <summary>
    /// Reads the keys cached in <paramref name="cacheFolder"/> and checks them against the archives of
    /// <paramref name="gameFolder"/>. <see cref="CachedKeysResult.Keys"/> is set only for a usable state
    /// (<see cref="CachedKeysState.Valid"/> or <see cref="CachedKeysState.Unverified"/>).
    /// </summary>
    public static CachedKeysResult LoadCachedKeys(string gameFolder, string cacheFolder, KeySetupLog? log = null)
    {
        var result = LoadCached(gameFolder, cacheFolder, log);
        log?.Step(KeySetupStep.CachedKeys, result.State switch
        {
            CachedKeysState.Valid => KeySetupOutcome.Ok,
            CachedKeysState.Unverified => KeySetupOutcome.Info,
            _ => KeySetupOutcome.Failed,
        }, result.Message);
        return result;
    }

    private static CachedKeysResult LoadCached(string gameFolder, string cacheFolder, KeySetupLog? log)
    {
        var missing = CacheFiles.Where(name => !File.Exists(Path.Combine(cacheFolder, name))).ToList();
        if (missing.Count == CacheFiles.Length)
            return new CachedKeysResult(CachedKeysState.Missing, $"No keys are cached in {cacheFolder}.", null);
        if (missing.Count > 0)
            return new CachedKeysResult(CachedKeysState.Incomplete, $"The key cache in {cacheFolder} lacks {string.Join(", ", missing)}.", null);

        GtaKeys keys;
        try
        {
            keys = GtaKeys.LoadFromFolder(cacheFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new CachedKeysResult(CachedKeysState.Unreadable, $"The cached keys in {cacheFolder} could not be read: {ex.Message}", null);
        }

        return Verify(gameFolder, keys, log).State switch
        {
            CachedKeysState.Mismatch => new CachedKeysResult(CachedKeysState.Mismatch, "The cached keys do not decrypt this game's archives.", null),
            CachedKeysState.Valid => new CachedKeysResult(CachedKeysState.Valid, "Keys loaded from the cache and verified.", keys),
            _ => new CachedKeysResult(CachedKeysState.Unverified, "Keys loaded from the cache; no encrypted archive was found to verify them with.", keys),
        };
    }

    /// <summary>
    /// Sets the keys up for <see cref="KeySetupRequest.GameFolder"/>: the cached keys when they are valid, else
    /// the AES key from the game executable and the NG keys from the key data file, verified with the game's
    /// archives and saved to the cache. Every step is recorded in <see cref="KeySetupRequest.Log"/>.
    /// </summary>
    /// <exception cref="KeySetupException">A step failed; it names the step and why.</exception>
    public static Task<GtaKeys> SetUpAsync(KeySetupRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.Run(() => SetUp(request, ct), ct);
    }

    private static GtaKeys SetUp(KeySetupRequest request, CancellationToken ct)
    {
        var log = request.Log;
        var gameFolder = request.GameFolder;
        var cacheFolder = request.CacheFolder ?? DefaultKeyCacheFolder;

        if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder))
            throw Fail(KeySetupStep.GameFolder, KeySetupErrorKind.NotFound, $"The game folder '{gameFolder}' does not exist.");
        Record(KeySetupStep.GameFolder, KeySetupOutcome.Ok, gameFolder);

        if (request.UseCache)
        {
            request.Progress?.Report("Checking the cached keys…");
            var cached = LoadCachedKeys(gameFolder, cacheFolder, log);
            if (cached.State == CachedKeysState.Valid)
                return cached.Keys!;
        }
        else
            Record(KeySetupStep.CachedKeys, KeySetupOutcome.Skipped, "not asked for");

        // The key data file carries the NG keys, so nothing can be set up without it.
        var magic = request.MagicDat;
        if (magic == null)
            throw Fail(KeySetupStep.MagicDatRequired, KeySetupErrorKind.NotFound,
                "The key data file is required to set the keys up; choose the one you have (nothing is downloaded).");
        Record(KeySetupStep.MagicDatRead, KeySetupOutcome.Ok, $"{magic.Length:N0} bytes");
        if (magic.Length != MagicDatLength && magic.Length != Sha1Length + MagicDatLength)
            throw Fail(KeySetupStep.MagicDatDecode, KeySetupErrorKind.BadData,
                $"The key data file is {magic.Length:N0} bytes; expected {MagicDatLength:N0}, or {Sha1Length + MagicDatLength:N0} with the key's SHA-1.");

        var body = magic.AsSpan(magic.Length - MagicDatLength);
        var sha1 = request.AesKeySha1Override ?? (magic.Length > MagicDatLength ? magic[..Sha1Length] : null);
        if (sha1 is not { Length: Sha1Length })
            throw Fail(KeySetupStep.AesKeySearch, KeySetupErrorKind.NotFound,
                "No SHA-1 of the AES key was given, and the key data file carries none.");

        var aes = FindAesKey(request, gameFolder, sha1, ct);
        // The sizes were checked above, so the parts fit the raw key files.
        var keys = GtaKeys.FromRaw(aes.Key,
            body[..GtaKeys.NgKeysFileLength].ToArray(),
            body.Slice(GtaKeys.NgKeysFileLength, GtaKeys.NgTablesFileLength).ToArray(),
            body[^GtaKeys.HashLutLength..].ToArray());
        Record(KeySetupStep.MagicDatDecode, KeySetupOutcome.Ok, "NG keys, decrypt tables and hash LUT");

        ct.ThrowIfCancellationRequested();
        request.Progress?.Report("Verifying the keys with the game's archives…");
        var (state, archives) = Verify(gameFolder, keys, log);
        if (archives == 0)
            throw Fail(KeySetupStep.Verify, KeySetupErrorKind.NoArchives,
                $"None of {string.Join(", ", VerificationArchives)} was found in {gameFolder} to verify the keys with.");
        if (state == CachedKeysState.Mismatch)
            throw Fail(KeySetupStep.Verify, KeySetupErrorKind.KeysDoNotMatch, "The keys do not decrypt this game's archives.");
        Record(KeySetupStep.Verify, state == CachedKeysState.Valid ? KeySetupOutcome.Ok : KeySetupOutcome.Info,
            state == CachedKeysState.Valid ? "the keys decrypt the game's archives" : "no encrypted archive to verify with");

        try
        {
            keys.SaveToFolder(cacheFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Fail(KeySetupStep.SaveCache, KindOf(ex, KeySetupErrorKind.Other), $"The keys could not be saved to {cacheFolder}: {ex.Message}", ex);
        }
        Record(KeySetupStep.SaveCache, KeySetupOutcome.Ok, cacheFolder);
        return keys;

        void Record(KeySetupStep step, KeySetupOutcome outcome, string detail)
        {
            log?.Step(step, outcome, detail);
            if (outcome != KeySetupOutcome.Skipped)
                request.Progress?.Report(KeySetupSteps.Name(step) + ": " + (outcome == KeySetupOutcome.Failed ? "failed – " : "") + detail);
        }

        KeySetupException Fail(KeySetupStep step, KeySetupErrorKind kind, string message, Exception? inner = null)
        {
            Record(step, KeySetupOutcome.Failed, message);
            return new KeySetupException(step, kind, message, inner);
        }
    }

    /// <summary>
    /// Looks for the AES key in the preferred executable, the game's own, then the caller's other executables:
    /// each first in 16-byte-aligned windows, then in the unaligned ones.
    /// </summary>
    private static AesKeySearchResult FindAesKey(KeySetupRequest request, string gameFolder, byte[] sha1, CancellationToken ct)
    {
        var log = request.Log;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var own = new List<string>();
        if (!string.IsNullOrEmpty(request.PreferredExecutable))
            own.Add(request.PreferredExecutable);
        own.AddRange(GameExecutables.Select(name => Path.Combine(gameFolder, name)));

        int read = 0;
        KeySetupException? readError = null;
        foreach (var (path, other) in own.Select(p => (p, false)).Concat(Others()))
        {
            if (!seen.Add(Path.GetFullPath(path)) || !File.Exists(path))
                continue;
            ct.ThrowIfCancellationRequested();
            var info = ExecutableInfo.Describe(path);
            log?.Add(info);
            request.Progress?.Report("Looking for the key in " + info.Summary + "…");
            try
            {
                foreach (var unaligned in new[] { false, true })
                {
                    var offset = FindWindowBySha1(path, sha1, unaligned, ct);
                    if (offset < 0)
                        continue;
                    var key = new byte[GtaKeys.AesKeyLength];
                    using (var stream = OpenShared(path))
                    {
                        stream.Position = offset;
                        stream.ReadExactly(key);
                    }
                    var result = new AesKeySearchResult(key, info, unaligned, other);
                    log?.Step(KeySetupStep.AesKeySearch, KeySetupOutcome.Ok, $"{result} at offset 0x{offset:X}");
                    return result;
                }
                read++;
                log?.Step(KeySetupStep.AesKeySearch, KeySetupOutcome.Failed, "the key is not in " + info.Summary);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log?.Step(KeySetupStep.ReadExecutable, KeySetupOutcome.Failed, $"{path}: {ex.Message}");
                readError = new KeySetupException(KeySetupStep.ReadExecutable, KindOf(ex, KeySetupErrorKind.ReadError),
                    $"{path} could not be read: {ex.Message}", ex);
            }
        }

        if (read > 0)
        {
            const string message = "The AES key was not found in the game executable: this version of the game is not supported by the key data.";
            throw new KeySetupException(KeySetupStep.AesKeySearch, KeySetupErrorKind.KeyNotInExecutable, message);
        }
        if (readError != null)
            throw readError;
        var notFound = $"No game executable ({string.Join(", ", GameExecutables)}) was found in {gameFolder}.";
        log?.Step(KeySetupStep.ReadExecutable, KeySetupOutcome.Failed, notFound);
        throw new KeySetupException(KeySetupStep.ReadExecutable, KeySetupErrorKind.NotFound, notFound);

        // The caller is asked for other executables only when the game's own do not hold the key.
        IEnumerable<(string, bool)> Others()
        {
            foreach (var path in request.OtherExecutables?.Invoke() ?? [])
                yield return (path, true);
        }
    }

    /// <summary>
    /// The offset of the first 32-byte window of <paramref name="path"/> whose SHA-1 is <paramref name="sha1"/>,
    /// or -1. Scans the windows at multiples of 16, or with <paramref name="unaligned"/> all the others.
    /// </summary>
    internal static long FindWindowBySha1(string path, ReadOnlySpan<byte> sha1, bool unaligned, CancellationToken ct)
    {
        const int Window = GtaKeys.AesKeyLength, Slice = 1 << 16;
        var wanted = sha1.ToArray();
        var buffer = new byte[1 << 20];
        using var stream = OpenShared(path);
        long bufferStart = 0;
        int filled = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int read = stream.Read(buffer, filled, buffer.Length - filled);
            filled += read;
            // Window starts below `end` are scanned now; a multiple of 16 keeps bufferStart aligned. At the end
            // of the file every remaining start is scanned.
            int end = read == 0 ? filled - Window + 1 : (filled - Window + 1) & ~15;
            long found = long.MaxValue;
            if (end > 0)
            {
                // Slices of the buffer are hashed in parallel; the lowest matching offset wins.
                Parallel.For(0, (end + Slice - 1) / Slice, new ParallelOptions { CancellationToken = ct }, slice =>
                {
                    Span<byte> hash = stackalloc byte[Sha1Length];
                    int stop = Math.Min(end, (slice + 1) * Slice);
                    for (int i = slice * Slice; i < stop; i += unaligned ? 1 : 16)
                    {
                        if (unaligned && ((bufferStart + i) & 15) == 0)
                            continue;
                        SHA1.HashData(buffer.AsSpan(i, Window), hash);
                        if (hash.SequenceEqual(wanted))
                        {
                            InterlockedMin(ref found, bufferStart + i);
                            return;
                        }
                    }
                });
            }
            if (found != long.MaxValue)
                return found;
            if (read == 0)
                return -1;
            if (end > 0)
            {
                Buffer.BlockCopy(buffer, end, buffer, 0, filled - end);
                filled -= end;
                bufferStart += end;
            }
        }
    }

    private static void InterlockedMin(ref long target, long value)
    {
        long current;
        while (value < (current = Interlocked.Read(ref target)) && Interlocked.CompareExchange(ref target, value, current) != current)
        {
        }
    }

    /// <summary>
    /// Opens each of <see cref="VerificationArchives"/> present in the game folder with the keys: an encrypted
    /// archive whose table of contents decrypts to a sane tree matches them. Returns Mismatch, Valid or Unverified
    /// and the number of archives found.
    /// </summary>
    private static (CachedKeysState State, int Archives) Verify(string gameFolder, GtaKeys keys, KeySetupLog? log)
    {
        int present = 0, decrypted = 0, mismatched = 0;
        Span<byte> header = stackalloc byte[16];
        foreach (var relative in VerificationArchives)
        {
            var path = Path.Combine(gameFolder, relative);
            if (!File.Exists(path))
                continue;
            present++;
            long? size = null;
            var encryption = "unknown";
            string? problem = null;
            try
            {
                RpfEncryption marker;
                using (var stream = OpenShared(path))
                {
                    size = stream.Length;
                    stream.ReadExactly(header);
                    if (BinaryPrimitives.ReadUInt32LittleEndian(header) != RpfFormat.Magic)
                        throw new InvalidDataException("not an RPF7 archive");
                    marker = (RpfEncryption)BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
                }
                encryption = marker switch
                {
                    RpfEncryption.Ng => "NG",
                    RpfEncryption.Aes => "AES",
                    RpfEncryption.Open => "OPEN",
                    RpfEncryption.None => "none",
                    _ => $"0x{(uint)marker:X8}",
                };
                bool encrypted = marker is RpfEncryption.Ng or RpfEncryption.Aes;
                try
                {
                    using var archive = RpfArchive.Open(path, keys);
                    if (encrypted)
                        decrypted++;
                }
                catch (InvalidDataException ex) when (encrypted)
                {
                    mismatched++;
                    problem = "the keys do not decrypt it (" + ex.Message + ")";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or RpfKeysRequiredException)
            {
                problem = ex.Message;
            }
            log?.Add(new ArchiveVerification(relative, size, encryption, problem));
        }
        var state = mismatched > 0 ? CachedKeysState.Mismatch : decrypted > 0 ? CachedKeysState.Valid : CachedKeysState.Unverified;
        return (state, present);
    }

    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);

    /// <summary>The error kind of a file-access exception.</summary>
    private static KeySetupErrorKind KindOf(Exception ex, KeySetupErrorKind otherIo) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => KeySetupErrorKind.NotFound,
        UnauthorizedAccessException => KeySetupErrorKind.AccessDenied,
        // ERROR_SHARING_VIOLATION (32) and ERROR_LOCK_VIOLATION (33).
        IOException when (ex.HResult & 0xFFFF) is 32 or 33 => KeySetupErrorKind.FileLocked,
        _ => otherIo,
    };
}
