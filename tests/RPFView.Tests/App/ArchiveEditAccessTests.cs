/*
 * Checks how ArchiveEditAccess decides whether and where an archive may be edited. A temp game
 * folder holding GTA5.exe and x64a.rpf is set as the active GTA V Legacy folder, and each test
 * calls EnsureEditableAsync through a question callback that records the offered buttons and
 * returns a preset answer. The tests pin down when the user is asked, that an answer is remembered
 * per archive, and how a copy in the game's mods folder takes later edits.
 */
using RPFView.App.Services;
using RPFView.Tests.Services;

namespace RPFView.Tests.App;

public sealed class ArchiveEditAccessTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("rpfview-editaccess-").FullName;
    private readonly string _game, _archive;
    private readonly SettingsService _settings;
    /// <summary>
    /// The button labels of each question asked, in order; its count shows how often the user was
    /// asked.
    /// </summary>
    private readonly List<string[]> _questions = new();
    /// <summary>
    /// Index of the button the callback picks; it stays 0 unless a test sets it.
    /// </summary>
    private int _answer;

    public ArchiveEditAccessTests()
    {
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        File.WriteAllBytes(Path.Combine(_game, "GTA5.exe"), []);
        _archive = ServiceTestData.MakeArchive(Path.Combine(_game, "x64a.rpf"), ("readme.txt", "hello"u8.ToArray()));
        _settings = new SettingsService(Path.Combine(_root, "settings.json"));
        _settings.Load();
        // The archive lies inside the active game folder, which is what makes the tests below ask
        // before editing.
        _settings.Current.SelectedGame = GameEdition.GtaVLegacy;
        _settings.Current.ActiveGameFolder = _game;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each call builds a new access object with no remembered answers, so tests that ask twice
    /// reuse one instance.
    /// </summary>
    private ArchiveEditAccess Access(bool editMode = true) => new(_settings, new TaskManager(new SynchronizationContext()),
        (_, _, _, buttons) => { _questions.Add(buttons); return _answer; }) { EditMode = editMode };

    [Fact]
    public async Task GameArchive_CopiedToMods_LaterEditsGoToTheCopy()
    {
        var access = Access();
        string? created = null;
        access.ModsCopyCreated += (_, path) => created = path;

        // With the default answer 0 the archive is copied into mods; the second call on the same
        // path reuses that copy without asking, as the single recorded question shows.
        var first = await access.EnsureEditableAsync(_archive);
        var second = await access.EnsureEditableAsync(_archive);

        // Results carry normalized virtual paths, so the expected copy path is normalized before
        // comparing.
        string copy = VirtualPaths.Normalize(Path.Combine(_game, "mods", "x64a.rpf"));
        Assert.Equal(new EditAccessResult(copy, Redirected: true, CopyCreated: true), first);
        Assert.True(File.Exists(VirtualPaths.ToDiskPath(copy)));
        Assert.Equal(File.ReadAllBytes(_archive), File.ReadAllBytes(VirtualPaths.ToDiskPath(copy)));
        Assert.Equal(copy, created);
        Assert.Equal(new EditAccessResult(copy, Redirected: true, CopyCreated: false), second);
        Assert.Single(_questions);
        Assert.False(access.IsCopying);

        // The copy too is edited only in Edit mode.
        access.EditMode = false;
        // With Edit mode off, answer 1 declines, so even the existing copy yields null.
        _answer = 1;
        Assert.Null(await access.EnsureEditableAsync(_archive));
    }

    [Fact]
    public async Task GameArchive_EditedInPlace_IsAskedOnce()
    {
        var access = Access();
        // Answer 1 keeps the original here: the result holds the archive's own path and no mods
        // folder is made.
        _answer = 1;

        var first = await access.EnsureEditableAsync(_archive);
        var second = await access.EnsureEditableAsync(_archive);

        Assert.Equal(new EditAccessResult(VirtualPaths.Normalize(_archive), false, false), first);
        Assert.Equal(first, second);
        Assert.Single(_questions);
        Assert.False(Directory.Exists(Path.Combine(_game, "mods")));
    }

    [Fact]
    public async Task ModsCopyNotOffered_OnlyConfirmsTheOriginal()
    {
        // With the copy not offered, only two buttons remain and answer 0 picks the original.
        _settings.Current.OfferModsCopy = false;

        var result = await Access().EnsureEditableAsync(_archive);

        Assert.False(result!.Redirected);
        Assert.Equal(["Edit the original", "Cancel"], _questions.Single());
    }

    [Fact]
    public async Task ArchiveOutsideTheGame_IsNotAsked()
    {
        // This archive lies in the temp root, outside the active game folder.
        string other = ServiceTestData.MakeArchive(Path.Combine(_root, "other.rpf"), ("a.txt", [1]));
        var result = await Access().EnsureEditableAsync(other);

        Assert.Equal(new EditAccessResult(VirtualPaths.Normalize(other), false, false), result);
        Assert.Empty(_questions);
    }

    [Fact]
    public async Task EditModeOff_Declined_RefusesTheEdit()
    {
        var access = Access(editMode: false);
        _answer = 1;

        Assert.Null(await access.EnsureEditableAsync(_archive));
        Assert.False(access.EditMode);
    }

    [Fact]
    public void MapToArchive_MovesThePathIntoTheCopy()
    {
        string copy = Path.Combine(_game, "mods", "x64a.rpf");
        string inner = VirtualPaths.Combine(VirtualPaths.Normalize(_archive), @"data\a.ytd");

        // An inner path keeps its part below the archive and moves under the copy; a path outside
        // the archive gives null, and an archive already in mods gets no further copy path.
        Assert.Equal(VirtualPaths.Combine(VirtualPaths.Normalize(copy), @"data\a.ytd"), ArchiveEditAccess.MapToArchive(inner, _archive, copy));
        Assert.Null(ArchiveEditAccess.MapToArchive(Path.Combine(_root, "elsewhere.rpf"), _archive, copy));
        Assert.Null(ArchiveEditAccess.GetModsCopyPath(copy, _game));
    }
}
