using System.Collections.Concurrent;

namespace RPFView.App.Services;

/// <summary>
/// The gate every archive edit passes before it starts: edits need Edit mode, and an archive of the
/// game itself is changed only after the user agreed, or is first copied to the game's mods folder,
/// where later edits of the original then go. The members are used on the UI thread, except
/// <see cref="GetExistingRedirect"/>.
/// </summary>
public sealed class ArchiveEditAccess
{
    private readonly SettingsService _settings;
    private readonly TaskManager _tasks;
    private readonly Func<string, string, MessageKind, string[], int> _ask;
    /// <summary>Archives the user agreed to edit in place during this session.</summary>
    private readonly HashSet<string> _approved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game archive → its mods copy, for the edits of this session; read from other threads too.</summary>
    private readonly ConcurrentDictionary<string, string> _redirects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Archive → the decision still being made for it, so a second edit waits for the first.</summary>
    private readonly Dictionary<string, Task<EditAccessResult?>> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _copying = new();
    private bool _editMode;

    /// <param name="ask">Shows a question (title, message, kind, buttons) and returns the index of
    /// the button chosen, or -1 when it was closed.</param>
    public ArchiveEditAccess(SettingsService settings, TaskManager tasks,
        Func<string, string, MessageKind, string[], int> ask)
    {
        _settings = settings;
        _tasks = tasks;
        _ask = ask;
    }

    /// <summary>Whether archives may be changed.</summary>
    public bool EditMode
    {
        get => _editMode;
        set
        {
            if (_editMode == value) return;
            _editMode = value;
            EditModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? EditModeChanged;

    /// <summary>Raised with the path of a mods copy once it was made.</summary>
    public event EventHandler<string>? ModsCopyCreated;

    /// <summary>The active game's folder when it is valid, else null.</summary>
    public string? GameFolder
    {
        get
        {
            var check = GameFolderLocator.Validate(_settings.Current.ActiveGameFolder, _settings.Current.ActiveGame);
            return check.IsValid ? check.Folder : null;
        }
    }

    /// <summary>True while an archive is being copied to mods.</summary>
    public bool IsCopying => _copying.Count > 0;

    /// <summary>The names of the archives being copied to mods.</summary>
    public IReadOnlyList<string> CopyingArchives => _copying.ToList();

    /// <summary>The mods copy this session's edits of <paramref name="archiveFile"/> go to, or null. Safe on any thread.</summary>
    public string? GetExistingRedirect(string archiveFile)
        => _redirects.TryGetValue(VirtualPaths.Normalize(archiveFile), out var copy) && File.Exists(VirtualPaths.ToDiskPath(copy)) ? copy : null;

    /// <summary>
    /// Where the mods copy of a game archive lies (the same relative path under
    /// <c>&lt;game&gt;\mods</c>); null for an archive outside the game folder or already in mods.
    /// </summary>
    public static string? GetModsCopyPath(string archiveFile, string gameFolder)
    {
        string? relative = VirtualPaths.GetRelative(archiveFile, gameFolder);
        if (string.IsNullOrEmpty(relative) || VirtualPaths.IsUnder(archiveFile, Path.Combine(gameFolder, "mods")))
            return null;
        return VirtualPaths.Normalize(Path.Combine(gameFolder, "mods", relative));
    }

    /// <summary>
    /// The same place as <paramref name="virtualPath"/> (inside <paramref name="fromArchive"/>)
    /// inside <paramref name="toArchive"/>; null when the path is not in <paramref name="fromArchive"/>.
    /// </summary>
    public static string? MapToArchive(string virtualPath, string fromArchive, string toArchive)
    {
        string? relative = VirtualPaths.GetRelative(virtualPath, fromArchive);
        if (relative is null) return null;
        string target = VirtualPaths.Normalize(toArchive);
        return relative.Length == 0 ? target : VirtualPaths.Combine(target, relative);
    }

    /// <summary>
    /// Decides where an edit of <paramref name="archiveFile"/> goes; null when the user declined.
    /// </summary>
    public async Task<EditAccessResult?> EnsureEditableAsync(string archiveFile)
    {
        string archive = VirtualPaths.Normalize(archiveFile);
        if (_pending.TryGetValue(archive, out var running))
            return await running.ConfigureAwait(true);
        var decision = DecideAsync(archive);
        _pending[archive] = decision;
        try
        {
            return await decision.ConfigureAwait(true);
        }
        finally
        {
            _pending.Remove(archive);
        }
    }

    private async Task<EditAccessResult?> DecideAsync(string archive)
    {
        if (!EditMode)
        {
            if (_ask("Edit mode", "Archives can only be changed in Edit mode. Turn Edit mode on?",
                    MessageKind.Question, ["Turn on Edit mode", "Cancel"]) != 0)
                return null;
            EditMode = true;
        }

        if (GetExistingRedirect(archive) is { } redirect)
            return new EditAccessResult(redirect, Redirected: true, CopyCreated: false);

        if (_approved.Contains(archive))
            return new EditAccessResult(archive, Redirected: false, CopyCreated: false);

        string name = VirtualPaths.GetName(archive);
        string? game = GameFolder;
        string? copy = game is null ? null : GetModsCopyPath(archive, game);
        if (copy is null)
        {
            // Outside the game's own files nothing needs asking.
            _approved.Add(archive);
            return new EditAccessResult(archive, Redirected: false, CopyCreated: false);
        }

        if (GameEditions.IsRdr2(_settings.Current.ActiveGame))
        {
            _ask("Edit a game archive", $"{name} is a Red Dead Redemption 2 archive; RPFView cannot edit these yet.",
                MessageKind.Info, ["OK"]);
            return null;
        }

        if (!_settings.Current.OfferModsCopy)
        {
            if (_ask("Edit a game archive",
                    $"{name} is one of the game's own files. Change it in place?",
                    MessageKind.Warning, ["Edit the original", "Cancel"]) != 0)
                return null;
            _approved.Add(archive);
            return new EditAccessResult(archive, Redirected: false, CopyCreated: false);
        }

        bool copyExists = File.Exists(VirtualPaths.ToDiskPath(copy));
        string relativeCopy = VirtualPaths.GetRelative(copy, game!) ?? copy;
        int choice = _ask("Edit a game archive",
            copyExists
                ? $"{name} is one of the game's own files, and a copy of it exists in {relativeCopy}.\n\nEdit that copy, so the original stays as it is?"
                : $"{name} is one of the game's own files.\n\nCopy it to {relativeCopy} first and edit the copy, so the original stays as it is?",
            MessageKind.Question,
            [copyExists ? "Edit the mods copy" : "Copy to mods first", "Edit the original", "Cancel"]);
        if (choice == 1)
        {
            _approved.Add(archive);
            return new EditAccessResult(archive, Redirected: false, CopyCreated: false);
        }
        if (choice != 0)
            return null;

        if (!copyExists)
        {
            _copying.Add(name);
            try
            {
                await _tasks.RunAsync($"Copying {name} to mods",
                    t => ArchiveSessionManager.CopyFileAsync(VirtualPaths.ToDiskPath(archive), VirtualPaths.ToDiskPath(copy), t, t.Token)).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn($"Copying '{archive}' to '{copy}' failed.", ex);
                _ask("Copy to mods", $"{name} could not be copied to {relativeCopy}:\n{ex.Message}", MessageKind.Error, ["OK"]);
                return null;
            }
            finally
            {
                _copying.Remove(name);
            }
            AppLog.Info($"Copied '{archive}' to '{copy}' for editing.");
        }

        _redirects[archive] = copy;
        if (!copyExists)
            ModsCopyCreated?.Invoke(this, copy);
        return new EditAccessResult(copy, Redirected: true, CopyCreated: !copyExists);
    }
}
