/*
 * Tests how KeyService loads game keys. A made-up GTA V key set is saved to a folder with
 * GtaKeys.SaveToFolder, then loaded through a folder override or the cache, and the tests check
 * the key state, the effective keys and the KeysChanged event. They also cover failure on an empty
 * folder, dropping keys when the game changes, and the step named when setup lacks data.
 */
using System.Security.Cryptography;
using RPFView.App.Services;
using RPFView.Core.Crypto;

namespace RPFView.Tests.App;

public sealed class KeyServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rpfview-keyservice-").FullName;
    /// <summary>
    /// Cache folder given to each KeyService here; it stays empty unless a test writes keys into
    /// it.
    /// </summary>
    private readonly string _cache;
    private readonly SettingsService _settings;

    public KeyServiceTests()
    {
        _cache = Path.Combine(_root, "cache");
        _settings = new SettingsService(Path.Combine(_root, "settings.json"));
        _settings.Load();
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A folder with a full GTA V key set the test makes up.</summary>
    private string MakeKeyFolder(string name)
    {
        string folder = Path.Combine(_root, name);
        // Random bytes of each required length are enough, since the tests only check that a full
        // set loads.
        GtaKeys.FromRaw(RandomNumberGenerator.GetBytes(GtaKeys.AesKeyLength),
                RandomNumberGenerator.GetBytes(GtaKeys.NgKeysFileLength),
                RandomNumberGenerator.GetBytes(GtaKeys.NgTablesFileLength), null)
            .SaveToFolder(folder);
        return folder;
    }

    [Fact]
    public async Task KeyFolderOverride_LoadsItsKeys()
    {
        string folder = MakeKeyFolder("mykeys");
        var keys = new KeyService(_settings, _cache, null);
        int changes = 0;
        keys.KeysChanged += (_, _) => changes++;

        // The override folder is the second argument; with no game folder given, the keys must
        // come from it alone.
        Assert.True(await keys.TryLoadAtStartupAsync(null, folder));
        Assert.Equal(KeyState.Ready, keys.State);
        Assert.True(keys.EffectiveKeys.HasNgKeys);
        Assert.Contains(folder, keys.StatusText);
        // One load raises KeysChanged exactly once.
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task WithoutOverride_LoadsTheCache()
    {
        // A key folder named "cache" is the same path as _cache, so without an override the
        // service finds the keys there.
        MakeKeyFolder("cache");
        string game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        var keys = new KeyService(_settings, _cache, null);

        Assert.True(await keys.TryLoadAtStartupAsync(game, null));
        Assert.True(keys.HasNgKeys);
    }

    [Fact]
    public async Task KeyFolderWithoutKeys_Fails()
    {
        string empty = Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName;
        var keys = new KeyService(_settings, _cache, null);

        Assert.False(await keys.TryLoadAtStartupAsync(null, empty));
        Assert.Equal(KeyState.Failed, keys.State);
        // On failure the effective keys are the shared GtaKeys.Empty instance itself.
        Assert.Same(GtaKeys.Empty, keys.EffectiveKeys);
    }

    [Fact]
    public async Task SwitchingGame_DropsTheKeysOfTheOldOne()
    {
        var keys = new KeyService(_settings, _cache, null);
        await keys.TryLoadAtStartupAsync(null, MakeKeyFolder("mykeys"));
        bool changed = false;
        // The handler is attached after the load, so only the game switch can set the flag.
        keys.KeysChanged += (_, _) => changed = true;

        keys.SetGame(GameEdition.GtaIV);

        Assert.False(keys.HasNgKeys);
        Assert.True(changed);
        // GTA IV's key comes from its executable, so without a game folder there is none.
        Assert.False(await keys.TryLoadAtStartupAsync(null, null));
        Assert.Null(keys.Gta4Key);
    }

    [Fact]
    public async Task SetUp_WithoutKeyData_NamesTheMissingStep()
    {
        string game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        var keys = new KeyService(_settings, _cache, null);

        // The game folder is empty, so setup stops at MagicDatRequired and leaves the state
        // Failed.
        var ex = await Assert.ThrowsAsync<KeySetupException>(() => keys.SetUpAsync(game, null, null, new KeySetupLog(), default));

        Assert.Equal(KeySetupStep.MagicDatRequired, ex.Step);
        Assert.Equal(KeyState.Failed, keys.State);
    }
}
