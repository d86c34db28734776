using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;
using RPFView.Models;

namespace RPFView.App.Services;

/// <summary>
/// The keys of the active game: GTA V's from the key folder set in the settings or from the key
/// cache (set up once from the game), Red Dead Redemption 2's from the cache (set up once with
/// the game), and GTA IV's found in GTAIV.exe, whose file names are loaded with it.
/// </summary>
public sealed partial class KeyService : ObservableObject
{
    private readonly SynchronizationContext? _context;
    private GameEdition _game;
    /// <summary>Counts the loads, so a load that was overtaken by a newer one changes nothing.</summary>
    private int _loadVersion;
    private string? _gta4NamesFolder;

    /// <param name="cacheFolder">Where set-up keys are kept (AppPaths.KeyCacheFolder).</param>
    /// <param name="context">The UI thread's context, where <see cref="KeysChanged"/> is raised.</param>
    public KeyService(SettingsService settings, string cacheFolder, SynchronizationContext? context)
    {
        _game = settings.Current.ActiveGame;
        CacheFolder = cacheFolder;
        _context = context;
        StatusText = "Keys are not loaded.";
    }

    /// <summary>Raised on the UI thread when the loaded keys changed.</summary>
    public event EventHandler? KeysChanged;

    /// <summary>The folder of the key cache.</summary>
    public string CacheFolder { get; }

    [ObservableProperty]
    public partial KeyState State { get; private set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; }

    /// <summary>The GTA V keys; <see cref="GtaKeys.Empty"/> when none are loaded.</summary>
    public GtaKeys EffectiveKeys { get; private set; } = GtaKeys.Empty;

    public Rdr2Keys? Rdr2Keys { get; private set; }

    public Gta4Key? Gta4Key { get; private set; }

    /// <summary>True when the active game's archives can be opened: GTA V's NG keys, or the RDR2 or GTA IV key.</summary>
    public bool HasNgKeys => GameEditions.IsRdr2(_game) ? Rdr2Keys is not null
        : GameEditions.IsGta4(_game) ? Gta4Key is not null
        : EffectiveKeys.HasNgKeys;

    /// <summary>Switches to another game; its keys are loaded by the next <see cref="TryLoadAtStartupAsync"/>.</summary>
    public void SetGame(GameEdition game)
    {
        if (_game == game) return;
        _game = game;
        _loadVersion++;
        Apply(new Loaded(null, null, null, KeyState.None, "Keys are not loaded."));
    }

    /// <summary>
    /// Loads the keys already at hand (no set-up): true when the active game's archives can be opened.
    /// </summary>
    public async Task<bool> TryLoadAtStartupAsync(string? gameFolder, string? keyFolderOverride)
    {
        int version = ++_loadVersion;
        var game = _game;
        State = KeyState.Loading;
        StatusText = "Loading keys…";
        Loaded loaded;
        try
        {
            loaded = await Task.Run(() => Load(game, gameFolder, keyFolderOverride)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Warn("The keys could not be loaded.", ex);
            loaded = new Loaded(null, null, null, KeyState.Failed, "The keys could not be loaded: " + ex.Message);
        }
        // A newer load or a game switch started meanwhile: it decides.
        if (version == _loadVersion)
            Apply(loaded);
        return HasNgKeys;
    }

    /// <summary>
    /// Sets the active game's keys up from the game in <paramref name="gameFolder"/> and keeps them in the
    /// cache; GTA V also needs the user's key data file (<paramref name="keyData"/>). Throws
    /// <see cref="KeySetupException"/> naming the step that failed.
    /// </summary>
    public async Task<bool> SetUpAsync(string gameFolder, byte[]? keyData, IProgress<string>? progress,
        KeySetupLog? log, CancellationToken ct)
    {
        int version = ++_loadVersion;
        var game = _game;
        State = KeyState.Loading;
        StatusText = "Setting up keys…";
        try
        {
            Loaded loaded;
            if (GameEditions.IsRdr2(game))
            {
                var keys = await Rdr2KeyProvisioning.SetUpAsync(gameFolder, CacheFolder, progress, () => null, ct).ConfigureAwait(true);
                loaded = new Loaded(null, keys, null, KeyState.Ready, "Keys unlocked with your game and verified.");
            }
            else if (GameEditions.IsGta4(game))
            {
                loaded = await Task.Run(() => LoadGta4(gameFolder, ct), ct).ConfigureAwait(true);
            }
            else
            {
                var keys = await KeyProvisioning.SetUpAsync(new KeySetupRequest
                {
                    GameFolder = gameFolder,
                    MagicDat = keyData!,
                    CacheFolder = CacheFolder,
                    PreferredExecutable = Path.Combine(gameFolder, GameFolderLocator.ExecutableOf(game)),
                    Progress = progress!,
                    Log = log!,
                }, ct).ConfigureAwait(true);
                loaded = Gta(keys, "Keys set up from your game and verified.");
            }
            if (version == _loadVersion)
                Apply(loaded);
            return HasNgKeys;
        }
        catch (Exception ex)
        {
            if (version == _loadVersion)
            {
                State = HasNgKeys ? KeyState.Ready : KeyState.Failed;
                StatusText = ex is OperationCanceledException ? "Key set-up was cancelled." : "Key set-up failed: " + ex.Message;
            }
            throw;
        }
    }

    /// <summary>What the key cache holds, one line per file, for the diagnostics report.</summary>
    public IEnumerable<string> DescribeCache()
    {
        if (!Directory.Exists(CacheFolder))
            return ["(the key cache folder does not exist)"];
        var lines = new List<string>();
        foreach (var name in new[] { GtaKeys.AesKeyFileName, GtaKeys.NgKeyFileName, GtaKeys.NgDecryptTablesFileName, GtaKeys.HashLutFileName, Rdr2Keys.FileName })
        {
            var file = new FileInfo(Path.Combine(CacheFolder, name));
            lines.Add(file.Exists ? $"{name}: {file.Length:N0} bytes, {file.LastWriteTime:yyyy-MM-dd HH:mm}" : $"{name}: missing");
        }
        return lines;
    }

    private Loaded Load(GameEdition game, string? gameFolder, string? keyFolderOverride)
    {
        string? keyFolder = string.IsNullOrWhiteSpace(keyFolderOverride) ? null : keyFolderOverride.Trim();
        if (GameEditions.IsRdr2(game))
        {
            if (keyFolder is not null && Rdr2Keys.Load(keyFolder) is { } own)
                return new Loaded(null, own, null, KeyState.Ready, $"Keys loaded from {keyFolder}.");
            if (gameFolder is null)
                return new Loaded(null, null, null, KeyState.None, "Choose the Red Dead Redemption 2 folder (Tools → Game folder & keys).");
            return Rdr2KeyProvisioning.LoadCachedKeys(gameFolder, CacheFolder) is { } cached
                ? new Loaded(null, cached, null, KeyState.Ready, "Keys loaded from the cache.")
                : new Loaded(null, null, null, KeyState.None, "The Red Dead Redemption 2 keys are not set up yet – open Tools → Game folder & keys to set them up once.");
        }
        if (GameEditions.IsGta4(game))
        {
            return gameFolder is null
                ? new Loaded(null, null, null, KeyState.None, "Choose the GTA IV folder (Tools → Game folder & keys).")
                : LoadGta4(gameFolder, CancellationToken.None);
        }

        // GTA V: a key folder set in the settings wins over the cache.
        if (keyFolder is not null)
        {
            try
            {
                return Gta(GtaKeys.LoadFromFolder(keyFolder), $"Keys loaded from {keyFolder}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                return new Loaded(null, null, null, KeyState.Failed, $"The key folder {keyFolder} could not be loaded: {ex.Message}");
            }
        }
        if (gameFolder is null)
        {
            // Without a game folder the cache cannot be checked against the game; it is used as it is.
            if (!File.Exists(Path.Combine(CacheFolder, GtaKeys.NgKeyFileName)))
                return new Loaded(null, null, null, KeyState.None, "Choose the game folder, then set the keys up (Tools → Game folder & keys).");
            try
            {
                return Gta(GtaKeys.LoadFromFolder(CacheFolder), "Keys loaded from the cache.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                return new Loaded(null, null, null, KeyState.Failed, "The cached keys could not be read: " + ex.Message);
            }
        }
        var result = KeyProvisioning.LoadCachedKeys(gameFolder, CacheFolder);
        if (result.Keys is null)
        {
            return result.State == CachedKeysState.Missing
                ? new Loaded(null, null, null, KeyState.None, "Keys are not set up yet – open Tools → Game folder & keys to set them up once.")
                : new Loaded(null, null, null, KeyState.Failed, result.Message);
        }
        return Gta(result.Keys, result.Message);
    }

    /// <summary>The GTA IV key from the game's executable; the game's file names are loaded once per folder.</summary>
    private Loaded LoadGta4(string gameFolder, CancellationToken ct)
    {
        if (!string.Equals(_gta4NamesFolder, gameFolder, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                int count = Gta4FileNames.LoadFromGame(gameFolder, ct);
                _gta4NamesFolder = gameFolder;
                AppLog.Info($"Loaded {count:N0} GTA IV file names from {gameFolder}.");
                // The collision material names, read before the first GTA IV model.
                ModelReader.Gta4MaterialNames = ModelReader.ParseGta4MaterialNames(File.ReadLines(Path.Combine(gameFolder, "common", "data", "materials.dat")));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                AppLog.Warn("The GTA IV file or material names could not be loaded.", ex);
            }
        }

        string executable = Path.Combine(gameFolder, GameFolderLocator.ExecutableOf(GameEdition.GtaIV));
        try
        {
            var key = Gta4Key.FindInExecutable(executable, ct);
            return key is null
                ? new Loaded(null, null, null, KeyState.Failed, "The archive key was not found in GTAIV.exe: this version of the game is not supported yet.")
                : new Loaded(null, null, key, KeyState.Ready, "Key found in GTAIV.exe.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Loaded(null, null, null, KeyState.Failed, $"GTAIV.exe could not be read ({ex.Message}).");
        }
    }

    private static Loaded Gta(GtaKeys keys, string message) =>
        keys.HasNgKeys ? new Loaded(keys, null, null, KeyState.Ready, message)
        : new Loaded(keys, null, null, KeyState.AesOnly, message + " Only the AES key is there, so NG-encrypted archives cannot be opened.");

    private void Apply(Loaded loaded)
    {
        bool changed = !ReferenceEquals(EffectiveKeys, loaded.Gta ?? GtaKeys.Empty)
                       || !ReferenceEquals(Rdr2Keys, loaded.Rdr2) || !ReferenceEquals(Gta4Key, loaded.Gta4);
        EffectiveKeys = loaded.Gta ?? GtaKeys.Empty;
        Rdr2Keys = loaded.Rdr2;
        Gta4Key = loaded.Gta4;
        State = loaded.State;
        StatusText = loaded.Status;
        AppLog.Info("Keys: " + loaded.Status);
        if (!changed) return;
        if (_context is null || SynchronizationContext.Current == _context)
            KeysChanged?.Invoke(this, EventArgs.Empty);
        else
            _context.Post(_ => KeysChanged?.Invoke(this, EventArgs.Empty), null);
    }

    private sealed record Loaded(GtaKeys? Gta, Rdr2Keys? Rdr2, Gta4Key? Gta4, KeyState State, string Status);
}
