/*
 * Serves the Asset Studio from the file system and from RPF archives through one path scheme. A
 * path is either a real file or folder, or a path that runs through a .rpf file on disk; Split
 * detects the archive part, and GetArchive opens each archive once and caches it. Listing and
 * reading try the real file system first and fall back to an archive, and every archive access
 * happens under _archiveLock. Saved dictionaries kept in _saved take priority in ReadFile and are
 * merged into listings. Loads optionally wait LoadDelay and then run on the thread pool.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using RPFView.App.Viewers;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio.Harness;

/// <summary>
/// A standalone backend for the Asset Studio that reads from disk folders and RPF archives.
///
/// Listings merge the folder's files with anything saved through this host; saves are kept in memory
/// and, when <see cref="SaveCopyFolder"/> is set, also written there.
/// </summary>
public sealed class StudioHarnessHost : IViewerHost, IDisposable
{
    private readonly GtaKeys _keys;
    /// <summary>
    /// Guards _archives and every use of an archive taken from it, since listings and reads run on
    /// thread-pool tasks.
    /// </summary>
    private readonly object _archiveLock = new();
    /// <summary>
    /// Opened archives, keyed case-insensitively by disk path and kept open until Dispose.
    /// </summary>
    private readonly Dictionary<string, RpfArchive> _archives = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Saved bytes by virtual path. It is a concurrent dictionary because saves write it without
    /// taking the lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _saved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null keys argument becomes GtaKeys.Empty.
    /// </summary>
    public StudioHarnessHost(GtaKeys keys) => _keys = keys ?? GtaKeys.Empty;

    public static StudioHarnessHost CreateDefault(string? keyFolder = null)
    {
        GtaKeys keys;
        // Any exception while loading keys falls back to empty keys instead of failing creation.
        try { keys = GtaKeys.LoadFromFolder(keyFolder ?? RPFView.Core.Crypto.KeyProvisioning.DefaultKeyCacheFolder); }
        catch { keys = GtaKeys.Empty; }
        return new StudioHarnessHost(keys);
    }

    /// <summary>When set, every save is also written here.</summary>
    public string? SaveCopyFolder { get; set; }

    /// <summary>Artificial latency on loads, for UX testing.</summary>
    public TimeSpan LoadDelay { get; set; }

    /// <summary>Virtual paths of YTDs saved through this host (test assertions).</summary>
    public IReadOnlyCollection<string> SavedPaths => _saved.Keys.ToList();

    /// <summary>
    /// Returns the stored array itself, or null if that path was never saved.
    /// </summary>
    public byte[]? GetSaved(string path) => _saved.TryGetValue(path, out var bytes) ? bytes : null;

    public async Task<IReadOnlyList<HostFile>> ListSiblingsAsync(string virtualPath, CancellationToken ct = default)
    {
        await DelayAsync(ct);
        return await Task.Run<IReadOnlyList<HostFile>>(() =>
        {
            // A real folder is listed one level deep, including any .rpf files in it. Otherwise
            // the folder must resolve inside an archive, and FindArchiveDirectory throws
            // DirectoryNotFoundException if it does not.
            var folder = StudioPaths.GetFolder(virtualPath);
            var result = new List<HostFile>();

            if (Directory.Exists(folder))
            {
                foreach (var info in new DirectoryInfo(folder).EnumerateFiles())
                    result.Add(new HostFile(info.Name, info.FullName, info.Length));
            }
            else lock (_archiveLock)
            {
                var directory = FindArchiveDirectory(folder);
                foreach (var file in directory.Files)
                    result.Add(new HostFile(file.Name, StudioPaths.Combine(folder, file.Name), file.Size));
            }

            AddSaved(result, saved => StudioPaths.AreEqual(StudioPaths.GetFolder(saved), folder));
            return result;
        }, ct);
    }

    /// <summary>
    /// One recursive enumeration for the project overview, so it does not walk every folder one
    /// directory level at a time.
    /// </summary>
    public async Task<IReadOnlyList<HostFile>> ListFilesBelowAsync(string folder, CancellationToken ct = default)
    {
        await DelayAsync(ct);
        return await Task.Run<IReadOnlyList<HostFile>>(() =>
        {
            var result = new List<HostFile>();

            if (Directory.Exists(folder))
            {
                foreach (var info in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // Skipping .rpf files on disk means the walk never enters an archive. Inside
                    // an archive, the Where filter below does the same for nested archives.
                    if (StudioPaths.GetExtension(info.Name) == ".rpf") continue;
                    result.Add(new HostFile(info.Name, info.FullName, info.Length));
                }
            }
            else lock (_archiveLock)
            {
                // Depth-first with an explicit stack, so results are not grouped in folder order.
                // Each path is built from its parent's path plus the entry name.
                var stack = new Stack<(RpfDirectoryEntry Directory, string Path)>();
                stack.Push((FindArchiveDirectory(folder), folder));

                while (stack.TryPop(out var current))
                {
                    foreach (var file in current.Directory.Files.Where(f => f is not RpfBinaryFileEntry { IsArchive: true }))
                        result.Add(new HostFile(file.Name, StudioPaths.Combine(current.Path, file.Name), file.Size));

                    foreach (var sub in current.Directory.Directories)
                        stack.Push((sub, StudioPaths.Combine(current.Path, sub.Name)));
                }
            }

            AddSaved(result, saved => StudioPaths.IsUnder(saved, folder));
            return result;
        }, ct);
    }

    private RpfDirectoryEntry FindArchiveDirectory(string folder)
    {
        // Split only finds archives that exist as disk files. Anything deeper, nested .rpf entries
        // included, is resolved by FindEntry, whose owner is the archive that actually holds the
        // entry.
        var (archivePath, inside) = Split(folder);
        if (archivePath == null) throw new DirectoryNotFoundException($"'{folder}' was not found.");

        var archive = GetArchive(archivePath);
        RpfEntry? entry;
        var owner = archive;

        if (inside.Length == 0) entry = archive.Root;
        else entry = archive.FindEntry(inside, out owner);

        // A path that ends at a nested archive lists that archive's root, so a.rpf\b.rpf behaves
        // like a folder.
        if (entry is RpfBinaryFileEntry { IsArchive: true } nested && owner != null)
            entry = owner.OpenNested(nested).Root;

        // A path that names a plain file rather than a directory also ends up as not found.
        return entry as RpfDirectoryEntry ?? throw new DirectoryNotFoundException($"'{folder}' was not found in the archive.");
    }

    private void AddSaved(List<HostFile> result, Func<string, bool> belongs)
    {
        foreach (var saved in _saved.Keys)
        {
            // A saved path that is already listed from disk or the archive is skipped, so it
            // appears only once.
            if (!belongs(saved) || result.Any(f => StudioPaths.AreEqual(f.VirtualPath, saved))) continue;
            result.Add(new HostFile(StudioPaths.GetFileName(saved), saved, _saved[saved].Length));
        }
    }

    public async Task<ModelFile> LoadModelAsync(string virtualPath, CancellationToken ct = default)
    {
        await DelayAsync(ct);
        // ReadFile runs inside the task, so saved bytes, disk files and archive entries all load
        // through the same path.
        return await Task.Run(() => ModelReader.FromRsc7(ReadFile(virtualPath), StudioPaths.GetFileName(virtualPath)), ct);
    }

    public async Task<TextureDictionary?> LoadTextureDictionaryAsync(string virtualPath, CancellationToken ct = default)
    {
        await DelayAsync(ct);
        return await Task.Run(() => TextureDictionary.FromRsc7(ReadFile(virtualPath)), ct);
    }

    public TextureResolver CreateTextureResolver(string modelVirtualPath)
    {
        // The resolver looks only for a .ytd with the model's stem in the same folder; for
        // example, folder\car.ydr uses folder\car.ytd.
        var candidate = StudioPaths.Combine(StudioPaths.GetFolder(modelVirtualPath),
            StudioPaths.GetStem(modelVirtualPath) + ".ytd");
        TextureDictionary? dictionary = null;
        var loaded = false;

        return name =>
        {
            // The dictionary is read on the first lookup only. A failure is swallowed and cached
            // as null, so every later name returns null without retrying. Because ReadFile checks
            // _saved first, a dictionary saved before that first lookup is the one used.
            if (!loaded) { loaded = true; try { dictionary = TextureDictionary.FromRsc7(ReadFile(candidate)); } catch { dictionary = null; } }
            return dictionary?.Find(name);
        };
    }

    public Task<HostImage?> LoadImageFileAsync(string filePath, CancellationToken ct = default)
        => Task.Run<HostImage?>(() =>
        {
            // filePath is a real disk path, not a virtual one.
            if (StudioPaths.GetExtension(filePath) == ".dds")
            {
                var dds = TextureExporter.FromDds(File.ReadAllBytes(filePath), StudioPaths.GetStem(filePath));
                return new HostImage(TextureDecoder.DecodeToBgra(dds), dds.Width, dds.Height);
            }

            using var stream = File.OpenRead(filePath);
            // OnLoad decodes the whole image before the stream is disposed. Only the first frame
            // is used.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource frame = decoder.Frames[0];
            if (frame.Format != PixelFormats.Bgra32)
                frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

            // The pixels are copied tightly packed, width*4 bytes per row.
            var pixels = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            frame.CopyPixels(pixels, frame.PixelWidth * 4, 0);
            return new HostImage(pixels, frame.PixelWidth, frame.PixelHeight);
        }, ct);

    public Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes, CancellationToken ct = default)
    {
        // The caller's array is stored itself, not a copy, so changing it later changes what
        // ReadFile returns.
        _saved[virtualPath] = ytdBytes;
        if (SaveCopyFolder is { } folder)
        {
            Directory.CreateDirectory(folder);
            // The copy is named by file name alone, so saves with the same name from different
            // folders overwrite one another in SaveCopyFolder.
            File.WriteAllBytes(Path.Combine(folder, StudioPaths.GetFileName(virtualPath)), ytdBytes);
        }
        // All the work here is synchronous, ct is never read, and the returned path is the virtual
        // path unchanged.
        return Task.FromResult<string?>(virtualPath);
    }

    private async Task DelayAsync(CancellationToken ct)
    {
        if (LoadDelay > TimeSpan.Zero) await Task.Delay(LoadDelay, ct);
    }

    public byte[] ReadFile(string virtualPath)
    {
        // Lookup order is saved bytes, then a real file, then an archive entry, so a save hides
        // the original at the same path.
        if (_saved.TryGetValue(virtualPath, out var pending)) return pending;
        if (File.Exists(virtualPath)) return File.ReadAllBytes(virtualPath);

        var (archivePath, inside) = Split(virtualPath);
        // A path that names the archive itself has an empty inside part and counts as not found.
        if (archivePath == null || inside.Length == 0)
            throw new FileNotFoundException($"'{virtualPath}' was not found.");

        // Archive access is serialized through the archive lock.
        lock (_archiveLock)
        {
            var archive = GetArchive(archivePath);
            // owner is the archive holding the entry, possibly a nested one, so extraction goes
            // through it.
            if (archive.FindEntry(inside, out var owner) is not RpfFileEntry file || owner == null)
                throw new FileNotFoundException($"'{StudioPaths.GetFileName(virtualPath)}' was not found in {StudioPaths.GetFileName(archivePath)}.");
            return owner.ExtractFile(file);
        }
    }

    /// <summary>Splits a virtual path at the first archive segment that is an existing file.</summary>
    private static (string? ArchivePath, string Inside) Split(string virtualPath)
    {
        // Both slash kinds are accepted and empty segments dropped, so doubled separators
        // collapse.
        var parts = virtualPath.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var prefix = "";
        for (var i = 0; i < parts.Length; i++)
        {
            // A drive segment such as C: gets a backslash so Path.Combine yields C:\game rather
            // than the drive-relative C:game. For example, C:\game\x.rpf\levels\a.ydr splits into
            // C:\game\x.rpf and levels\a.ydr.
            prefix = i == 0 ? parts[0] + (parts[0].EndsWith(':') ? "\\" : "") : Path.Combine(prefix, parts[i]);
            if (prefix.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) && File.Exists(prefix))
                return (prefix, string.Join('\\', parts.Skip(i + 1)));
        }
        // A path with no existing .rpf file along it is not inside an archive.
        return (null, "");
    }

    private RpfArchive GetArchive(string path)
    {
        // Callers hold _archiveLock. Each path is opened once and reused until Dispose.
        if (!_archives.TryGetValue(path, out var archive))
        {
            archive = RpfArchive.Open(path, _keys);
            _archives[path] = archive;
        }
        return archive;
    }

    public void Dispose()
    {
        lock (_archiveLock)
        {
            // Emptying the cache after disposing means a later read reopens the archive instead of
            // using a disposed one.
            foreach (var archive in _archives.Values) archive.Dispose();
            _archives.Clear();
        }
    }
}
