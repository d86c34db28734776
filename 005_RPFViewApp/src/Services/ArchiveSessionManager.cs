/*
 * Maps virtual paths onto real folders, real files and entries inside RPF archives, which may be
 * nested, and keeps one cached session per open archive file. Read queries go through
 * WithReadLock, which gets or opens a session with GetOrOpenSession, holds that session's read
 * lock and resolves the inner path with Walk. Every edit goes through MutateAsync: a single
 * semaphore lets only one edit run at a time across all archives, the edit holds the session's
 * write lock, undo snapshots are recorded, and the dirty flag is recomputed. Events are then
 * raised on the synchronization context. The session dictionary is guarded by _gate, while each
 * session's lock guards its archive and undo history. Sessions can be closed and removed while
 * callers still hold references to them, so readers and writers check IsClosed and retry.
 */
using RPFView.Core.Crypto;
using RPFView.Core.Archives;

namespace RPFView.App.Services;

public sealed class ArchiveSessionManager : IDisposable
{
    /// <summary>
    /// Minimum time between two on-disk change checks of the same session; browsing more often than
    /// this reuses the loaded state.
    /// </summary>
    internal static TimeSpan DiskCheckInterval { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Longest wait for readers and writers of an existing session before CreateNewArchiveAsync
    /// gives up on replacing it.
    /// </summary>
    internal static TimeSpan ReaderDrainTimeout { get; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Shared by both disk listings: one level only, hidden and system entries left out, and
    /// entries that cannot be accessed skipped instead of failing the whole enumeration.
    /// </summary>
    private static readonly EnumerationOptions DiskEnumeration = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        RecurseSubdirectories = false,
    };

    /// <summary>
    /// One open archive file; FilePath is the normalized full path, and Lock guards Archive, the
    /// undo history and the recording list.
    /// </summary>
    private sealed class Session(string filePath, RpfArchive archive) : IDisposable
    {
        public string FilePath { get; } = filePath;
        public RpfArchive Archive { get; set; } = archive;
        /// <summary>
        /// Recursion support lets a thread that already holds this lock enter it again, for example
        /// a read query made while the same thread holds it.
        /// </summary>
        public ReaderWriterLockSlim Lock { get; } = new(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Cached copy of the archive's dirty state, recomputed after every mutation; it is read
        /// under _gate without taking the session lock.
        /// </summary>
        public bool IsDirty { get; set; }
        /// <summary>
        /// Set by Dispose; a caller that fetched the session just before it was removed sees this
        /// once it gets the lock, and then retries.
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>
        /// Starts at creation time, so the first disk check happens one DiskCheckInterval after
        /// opening.
        /// </summary>
        public DateTime LastDiskCheck { get; set; } = DateTime.UtcNow;
        public List<UndoStep> UndoSteps { get; } = [];
        /// <summary>
        /// Non-null only while a mutation that carries undo information runs; it collects the
        /// snapshots for that one step.
        /// </summary>
        public List<RpfArchive.EditSnapshot>? Recording { get; set; }

        /// <summary>Snapshots an archive before its first change of the current step (nested archives included).</summary>
        public void CaptureForUndo(RpfArchive archive)
        {
            var recording = Recording;
            // The reference comparison keeps one snapshot per archive object, taken before its
            // first change in this step; later changes to the same archive in the same step are
            // covered by that first snapshot.
            if (recording is null || recording.Any(s => ReferenceEquals(s.Archive, archive)))
            {
                return;
            }
            recording.Add(archive.CaptureEditSnapshot());
        }

        public void Dispose()
        {
            // Marked closed before the archive is disposed, so the session counts as closed even
            // if disposing throws.
            IsClosed = true;
            // A failing dispose is logged and swallowed, so closing many sessions is not cut short
            // by one failure.
            try { Archive.Dispose(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                AppLog.Warn($"Disposing archive '{FilePath}' failed.", e);
            }
        }
    }

    /// <summary>
    /// Called again for every archive opened or created, so the current keys are used each time.
    /// </summary>
    private readonly Func<GtaKeys> _keys;
    private readonly Func<Rdr2Keys?> _rdr2Keys;
    /// <summary>Provider for the GTA IV archive key; returns null when unset.</summary>
    public Func<Gta4Key?> Gta4KeyProvider { get; init; } = () => null;
    /// <summary>
    /// Where events are posted; null means handlers run on whatever thread raises them.
    /// </summary>
    private readonly SynchronizationContext? _context;
    /// <summary>
    /// Keyed by the normalized virtual path of the archive file and compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _sessions and session creation; it is held only for short dictionary work and for
    /// opening an archive.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Allows a single edit or archive creation at a time, whichever archive it targets.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);
    /// <summary>
    /// Changed only with Interlocked and read with Volatile, because it is touched from worker
    /// threads.
    /// </summary>
    private int _runningMutations;
    private bool _disposed;

    /// <summary>
    /// Without RDR2 keys the provider always returns null.
    /// </summary>
    public ArchiveSessionManager(Func<GtaKeys> keys, SynchronizationContext? context)
        : this(keys, () => null, context) { }

    public ArchiveSessionManager(Func<GtaKeys> keys, Func<Rdr2Keys?> rdr2Keys, SynchronizationContext? context)
    {
        _keys = keys;
        _rdr2Keys = rdr2Keys;
        _context = context;
    }

    public event EventHandler<ArchiveChangedEventArgs>? ArchiveChanged;
    public event EventHandler? BusyChanged;

    /// <summary>
    /// True only between an edit acquiring the mutation gate and its completion; callers still
    /// waiting for the gate are not counted.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _runningMutations) > 0;

    public IReadOnlyList<string> DirtyArchives
    {
        get
        {
            lock (_gate)
            {
                // A copy is built under the lock, so callers can enumerate it while sessions
                // change.
                return (from s in _sessions.Values where s.IsDirty select s.FilePath).ToList();
            }
        }
    }

    public bool HasUnsavedChanges
    {
        get
        {
            lock (_gate)
            {
                return _sessions.Values.Any(s => s.IsDirty);
            }
        }
    }

    public bool IsDirty(string archiveFilePath)
    {
        lock (_gate)
        {
            // An archive that was never opened, or was closed, counts as clean; the cached session
            // flag is used, not the archive's own state.
            return _sessions.TryGetValue(VirtualPaths.Normalize(archiveFilePath), out Session? session)
                   && session.IsDirty;
        }
    }

    #region Paths

    /// <summary>True if the virtual path is inside an archive (explicitly, or implicitly through an
    /// unambiguous existing archive file).</summary>
    public static bool TrySplitArchivePath(string virtualPath, out string archiveFilePath, out string innerPath,
        out bool isDiskFolder, out bool isDiskFile)
    {
        // Every output is reset first, so each false return leaves empty paths unless a flag says
        // otherwise.
        archiveFilePath = "";
        innerPath = "";
        isDiskFolder = isDiskFile = false;

        string path = VirtualPaths.Normalize(virtualPath);
        // An empty normalized path is neither inside an archive nor on disk, and both flags stay
        // false.
        if (path.Length == 0)
        {
            return false;
        }

        try
        {
            // A real folder always wins, even when its name ends like an archive.
            if (Directory.Exists(VirtualPaths.ToDiskPath(path)))
            {
                isDiskFolder = true;
                return false;
            }

            // An existing archive file is its own root, with an empty inner path; any other
            // existing file is a plain disk file.
            if (File.Exists(VirtualPaths.ToDiskPath(path)))
            {
                if (FileTypes.IsArchive(path))
                {
                    archiveFilePath = path;
                    return true;
                }
                isDiskFile = true;
                return false;
            }

            // The file does not exist (path may end in "\archive.rpf\inner..." or contain
            // container names we don't know about).
            var tail = new List<string>();
            // Example: for C:\g\x.rpf\models\a.ydr the walk first keeps tail [a.ydr], then
            // [models, a.ydr]; when C:\g\x.rpf turns out to be an archive file, the result is
            // archive C:\g\x.rpf with inner path models\a.ydr.
            string current = path;
            while (true)
            {
                string? parent = VirtualPaths.GetParent(current);
                if (parent is null)
                {
                    // The walk reached the top without finding an existing ancestor file, so the
                    // path resolves to nothing.
                    return false;
                }
                tail.Insert(0, VirtualPaths.GetName(current));
                current = parent;

                if (File.Exists(VirtualPaths.ToDiskPath(current)))
                {
                    // An ordinary file cannot contain entries, so a path below it does not exist.
                    if (!FileTypes.IsArchive(current))
                    {
                        return false;
                    }
                    archiveFilePath = current;
                    innerPath = string.Join('\\', tail);
                    return true;
                }
                // The nearest existing ancestor is a real folder, which means the path points to
                // something absent on disk.
                if (Directory.Exists(VirtualPaths.ToDiskPath(current)))
                {
                    return false;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Malformed, too long or inaccessible paths count as outside any archive.
            return false;
        }
    }

    public static bool IsArchivePath(string virtualPath)
        => TrySplitArchivePath(virtualPath, out _, out _, out _, out _);

    #endregion

    #region Session handling

    /// <summary>The session for this archive; callers hold the read lock while using it.</summary>
    private Session GetOrOpenSession(string archiveFilePath)
    {
        // After Dispose no new sessions may be opened.
        ObjectDisposedException.ThrowIf(_disposed, this);
        string key = VirtualPaths.Normalize(archiveFilePath);
        lock (_gate)
        {
            if (_sessions.TryGetValue(key, out Session? existing) && !existing.IsClosed)
            {
                // Runs while _gate is held, which is why the reload only tries the session lock
                // with a zero timeout and never waits.
                ReloadIfChangedOnDisk(existing);
                return existing;
            }

            string fullPath;
            // A path that cannot be turned into a full disk path is reported as not found, the
            // same as a missing file.
            try { fullPath = Path.GetFullPath(VirtualPaths.ToDiskPath(key)); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                throw new VirtualPathNotFoundException(key);
            }
            // The archive is opened while _gate is held, so two callers can never open the same
            // archive twice; other lookups wait for it.
            var archive = RpfArchive.Open(fullPath, _keys(), _rdr2Keys(), Gta4KeyProvider());
            // The session keeps the virtual form of the path, the one its entries' paths start with.
            var session = new Session(VirtualPaths.Normalize(fullPath), archive);
            // Replaces any closed session still stored under this key.
            _sessions[key] = session;
            return session;
        }
    }

    /// <summary>Reloads a clean archive whose file changed on disk (e.g. after a mod manager updated
    /// it), so browsing always shows the current state.</summary>
    private void ReloadIfChangedOnDisk(Session session)
    {
        DateTime now = DateTime.UtcNow;
        // Example: with a 2 second interval, a check at 0 s skips a browse at 1.5 s, and the check
        // runs again at 2.1 s.
        if (now - session.LastDiskCheck < DiskCheckInterval)
        {
            return;
        }
        // Taking the write lock while this thread already holds any mode of it would throw, even
        // with recursion support.
        if (session.Lock.IsReadLockHeld || session.Lock.IsWriteLockHeld || session.Lock.IsUpgradeableReadLockHeld)
        {
            return; // reentrant call on a thread which already holds the lock
        }
        // Stamped before checking, so a failed or skipped check also waits a full interval before
        // the next try.
        session.LastDiskCheck = now;

        try
        {
            // Only clean archives are reloaded; both the cached flag and the archive's own state
            // must say clean, otherwise staged edits would be lost.
            if (session.IsDirty || session.Archive.IsDirty || !session.Archive.HasChangedOnDisk())
            {
                return;
            }
            // The zero timeout keeps this from blocking while _gate is held.
            if (!session.Lock.TryEnterWriteLock(0))
            {
                return; // busy; the next browse picks it up
            }
            try
            {
                // Checked again under the write lock, because the session may have been closed or
                // edited after the first check.
                if (session.IsClosed || session.Archive.IsDirty)
                {
                    return;
                }
                session.Archive.DiscardChanges();
                session.UndoSteps.Clear(); // the on-disk state is the new base
            }
            finally
            {
                session.Lock.ExitWriteLock();
            }
            AppLog.Info($"'{session.FilePath}' was changed by another program and has been reloaded.");
            // Raised after the lock is released, and reported as clean.
            Raise(() => ArchiveChanged?.Invoke(this, new ArchiveChangedEventArgs(session.FilePath, false)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ObjectDisposedException)
        {
            // A failed check is only logged; the session keeps its current state and the next
            // interval tries again.
            AppLog.Info($"Change check for '{session.FilePath}' failed: {e.Message}");
        }
    }

    /// <summary>Runs <paramref name="work"/> on the archive's session with the read lock held
    /// (closed sessions are retried against a freshly opened one).</summary>
    private T WithReadLock<T>(string archiveFilePath, Func<Session, T> work)
    {
        // Up to three closed sessions in a row are skipped and fetched again; on the fourth
        // attempt the work runs whatever IsClosed says.
        for (int retry = 0; ; retry++)
        {
            Session session = GetOrOpenSession(archiveFilePath);
            session.Lock.EnterReadLock();
            try
            {
                if (session.IsClosed && retry < 3)
                {
                    // The continue still passes through finally, so the read lock is released
                    // before the next attempt.
                    continue;
                }
                return work(session);
            }
            finally
            {
                session.Lock.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// Closes clean open archives when navigating away: their file handles are released and they are
    /// re-read from disk on the next visit, so files changed by other programs are picked up.
    /// Non-blocking; archives that are busy are simply skipped.
    /// </summary>
    public void CloseCleanSessions()
    {
        List<Session> snapshot;
        lock (_gate)
        {
            // Only a snapshot is taken under _gate, so _gate is never held while session locks are
            // tried.
            snapshot = (from s in _sessions.Values where !s.IsDirty select s).ToList();
        }

        foreach (Session session in snapshot)
        {
            // A session in use by a reader or writer is left open instead of waited for.
            if (!session.Lock.TryEnterWriteLock(0))
            {
                continue;
            }
            try
            {
                // Rechecked under the write lock, because an edit may have made it dirty after the
                // snapshot.
                if (session.IsDirty)
                {
                    continue;
                }
                lock (_gate)
                {
                    _sessions.Remove(VirtualPaths.Normalize(session.FilePath));
                }
                // Disposed under the write lock, so anyone waiting for the lock finds it closed
                // and opens a fresh session.
                session.Dispose();
            }
            finally
            {
                session.Lock.ExitWriteLock();
            }
        }
    }

    /// <summary>Releases one archive file's handle (waiting briefly for users); false if it is
    /// dirty or busy.</summary>
    public bool CloseArchive(string archiveFilePath)
    {
        string key = VirtualPaths.Normalize(archiveFilePath);
        Session session;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(key, out session!))
            {
                // An archive that is not open already has no handle, which counts as success.
                return true;
            }
            if (session.IsDirty)
            {
                return false;
            }
        }

        // Waits up to two seconds for current readers and writers, then reports busy.
        if (!session.Lock.TryEnterWriteLock(TimeSpan.FromSeconds(2)))
        {
            return false;
        }
        try
        {
            if (session.IsDirty)
            {
                return false;
            }
            lock (_gate)
            {
                _sessions.Remove(key);
            }
            session.Dispose();
            return true;
        }
        finally
        {
            session.Lock.ExitWriteLock();
        }
    }

    private enum TargetKind { ArchiveDirectory, ArchiveFile }

    /// <summary>
    /// Archive is the innermost archive the entry belongs to; CanonicalPath uses the stored entry
    /// names.
    /// </summary>
    private readonly record struct Target(TargetKind Kind, RpfArchive Archive,
        RpfDirectoryEntry? Directory, RpfFileEntry? File, string CanonicalPath);

    /// <summary>Walks <paramref name="innerPath"/> inside the archive.</summary>
    private static Target Walk(Session session, string archiveFilePath, string innerPath, bool openArchiveAtEnd)
    {
        RpfArchive archive = session.Archive;
        RpfDirectoryEntry directory = archive.Root;
        // Each step appends the entry's stored name, so the result's spelling follows the archive,
        // not the caller's input.
        string canonical = session.FilePath;

        // Empty components are dropped, so an empty inner path resolves to the archive root.
        string[] components = innerPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < components.Length; i++)
        {
            bool last = i == components.Length - 1;
            RpfEntry entry = directory.FindChild(components[i])
                             ?? throw new VirtualPathNotFoundException(
                                 VirtualPaths.Combine(archiveFilePath, innerPath));
            canonical = VirtualPaths.Combine(canonical, entry.Name);

            switch (entry)
            {
                case RpfDirectoryEntry dir:
                    directory = dir;
                    break;

                // A nested archive is entered when more components follow, or at the end when
                // openArchiveAtEnd is set. With inner path a.rpf\b, a.rpf is always opened; with
                // inner path a.rpf it becomes a folder only when openArchiveAtEnd is set and
                // otherwise reaches the file case.
                case RpfBinaryFileEntry bin when bin.IsArchive && (!last || openArchiveAtEnd):
                    archive = archive.OpenNested(bin);
                    directory = archive.Root;
                    break;

                // A file matches only as the last component; a non-archive file in the middle
                // falls through to not found.
                case RpfFileEntry file when last:
                    return new Target(TargetKind.ArchiveFile, archive, null, file, canonical);

                default:
                    throw new VirtualPathNotFoundException(
                        VirtualPaths.Combine(archiveFilePath, innerPath));
            }
        }

        // The loop ended on a folder or on the root of an opened nested archive.
        return new Target(TargetKind.ArchiveDirectory, archive, directory, null, canonical);
    }

    /// <summary>Canonical virtual path of a (possibly nested) archive entry.</summary>
    private static string GetCanonicalArchivePath(RpfArchive archive, Session session)
    {
        var parts = new List<string>();
        RpfArchive current = archive;
        // Walks from the innermost archive out to the session's archive, putting each nesting
        // entry's path first so the outermost comes first.
        while (current.Parent is not null && current.ParentEntry is not null)
        {
            parts.Insert(0, current.ParentEntry.Path);
            current = current.Parent;
        }

        string result = session.FilePath;
        foreach (string part in parts)
        {
            // Empty parts are skipped, so no doubled separators appear.
            if (part.Length > 0)
            {
                result = VirtualPaths.Combine(result, part);
            }
        }
        return result;
    }

    #endregion

    #region Read-only queries

    public Task<LocationInfo> LoadLocationAsync(string virtualPath, CancellationToken ct = default)
        => Task.Run(() => LoadLocation(virtualPath, ct), ct);

    public LocationInfo LoadLocation(string virtualPath, CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        if (path.Length == 0)
        {
            // An empty path has no location to show.
            throw new VirtualPathNotFoundException(virtualPath);
        }

        if (!TrySplitArchivePath(path, out string archiveFile, out string inner,
                out bool isDiskFolder, out bool isDiskFile))
        {
            if (isDiskFolder)
            {
                // A real folder is listed with nothing selected.
                return ListDiskFolder(path, select: null, ct);
            }
            if (isDiskFile)
            {
                // A plain disk file shows its parent folder with the file selected.
                return ListDiskFolder(
                    VirtualPaths.GetParent(path) ?? throw new VirtualPathNotFoundException(path),
                    select: VirtualPaths.GetName(path), ct);
            }
            throw new VirtualPathNotFoundException(path);
        }

        return WithReadLock(archiveFile, session =>
        {
            // The archive file itself counts as a folder, so ".rpf" files can be browsed directly.
            Target target = Walk(session, archiveFile, inner, openArchiveAtEnd: true);

            RpfDirectoryEntry parentDirectory;
            string canonical;
            string? selectName = null;
            // Nested archives at the end were already opened by Walk, so a file target here is an
            // ordinary file: its folder is shown with it selected.
            if (target.Kind == TargetKind.ArchiveFile)
            {
                // Entries without a parent fall back to the root of their archive.
                parentDirectory = target.File!.Parent ?? target.Archive.Root;
                canonical = VirtualPaths.GetParent(target.CanonicalPath) ?? target.CanonicalPath;
                selectName = target.File.Name;
            }
            else
            {
                parentDirectory = target.Directory!;
                canonical = target.CanonicalPath;
            }

            var items = new List<ItemInfo>(parentDirectory.Children.Count);
            foreach (RpfEntry entry in parentDirectory.Children)
            {
                // Cancellation throws while the read lock is held; WithReadLock's finally releases
                // it.
                ct.ThrowIfCancellationRequested();
                items.Add(CreateItem(entry, canonical));
            }

            RpfEncryption encryption;
            // Reading the encryption can fail on damaged data; any failure except running out of
            // memory is shown as no encryption.
            try { encryption = target.Archive.Encryption; }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                encryption = RpfEncryption.None;
            }

            return new LocationInfo
            {
                VirtualPath = canonical,
                Kind = LocationKind.ArchiveFolder,
                Items = items,
                SelectName = selectName,
                ArchiveFilePath = session.FilePath,
                ArchivePath = GetCanonicalArchivePath(target.Archive, session),
                ArchiveEncryption = encryption,
                IsDirty = session.IsDirty,
                IsReadOnly = target.Archive.IsReadOnly,
            };
        });
    }

    public Task<IReadOnlyList<ItemInfo>> LoadContainersAsync(string virtualPath,
        CancellationToken ct = default)
        => Task.Run(() =>
        {
            string previewPath = VirtualPaths.Normalize(virtualPath);
            // A real folder yields its subfolders and archive files straight from disk; any other
            // path is fully loaded and filtered down to containers.
            if (Directory.Exists(VirtualPaths.ToDiskPath(previewPath)))
            {
                return ListDiskContainers(previewPath, ct);
            }

            return (IReadOnlyList<ItemInfo>)LoadLocation(previewPath, ct).Items
                .Where(i => i.IsContainer).ToList();
        }, ct);

    private static ItemInfo CreateItem(RpfEntry entry, string parentPath)
    {
        string path = VirtualPaths.Combine(parentPath, entry.Name);
        try
        {
            // The order matters: resource and binary entries must be matched before the general
            // file case that also fits them.
            switch (entry)
            {
                case RpfDirectoryEntry dir:
                    return new ItemInfo
                    {
                        Name = dir.Name,
                        VirtualPath = path,
                        Kind = ItemKind.ArchiveFolder,
                        ChildCount = dir.Children.Count,
                    };

                case RpfResourceFileEntry res:
                    return new ItemInfo
                    {
                        Name = res.Name,
                        VirtualPath = path,
                        Kind = ItemKind.ArchiveFile,
                        Size = res.Size,
                        StoredSize = res.StoredSize,
                        IsResource = true,
                        ResourceVersion = res.Version,
                        IsCompressed = true,
                        IsEncrypted = res.IsEncrypted,
                        IsModified = res.IsModified,
                    };

                case RpfBinaryFileEntry bin:
                    return new ItemInfo
                    {
                        Name = bin.Name,
                        VirtualPath = path,
                        Kind = ItemKind.ArchiveFile,
                        IsArchive = bin.IsArchive,
                        Size = bin.Size,
                        StoredSize = bin.StoredSize,
                        IsCompressed = bin.IsCompressed,
                        IsEncrypted = bin.IsEncrypted,
                        IsModified = bin.IsModified,
                    };

                case RpfFileEntry file:
                    return new ItemInfo
                    {
                        Name = file.Name,
                        VirtualPath = path,
                        Kind = ItemKind.ArchiveFile,
                        Size = file.Size,
                        StoredSize = file.StoredSize,
                        IsEncrypted = file.IsEncrypted,
                        IsModified = file.IsModified,
                    };
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException and not VirtualPathNotFoundException)
        {
            AppLog.Warn($"Entry '{path}' could not be read.", e);
        }

        return new ItemInfo
        {
            Name = entry.Name,
            VirtualPath = path,
            Kind = entry is RpfDirectoryEntry ? ItemKind.ArchiveFolder : ItemKind.ArchiveFile,
            IsArchive = FileTypes.IsArchive(entry.Name),
        };
    }

    private static LocationInfo ListDiskFolder(string folder, string? select, CancellationToken ct)
    {
        var items = new List<ItemInfo>();
        var info = new DirectoryInfo(VirtualPaths.ToDiskPath(folder));
        // A failure to enumerate the folder itself propagates; only per-item failures below are
        // swallowed.
        foreach (FileSystemInfo fsi in info.EnumerateFileSystemInfos("*", DiskEnumeration))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                string path = VirtualPaths.Combine(folder, fsi.Name);
                if (fsi is DirectoryInfo)
                {
                    items.Add(new ItemInfo
                    {
                        Name = fsi.Name,
                        VirtualPath = path,
                        Kind = ItemKind.DiskFolder,
                        LastWriteTime = fsi.LastWriteTime,
                    });
                }
                else if (fsi is FileInfo file)
                {
                    items.Add(new ItemInfo
                    {
                        Name = file.Name,
                        VirtualPath = path,
                        Kind = ItemKind.DiskFile,
                        IsArchive = FileTypes.IsArchive(file.Name),
                        Size = file.Length,
                        LastWriteTime = file.LastWriteTime,
                    });
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        return new LocationInfo
        {
            VirtualPath = folder,
            Kind = LocationKind.DiskFolder,
            Items = items,
            SelectName = select,
        };
    }

    private static IReadOnlyList<ItemInfo> ListDiskContainers(string folder, CancellationToken ct)
    {
        var items = new List<ItemInfo>();
        var info = new DirectoryInfo(VirtualPaths.ToDiskPath(folder));
        foreach (FileSystemInfo fsi in info.EnumerateFileSystemInfos("*", DiskEnumeration))
        {
            ct.ThrowIfCancellationRequested();
            string path = VirtualPaths.Combine(folder, fsi.Name);
            if (fsi is DirectoryInfo)
            {
                items.Add(new ItemInfo { Name = fsi.Name, VirtualPath = path, Kind = ItemKind.DiskFolder });
                continue;
            }
            // Files that are not archives are omitted.
            if (FileTypes.IsArchive(fsi.Name))
            {
                long size = -1;
                // An unreadable length is reported as -1 instead of dropping the archive.
                try { size = ((FileInfo)fsi).Length; } catch (IOException) { }
                items.Add(new ItemInfo
                {
                    Name = fsi.Name,
                    VirtualPath = path,
                    Kind = ItemKind.DiskFile,
                    IsArchive = true,
                    Size = size,
                });
            }
        }

        return items;
    }

    /// <summary>
    /// All file paths below a virtual path, relative to it (for bulk export).
    /// </summary>
    public IReadOnlyList<(ItemInfo Item, string RelativePath)> EnumerateFilesRecursive(
        string virtualPath, CancellationToken ct = default)
    {
        var result = new List<(ItemInfo, string)>();
        string path = VirtualPaths.Normalize(virtualPath);
        // Every relative path starts with this name. Exporting C:\g\x.rpf\models gives, for
        // example, models\a.ydr and models\sub\b.ydr.
        string rootName = VirtualPaths.GetName(path);

        var stack = new Stack<(string Path, string Relative)>();
        ItemInfo root = GetItemInfo(path);
        // A single file comes back as the only result, with its bare name as the relative path.
        if (!root.IsDirectory)
        {
            result.Add((root, root.Name));
            return result;
        }

        // Depth first through a stack; each folder is listed with LoadLocation, so the result is
        // not sorted.
        stack.Push((path, rootName));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (currentPath, relative) = stack.Pop();
            foreach (ItemInfo child in LoadLocation(currentPath, ct).Items)
            {
                string childRelative = relative + @"\" + child.Name;
                if (child.IsDirectory)
                {
                    // Every child that reports IsDirectory is visited later instead of being added
                    // as a file.
                    stack.Push((child.VirtualPath, childRelative));
                }
                else
                {
                    result.Add((child, childRelative));
                }
            }
        }

        return result;
    }

    public ItemInfo GetItemInfo(string virtualPath)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        if (!TrySplitArchivePath(path, out string archiveFile, out string inner,
                out bool isDiskFolder, out bool isDiskFile))
        {
            if (isDiskFolder)
            {
                // A real folder is described by name alone, without size or time.
                return new ItemInfo { Name = VirtualPaths.GetName(path), VirtualPath = path, Kind = ItemKind.DiskFolder };
            }
            if (isDiskFile)
            {
                var fi = new FileInfo(VirtualPaths.ToDiskPath(path));
                return new ItemInfo
                {
                    Name = fi.Name,
                    VirtualPath = path,
                    Kind = ItemKind.DiskFile,
                    Size = fi.Length,
                    LastWriteTime = fi.LastWriteTime,
                };
            }
            throw new VirtualPathNotFoundException(path);
        }

        // The archive file itself is described from disk without opening it.
        if (inner.Length == 0)
        {
            var fi = new FileInfo(VirtualPaths.ToDiskPath(archiveFile));
            return new ItemInfo
            {
                Name = fi.Name,
                VirtualPath = archiveFile,
                Kind = ItemKind.DiskFile,
                IsArchive = true,
                Size = fi.Length,
                LastWriteTime = fi.LastWriteTime,
            };
        }

        return WithReadLock(archiveFile, session =>
        {
            // A nested archive at the end is described as its file entry, not as a folder.
            Target target = Walk(session, archiveFile, inner, openArchiveAtEnd: false);
            RpfEntry entry = target.Kind == TargetKind.ArchiveFile
                ? target.File!
                : target.Directory!;
            // Items are named under their canonical parent path, the same form LoadLocation uses.
            return CreateItem(entry, VirtualPaths.GetParent(target.CanonicalPath) ?? archiveFile);
        });
    }

    #endregion

    #region Extraction and preview

    private static string? GetDiskFile(string path, out string archiveFile, out string inner)
    {
        // Returns a disk path for a plain disk file or a whole archive file, null with the split
        // outputs set for an entry inside an archive, and throws for folders and missing paths.
        if (TrySplitArchivePath(path, out archiveFile, out inner, out bool isDiskFolder, out bool isDiskFile))
        {
            return inner.Length == 0 ? VirtualPaths.ToDiskPath(archiveFile) : null;
        }
        if (isDiskFile)
        {
            return VirtualPaths.ToDiskPath(path);
        }

        throw isDiskFolder
            ? new IOException($"'{path}' is a folder.")
            : new VirtualPathNotFoundException(path);
    }

    /// <summary>Reads a file from disk or a (possibly nested) archive. Refuses files over
    /// <paramref name="maxBytes"/>.</summary>
    public byte[] ReadFile(string virtualPath, long maxBytes = int.MaxValue)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        string? diskFile = GetDiskFile(path, out string archiveFile, out string inner);
        if (diskFile is not null)
        {
            // The sharing flags let other programs keep writing to or deleting the file while it
            // is read.
            using var stream = new FileStream(diskFile, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Checked before allocating, so an oversized file never gets a buffer.
            if (stream.Length > maxBytes)
            {
                throw new FileTooLargeException(diskFile, stream.Length, maxBytes);
            }
            // The buffer size is the length when the file was opened.
            var buffer = new byte[stream.Length];
            stream.ReadExactly(buffer);
            return buffer;
        }

        return WithReadLock(archiveFile, session =>
        {
            Target target = Walk(session, archiveFile, inner, openArchiveAtEnd: false);
            if (target.Kind != TargetKind.ArchiveFile)
            {
                throw new IOException($"'{path}' is a folder.");
            }
            // The limit applies to the entry's Size and is checked before any data is extracted.
            if (target.File!.Size > maxBytes)
            {
                throw new FileTooLargeException(path, target.File.Size, maxBytes);
            }
            return target.Archive.ExtractFile(target.File);
        });
    }

    /// <summary>Extracts a file from disk or an archive to <paramref name="destinationPath"/> (atomic replace).</summary>
    public void ExtractToFile(string virtualPath, string destinationPath)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        string? destDir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        string? diskFile = GetDiskFile(path, out string archiveFile, out string inner);
        // The temporary file sits next to the destination, for example C:\out\a.ydr.rpfview-tmp
        // for C:\out\a.ydr, so the final move stays on the same volume.
        string tmp = destinationPath + ".rpfview-tmp";

        try
        {
            if (diskFile is not null)
            {
                // Overwriting also clears a temporary file left by an earlier failed run.
                File.Copy(diskFile, tmp, overwrite: true);
            }
            else
            {
                WithReadLock(archiveFile, session =>
                {
                    Target target = Walk(session, archiveFile, inner, openArchiveAtEnd: false);
                    if (target.Kind != TargetKind.ArchiveFile)
                    {
                        throw new IOException($"'{path}' is a folder.");
                    }
                    target.Archive.ExtractToFile(target.File!, tmp);
                    return true;
                });
            }

            // The destination is replaced only once the whole content has been written.
            File.Move(tmp, destinationPath, overwrite: true);
        }
        catch
        {
            // On any failure the partial temporary file is removed and the original error
            // rethrown; a failing cleanup is ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    #endregion

    #region Archive editing

    /// <summary>
    /// Runs an edit inside an archive: serialized (one at a time, any archive), write-locked, staged
    /// in the <see cref="RpfArchive"/>, marking the archive dirty and notifying the UI afterwards.
    /// When <paramref name="undo"/> is given (and the edit changed the archive), a snapshot of the
    /// touched archives is pushed as an undo step.
    /// </summary>
    private async Task<T> MutateAsync<T>(string virtualPath,
        Func<Session, string, string, T> work, CancellationToken ct, EditUndoInfo? undo = null,
        bool keepUndo = false)
    {
        // Paths outside archives are refused before waiting for the gate.
        if (!TrySplitArchivePath(VirtualPaths.Normalize(virtualPath), out string archiveFile,
                out string inner, out _, out _))
        {
            throw new InvalidOperationException("Only the contents of archives can be edited.");
        }

        // A cancellation while waiting throws here, before the counter is raised, so the finally
        // below never runs for it.
        await _mutationGate.WaitAsync(ct).ConfigureAwait(false);
        // Counted only after the gate is held, so IsBusy means an edit is actually running.
        Interlocked.Increment(ref _runningMutations);
        Raise(() => BusyChanged?.Invoke(this, EventArgs.Empty));

        // Declared outside the task so the finally can report which archive changed.
        Session? session = null;
        try
        {
            return await Task.Run(() =>
            {
                session = GetOrOpenSession(archiveFile);
                // Read-only archives are refused before any lock is taken, with a message that
                // depends on the archive type.
                if (session.Archive.IsReadOnly)
                {
                    throw new NotSupportedException(session.Archive.IsGta4
                        ? VirtualPaths.GetName(archiveFile) + " is a GTA IV archive inside another archive; RPFView can only edit GTA IV archives that are files on disk."
                        : VirtualPaths.GetName(archiveFile) + " is a Red Dead Redemption 2 archive; RPFView cannot edit these yet.");
                }

                // Waits for all current readers of this archive to finish.
                session.Lock.EnterWriteLock();
                // The session may have been closed and removed while this call waited, for example
                // by CloseArchive; the lock is released and a fresh session is opened.
                while (session.IsClosed)
                {
                    session.Lock.ExitWriteLock();
                    session = GetOrOpenSession(archiveFile);
                    session.Lock.EnterWriteLock();
                }
                try
                {
                    // Snapshots are collected only when the edit is undoable.
                    session.Recording = undo is null ? null : [];
                    T result = work(session, archiveFile, inner);
                    if (undo is not null)
                    {
                        // An edit that captured nothing pushes no step and leaves the history
                        // unchanged.
                        PushUndoStep(session, undo, session.Recording);
                    }
                    else if (!keepUndo)
                    {
                        session.UndoSteps.Clear(); // without a capture the history cannot stay consistent
                    }
                    return result;
                }
                finally
                {
                    session.Recording = null;
                    // Recomputed in finally, so a failed edit that staged part of its changes
                    // still marks the archive dirty.
                    session.IsDirty = SafeIsDirty(session.Archive);
                    session.Lock.ExitWriteLock();
                }
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the gate and the busy count are
            // always restored.
            Interlocked.Decrement(ref _runningMutations);
            _mutationGate.Release();
            // Copied so the posted handler sees the session this edit ended with.
            Session? finished = session;
            Raise(() =>
            {
                BusyChanged?.Invoke(this, EventArgs.Empty);
                if (finished is not null)
                {
                    // Raised only when a session was obtained; if opening failed, only BusyChanged
                    // is raised.
                    ArchiveChanged?.Invoke(this, new ArchiveChangedEventArgs(finished.FilePath, finished.IsDirty));
                }
            });
        }
    }

    private static bool SafeIsDirty(RpfArchive archive)
    {
        try { return archive.IsDirty; }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Warn("Archive dirty state could not be read.", e);
            // An unreadable dirty state is logged and treated as clean.
            return false;
        }
    }

    private static Target ResolveDirectory(Session session, string archiveFile, string inner)
    {
        // Nested archives count as folders here, so edits can target their contents.
        Target target = Walk(session, archiveFile, inner, openArchiveAtEnd: true);
        if (target.Kind != TargetKind.ArchiveDirectory)
        {
            throw new IOException($"'{target.CanonicalPath}' is not a folder.");
        }
        return target;
    }

    public Task<string> CreateFolderAsync(string directoryPath, string name, CancellationToken ct = default,
        EditUndoInfo? undo = null)
    {
        // Invalid names fail synchronously, before the edit is queued.
        string clean = VirtualPaths.SanitizeName(name)
                       ?? throw new ArgumentException($"'{name}' is not a valid folder name.");
        return MutateAsync(directoryPath, (s, file, inner) =>
        {
            Target target = ResolveDirectory(s, file, inner);
            // Snapshot taken before the change, in the archive that actually holds the folder.
            s.CaptureForUndo(target.Archive);
            RpfDirectoryEntry created = target.Archive.CreateDirectory(target.Directory!, clean);
            return VirtualPaths.Combine(target.CanonicalPath, created.Name);
        }, ct, undo);
    }

    /// <summary>Which of the given names already exist inside the archive folder (case-insensitive).</summary>
    public IReadOnlyList<string> FindExistingNames(string directoryPath, IEnumerable<string> names)
    {
        var existing = new HashSet<string>(
            LoadLocation(directoryPath).Items.Select(i => i.Name),
            StringComparer.OrdinalIgnoreCase);
        // Keeps the input order with duplicates removed case-insensitively. For names A.ydr, a.ydr
        // and b.ydr in a folder holding a.ydr, the result is A.ydr.
        return names.Where(existing.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Imports real files and folders from outside into an archive folder.
    /// With <paramref name="overwrite"/> existing items are replaced; otherwise they are skipped.
    /// </summary>
    public Task<ImportResult> ImportAsync(string directoryPath, IReadOnlyList<string> sources,
        bool overwrite, IProgress<OperationProgress>? progress = null, CancellationToken ct = default,
        EditUndoInfo? undo = null)
    {
        return MutateAsync(directoryPath, (s, file, inner) =>
        {
            Target target = ResolveDirectory(s, file, inner);
            s.CaptureForUndo(target.Archive);
            var skipped = new List<string>();
            var failed = new List<string>();
            int count = 0;

            for (int i = 0; i < sources.Count; i++)
            {
                // Cancellation only stops between sources; imports done so far stay staged and are
                // counted in the result.
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                string source = sources[i];
                // The trailing separator is trimmed so a source such as C:\in\textures\ yields the
                // name textures.
                string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
                // Example: the third of four sources reports 2 / 4 = 0.5.
                progress?.Report(new OperationProgress((double)i / sources.Count, $"Importing {name}"));

                try
                {
                    if (Directory.Exists(source))
                    {
                        // A folder cannot merge into an existing file of the same name, so it is
                        // skipped.
                        if (target.Directory!.FindChild(name) is RpfFileEntry)
                        {
                            skipped.Add(name);
                            continue;
                        }
                        if (overwrite)
                        {
                            // With overwrite the whole folder is imported with existing items
                            // replaced.
                            target.Archive.ImportFolder(target.Directory!, source, true);
                        }
                        else
                        {
                            // Merge: existing entries are kept as they are, everything else is added.
                            MergeFolderSkippingExisting(target.Archive, target.Directory!, source, skipped);
                        }
                        // The count covers top-level sources, not the files inside a folder.
                        count++;
                        continue;
                    }

                    if (File.Exists(source))
                    {
                        RpfEntry? existing = target.Directory!.FindChild(name);
                        // An existing file is skipped unless overwrite is set; a file never
                        // replaces an existing folder.
                        if (existing is not null && (!overwrite || existing is RpfDirectoryEntry))
                        {
                            skipped.Add(name);
                            continue;
                        }
                        target.Archive.ImportFile(target.Directory!, source, overwrite: overwrite);
                        count++;
                        continue;
                    }

                    // The source was neither a file nor a folder when checked.
                    failed.Add(name + ": not found");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or ArgumentException or InvalidDataException)
                {
                    failed.Add(name + ": " + e.Message);
                }
            }

            // Completion is reported even when the loop stopped on cancellation.
            progress?.Report(new OperationProgress(1, null));
            return new ImportResult(count, skipped, failed);
        }, ct, undo);
    }

    /// <summary>Merge: everything on disk is planned first, then applied. Existing entries are never
    /// replaced; a folder is descended into if it exists both inside and on disk, files missing
    /// inside are added. Colliding names become skipped entries; a file over 4 GiB fails the merge
    /// before anything is applied.</summary>
    private static void MergeFolderSkippingExisting(RpfArchive archive, RpfDirectoryEntry parent,
        string sourceFolder, List<string> skipped)
    {
        // The full path with the trailing separator trimmed makes folder.Name the last component
        // of the source.
        var folder = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceFolder)));
        if (!folder.Exists)
        {
            throw new DirectoryNotFoundException($"'{sourceFolder}' does not exist.");
        }

        // ---- Plan (no archive change, nothing staged) ----
        var ops = new List<MergeOp>();
        var planSkipped = new List<string>();
        // Planning starts from the archive folder of the same name when one exists; otherwise the
        // whole tree is new.
        PlanMerge(parent.FindChild(folder.Name) as RpfDirectoryEntry, folder, folder.Name);

        // ---- Apply, parents before children ----
        var dirs = new Dictionary<string, RpfDirectoryEntry>(StringComparer.OrdinalIgnoreCase);
        // Operations run in planning order, where each folder's EnsureDirOp comes before its
        // contents.
        foreach (MergeOp op in ops)
        {
            // Every operation resolves its folder, so empty source folders are still created.
            RpfDirectoryEntry directory = ResolveMergeDirectory(op.RelativeDir);
            switch (op)
            {
                case EnsureDirOp:
                    break;
                case ImportFileOp f:
                    // Never replaces anything: the plan only holds files that were missing inside.
                    archive.ImportFile(directory, f.SourceFile, overwrite: false);
                    break;
            }
        }

        // Existing entries were never touched; report them as skipped.
        planSkipped.ForEach(skipped.Add);

        void PlanMerge(RpfDirectoryEntry? existing, DirectoryInfo folder, string relative)
        {
            // Every folder name is validated during planning, so an invalid name throws before the
            // archive changes.
            ValidateImportName(folder.Name);
            ops.Add(new EnsureDirOp(relative));

            // Sorted case-insensitively, which gives the same import order on every run.
            foreach (FileSystemInfo info in folder.EnumerateFileSystemInfos().OrderBy(i => i.Name,
                         StringComparer.OrdinalIgnoreCase))
            {
                string childRelative = relative + @"\" + info.Name;
                // Null when the archive has no matching folder, so nothing below it can collide.
                RpfEntry? existingChild = existing?.FindChild(info.Name);

                if (info is DirectoryInfo subFolder)
                {
                    if (existingChild is RpfFileEntry)
                    {
                        planSkipped.Add(childRelative); // folder-vs-file conflict
                        continue;
                    }
                    PlanMerge(existingChild as RpfDirectoryEntry, subFolder, childRelative);
                    continue;
                }

                if (existingChild is not null)
                {
                    planSkipped.Add(childRelative);
                    continue;
                }
                ValidateImportName(info.Name);
                // Sizes above uint.MaxValue bytes are refused, which ends the merge before
                // anything is applied.
                if (((FileInfo)info).Length > uint.MaxValue)
                {
                    throw new IOException($"'{info.Name}' is larger than 4 GiB and cannot be stored in an RPF archive.");
                }
                ops.Add(new ImportFileOp(relative, info.FullName));
            }
        }

        // Results are cached by relative path. For textures\hi the parent textures is resolved
        // first, under the merge's target folder, and then hi is created under it.
        RpfDirectoryEntry ResolveMergeDirectory(string relative)
        {
            if (dirs.TryGetValue(relative, out RpfDirectoryEntry? known))
            {
                return known;
            }
            int cut = relative.LastIndexOf('\\');
            RpfDirectoryEntry parentOfDir = cut < 0 ? parent : ResolveMergeDirectory(relative[..cut]);
            RpfDirectoryEntry created = archive.CreateDirectory(parentOfDir, cut < 0 ? relative : relative[(cut + 1)..]);
            dirs[relative] = created;
            return created;
        }
    }

    /// <summary>
    /// Plan steps; RelativeDir starts with the source folder's name.
    /// </summary>
    private abstract record MergeOp(string RelativeDir);

    private sealed record EnsureDirOp(string RelativeDir) : MergeOp(RelativeDir);

    private sealed record ImportFileOp(string RelativeDir, string SourceFile) : MergeOp(RelativeDir);

    /// <summary>RPF entry names must be representable in the single-byte name field and unique.</summary>
    private static void ValidateImportName(string name)
    {
        // Accepts 1 to 255 characters in the single-byte range without control characters,
        // reserved path characters, or leading or trailing whitespace. For example, é (0xE9)
        // passes while € (0x20AC) fails.
        if (name.Length is <= 0 or > 255 || name is "." or ".."
            || char.IsWhiteSpace(name[0]) || char.IsWhiteSpace(name[^1])
            || name.Any(c => c < ' ' || c > 0xFF || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|'))
        {
            throw new ArgumentException($"'{name}' cannot be stored as a name in an RPF archive.");
        }
    }

    public Task ReplaceFileAsync(string fileVirtualPath, string sourceFile, CancellationToken ct = default,
        EditUndoInfo? undo = null)
    {
        return MutateAsync(fileVirtualPath, (s, file, inner) =>
        {
            Target target = Walk(s, file, inner, openArchiveAtEnd: false);
            if (target.Kind != TargetKind.ArchiveFile)
            {
                throw new IOException("Only files can be replaced.");
            }
            // The source is read before the snapshot, so a read failure leaves the archive and the
            // undo history untouched.
            byte[] data = File.ReadAllBytes(sourceFile);
            s.CaptureForUndo(target.Archive);
            target.Archive.ReplaceFile(target.File!, data);
            return true;
        }, ct, undo);
    }

    /// <summary>Replaces an existing file's data or adds a new file to an archive folder.</summary>
    public Task<string> AddFileAsync(string directoryPath, string name, byte[] data,
        bool overwrite, CancellationToken ct = default)
    {
        string clean = VirtualPaths.SanitizeName(name)
                       ?? throw new ArgumentException($"'{name}' is not a valid file name.");
        return MutateAsync(directoryPath, (s, file, inner) =>
        {
            Target target = ResolveDirectory(s, file, inner);
            // No undo information is passed, so MutateAsync clears the archive's undo history.
            RpfFileEntry entry = target.Archive.AddFile(target.Directory!, clean, data, overwrite);
            return VirtualPaths.Combine(target.CanonicalPath, entry.Name);
        }, ct);
    }

    /// <summary>Creates or replaces the file at a full virtual path, whatever bytes it holds.</summary>
    public Task<string> WriteFileAsync(string fileVirtualPath, byte[] data, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        string path = VirtualPaths.Normalize(fileVirtualPath);
        // A name changed by sanitizing is stored under its sanitized form.
        string name = VirtualPaths.SanitizeName(VirtualPaths.GetName(path))
                      ?? throw new ArgumentException($"'{fileVirtualPath}' is not a valid file path.");
        string directoryPath = VirtualPaths.GetParent(path)
                               ?? throw new ArgumentException($"'{fileVirtualPath}' is not a valid file path.");
        return MutateAsync(directoryPath, (s, file, inner) =>
        {
            Target target;
            // A missing target folder is reported as an IOException that names the folder.
            try { target = ResolveDirectory(s, file, inner); }
            catch (VirtualPathNotFoundException)
            {
                throw new IOException($"The folder '{directoryPath}' does not exist in the archive.");
            }
            // An existing file is replaced in place; with no undo information, the history is
            // cleared.
            if (target.Directory!.FindChild(name) is RpfFileEntry existing)
            {
                RpfFileEntry saved = target.Archive.ReplaceFile(existing, data);
                return VirtualPaths.Combine(target.CanonicalPath, saved.Name);
            }
            // A folder with the same name blocks the write.
            if (target.Directory.FindChild(name) is RpfDirectoryEntry)
            {
                throw new IOException($"'{name}' is a folder in '{target.CanonicalPath}'.");
            }
            RpfFileEntry added = target.Archive.AddFile(target.Directory, name, data, overwrite: false);
            return VirtualPaths.Combine(target.CanonicalPath, added.Name);
        }, ct);
    }

    public Task<string> RenameAsync(string virtualPath, string newName, CancellationToken ct = default,
        EditUndoInfo? undo = null)
    {
        string clean = VirtualPaths.SanitizeName(newName)
                       ?? throw new ArgumentException($"'{newName}' is not a valid name.");
        return MutateAsync(virtualPath, (s, file, inner) =>
        {
            // An empty inner path means the archive file itself.
            if (inner.Length == 0)
            {
                throw new InvalidOperationException("The archive file itself cannot be renamed here.");
            }
            Target target = Walk(s, file, inner, openArchiveAtEnd: false);
            RpfEntry entry = target.Kind == TargetKind.ArchiveFile
                ? target.File!
                : target.Directory!;
            // The root of an archive has no parent and no name to change.
            if (entry.Parent is null)
            {
                throw new InvalidOperationException("The archive root cannot be renamed.");
            }
            // Captures the archive that holds the entry, which may be a nested one.
            s.CaptureForUndo(entry.Archive);
            entry.Archive.Rename(entry, clean);
            // The returned path uses the sanitized name, not the name stored afterwards.
            return VirtualPaths.Combine(VirtualPaths.GetParent(target.CanonicalPath), clean);
        }, ct, undo);
    }

    public Task<int> DeleteAsync(IReadOnlyList<string> virtualPaths, CancellationToken ct = default,
        EditUndoInfo? undo = null)
    {
        if (virtualPaths.Count == 0)
        {
            // Nothing to delete: the gate is never taken and no events are raised.
            return Task.FromResult(0);
        }

        // Children before their parent folders, so a selected parent does not void deeper paths.
        List<string> ordered = [.. virtualPaths.Select(VirtualPaths.Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(p => p.Length)];

        // The longest path decides which archive is edited; paths in any other archive file are
        // skipped below. If that path lies outside every archive, MutateAsync refuses the whole
        // call.
        return MutateAsync(ordered[0], (s, file, firstInner) =>
        {
            int deleted = 0;
            foreach (string path in ordered)
            {
                if (!TrySplitArchivePath(path, out string f, out string inner, out _, out _)
                    || !string.Equals(VirtualPaths.Normalize(f), VirtualPaths.Normalize(file),
                        StringComparison.OrdinalIgnoreCase)
                    || inner.Length == 0)
                {
                    continue;
                }
                Target target;
                try
                {
                    target = Walk(s, file, inner, openArchiveAtEnd: false);
                }
                catch (VirtualPathNotFoundException)
                {
                    // Entries that are already gone, for example inside a folder deleted earlier
                    // in this loop, are skipped and not counted.
                    continue;
                }
                RpfEntry entry = target.Kind == TargetKind.ArchiveFile
                    ? target.File!
                    : target.Directory!;
                if (entry.Parent is null)
                {
                    // Archive roots are never deleted.
                    continue;
                }
                // Each entry's own archive is captured, so deletions across nested archives form
                // one undo step.
                s.CaptureForUndo(entry.Archive);
                entry.Archive.Delete(entry);
                deleted++;
            }
            return deleted;
        }, ct, undo);
    }

    public Task SaveAsync(string archiveFilePath, bool createBackup, IProgress<double>? progress = null,
        CancellationToken ct = default)
        => MutateAsync(archiveFilePath,
            (s, _, _) =>
            {
                // Saving passes no undo information, so the undo history is cleared afterwards.
                s.Archive.Save(createBackup, progress, ct);
                return true;
            }, ct);

    public Task DiscardAsync(string archiveFilePath, CancellationToken ct = default)
        => MutateAsync(archiveFilePath,
            (s, _, _) =>
            {
                // Discarding passes no undo information either, so the undo history is cleared.
                s.Archive.DiscardChanges();
                return true;
            }, ct);

    #endregion

    #region Hierarchy undo

    /// <summary>
    /// One undoable edit: the snapshots of every archive it touched (nested ones included), taken
    /// before their first change. A fresh edit without undo information drops the history.
    /// </summary>
    private sealed record UndoStep(EditUndoInfo Info,
        IReadOnlyList<RpfArchive.EditSnapshot> Snapshots);

    /// <summary>
    /// The undo history per archive is bounded; beyond this the oldest step is dropped.
    /// </summary>
    public const int MaxUndoSteps = 20;

    /// <summary>
    /// Example: the 21st push removes the oldest step, leaving 20.
    /// </summary>
    private static void PushUndoStep(Session session, EditUndoInfo info,
        List<RpfArchive.EditSnapshot>? snapshots)
    {
        // An undoable edit that changed nothing adds no step.
        if (snapshots is null || snapshots.Count == 0)
        {
            return;
        }
        session.UndoSteps.Add(new UndoStep(info, snapshots));
        if (session.UndoSteps.Count > MaxUndoSteps)
        {
            session.UndoSteps.RemoveAt(0);
        }
    }

    /// <summary>The pending undo operation for this archive (its home RPF, including changes staged
    /// in containers below it), or null if there is nothing to undo.</summary>
    public EditUndoInfo? PeekUndo(string archiveFilePath)
    {
        Session? session;
        lock (_gate)
        {
            // An unknown or closed archive has nothing to undo.
            if (!_sessions.TryGetValue(VirtualPaths.Normalize(archiveFilePath), out session)
                || session.IsClosed)
            {
                return null;
            }
        }

        // Cheap probe: never wait behind an edit in progress.
        if (!session.Lock.TryEnterReadLock(0))
        {
            return null;
        }
        try
        {
            // The last entry is the most recent step.
            return session.UndoSteps.Count > 0 ? session.UndoSteps[^1].Info : null;
        }
        finally
        {
            session.Lock.ExitReadLock();
        }
    }

    /// <summary>Restores the most recent undo step of the archive and everything in it; the history
    /// is cleared when a snapshot can no longer be restored.</summary>
    public Task<EditUndoInfo> UndoAsync(string archiveFilePath, CancellationToken ct = default)
        => MutateAsync(archiveFilePath, (s, _, _) =>
        {
            if (s.UndoSteps.Count == 0)
            {
                // The exception still passes through MutateAsync, which recomputes the dirty flag
                // and raises events.
                throw new UndoNotPossibleException("There is nothing to undo.");
            }
            UndoStep step = s.UndoSteps[^1];
            string? reason = null;
            // Validate the whole cascade before touching anything.
            foreach (RpfArchive.EditSnapshot snapshot in step.Snapshots)
            {
                // Every snapshot is checked before any is restored, so a failure leaves all
                // archives untouched and drops the whole history.
                if (!snapshot.Archive.CanRestoreEditSnapshot(snapshot, ref reason))
                {
                    s.UndoSteps.Clear();
                    throw new UndoNotPossibleException(
                        $"The {step.Info.Description} can no longer be undone: {reason}");
                }
            }

            // The step is removed before restoring, so a restore that throws does not leave it to
            // be tried again.
            s.UndoSteps.RemoveAt(s.UndoSteps.Count - 1);
            // In reverse order of capture.
            for (int i = step.Snapshots.Count - 1; i >= 0; i--)
            {
                step.Snapshots[i].Archive.RestoreEditSnapshot(step.Snapshots[i]);
            }

            return step.Info;
        }, ct, keepUndo: true);

    #endregion

    #region Disk operations

    /// <summary>Copies a real file with progress reporting and atomic replacement.</summary>
    public static Task CopyFileAsync(string source, string destination,
        IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            string? dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // A temporary file next to the destination means a partial copy never appears under
            // the final name.
            string tmp = destination + ".rpfview-tmp";
            try
            {
                // The source may be written or deleted by others while it is copied; the target is
                // held exclusively.
                await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                                 FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, useAsync: true))
                await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                 FileShare.None, 1024 * 1024, useAsync: true))
                {
                    // A 4 MiB buffer; progress is reported once per chunk.
                    var buffer = new byte[4 * 1024 * 1024];
                    long total = input.Length;
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        done += read;
                        // The fraction is done / total; if the length was 0 when opened but data
                        // still arrives, 1 is reported.
                        progress?.Report(new OperationProgress(total > 0 ? (double)done / total : 1, null));
                    }
                }
                // Without overwrite, an existing destination makes the move throw, and the
                // temporary file is then removed.
                File.Move(tmp, destination, overwrite: false);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
                throw;
            }
        }, ct);
    }

    /// <summary>Creates a new empty archive file and replaces any clean open session for that path;
    /// refuses while the open archive has unsaved changes.</summary>
    public async Task CreateNewArchiveAsync(string filePath, bool overwrite, CancellationToken ct = default)
    {
        // The normalized full path is the key, so relative and absolute spellings reach the same
        // session.
        string path = VirtualPaths.Normalize(Path.GetFullPath(filePath));
        // Holds the edit gate so no edit runs while the file is created, but IsBusy is not raised
        // for it.
        await _mutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                for (int retry = 0; ; retry++)
                {
                    Session? existing;
                    lock (_gate)
                    {
                        if (!_sessions.TryGetValue(path, out existing))
                        {
                            // The new file is created and registered under _gate, so no reader can
                            // open the path in between.
                            _sessions[path] = new Session(path, RpfArchive.CreateNew(VirtualPaths.ToDiskPath(path), _keys(), overwrite));
                            break;
                        }
                    }
                    if (existing.IsDirty)
                    {
                        // Unsaved changes would be lost, so the call is refused before waiting.
                        throw new IOException("This archive is open with unsaved changes.");
                    }
                    ct.ThrowIfCancellationRequested();
                    // After five rounds, or if readers do not leave within ReaderDrainTimeout, the
                    // call gives up as busy.
                    if (retry >= 5 || !existing.Lock.TryEnterWriteLock(ReaderDrainTimeout))
                    {
                        throw new IOException("The archive is busy (it is being read); try again in a moment.");
                    }
                    try
                    {
                        // Rechecked under the write lock, because the session may have been edited
                        // while this call waited.
                        if (existing.IsDirty)
                        {
                            throw new IOException("This archive is open with unsaved changes.");
                        }
                        // Remove the session under the same lock so a reader which was waiting for
                        // it can never hit a closed one.
                        lock (_gate)
                        {
                            // Swapped only if the dictionary still holds the same session;
                            // otherwise the loop retries against the current one.
                            if (_sessions.TryGetValue(path, out Session? current) && ReferenceEquals(current, existing))
                            {
                                _sessions.Remove(path);
                                existing.Dispose();
                                _sessions[path] = new Session(path, RpfArchive.CreateNew(VirtualPaths.ToDiskPath(path), _keys(), overwrite));
                                break;
                            }
                        }
                    }
                    finally
                    {
                        existing.Lock.ExitWriteLock();
                    }
                }
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _mutationGate.Release();
        }
        // Raised after the gate is released, and only on success; a failure propagates before this
        // line.
        Raise(() => ArchiveChanged?.Invoke(this, new ArchiveChangedEventArgs(path, false)));
    }

    #endregion

    #region Common

    private void Raise(Action action)
    {
        // Runs inline when there is no context or when already on it; otherwise it is posted and
        // runs later, in order with other posted work.
        if (_context is null || SynchronizationContext.Current == _context)
        {
            action();
            return;
        }
        _context.Post(_ => action(), null);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        List<Session> sessions;
        lock (_gate)
        {
            // The sessions are copied and cleared under _gate, then disposed outside it without
            // taking their locks.
            sessions = [.. _sessions.Values];
            _sessions.Clear();
        }
        foreach (Session session in sessions)
        {
            session.Dispose();
        }
    }

    #endregion
}
