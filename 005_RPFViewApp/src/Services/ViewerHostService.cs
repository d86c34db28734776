using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RPFView.App.Viewers;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Services;

/// <summary>
/// Provides sibling files and decoded viewer assets.
/// </summary>
/// <param name="uiContext">Optional synchronization context of the UI thread, where saves and their prompts run.</param>
/// <remarks>
/// Decoding happens off the UI thread; archive navigation and the edit prompt happen on it. A
/// background model thread still gets a real prompt instead of falling back to silent copy behavior.
/// </remarks>
public sealed class ViewerHostService(ArchiveSessionManager sessions,
                               TextureResolverService textures,
                               ArchiveEditAccess editAccess,
                               IDialogService dialogs,
                               SynchronizationContext? uiContext)
    : IConflictCheckingViewerHost
{
    /// <summary>
    /// 256 * 1024 * 1024 = 268,435,456 bytes, the read limit for models and texture dictionaries.
    /// </summary>
    private const long MaxReadBytes = 256L * 1024 * 1024;
    /// <summary>
    /// These sentinel stamps stand in for "file missing when opened" and "original unreadable" in
    /// the conflict check.
    /// </summary>
    private const string AbsentStamp = "<absent>";
    private const string UnknownStamp = "<unknown>";

    private readonly ArchiveSessionManager _sessions = sessions;
    private readonly TextureResolverService _textures = textures;
    private readonly ArchiveEditAccess _editAccess = editAccess;
    private readonly IDialogService _dialogs = dialogs;
    private readonly SynchronizationContext? _uiContext = uiContext;
    /// <summary>
    /// The constructing thread is taken to be the UI thread, so this service must be created there;
    /// OnUiThreadAsync runs work inline only on this thread.
    /// </summary>
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Each entry holds a path's one-slot gate and a count of saves that hold it or are waiting for
    /// it. The entry is removed when that count reaches zero.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Gate, int Depth)> _saveGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The most bytes <see cref="GetContentStampAsync"/> will read into memory.
    /// </summary>
    internal long MaxStampBytes { get; set; } = 256L * 1024 * 1024;

    /// <inheritdoc/>
    public event EventHandler<TextureDictionarySavedEventArgs>? TextureDictionarySaved;

    /// <inheritdoc/>
    public Task<IReadOnlyList<HostFile>> ListSiblingsAsync(string virtualPath,
                                                           CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        return Task.Run<IReadOnlyList<HostFile>>(() =>
        {
            string folder = VirtualPaths.GetParent(path)
                ?? throw new VirtualPathNotFoundException(path);
            LocationInfo location = _sessions.LoadLocation(folder, ct);
            // Negative sizes are reported as 0. Folders and archives are left out.
            return location.Items
                .Where(i => !i.IsContainer)
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Select(i => new HostFile(i.Name, i.VirtualPath, Math.Max(0L, i.Size)))
                .ToList();
        }, ct);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<HostFile>> ListFilesBelowAsync(string folder,
                                                             CancellationToken ct = default)
    {
        string root = VirtualPaths.Normalize(folder);
        return Task.Run<IReadOnlyList<HostFile>>(() =>
        {
            List<HostFile> files = [];
            Stack<string> pending = [];
            pending.Push(root);
            while (pending.Count > 0)
            {
                // Order of traversal does not matter, because the result is sorted afterwards.
                foreach (ItemInfo item in _sessions.LoadLocation(pending.Pop(), ct).Items)
                {
                    if (item.IsDirectory)
                    {
                        pending.Push(item.VirtualPath);
                    }
                    // Nested archives are reachable virtual paths of their own but their
                    // contents are decompressed on demand, which is far too expensive to
                    // sweep for hash matching.
                    else if (!item.IsArchive)
                    {
                        files.Add(new HostFile(item.Name, item.VirtualPath,
                                               Math.Max(0L, item.Size)));
                    }
                }
            }
            // Sorting by path after name gives same-named files in different folders a stable
            // order.
            return files
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.VirtualPath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }, ct);
    }

    /// <inheritdoc/>
    public Task<ModelFile> LoadModelAsync(string virtualPath,
                                          CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        return Task.Run(() =>
        {
            string name = VirtualPaths.GetName(path);
            if (!FileTypes.IsModel(name))
            {
                throw new NotSupportedException(
                    $"'{name}' is not a model (.ydr, .ydd or .yft).");
            }

            byte[] bytes = _sessions.ReadFile(path, MaxReadBytes);
            // The read takes no token, so cancellation is checked before decoding.
            ct.ThrowIfCancellationRequested();

            return ModelReader.FromRsc7(bytes, name);
        }, ct);
    }

    /// <inheritdoc/>
    public Task<TextureDictionary> LoadTextureDictionaryAsync(string virtualPath,
                                                              CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        return Task.Run(() =>
        {
            string name = VirtualPaths.GetName(path);
            if (!FileTypes.IsTextureDictionary(name))
            {
                throw new NotSupportedException(
                    $"'{name}' is not a texture dictionary (.ytd).");
            }

            byte[] bytes = _sessions.ReadFile(path, MaxReadBytes);
            ct.ThrowIfCancellationRequested();
            return TextureDictionary.FromRsc7(bytes);
        }, ct);
    }

    /// <inheritdoc/>
    public TextureResolver CreateTextureResolver(string modelVirtualPath)
        => _textures.CreateResolver(modelVirtualPath);

    /// <inheritdoc/>
    public Task<HostImage> LoadImageFileAsync(string filePath, CancellationToken ct = default)
    {
        // The token is passed to the decoder as well as to Task.Run.
        return Task.Run(() => ImageFileDecoder.Decode(filePath, ct), ct);
    }

    /// <inheritdoc/>
    public Task<string?> SaveTextureDictionaryAsync(string virtualPath,
                                                    byte[] ytdBytes,
                                                    CancellationToken ct = default)
        => SaveTextureDictionaryAsync(virtualPath, ytdBytes, expectedContentStamp: null,
                                      ct);

    /// <inheritdoc/>
    public Task<string?> SaveTextureDictionaryAsync(string virtualPath,
                                                    byte[] ytdBytes,
                                                    string? expectedContentStamp,
                                                    CancellationToken ct = default)
        => SaveTextureDictionaryAsync(virtualPath, ytdBytes,
            new HostSaveOptions { ExpectedContentStamp = expectedContentStamp },
            ct);

    public async Task<string?> SaveTextureDictionaryAsync(
        string virtualPath,
        byte[] ytdBytes,
        HostSaveOptions options,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ytdBytes);
        ArgumentNullException.ThrowIfNull(options);
        string path = VirtualPaths.Normalize(virtualPath);
        // A path with no parent cannot name a file. This includes an empty path and a bare root.
        if (path.Length == 0 || VirtualPaths.GetParent(path) is null)
        {
            throw new ArgumentException($"'{virtualPath}' is not a file path.", nameof(virtualPath));
        }
        if (!FileTypes.IsTextureDictionary(path))
        {
            throw new ArgumentException(
                $"'{VirtualPaths.GetName(path)}' is not a .ytd file name.", nameof(virtualPath));
        }

        // The save prompts and may open archive sessions, so it runs on the UI thread.
        // A cancelled save completes with null rather than faulting.
        try
        {
            // The continuation returns to the caller's context.
            return await OnUiThreadAsync(() => SaveCoreAsync(path, ytdBytes, options, ct))
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancellation from anywhere in the save, including one relayed from the UI thread,
            // becomes a null result.
            return null;
        }
    }

    public async Task<string?> GetEditTargetAsync(string virtualPath,
                                                                CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);

        (bool inside, string archiveFile, string inner) = await Task.Run(() =>
        {
            bool found = ArchiveSessionManager.TrySplitArchivePath(path, out string af,
                                                                   out string i, out _, out _);
            return (found, af, i);
        }, ct).ConfigureAwait(true);

        // The result is null outside an archive, for the archive itself, or when no redirect
        // exists yet.
        if (!inside || inner.Length == 0)
        {
            return null;
        }

        return await OnUiThreadAsync(() =>
        {
            // The redirect is only looked up here, and only on the UI thread. This method never
            // creates a copy.
            string? existing = _editAccess.GetExistingRedirect(archiveFile);
            return Task.FromResult(existing is null
                ? null
                : ArchiveEditAccess.MapToArchive(path, archiveFile, existing));
        }).ConfigureAwait(true);
    }

    public async Task<(string Game, string Mods)?> GetArchivePairAsync(
        string virtualPath,
        CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);

        // GameFolder is read on the UI thread.
        string? game = await OnUiThreadAsync(() =>
                Task.FromResult<string?>(_editAccess.GameFolder))
            .ConfigureAwait(true);
        if (game is null || path.Length == 0)
        {
            // No GTA folder means no game path to anchor on and nothing could exist at it.
            return null;
        }

        return await Task.Run(() =>
        {
            if (!ArchiveSessionManager.TrySplitArchivePath(
                    path, out string archiveFile, out _, out _, out _))
            {
                return ((string, string)?)null;
            }

            // The archive is itself the mods copy; the original sits at the same relative
            // path under the game folder.
            string modsRoot = Path.Combine(game, "mods");
            if (VirtualPaths.IsUnder(archiveFile, modsRoot))
            {
                string? relative = VirtualPaths.GetRelative(archiveFile, modsRoot);
                // An empty relative path means the archive is the mods folder itself, which has no
                // game counterpart.
                if (relative is null || relative.Length == 0)
                {
                    return ((string, string)?)null;
                }
                string original = Path.Combine(game, relative);
                // A pair is returned only when both archives exist on disk.
                return File.Exists(original) && File.Exists(archiveFile)
                    ? (VirtualPaths.Normalize(original), VirtualPaths.Normalize(archiveFile))
                    : ((string, string)?)null;
            }

            // Otherwise the archive is the game's original, and its mods copy is looked up.
            string? copy = ArchiveEditAccess.GetModsCopyPath(archiveFile, game);
            // The same rule applies here: the original and its mods copy must both exist.
            return copy is not null && File.Exists(archiveFile) && File.Exists(copy)
                ? (VirtualPaths.Normalize(archiveFile), VirtualPaths.Normalize(copy))
                : ((string, string)?)null;
        }, ct).ConfigureAwait(true);
    }

    private async Task<string?> SaveCoreAsync(string path, byte[] bytes,
                                              HostSaveOptions options,
                                              CancellationToken ct)
    {
        string? expectedStamp = options.ExpectedContentStamp;

        (bool inside, string archiveFile, string inner) = await Task.Run(() =>
        {
            // Decode first so a mis-saved file can never reach an archive or the disk.
            Validate(bytes);
            bool found = ArchiveSessionManager.TrySplitArchivePath(path, out string af,
                                                                   out string i, out _, out _);
            return (found, af, i);
        }, ct).ConfigureAwait(true);
        // Task.Run's token only stops the work from starting, so cancellation is checked again
        // after validation and splitting.
        ct.ThrowIfCancellationRequested();

        if (!inside)
        {
            return await SaveToDiskAsync(path, bytes, expectedStamp, options,
                                         ct).ConfigureAwait(true);
        }
        // An empty inner path means the path names the archive itself.
        if (inner.Length == 0)
        {
            throw new IOException($"'{path}' is an archive, not a file inside one.");
        }

        EditAccessResult? access = await _editAccess.EnsureEditableAsync(archiveFile)
            .ConfigureAwait(true);
        if (access is null)
        {
            return null;
        }
        ct.ThrowIfCancellationRequested();

        // target is the requested inner path mapped into the archive that will actually be
        // written, which may be the mods copy.
        string target = ArchiveEditAccess.MapToArchive(path, archiveFile, access.ArchiveFilePath);

        // Everything below is the save itself — the part the gate must serialize.
        using IDisposable gate = await EnterSaveGateAsync(target, ct).ConfigureAwait(true);

        // An existing mods copy is compared against the file as it was opened, so a copy
        // that already differs from it is not replaced silently.
        string? copyName = null;
        // Only a redirect to an existing mods copy is compared here. The requested path is read
        // for the original's stamp, while target points into the copy.
        if (access.Redirected && !access.CopyCreated)
        {
            copyName = VirtualPaths.GetName(access.ArchiveFilePath);
            // A stamp supplied by the caller takes precedence over reading the original now.
            if (expectedStamp is null)
            {
                try
                {
                    string? stamp = await GetContentStampAsync(path, ct)
                        .ConfigureAwait(true);
                    // A missing original becomes the absent stamp, so a file the copy already
                    // holds is still guarded.
                    expectedStamp = stamp ?? AbsentStamp;
                }
                // An unreadable original gets a stamp that matches nothing, so the conflict
                // check asks before replacing the copy's version.
                catch (Exception readEx) when (readEx is not OperationCanceledException
                    and not OutOfMemoryException)
                {
                    AppLog.Info($"Could not read '{path}' to compare it with the mods copy: "
                        + readEx.Message);
                    expectedStamp = UnknownStamp;
                }
            }
        }
        bool? proceed = await CheckConflictAsync(target, expectedStamp, copyName, ct)
            .ConfigureAwait(true);
        if (proceed == false)
        {
            return null;
        }
        ct.ThrowIfCancellationRequested();

        // Past the last decline: let the caller act just before the write.
        options.BeforeWrite?.Invoke();

        // Once BeforeWrite has run, the write is not abandoned because of cancellation.
        string written = await _sessions.WriteFileAsync(target, bytes, CancellationToken.None)
            .ConfigureAwait(true);
        // Resolvers made before the save may hold the old textures.
        _textures.InvalidateCache();
        AppLog.Info($"Texture dictionary staged at '{written}'.");
        // This is raised where the save continues, which is the UI thread when a context was
        // given. Otherwise it is the caller's thread.
        TextureDictionarySaved?.Invoke(this, new TextureDictionarySavedEventArgs(
            written, access.ArchiveFilePath, access.Redirected)
        {
            RequestedPath = path
        });
        return written;
    }

    /// <summary>
    /// Enters the host's write gate for <paramref name="target"/>.
    /// </summary>
    /// <remarks>
    /// Per path rather than one global gate, so saves to unrelated files do not wait on each
    /// other. An entry lives only while a save holds or awaits its gate.
    /// </remarks>
    private async Task<IDisposable> EnterSaveGateAsync(string target, CancellationToken ct)
    {
        // Targets that normalize to the same path share one gate, and the dictionary also ignores
        // case.
        string key = VirtualPaths.Normalize(target);
        SemaphoreSlim gate;
        lock (_saveGates)
        {
            // The semaphore and depth are read under the lock, so a waiter counted here keeps the
            // entry alive until it leaves.
            SemaphoreSlim g = _saveGates.TryGetValue(key, out (SemaphoreSlim, int) e)
                ? e.Item1 : new SemaphoreSlim(1, 1);
            int depth = _saveGates.TryGetValue(key, out e) ? e.Item2 : 0;
            _saveGates[key] = (g, depth + 1);
            gate = g;
        }

        try
        {
            await gate.WaitAsync(ct).ConfigureAwait(true);
        }
        catch
        {
            // A waiter that was cancelled never acquired the gate. It gives up its count but must
            // not call Release, which would free a slot owned by another save.
            LeaveSaveGate(key, release: false);
            throw;
        }
        return new SaveGateLease(this, key);
    }

    /// <summary>
    /// One save's lease on a path's write gate; <see cref="Dispose"/> runs once.
    /// </summary>
    private sealed class SaveGateLease(ViewerHostService owner, string key) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // Only the first Dispose releases. A second Release on the one-slot semaphore would
            // exceed its maximum and throw.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                owner.LeaveSaveGate(key, release: true);
            }
        }
    }

    private void LeaveSaveGate(string key, bool release)
    {
        lock (_saveGates)
        {
            (SemaphoreSlim g, int depth) = _saveGates[key];
            if (release)
            {
                g.Release();
            }
            // The last holder or waiter removes the entry, so the dictionary does not grow with
            // every path ever saved.
            if (depth > 1)
            {
                _saveGates[key] = (g, depth - 1);
            }
            else
            { _saveGates.Remove(key); }
        }
    }

    /// <summary>
    /// Identifies a file's current contents for <see cref="SaveTextureDictionaryAsync(string,byte[],string?,CancellationToken)"/>'s
    /// conflict check.
    /// </summary>
    /// <remarks>
    /// A content hash rather than a stored modification time, so the viewer keeps no clock that
    /// the watcher's clock has to agree with.
    /// </remarks>
    public Task<string?> GetContentStampAsync(string virtualPath,
                                              CancellationToken ct = default)
    {
        string path = VirtualPaths.Normalize(virtualPath);
        return Task.Run(() =>
        {
            try
            {
                // The read is capped by MaxStampBytes, so a file over that size fails here instead
                // of being hashed.
                return ContentStamp.Compute(_sessions.ReadFile(path, MaxStampBytes));
            }
            catch (Exception ex) when (ex is VirtualPathNotFoundException
                or FileNotFoundException or DirectoryNotFoundException)
            {
                // Absence is a legitimate answer: the caller records it so a creation is
                // guarded exactly like an overwrite, where an unknown answer means no check.
                return null;
            }
        }, ct);
    }

    /// <summary>
    /// Returns whether replacing one new file at <paramref name="target"/> is
    /// confirmed by the user.
    /// </summary>
    private bool ConfirmReplaceAt(string target, string folder)
    {
        string name = Path.GetFileName(target);
        return _dialogs.ShowMessage(
            "Replace file?",
            $"'{name}' already exists in\n{folder}\n\n" +
            "Replace it with the edited texture dictionary?",
            MessageKind.Warning,
            ["Replace", "Cancel"]) == 0;
    }

    /// <summary>
    /// Returns a tri-state answer: false is decline, null is no conflict found or no check
    /// possible, and true is confirmed overwrite.
    /// </summary>
    private async Task<bool?> CheckConflictAsync(string target, string? expectedStamp,
                                                 string? modsCopyName, CancellationToken ct)
    {
        // With no expected stamp, nothing is compared and the caller sees "no check".
        if (expectedStamp is null)
        {
            return null;
        }

        string? current;
        try
        {
            current = await GetContentStampAsync(target, ct).ConfigureAwait(true);
        }
        // The stamp is a guard, not the point of the save: when the file can no longer be
        // hashed the user's work still comes first and the save proceeds on their explicit
        // say-so, which they are asked for rather than taken silently.
        catch (Exception ex) when (ex is not OperationCanceledException
            and not OutOfMemoryException)
        {
            AppLog.Info($"Could not check '{target}' for changes before saving: {ex.Message}");
            ct.ThrowIfCancellationRequested();     // cancelled saves never prompt
            int outcome = _dialogs.ShowMessage(
                "Could not check existing file",
                $"{VirtualPaths.GetName(target)} already exists at\n{target}\n\n" +
                $"but could not be read to compare it with your " +
                $"version ({ex.Message}). Saving replaces it, and " +
                $"its contents are lost.\n\nSave your version anyway?",
                MessageKind.Warning,
                ["Replace it", "Cancel"]);
            // Button 0 is "Replace it". Any other answer, including closing the dialog, declines.
            return outcome == 0;
        }
        ct.ThrowIfCancellationRequested();

        bool guardedAbsence = expectedStamp == AbsentStamp;
        // For an absent-stamp guard, a match means the file is still missing. Otherwise the
        // current and expected stamps must be equal. Either case counts as no conflict.
        if (guardedAbsence ? current is null : ContentStamp.AreEqual(current, expectedStamp))
        {
            return null;
        }
        // A mods copy that lacks the file has nothing to lose, so the save goes ahead.
        if (current is null && modsCopyName is not null)
        {
            return null;
        }

        string name = VirtualPaths.GetName(target);
        string title;
        string detail;
        string button;
        if (guardedAbsence)
        {
            title = "File already exists";
            detail = modsCopyName is null
                ? $"{name} already exists at\n{target}\n\n" +
                    "Saving replaces it, and its textures are lost."
                : $"{name} already exists in the mods copy {modsCopyName}, although the game's " +
                    $"original has no such file " +
                    $"(for example, you created it in an earlier session):\n{target}\n\n" +
                    $"Saving replaces it, and its textures are lost.";
            // Offering the same "Overwrite" as the branch below would claim this file was
            // overwritten when it never existed here.
            button = "Replace it";
        }
        else if (modsCopyName is not null)
        {
            // The mods copy's file differs from the version the user edited.
            title = "Mods copy has another version";
            detail = $"The mods copy {modsCopyName} already has its own version of {name} " +
                "(for example from an earlier session), and your changes were made to " +
                $"another version:\n{target}\n\nSaving replaces the mods copy's version " +
                $"with yours, and its changes are lost. To keep them, cancel and open the " +
                $"file from the mods copy instead.";
            button = "Replace it";
        }
        else
        {
            title = "Texture dictionary changed";
            detail = current is null
                ? $"{name} no longer exists at\n{target}\n\nIt was removed after you opened it here."
                : $"{name} was changed elsewhere (for example in Drawable Studio) after you " +
                    $"opened it here:\n{target}\n\nSaving replaces that newer version with " +
                    $"yours, and the other changes are lost.";
            button = "Overwrite";
        }
        int answer = _dialogs.ShowMessage(
            title, detail + "\n\nSave your version anyway?", MessageKind.Warning, [button, "Cancel"]);
        return answer == 0;
    }

    private Task<string?> SaveToDiskAsync(string path, byte[] bytes, string? expectedStamp,
                                          HostSaveOptions options, CancellationToken ct)
    {
        // This is checked before taking the gate, so a missing folder fails without waiting on
        // other saves.
        string? folder = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException($"The folder '{folder}' does not exist.");
        }
        if (Directory.Exists(path))
        {
            throw new IOException($"'{path}' is a folder.");
        }

        return SaveToDiskFileAsync(path, bytes, expectedStamp, options, ct);
    }

    private async Task<string?> SaveToDiskFileAsync(string path, byte[] bytes, string? expectedStamp,
                                                    HostSaveOptions options, CancellationToken ct)
    {
        using IDisposable diskGate = await EnterSaveGateAsync(path, ct).ConfigureAwait(true);

        // A disk file has no mods copy, so only the caller's stamp guards it.
        bool? proceed = await CheckConflictAsync(path, expectedStamp, null, ct).ConfigureAwait(true);
        // false is an explicit decline. null and true both continue.
        if (proceed == false)
        {
            return null;
        }
        // This asks only when the stamp check raised no conflict or could not run. A true answer
        // already means the user confirmed an overwrite, so they are not asked twice.
        if (options.ConfirmReplace && proceed is null && File.Exists(path)
            && !ConfirmReplaceAt(path, Path.GetDirectoryName(path)!))
        {
            return null;
        }
        ct.ThrowIfCancellationRequested();

        // BeforeWrite runs after the last prompt or cancellation check, so it only runs when a
        // write follows.
        options.BeforeWrite?.Invoke();

        // Like the archive path, the disk write ignores cancellation once BeforeWrite has run.
        await Task.Run(() => WriteFileAtomically(path, bytes), CancellationToken.None)
            .ConfigureAwait(true);
        _textures.InvalidateCache();
        AppLog.Info($"Texture dictionary written to '{path}'.");
        TextureDictionarySaved?.Invoke(this,
            new TextureDictionarySavedEventArgs(path, null, false) { RequestedPath = path });
        return path;
    }

    private static void Validate(byte[] bytes)
    {
        try
        {
            // The decoded dictionary is discarded. Only a successful decode matters.
            TextureDictionary.FromRsc7(bytes);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not OperationCanceledException)
        {
            // A decode failure is reported as InvalidDataException with the original as the inner
            // exception.
            throw new InvalidDataException(
                $"The texture dictionary data is not valid: {ex.Message}", ex);
        }
    }

    public static void WriteFileAtomically(string path, byte[] data)
    {
        // The temp file sits beside the target, so the final move or replace stays on the same
        // volume.
        string temp = path + ".rpfview-tmp";
        try
        {
            using (FileStream stream = new(temp, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                // The data reaches the disk before the swap, so the target never holds partially
                // written bytes.
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(path))
            {
                try
                {
                    // This replaces the existing file in one step. The null backup path means no
                    // backup copy is kept.
                    File.Replace(temp, path, null, ignoreMetadataErrors: true);
                }
                catch (Exception replaceEx)
                    when (replaceEx is IOException or PlatformNotSupportedException)
                {
                    // Fallback for when Replace fails or is unsupported: an overwriting move still
                    // swaps in the complete temp file.
                    File.Move(temp, path, overwrite: true);
                }
            }
            else
            {
                File.Move(temp, path);
            }
        }
        catch
        {
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (Exception cleanupEx)
                when (cleanupEx is IOException or UnauthorizedAccessException)
            {
                // The original failure is the useful one to report.
            }
            // A bare throw rethrows the original write failure with its stack, not any cleanup
            // error.
            throw;
        }
    }

    private Task<T> OnUiThreadAsync<T>(Func<Task<T>> work)
    {
        // Already on the UI thread, or there is no UI to post to (a console/test host): run
        // inline.
        if (_uiContext is null || Environment.CurrentManagedThreadId == _uiThreadId)
        {
            // The work runs synchronously on this thread until its first await.
            return work();
        }

        // Bridge an async body onto the UI thread: invoke it there and relay the result
        // back. RunContinuationsAsynchronously keeps the caller's await from running on
        // the UI thread, where it would block on the frame it is waiting for.
        var tcs = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Post does not report failures back, so every outcome of the body must end up in tcs.
        // Otherwise the caller's await would never complete.
        _uiContext.Post(async _ =>
        {
            try
            {
                T result = await work().ConfigureAwait(true);
                tcs.TrySetResult(result);
            }
            catch (OperationCanceledException oce)
            {
                // The token is carried over so a cancelled save still surfaces as
                // OperationCanceledException, which the public save method turns into null.
                tcs.TrySetCanceled(oce.CancellationToken);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null);
        return tcs.Task;
    }
}
