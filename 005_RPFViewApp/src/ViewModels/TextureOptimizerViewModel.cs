using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.App.Viewers;
using RPFView.Textures;

namespace RPFView.App.ViewModels;

/// <summary>
/// The backing data of the Optimize textures dialog. <see cref="TextureOptimizer"/> does the rewriting; this view model lists
/// the files considered, works out what the limit would do to each file before touching anything, writes where the user said,
/// and records what happened.
/// </summary>
/// <remarks>
/// The work runs on background threads (only a few at a time); everything the UI shows is filled in on this thread.
/// Files already written are final when the dialog is stopped or closed.
/// </remarks>
public sealed partial class TextureOptimizerViewModel : ObservableObject
{
    private readonly ArchiveSessionManager _sessions;
    private readonly IConflictCheckingViewerHost _host;
    private readonly IDialogService _dialogs;
    private readonly SettingsService _settings;
    private readonly Func<string?> _gameFolder;
    private IReadOnlyList<string> _sources = Array.Empty<string>();
    private CancellationTokenSource? _cts;

    public TextureOptimizerViewModel(ArchiveSessionManager sessions, IConflictCheckingViewerHost host,
        IDialogService dialogs, SettingsService settings, Func<string?> gameFolder)
    {
        _sessions = sessions;
        _host = host;
        _dialogs = dialogs;
        _settings = settings;
        _gameFolder = gameFolder;
        // A saved limit not offered in MaxSizes falls back to 1024, so the list never shows a
        // value it has no entry for.
        _maxSize = MaxSizes.Contains(settings.Current.OptimizeMaxSize) ? settings.Current.OptimizeMaxSize : 1024;
        _minimum = Minimums[0];
        _keepOriginals = settings.Current.OptimizeKeepOriginals;
    }

    /// <summary>The textures files to optimize, the rows of the list; filled when <see cref="LoadAsync"/> finds them.</summary>
    public ObservableCollection<TextureOptimizerRow> Rows { get; } = [];

    /// <summary>The limits offered for <see cref="MaxSize"/>.</summary>
    public IReadOnlyList<int> MaxSizes { get; } = [4096, 2048, 1024, 512, 256];

    /// <summary>The minimum sizes offered for <see cref="Minimum"/>.</summary>
    public IReadOnlyList<OptimizerMinimum> Minimums { get; } =
    [
        new OptimizerMinimum(0, "Any amount"),
        new OptimizerMinimum(16, "16 MiB or more"),
        new OptimizerMinimum(32, "32 MiB or more"),
        new OptimizerMinimum(64, "64 MiB or more"),
    ];

    /// <summary>The largest texture kept in each file, in pixels.</summary>
    [ObservableProperty]
    private int _maxSize;

    /// <summary>The smallest files that are considered; smaller ones are left as they are.</summary>
    [ObservableProperty]
    private OptimizerMinimum _minimum;

    /// <summary>When set, the files replace the originals; otherwise they are written in <see cref="OutputFolder"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveCopies))]
    private bool _replaceFiles = true;

    /// <summary>Where the optimized files are written; empty until the files are chosen.</summary>
    [ObservableProperty]
    private string _outputFolder = "";

    /// <summary>Whether the files about to be replaced go to <see cref="OriginalsFolder"/> first.</summary>
    [ObservableProperty]
    private bool _keepOriginals;

    /// <summary>Where the files about to be replaced are kept first; empty until the files are chosen.</summary>
    [ObservableProperty]
    private string _originalsFolder = "";

    /// <summary>Whether work is running (reading, looking, optimizing).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(OptimizeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseFolderCommand))]
    private bool _isBusy;

    /// <summary>Where the chosen files are, or why there is nothing to optimize.</summary>
    [ObservableProperty]
    private string _sourceText = "No files chosen yet. Choose a folder, or right-click files or folders in the main window " +
                                 "→ Optimize textures.";

    /// <summary>The final (or current) result: how many files were optimized and how much graphics memory was saved.</summary>
    [ObservableProperty]
    private string _summaryText = "";

    /// <summary>What is being done right now; empty when idle.</summary>
    [ObservableProperty]
    private string _progressText = "";

    /// <summary>Completion fraction while working (0..1).</summary>
    [ObservableProperty]
    private double _progress;

    /// <summary>Whether at least one file on disk was found.</summary>
    [ObservableProperty]
    private bool _hasDiskFiles;

    /// <summary>Whether at least one file inside a loaded archive was found.</summary>
    [ObservableProperty]
    private bool _hasArchiveFiles;

    /// <summary>
    /// Inverse of ReplaceFiles, for a second radio button; the attribute on ReplaceFiles announces
    /// this property's changes too.
    /// </summary>
    public bool SaveCopies
    {
        get => !ReplaceFiles;
        set => ReplaceFiles = !value;
    }

    /// <summary>Whether the buttons that start work and choose files are usable.</summary>
    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Changing the limit or minimum recomputes each row's plan and the summary without reading
    /// files again.
    /// </summary>
    partial void OnMaxSizeChanged(int value) => Replan();

    partial void OnMinimumChanged(OptimizerMinimum value) => Replan();

    /// <summary>Looks at <paramref name="sources"/> — folders, or .ytd files on their own — and lists them.</summary>
    public async Task LoadAsync(IReadOnlyList<string> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (IsBusy) return;
        // Paths are normalized and compared ignoring case, so the same file given twice, or an
        // empty entry, gives one row or none.
        var paths = sources.Select(VirtualPaths.Normalize).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (paths.Count == 0) return;
        _sources = paths;
        Rows.Clear();
        SummaryText = "";
        // With one source, its parent is the base for relative paths; a path with no parent is its
        // own base.
        var root = VirtualPaths.GetParent(paths[0]) ?? paths[0];
        SourceText = paths.Count == 1 ? paths[0] : $"{paths.Count} items in {root}";
        SetDefaultFolders(paths, root);
        using var cts = new CancellationTokenSource();
        _cts = cts;
        IsBusy = true;
        ProgressText = "Looking for texture dictionaries…";
        Progress = 0;
        try
        {
            // Searching folders and opening archives happens off the UI thread; rows are only
            // added here, on the UI thread.
            var found = await Task.Run(() => Enumerate(paths, root, cts.Token), cts.Token);
            foreach (var (path, relative, inArchive) in found) Rows.Add(NewRow(path, relative, inArchive));
            HasDiskFiles = Rows.Any(r => !r.InArchive);
            HasArchiveFiles = Rows.Any(r => r.InArchive);
            if (Rows.Count == 0)
            {
                SummaryText = "No texture dictionaries (.ytd) were found there.";
                return;
            }
            var done = 0;
            // ConfigureAwait(true) keeps each result on the UI thread, where rows and progress are
            // updated.
            await foreach (var (row, result) in RunOrdered(Rows.ToList(), r => ReadSummary(r.VirtualPath), cts.Token).ConfigureAwait(true))
            {
                row.Summary = result.Summary;
                if (result.Error is { } error)
                {
                    row.State = TextureOptimizerRowState.CannotOptimize;
                    row.Status = error;
                }
                else ApplyPlan(row);
                done++;
                Progress = (double)done / Rows.Count;
                ProgressText = $"Reading {done:N0} of {Rows.Count:N0}: {row.RelativePath}";
            }
        }
        catch (OperationCanceledException)
        {
            // Rows the read loop never reached stay Reading, which no other state would clear;
            // they are marked as not read so they cannot be optimized.
            foreach (var row in Rows.Where(r => r.State == TextureOptimizerRowState.Reading))
            {
                row.State = TextureOptimizerRowState.CannotOptimize;
                row.Status = "Not read (stopped).";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VirtualPathNotFoundException)
        {
            SummaryText = "Could not read the files: " + ex.Message;
        }
        finally
        {
            // Another run may have put its own source in _cts; only the one this call made is
            // cleared.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            IsBusy = false;
            ProgressText = "";
            UpdateSummary();
        }
    }

    /// <summary>A closing confirmation while work is running; stops the work and lets the dialog close when the answer is yes.</summary>
    public bool ConfirmClose()
    {
        if (!IsBusy) return true;
        if (!_dialogs.Confirm("Optimize textures",
                "Textures are still being optimized. Stop and close?\n\nFiles written so far stay optimized.", "Stop", "Keep going", MessageKind.Question))
            return false;
        _cts?.Cancel();
        return true;
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ChooseFolderAsync()
    {
        var start = _sources.Count > 0 && !ArchiveSessionManager.IsArchivePath(_sources[0]) ? _sources[0] : _settings.Current.LastImportFolder;
        var folder = _dialogs.PickFolder("Choose the folder with the texture dictionaries", start);
        if (folder is null) return;
        await LoadAsync([folder]).ConfigureAwait(true);
    }

    [RelayCommand]
    private void BrowseOutput()
    {
        if (_dialogs.PickFolder("Save the optimized files in", ExistingFolder(OutputFolder)) is { } folder) OutputFolder = folder;
    }

    [RelayCommand]
    private void BrowseOriginals()
    {
        if (_dialogs.PickFolder("Keep the original files in", ExistingFolder(OriginalsFolder)) is { } folder) OriginalsFolder = folder;
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    /// <summary>
    /// Only rows that are ticked and planned to change count; rows within the limit, below the
    /// minimum or unreadable never enable the button.
    /// </summary>
    private bool CanOptimize() => !IsBusy && Rows.Any(r => r.IsIncluded && r.State == TextureOptimizerRowState.ToOptimize);

    [RelayCommand(CanExecute = nameof(CanOptimize))]
    private async Task OptimizeAsync()
    {
        var rows = Rows.Where(r => r.IsIncluded && r.State == TextureOptimizerRowState.ToOptimize).ToList();
        if (rows.Count == 0 || IsBusy) return;
        // Read once up front, so changing the option while the run is going on cannot mix copies
        // and replacements within one batch.
        var copies = !ReplaceFiles;
        var outputFolder = copies ? CheckedOutputFolder(rows) : null;
        if (copies && outputFolder is null) return;
        // Originals are only kept for files on disk; archive entries are saved by the host, so the
        // folder is only checked when at least one row is on disk.
        var keepOriginals = !copies && KeepOriginals && rows.Any(r => !r.InArchive);
        var originalsFolder = keepOriginals ? CheckedOriginalsFolder() : null;
        if (keepOriginals && originalsFolder is null) return;
        if (!copies && !ConfirmReplace(rows, originalsFolder)) return;
        _settings.Current.OptimizeMaxSize = MaxSize;
        _settings.Current.OptimizeKeepOriginals = KeepOriginals;
        _settings.Save();
        // Captured so every file in the run uses the same limit even if the option changes while
        // it works.
        var maxSize = MaxSize;
        using var cts = new CancellationTokenSource();
        _cts = cts;
        IsBusy = true;
        Progress = 0;
        var done = 0;
        var written = 0;
        var failed = 0;
        var before = 0L;
        var after = 0L;
        var archives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stoppedByUser = false;
        var processed = new HashSet<TextureOptimizerRow>();
        try
        {
            foreach (var row in rows)
            {
                row.State = TextureOptimizerRowState.Working;
                row.Status = "Waiting…";
            }
            await foreach (var (row, outcome) in RunOrdered(rows, r => Build(r.VirtualPath, maxSize, cts.Token), cts.Token).ConfigureAwait(true))
            {
                processed.Add(row);
                ProgressText = $"Optimizing {done + 1:N0} of {rows.Count:N0}: {row.RelativePath}";
                TextureDictionaryOptimization? result;
                // No error but no data means the optimizer found nothing to write or a problem;
                // the problem text, if any, is shown.
                if (outcome.Error is not null || (result = outcome.Result) is null || result.Data is not { } data)
                {
                    row.State = TextureOptimizerRowState.Failed;
                    row.Status = outcome.Error ?? outcome.Result?.Problem ?? "Nothing to change.";
                    failed++;
                }
                else
                {
                    row.Status = "Writing…";
                    string? savedPath;
                    try
                    {
                        savedPath = copies
                            ? await WriteCopyAsync(outputFolder!, row, data).ConfigureAwait(true)
                            : await ReplaceAsync(row, outcome.Original!, data, originalsFolder, cts.Token).ConfigureAwait(true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                    {
                        row.State = TextureOptimizerRowState.Failed;
                        row.Status = "Could not write it: " + ex.Message;
                        failed++;
                        continue;
                    }
                    if (savedPath is null)
                    {
                        row.State = TextureOptimizerRowState.Failed;
                        row.Status = "Not written (cancelled).";
                        stoppedByUser = true;
                        // A null path from the host means the replacement was declined or
                        // cancelled there; the rest of the batch is stopped too, so this one
                        // answer never applies to only some of the files.
                        cts.Cancel();
                        break;
                    }
                    if (!copies)
                    {
                        // After a replacement the row points at the path the host saved to and its
                        // summary is read from the new data, so a later plan starts from the
                        // optimized file.
                        row.VirtualPath = savedPath;
                        // Archive paths are collected to tell the user that the changes are
                        // pending until the archive is saved.
                        if (row.InArchive && ArchiveSessionManager.TrySplitArchivePath(savedPath, out var archive, out _, out _, out _)) archives.Add(archive);
                        row.Summary = await Task.Run(() => TextureOptimizer.Summarize(data)).ConfigureAwait(true);
                    }
                    row.State = TextureOptimizerRowState.Done;
                    row.Before = TextureOptimizer.FormatMiB(result.PhysicalSize);
                    row.After = TextureOptimizer.FormatMiB(result.OptimizedPhysicalSize);
                    row.Status = copies ? "Copy saved." : row.InArchive ? "Optimized (pending until the archive is saved)." : "Optimized.";
                    before += result.PhysicalSize;
                    after += result.OptimizedPhysicalSize;
                    written++;
                }
                done++;
                Progress = (double)done / rows.Count;
            }
        }
        catch (OperationCanceledException)
        {
            // Stopping keeps the files written so far (they are optimized) and leaves the rest as they were.
        }
        finally
        {
            // Rows never handed back by the loop (stopped, failed write that broke out, or an
            // exception) get their plan again, so they return to ToOptimize or another planned
            // state instead of staying marked Working.
            foreach (var row in rows.Where(r => !processed.Contains(r)))
            {
                ApplyPlan(row);
                if (row.State == TextureOptimizerRowState.ToOptimize) row.Status = "Not optimized (stopped). " + row.Status;
            }
            if (ReferenceEquals(_cts, cts)) _cts = null;
            IsBusy = false;
            ProgressText = "";
        }
        var what = written == 0
            ? "No file was optimized."
            : $"{written:N0} file(s) optimized: {TextureOptimizer.FormatMiB(before)} → {TextureOptimizer.FormatMiB(after)} of graphics memory.";
        if (copies && written > 0) what += " Saved in " + outputFolder + ".";
        if (archives.Count > 0) what += " The changes inside archives are pending: save them in the main window with File → Save all (Ctrl+Shift+S).";
        if (failed > 0) what += $" {failed:N0} could not be optimized (see the list).";
        if (stoppedByUser) what += " Stopped.";
        SummaryText = what;
        UsageStatistics.Capture("textures optimized", new Dictionary<string, object?>
        {
            ["files"] = written, ["failed"] = failed, ["max_size"] = maxSize, ["mode"] = copies ? "copies" : "replace", ["in_archives"] = archives.Count > 0,
        });
        if (written > 0) UserMilestones.Succeeded();
        OptimizeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The folder the copies go in, or null with an explanation shown when it cannot be used.</summary>
    private string? CheckedOutputFolder(List<TextureOptimizerRow> rows)
    {
        var folder = OutputFolder.Trim();
        if (folder.Length == 0 || !Path.IsPathFullyQualified(folder))
        {
            _dialogs.ShowError("Optimize textures", "Choose the folder to save the optimized files in.");
            return null;
        }
        folder = Path.GetFullPath(folder);
        // Copies inside the game folder would change the game's files while the user chose not to
        // replace them.
        if (_gameFolder() is { } gameFolder && VirtualPaths.IsUnder(folder, gameFolder))
        {
            _dialogs.ShowError("Optimize textures",
                "Choose a folder outside the game folder:\n" + gameFolder + "\n\nTo change the game's files, choose \"Replace the files\".");
            return null;
        }
        var targets = rows.Select(r => Path.Combine(folder, r.RelativePath)).ToList();
        // Copies are placed at folder plus relative path; when that lands on a source file on
        // disk, "copies" would overwrite the original without a backup.
        if (rows.Any(r => !r.InArchive && VirtualPaths.AreEqual(Path.Combine(folder, r.RelativePath), r.VirtualPath)))
        {
            _dialogs.ShowError("Optimize textures", "The copies would replace the files themselves. Choose another folder, or choose \"Replace the files\".");
            return null;
        }
        var exists = targets.Count(File.Exists);
        if (exists > 0
            && !_dialogs.Confirm("Optimize textures", $"{exists:N0} of the files already exist in\n{folder}\n\nReplace them with the optimized files?",
                "Replace", "Cancel", MessageKind.Warning)) return null;
        return folder;
    }

    /// <summary>The folder the original files are kept in, or null with an explanation shown when none can be used.</summary>
    private string? CheckedOriginalsFolder()
    {
        var folder = OriginalsFolder.Trim();
        if (folder.Length == 0 || !Path.IsPathFullyQualified(folder))
        {
            _dialogs.ShowError("Optimize textures", "Choose the folder to keep the original files in, or untick \"Keep the original files\".");
            return null;
        }
        folder = Path.GetFullPath(folder);
        // Kept originals must not be written under a folder being optimized, where they would be
        // listed and shrunk on the next run.
        if (Rows.Any(r => !r.InArchive && VirtualPaths.IsUnder(r.VirtualPath, folder))
            || _sources.Any(s => !ArchiveSessionManager.IsArchivePath(s) && VirtualPaths.IsUnder(folder, s)))
        {
            _dialogs.ShowError("Optimize textures", "The folder for the original files must not be one of the folders being optimized.");
            return null;
        }
        return folder;
    }

    /// <summary>Whether the files on disk may be overwritten; when the originals are not kept, the message says they cannot be made larger again.</summary>
    private bool ConfirmReplace(List<TextureOptimizerRow> rows, string? originalsFolder)
    {
        var files = rows.Count(r => !r.InArchive);
        if (files == 0) return true;
        var note = originalsFolder is null
            ? "The original files are not kept: the textures cannot be made larger again afterwards."
            : "The original files are kept in\n" + originalsFolder;
        return _dialogs.Confirm("Optimize textures", $"Replace {files:N0} file(s) on disk with their optimized versions?\n\n{note}", "Replace", "Cancel",
            originalsFolder is null ? MessageKind.Warning : MessageKind.Question);
    }

    private static async Task<string?> WriteCopyAsync(string folder, TextureOptimizerRow row, byte[] data)
    {
        var target = Path.Combine(folder, row.RelativePath);
        await Task.Run(() => WriteAtomically(target, data)).ConfigureAwait(true);
        return target;
    }

    /// <summary>Keeps the original of a file on disk in the originals folder (when one is given) before the host replaces the file with the optimized one.</summary>
    /// <remarks>A file that is already kept is not overwritten, so re-running the optimizer later never loses the true original.</remarks>
    private async Task<string?> ReplaceAsync(TextureOptimizerRow row, byte[] original, byte[] data, string? originalsFolder, CancellationToken ct)
    {
        if (!row.InArchive && originalsFolder is not null)
        {
            var keep = Path.Combine(originalsFolder, row.RelativePath);
            // Not cancellable on purpose: once replacing starts, the original must be fully kept
            // before the host overwrites the file.
            await Task.Run(() =>
            {
                // An existing kept copy is never overwritten: a second run would otherwise replace
                // the true original with an already shrunk version.
                if (!File.Exists(keep)) WriteAtomically(keep, original);
            }, CancellationToken.None).ConfigureAwait(true);
        }
        // The stamp is computed from the bytes that were optimized, so the host can refuse the
        // save when the file changed on disk or in the archive after it was read.
        var options = new HostSaveOptions { ExpectedContentStamp = ContentStamp.Compute(original), ConfirmReplace = false };
        return await _host.SaveTextureDictionaryAsync(row.VirtualPath, data, options, ct).ConfigureAwait(true);
    }

    private static void WriteAtomically(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The data goes to a temporary file next to the target first, then is moved over it, so a
        // failed write leaves the earlier file whole rather than half written.
        var temp = path + ".rpfview-tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }

    private TextureOptimizerRow NewRow(string path, string relative, bool inArchive)
    {
        var row = new TextureOptimizerRow(path, relative, inArchive) { State = TextureOptimizerRowState.Reading };
        row.IncludedChanged += (_, _) => { UpdateSummary(); OptimizeCommand.NotifyCanExecuteChanged(); };
        return row;
    }

    /// <summary>Works out, for every file whose information is loaded, what the current limit would do to it.</summary>
    private void Replan()
    {
        // While files are being written, changing the limit must not turn rows marked Working back
        // into planned rows; after the run, the finally block replans the rows left over.
        if (IsBusy && Rows.Any(r => r.State == TextureOptimizerRowState.Working)) return;
        foreach (var row in Rows)
            if (row.Summary is not null) ApplyPlan(row);
        UpdateSummary();
        OptimizeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Summarizes what <see cref="TextureOptimizer"/> would do with <see cref="MaxSize"/> to a row that already has its summary.</summary>
    private void ApplyPlan(TextureOptimizerRow row)
    {
        if (row.Summary is not { } summary) return;
        var plan = TextureOptimizer.Analyze(summary, MaxSize);
        row.Plan = plan;
        row.Before = TextureOptimizer.FormatMiB(summary.PhysicalSize);
        row.After = "";
        var resized = plan.Textures.Where(t => t.Method != TextureShrinkMethod.None).ToList();
        row.Details = resized.Count == 0
            ? $"{summary.Textures.Count} texture(s), none larger than {MaxSize} px"
            : string.Join(", ", resized.Select(t => $"{t.Name} {t.Width}×{t.Height} → {t.NewWidth}×{t.NewHeight}"));
        // The minimum is in MiB; 16 gives 16 × 1024 × 1024 = 16,777,216 bytes, and a file using
        // less is left alone whatever the limit.
        if (summary.PhysicalSize < Minimum.MiB * 1024L * 1024L)
        {
            row.State = TextureOptimizerRowState.BelowMinimum;
            row.Status = $"Uses less than {Minimum.MiB} MiB.";
        }
        else if (plan.Problem is { } problem)
        {
            row.State = TextureOptimizerRowState.CannotOptimize;
            row.Status = problem;
        }
        else if (!plan.HasChanges)
        {
            row.State = TextureOptimizerRowState.WithinLimit;
            // When nothing changes, the first texture that had a problem is named, so the user
            // sees why a large texture was kept.
            var skipped = plan.Textures.FirstOrDefault(t => t.Problem is not null);
            row.Status = skipped is null ? "Nothing to change." : "Kept as it is: " + skipped.Name + ": " + skipped.Problem;
        }
        else
        {
            row.State = TextureOptimizerRowState.ToOptimize;
            row.After = "about " + TextureOptimizer.FormatMiB(plan.OptimizedPhysicalSize);
            var rewritten = resized.Count(t => t.Method == TextureShrinkMethod.Resample);
            // Textures with method None are counted as kept even when the file is being optimized.
            var smaller = plan.Textures.Count(t => t.Method == TextureShrinkMethod.None);
            row.Status = rewritten == 0 ? "Smaller mip levels are kept as they are."
                : $"{rewritten} texture(s) without smaller mip levels are resized and encoded again.";
            if (smaller > 0) row.Status += $" {smaller} texture(s) stay as they are.";
        }
    }

    private void UpdateSummary()
    {
        // Not updated while busy, so the running totals in the progress text are not replaced
        // mid-run.
        if (IsBusy || Rows.Count == 0) return;
        var included = Rows.Where(r => r.State == TextureOptimizerRowState.ToOptimize && r.IsIncluded && r.Plan is not null).ToList();
        var before = included.Sum(r => r.Plan!.PhysicalSize);
        var after = included.Sum(r => r.Plan!.OptimizedPhysicalSize);
        var withinLimit = Rows.Count(r => r.State == TextureOptimizerRowState.WithinLimit);
        var belowMinimum = Rows.Count(r => r.State == TextureOptimizerRowState.BelowMinimum);
        var cannot = Rows.Count(r => r.State == TextureOptimizerRowState.CannotOptimize);
        var text = included.Count == 0
            ? $"{Rows.Count:N0} texture dictionar{(Rows.Count == 1 ? "y" : "ies")}: nothing to optimize with these options."
            : $"{included.Count:N0} of {Rows.Count:N0} file(s) to optimize: {TextureOptimizer.FormatMiB(before)} → about {TextureOptimizer.FormatMiB(after)} of graphics memory.";
        if (withinLimit > 0) text += $" {withinLimit:N0} have no texture larger than {MaxSize} px.";
        if (belowMinimum > 0) text += $" {belowMinimum:N0} use less than {Minimum.MiB} MiB.";
        if (cannot > 0) text += $" {cannot:N0} cannot be optimized (see the list).";
        SummaryText = text;
    }

    /// <summary>Suggests the output and originals folders: next to the chosen folder or archive, else in the last export folder or Documents.</summary>
    private void SetDefaultFolders(List<string> sources, string parent)
    {
        // One folder or archive gives "name (optimized)" beside it; several items use their common
        // parent unless it is inside an archive or is missing.
        var source = sources is [var only] && (Directory.Exists(only) || (File.Exists(only) && FileTypes.IsArchive(only)))
            ? only
            : ArchiveSessionManager.IsArchivePath(parent) || !Directory.Exists(parent) ? null : parent;
        var folder = source is null ? null : VirtualPaths.GetParent(source);
        var name = source is null ? "" : Directory.Exists(source) ? VirtualPaths.GetName(source) : Path.GetFileNameWithoutExtension(source);
        if (folder is not null && name.Length > 0)
        {
            OutputFolder = Path.Combine(folder, name + " (optimized)");
            OriginalsFolder = Path.Combine(folder, name + " (originals)");
            return;
        }
        var lastExport = _settings.Current.LastExportFolder;
        var baseFolder = lastExport is { Length: > 0 } && Directory.Exists(lastExport)
            ? lastExport
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        OutputFolder = Path.Combine(baseFolder, "Optimized textures");
        OriginalsFolder = Path.Combine(baseFolder, "Original textures");
    }

    /// <summary>Where the dialog's folder picker should start: the chosen folder, or its nearest folder that still exists.</summary>
    private static string? ExistingFolder(string folder)
    {
        try
        {
            var path = folder.Trim();
            // Walks up until a folder exists; a path with no existing ancestor gives null, and an
            // invalid path is caught and also gives null.
            while (path.Length > 0 && !Directory.Exists(path)) { var parent = Path.GetDirectoryName(path) ?? ""; path = parent; }
            return path.Length > 0 ? path : null;
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Collects the .ytd files to consider; folders are searched too, archives are opened for a moment to count their files.</summary>
    private List<(string Path, string Relative, bool InArchive)> Enumerate(IReadOnlyList<string> sources, string parent, CancellationToken ct)
    {
        var result = new List<(string, string, bool)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        var items = sources.Select(_sessions.GetItemInfo).ToList();
        // A single container is its own root, so relative paths leave out its name; otherwise they
        // are relative to the shared parent.
        var root = items is [var only] && only!.IsContainer ? only.VirtualPath : parent;
        foreach (var item in items)
        {
            if (item.IsContainer) pending.Push(item.VirtualPath);
            else Add(item);
        }
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var location = _sessions.LoadLocation(pending.Pop(), ct);
            foreach (var item in location.Items)
            {
                if (item.IsContainer) pending.Push(item.VirtualPath);
                else Add(item);
            }
        }
        // Sorted by relative path ignoring case, so the list and the processing order do not
        // depend on the order of the search.
        result.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Item2, b.Item2));
        return result;

        void Add(ItemInfo item)
        {
            if (!string.Equals(FileTypes.GetExtension(item.Name), ".ytd", StringComparison.OrdinalIgnoreCase)) return;
            // A file reached both directly and through a searched folder is listed once.
            if (!seen.Add(item.VirtualPath)) return;
            var relative = VirtualPaths.GetRelative(item.VirtualPath, root);
            // A path with no relative part, such as a file given directly at the root, uses its
            // name.
            var relativeName = relative is { Length: > 0 } ? relative : item.Name;
            result.Add((item.VirtualPath, relativeName, item.IsInArchive));
        }
    }

    /// <summary>Reads a file's texture dictionary for listing; an error is kept as the row's explanation.</summary>
    private ReadOutcome ReadSummary(string path)
    {
        // Read errors become the row's text; cancellation and out-of-memory still end the whole
        // operation.
        try { return new ReadOutcome(TextureOptimizer.Summarize(_sessions.ReadFile(path, int.MaxValue)), null); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        { return new ReadOutcome(null, "Cannot be read: " + ex.Message); }
    }

    /// <summary>Reads a file and optimizes its copy; the original is kept so it can be saved aside and checked against the file before it is replaced.</summary>
    private BuildOutcome Build(string path, int maxSize, CancellationToken ct)
    {
        try
        {
            var original = _sessions.ReadFile(path, int.MaxValue);
            // The original bytes travel with the result so they can be kept aside and stamped
            // before the file is replaced.
            return new BuildOutcome(original, TextureOptimizer.Optimize(original, maxSize, ct), null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { return new BuildOutcome(null, null, ex.Message); }
    }

    /// <summary>Runs <paramref name="work"/> over <paramref name="items"/> on a few background threads, giving the results back in the order of the items.</summary>
    /// <remarks>Up to <see cref="Parallelism"/> runs ahead of the one being awaited, so the encoding uses the available cores.</remarks>
    private static async IAsyncEnumerable<(T Item, TResult Result)> RunOrdered<T, TResult>(IReadOnlyList<T> items, Func<T, TResult> work,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Tasks are queued in item order and awaited from the front, so results come back in list
        // order even when a later file finishes first; at most Parallelism tasks are started but
        // not yet handed back.
        var running = new Queue<(T Item, Task<TResult> Task)>();
        var index = 0;
        while (index < items.Count || running.Count > 0)
        {
            // Refilled before each await, so with Parallelism 4 and ten items, items 0 to 3 start
            // first and item 4 starts as soon as item 0 has been handed back.
            while (running.Count < Parallelism && index < items.Count)
            {
                var next = items[index++];
                running.Enqueue((next, Task.Run(() => work(next), ct)));
            }
            var (item, task) = running.Dequeue();
            var result = await task.ConfigureAwait(true);
            // A task that already finished still yields its result unless the token is checked
            // here, so stopping ends the loop at the next item instead of handing back one more
            // finished file.
            ct.ThrowIfCancellationRequested();
            yield return (item, result);
        }
    }

    /// <summary>How many files are worked on at a time: half the processors, between 1 and 4.</summary>
    internal static int Parallelism { get; set; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    private sealed record ReadOutcome(TextureDictionarySummary? Summary, string? Error);

    private sealed record BuildOutcome(byte[]? Original, TextureDictionaryOptimization? Result, string? Error);
}
