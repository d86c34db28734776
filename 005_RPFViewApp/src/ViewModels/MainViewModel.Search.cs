using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.App.Viewers;
using RPFView.App.Viewers.Thumbnails;
using RPFView.Core.Indexing;

namespace RPFView.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The search box text — a whole-game name search over the index.</summary>
    public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }

    /// <summary>True while the search results are shown.</summary>
    public bool IsSearchActive { get => _isSearchActive; set => SetProperty(ref _isSearchActive, value); }

    /// <summary>
    /// Reset only by the search that still owns the current cancellation source, or by CloseSearch.
    /// </summary>
    public bool IsSearching { get => _isSearching; private set => SetProperty(ref _isSearching, value); }

    /// <summary>Status text under the box (count, warnings for a missing or still-building index).</summary>
    public string SearchStatus { get => _searchStatus; private set => SetProperty(ref _searchStatus, value); }

    /// <summary>The result rows, assigned from the search result.</summary>
    public ObservableCollection<SearchResultItem> SearchResultItems { get => _searchResultItems; private set => SetProperty(ref _searchResultItems, value); }

    /// <summary>Runs the search over the index.</summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // An empty or whitespace-only query closes the search instead of running it.
        var query = SearchText?.Trim() ?? string.Empty;
        if (query.Length == 0)
        {
            CloseSearch();
            return;
        }

        // Cancels the previous search. Its finally block then sees a different source and leaves
        // IsSearching alone.
        _searchCts?.Cancel();
        IsSearchActive = true;

        // With no index the results are emptied but the search stays active, so the explanation in
        // SearchStatus is shown.
        if (Index.Index is null)
        {
            SearchResultItems = new ObservableCollection<SearchResultItem>();
            SearchStatus = Index.State switch
            {
                IndexState.Building => "The search index is still being built – try again in a moment.",
                IndexState.Failed => Index.StatusText,
                _ => Keys.HasNgKeys
                    ? "The search index has not been built yet (Tools → Rebuild search index)."
                    : "Searching needs the game keys (Tools → Keys…), then the index is built automatically.",
            };
            return;
        }

        // Stored before awaiting, so a later search or CloseSearch can cancel this one.
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        IsSearching = true;
        SearchStatus = $"Searching for '{query}'…";

        try
        {
            IReadOnlyList<IndexedEntry> results;
            try
            {
                results = await Index.SearchAsync(query, MaxSearchResults, cts.Token).ConfigureAwait(true);
                // Checked again after the await, so a search cancelled after returning cannot
                // replace newer results.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                // GameFolder is read once, so every row gets the same value.
                var game = GameFolder;
                SearchResultItems = new ObservableCollection<SearchResultItem>(
                    results.Select(r => new SearchResultItem(r.Name, r.VirtualPath, r.Size, r.IsDirectory, game)));
                SearchStatus = results.Count == 0
                    ? $"No results for '{query}'."
                    : $"{results.Count:N0} result(s) for '{query}'" + (results.Count >= MaxSearchResults ? $" (first {MaxSearchResults:N0} shown)" : "");
                UsageStatistics.Capture("search performed",
                    new Dictionary<string, object?> { ["results"] = results.Count });
            }
            catch (OperationCanceledException)
            {
                // A cancelled search leaves the status and rows to whatever cancelled it.
                return;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Search '{query}' failed.", ex);
                SearchStatus = "Search failed: " + ex.Message;
            }
        }
        finally
        {
            // A search that has been superseded must not clear the busy flag of the newer one. Its
            // own source is still disposed.
            if (ReferenceEquals(_searchCts, cts))
            {
                IsSearching = false;
                _searchCts = null;
            }
            cts.Dispose();
        }
    }

    [RelayCommand]
    private void CloseSearch()
    {
        // The current results are kept. Only the search state and busy flag are reset.
        _searchCts?.Cancel();
        IsSearchActive = false;
        IsSearching = false;
    }

    /// <summary>Asks the view to put the caret in the search box.</summary>
    [RelayCommand]
    private void FocusSearch() => FocusSearchRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Double-click on a search result: leaves the search state and navigates to the entry.
    /// </summary>
    [RelayCommand]
    private async Task OpenSearchResultAsync(SearchResultItem? item)
    {
        if (item is null)
        {
            return;
        }
        // Only the search view is left. Navigation then records history like any other open.
        IsSearchActive = false;
        await NavigateAsync(item.VirtualPath, null, addToHistory: true).ConfigureAwait(true);
    }

    #region Drawable Studio

    /// <summary>
    /// Raised to open Drawable Studio with the given model virtual paths (e.g. "platform:/common/x.rpf/x.ydr"); the host shows it.
    /// </summary>
    public event EventHandler<DrawableStudioRequest>? DrawableStudioRequested;

    /// <summary>Raised when an archive or entry moved (renamed, or copied to mods), so open studios follow it.</summary>
    public event EventHandler<(string From, string To)>? StudioPathMoved;
    #endregion

    /// <summary>The host's viewer panel.</summary>
    public IViewerHost ViewerHost => _services.ViewerHost;

    /// <summary>True when the selection contains a drawable model.</summary>
    public bool IsModelSelected => SelectedModelPaths(null).Count > 0;

    /// <summary>True when "Add to current" would do something – a studio is open and a model is selected.</summary>
    public bool CanAddSelectionToDrawableStudio => HasOpenDrawableStudio && IsModelSelected;

    /// <summary>True while a Drawable Studio window is open.</summary>
    public bool HasOpenDrawableStudio
    {
        get;
        set
        {
            if (!SetProperty(ref field, value))
            {
                return;
            }
            // Neither the command's CanExecute nor CanAddSelectionToDrawableStudio is tracked
            // automatically, so both are refreshed here. This only happens when the value actually
            // changes.
            AddToDrawableStudioCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanAddSelectionToDrawableStudio));
        }
    }

    // ---------------- Drawable Studio ----------------

    /// <summary>The drawable models (.ydr/.ydd/.yft) in <paramref name="item"/>, or in the current selection when <paramref name="item"/> is null.</summary>
    private IReadOnlyList<string> SelectedModelPaths(EntryItemViewModel? item)
    {
        // Returns empty when the game is unsupported, which disables every studio command.
        if (!SupportsDrawableStudio)
        {
            return [];
        }
        // When a row is given, only that row counts and the selection is ignored.
        if (item is not null)
        {
            // The context menu row first; it is not necessarily selected.
            return !item.IsContainer && FileTypes.IsDrawableModel(item.Name) ? [item.VirtualPath] : [];
        }
        return SelectedItems.Where(i => !i.IsContainer && FileTypes.IsDrawableModel(i.Name)).Select(i => i.VirtualPath).ToList();
    }

    /// <summary>
    /// A null item falls back to the current selection.
    /// </summary>
    private bool CanOpenInDrawableStudio(EntryItemViewModel item) => SelectedModelPaths(item).Count > 0;

    // ---------------- All Clothing Studio (GTA V) ----------------

    /// <summary>Raised to open the All Clothing Studio; the host creates the preview and shows it.</summary>
    public event EventHandler<AllClothingStudioRequest>? AllClothingStudioRequested;

    /// <summary>Available once a GTA V game folder is set.</summary>
    private bool CanOpenAllClothingStudio() => GameFolder is not null && IsGtaVGame;

    /// <summary>Opens the All Clothing Studio for the current game folder.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenAllClothingStudio))]
    private void OpenAllClothingStudio()
    {
        // Checked again at run time. CanExecute does not cover the keys, and the folder may have
        // changed since it was last evaluated.
        var game = GameFolder;
        if (game is null)
        {
            SetStatus("Set the game folder first (Tools → Game folder & keys).", isError: true);
            return;
        }
        if (!Keys.HasNgKeys)
        {
            SetStatus("Keys are not set up yet – open Tools → Game folder & keys to set them up once.", isError: true);
            return;
        }
        // Without a subscriber no host can show the studio, so nothing is raised.
        if (AllClothingStudioRequested is null)
        {
            SetStatus("Drawable Studio is not available.", isError: true);
            return;
        }
        // Telemetry is captured only after the request has been raised.
        AllClothingStudioRequested.Invoke(this, new AllClothingStudioRequest(game, Keys.EffectiveKeys));
        UsageStatistics.Capture("drawable studio opened", new Dictionary<string, object?> { ["source"] = "all clothing" });
    }
    #region Weapon Studio (GTA V & IV)

    /// <summary>Raised to open the Weapon Studio; the host creates the preview and shows it.</summary>
    public event EventHandler<WeaponStudioRequest>? WeaponStudioRequested;

    /// <summary>Available once a GTA V or GTA IV game folder is set.</summary>
    private bool CanOpenWeaponStudio() => GameFolder is not null && (IsGtaVGame || IsGta4Game);

    /// <summary>Opens the Weapon Studio for the current game folder; GTA IV also passes its key.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenWeaponStudio))]
    private void OpenWeaponStudio()
    {
        var game = GameFolder;
        if (game is null)
        {
            SetStatus("Set the game folder first (Tools → Game folder & keys).", isError: true);
            return;
        }
        if (!Keys.HasNgKeys)
        {
            SetStatus("Keys are not set up yet – open Tools → Game folder & keys to set them up once.", isError: true);
            return;
        }
        if (WeaponStudioRequested is null)
        {
            SetStatus("Weapon Studio is not available.", isError: true);
            return;
        }
        // The GTA IV key is passed only for GTA IV games and is null otherwise. NG keys are
        // required in both cases.
        WeaponStudioRequested.Invoke(this, new WeaponStudioRequest(game, Keys.EffectiveKeys, IsGta4Game ? Keys.Gta4Key : null));
        UsageStatistics.Capture("weapon studio opened", null);
    }
    #endregion

    /// <summary>Raised to open the Thumbnail Generator; the host creates and shows it.</summary>
    public event EventHandler<ThumbnailGeneratorRequest>? ThumbnailGeneratorRequested;

    /// <summary>Opens the Thumbnail Generator on its clothing page.</summary>
    [RelayCommand]
    private void OpenClothingThumbnails()
    {
        if (!SupportsThumbnails)
        {
            SetStatus("The Thumbnail Generator works with GTA V, GTA IV and Red Dead Redemption 2 files only.", isError: true);
            return;
        }
        // A single selected drawable model seeds the generator; otherwise the current folder does.
        var seed = SelectedItems.Count == 1 && FileTypes.IsDrawableModel(SelectedItems[0].Name) ? SelectedItems[0].VirtualPath : CurrentPath;
        RequestThumbnailGenerator(ThumbnailPage.Clothing, seed);
    }


    /// <summary>Weapon thumbnails are available for GTA V and GTA IV games.</summary>
    private bool CanOpenWeaponThumbnails() => GameFolder is not null && (IsGtaVGame || IsGta4Game);
    #region Drawable Studio

    /// <summary>Opens the selection (or the row under the context menu) as one Drawable Studio scene.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenInDrawableStudio))]
    private void OpenInDrawableStudio(EntryItemViewModel? item)
    {
        var paths = SelectedModelPaths(item);
        // Can still be empty when run without a row and the selection holds no drawable model.
        if (paths.Count == 0)
        {
            SetStatus("Select a model (.ydr, .ydd or .yft) to open it in Drawable Studio.", isError: true);
            return;
        }
        // addToOpenStudio: false replaces the studio's scene. AddToDrawableStudio appends instead.
        RequestDrawableStudio(paths, addToOpenStudio: false, source: "selection");
    }

    /// <summary>"Add to Studio" on a model with a studio open.</summary>
    private bool CanAddToDrawableStudio(EntryItemViewModel item) => HasOpenDrawableStudio && SelectedModelPaths(item).Count > 0;

    /// <summary>Adds the model into the open studio's scene (a second character, a prop…) instead of replacing it.</summary>
    [RelayCommand(CanExecute = nameof(CanAddToDrawableStudio))]
    private void AddToDrawableStudio(EntryItemViewModel? item)
    {
        var paths = SelectedModelPaths(item);
        // Does nothing when no model is found, with no status message.
        if (paths.Count > 0)
        {
            RequestDrawableStudio(paths, addToOpenStudio: true, source: "add to open studio");
        }
    }
    #endregion
}
