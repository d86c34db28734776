/*
 * Exercises the archive session manager against real archive files in a per-test temporary folder.
 * It covers listing disk folders, archives and nested archives by virtual path, reading and
 * extracting files, and editing with undo before saving. Each test builds its input with
 * ServiceTestData.MakeArchive and drives the manager. It then reopens the saved file with
 * RpfArchive.Open to check what reached disk. Dispose disposes the manager before deleting the
 * folder.
 */
using System.Text;
using RPFView.App.Services;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Core.Indexing;

namespace RPFView.Tests.Services;

public sealed class ArchiveSessionManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-sessions-").FullName;
    /// <summary>
    /// Keys come from a factory returning GtaKeys.Empty, so archives are opened without game keys;
    /// the test archives are written unencrypted by ServiceTestData.MakeArchive.
    /// </summary>
    private readonly ArchiveSessionManager _sessions = new(() => GtaKeys.Empty, null);

    public void Dispose()
    {
        _sessions.Dispose();
        Directory.Delete(_dir, true);
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    [Fact]
    public async Task Edits_UndoAndSave_ReachTheArchiveFile()
    {
        string path = ServiceTestData.MakeArchive(Path.Combine(_dir, "edit.rpf"), (@"data\a.txt", Ascii("aaa")));
        var dirty = new List<bool>();
        // Records IsDirty from every ArchiveChanged event in order. Add, rename, delete and undo
        // each raise a dirty event, and the save raises one clean event, giving true, true, true,
        // true, false.
        _sessions.ArchiveChanged += (_, e) => dirty.Add(e.IsDirty);

        LocationInfo root = _sessions.LoadLocation(path);
        Assert.Equal(LocationKind.ArchiveFolder, root.Kind);
        string data = root.Items.Single(i => i.Name == "data").VirtualPath;
        string added = await _sessions.AddFileAsync(data, "b.txt", Ascii("bee"), overwrite: false);
        // The description given in EditUndoInfo is what UndoAsync and PeekUndo later report.
        await _sessions.RenameAsync(added, "c.txt", undo: new EditUndoInfo("rename", data, ["c.txt"]));
        await _sessions.DeleteAsync([VirtualPaths.Combine(data, "a.txt")], undo: new EditUndoInfo("delete", data, []));
        Assert.Equal(["c.txt"], _sessions.LoadLocation(data).Items.Select(i => i.Name));

        // Undo is last in, first out: it reverts the delete and leaves the rename on top. The
        // archive stays dirty because the add and rename are still applied.
        Assert.Equal("delete", (await _sessions.UndoAsync(path)).Description);
        Assert.Equal("rename", _sessions.PeekUndo(path)?.Description);
        Assert.True(_sessions.IsDirty(path));
        await _sessions.SaveAsync(path, createBackup: false);

        Assert.False(_sessions.HasUnsavedChanges);
        Assert.Equal([true, true, true, true, false], dirty);
        using var saved = RpfArchive.Open(path, GtaKeys.Empty);
        // The saved archive holds a.txt, restored by the undo, and c.txt from the rename; Order()
        // makes the check independent of entry order.
        Assert.Equal(["a.txt", "c.txt"], ((RpfDirectoryEntry)saved.FindEntry("data", out _)!).Children.Select(c => c.Name).Order());
        // c.txt still carries the bytes added as b.txt, so the rename kept the content.
        Assert.Equal("bee", Encoding.ASCII.GetString(saved.ExtractFile((RpfFileEntry)saved.FindEntry(@"data\c.txt", out _)!)));
    }

    [Fact]
    public void DiskFoldersAndNestedArchives_AreListedAndRead()
    {
        // The inner archive is built as a temporary file, read into memory and deleted, so the
        // disk folder later lists only outer.rpf, which Assert.Single relies on.
        byte[] inner = File.ReadAllBytes(ServiceTestData.MakeArchive(Path.Combine(_dir, "inner.tmp"), ("x.txt", Ascii("xyz"))));
        File.Delete(Path.Combine(_dir, "inner.tmp"));
        ServiceTestData.MakeArchive(Path.Combine(_dir, "outer.rpf"), ("inner.rpf", inner));

        LocationInfo folder = _sessions.LoadLocation(_dir);
        Assert.Equal(LocationKind.DiskFolder, folder.Kind);
        ItemInfo outer = Assert.Single(folder.Items);
        Assert.True(outer.IsArchive);
        // Virtual paths chain through both archives: outer.rpf, then inner.rpf inside it, then
        // x.txt.
        string file = VirtualPaths.Combine(VirtualPaths.Combine(outer.VirtualPath, "inner.rpf"), "x.txt");
        Assert.Equal("x.txt", Assert.Single(_sessions.LoadLocation(VirtualPaths.GetParent(file)).Items).Name);
        Assert.Equal("xyz", Encoding.ASCII.GetString(_sessions.ReadFile(file)));
        string target = Path.Combine(_dir, "out", "x.txt");
        _sessions.ExtractToFile(file, target);
        Assert.Equal("xyz", File.ReadAllText(target));

        // A 2-byte limit is below the 3 bytes of x.txt, so the read is refused with an exception
        // rather than truncated.
        Assert.Throws<FileTooLargeException>(() => _sessions.ReadFile(file, maxBytes: 2));
        Assert.Throws<VirtualPathNotFoundException>(() => _sessions.ReadFile(VirtualPaths.Combine(outer.VirtualPath, "missing.txt")));
        // The index's notation splits at the archive file on disk.
        Assert.True(VirtualPath.TrySplit(Path.Combine(_dir, "outer.rpf") + @"\inner.rpf\x.txt", out string archive, out string innerPath));
        Assert.Equal((Path.Combine(_dir, "outer.rpf"), @"inner.rpf\x.txt"), (archive, innerPath));
    }

    [Fact]
    public async Task NewArchive_IsCreatedAndRefusesUndoWithoutEdits()
    {
        string path = Path.Combine(_dir, "new.rpf");
        await _sessions.CreateNewArchiveAsync(path, overwrite: false);
        string folder = await _sessions.CreateFolderAsync(path, "data");
        await _sessions.SaveAsync(path, createBackup: false);

        Assert.Equal("data", VirtualPaths.GetName(folder));
        using (var saved = RpfArchive.Open(path, GtaKeys.Empty))
            Assert.IsType<RpfDirectoryEntry>(saved.FindEntry("data", out _));
        // After creating the archive, adding a folder and saving, there is no undo entry, and
        // UndoAsync throws instead of returning null.
        await Assert.ThrowsAsync<UndoNotPossibleException>(() => _sessions.UndoAsync(path));
    }
}
