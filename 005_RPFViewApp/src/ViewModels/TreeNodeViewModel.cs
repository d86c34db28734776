/*
 * Lazily loaded nodes of an archive/folder tree, each backed by a virtual path and a shared
 * ChildLoader delegate. Every real node starts with one placeholder child, so the tree can show it
 * as expandable before anything is fetched. Setting IsExpanded starts EnsureLoadedAsync, which
 * calls the loader once, sorts the results and swaps the placeholder for child nodes. Failures are
 * kept in Error and appended to ToolTip. RefreshAsync queries the loader again and reuses existing
 * child nodes that keep the same name and kind, so their expanded and loaded state survives.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

public sealed partial class TreeNodeViewModel : ObservableObject {
    public delegate Task<IReadOnlyList<ItemInfo>> ChildLoader(
        string virtualPath, CancellationToken ct);

    private readonly ChildLoader? _loader;
    private Task? _loadTask;

    public ObservableCollection<TreeNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Builds the placeholder child: it has no loader, and the IsPlaceholder guards stop any load
    /// or refresh from reaching the null _loader.
    /// </summary>
    private TreeNodeViewModel() {
        Name = "Loading…";
        VirtualPath = string.Empty;
        Kind = TreeNodeKind.Placeholder;
        Glyph = string.Empty;
    }

    public TreeNodeViewModel(
        string name, string virtualPath, TreeNodeKind kind,
        ChildLoader loader, TreeNodeViewModel? parent = null) {
        Name = name;
        VirtualPath = VirtualPaths.Normalize(virtualPath);
        Kind = kind;
        Parent = parent;
        _loader = loader;
        Glyph = kind switch {
            TreeNodeKind.GameRoot => "\uE7FC",
            TreeNodeKind.Archive => "\uE7B8",
            _ => "\uE8B7",
        };
        // The placeholder gives an unloaded node a child, so it can be expanded; LoadAsync clears
        // it.
        Children.Add(CreatePlaceholder());
    }

    private static TreeNodeViewModel CreatePlaceholder() => new();

    public string Name { get; }
    public string VirtualPath { get; }
    public TreeNodeKind Kind { get; }
    public TreeNodeViewModel? Parent { get; }
    public string Glyph { get; }
    public bool IsPlaceholder => Kind == TreeNodeKind.Placeholder;

    public bool IsLoaded { get; private set; }

    [ObservableProperty]
    private bool isExpanded;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; private set; }

    public bool HasError => Error is not null;

    public string? ToolTip => Error is null ? VirtualPath : VirtualPath + "\n" + Error;

    public override string ToString() => Name;

    /// <summary>
    /// Concurrent callers share one in-flight task. The task is cached only while still running,
    /// because LoadAsync's finally clears _loadTask; if the load finished synchronously, that clear
    /// has already run, and caching the task would leave a stale one behind.
    /// </summary>
    public Task EnsureLoadedAsync() {
        if (IsPlaceholder || IsLoaded)
            return Task.CompletedTask;
        if (_loadTask is not null)
            return _loadTask;
        var task = LoadAsync();
        if (!task.IsCompleted)
            _loadTask = task;
        return task;
    }

    partial void OnIsExpandedChanged(bool value) {
        if (value)
            _ = EnsureLoadedAsync();
    }

    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(ToolTip));

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so Children is changed there. On
    /// failure the node ends up with no children and IsLoaded false, so the next EnsureLoadedAsync
    /// tries again.
    /// </summary>
    private async Task LoadAsync() {
        IsLoading = true;
        try {
            var items = await _loader!(VirtualPath, CancellationToken.None).ConfigureAwait(true);
            Children.Clear();
            foreach (var item in Sort(items))
                Children.Add(CreateChild(item));
            Error = null;
            IsLoaded = true;
        } catch (Exception ex) {
            Children.Clear();
            Error = DescribeError(ex);
            IsLoaded = false;
            AppLog.Info($"Tree node '{VirtualPath}' could not be loaded: {ex.Message}");
        } finally {
            IsLoading = false;
            _loadTask = null;
        }
    }

    /// <summary>
    /// A node that was never loaded and has no error is left alone. A failed node is reset to its
    /// placeholder and reloaded only if it is expanded. A loaded node is merged in place, and then
    /// its loaded or failed children are refreshed recursively.
    /// </summary>
    public async Task RefreshAsync() {
        if (IsPlaceholder)
            return;
        if (!IsLoaded) {
            if (Error is not null) {
                Error = null;
                Children.Clear();
                Children.Add(CreatePlaceholder());
                if (IsExpanded)
                    await EnsureLoadedAsync().ConfigureAwait(true);
            }
            return;
        }
        IReadOnlyList<ItemInfo> items;
        try {
            items = await _loader!(VirtualPath, CancellationToken.None).ConfigureAwait(true);
            Error = null;
        } catch (Exception ex) {
            Error = DescribeError(ex);
            Children.Clear();
            IsLoaded = false;
            return;
        }
        var sorted = Sort(items).ToList();
        // Existing children are matched by name, ignoring case. A match is reused only if its kind
        // is unchanged, so a folder replaced by an archive of the same name gets a new node.
        var existing = Children
            .Where(c => !c.IsPlaceholder)
            .ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var next = new List<TreeNodeViewModel>(sorted.Count);
        foreach (var item in sorted) {
            if (existing.TryGetValue(item.Name, out var node)
                && node.Kind == KindOf(item))
                next.Add(node);
            else
                next.Add(CreateChild(item));
        }
        SyncChildren(Children, next);
        foreach (var child in next.Where(n => n.IsLoaded || n.Error is not null))
            await child.RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Brings target into the order of next by reference identity, using Move instead of
    /// remove-and-insert so that kept items are not recreated. Example: [A,B,C] to [C,A,D]: B is
    /// removed, giving [A,C]; C moves from 1 to 0, giving [C,A]; A already matches; D is inserted
    /// at 2.
    /// </summary>
    internal static void SyncChildren<T>(ObservableCollection<T> target, IReadOnlyList<T> next)
        where T : class {
        var keep = new HashSet<T>(next, ReferenceEqualityComparer.Instance);
        for (int i = target.Count - 1; i >= 0; --i) {
            if (!keep.Contains(target[i]))
                target.RemoveAt(i);
        }
        for (int i = 0; i < next.Count; ++i) {
            var item = next[i];
            if (i < target.Count && ReferenceEquals(target[i], item))
                continue;
            int from = -1;
            for (int j = i + 1; j < target.Count; ++j) {
                if (ReferenceEquals(target[j], item)) {
                    from = j;
                    break;
                }
            }
            if (from >= 0)
                target.Move(from, i);
            else
                target.Insert(i, item);
        }
        while (target.Count > next.Count)
            target.RemoveAt(target.Count - 1);
    }

    /// <summary>
    /// Loads this node first, then returns the first real child for which
    /// VirtualPaths.IsUnder(path, child path) holds, or null if none does.
    /// </summary>
    public async Task<TreeNodeViewModel?> FindChildTowardsAsync(string path) {
        await EnsureLoadedAsync().ConfigureAwait(true);
        return Children.FirstOrDefault(
            c => !c.IsPlaceholder && VirtualPaths.IsUnder(path, c.VirtualPath));
    }

    private TreeNodeViewModel CreateChild(ItemInfo item)
        => new(item.Name, item.VirtualPath, KindOf(item), _loader!, this);

    /// <summary>
    /// IsArchive takes precedence; any non-archive that is not a disk folder becomes an
    /// ArchiveFolder.
    /// </summary>
    private static TreeNodeKind KindOf(ItemInfo item)
        => item.IsArchive ? TreeNodeKind.Archive
            : item.Kind == ItemKind.DiskFolder ? TreeNodeKind.DiskFolder
            : TreeNodeKind.ArchiveFolder;

    /// <summary>
    /// Non-archives come before archives, and each group is sorted by name ignoring case.
    /// </summary>
    private static IEnumerable<ItemInfo> Sort(IEnumerable<ItemInfo> items)
        => items.OrderBy(i => i.IsArchive ? 1 : 0).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Arm order matters: the unfiltered RpfKeysRequiredException arm must follow the RDR2 and GTA
    /// IV arms, and it covers every other encryption value with the GTA V message.
    /// </summary>
    internal static string DescribeError(Exception ex) => ex switch {
        RPFView.Core.Archives.RpfKeysRequiredException krk
            when krk.Encryption == RPFView.Core.Archives.RpfEncryption.Rdr2 =>
            "Encrypted archive – Red Dead Redemption 2 keys are required (Tools → Game folder & keys…).",
        RPFView.Core.Archives.RpfKeysRequiredException krk
            when krk.Encryption == RPFView.Core.Archives.RpfEncryption.Gta4 =>
            "Encrypted archive – the GTA IV key is required (Tools → Game folder & keys…).",
        RPFView.Core.Archives.RpfKeysRequiredException =>
            "Encrypted archive – GTA V keys are required (Tools → Game folder & keys…).",
        NotImplementedException =>
            "Archive support is not available in this build.",
        VirtualPathNotFoundException =>
            "Not found.",
        UnauthorizedAccessException =>
            "Access denied.",
        _ => ex.Message,
    };
}
