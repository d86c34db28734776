/*
 * Holds the main window's browsing state: the tree roots, breadcrumbs, entry list, current
 * location and path, recent archives, favorites, and preview and search state. The constructor
 * takes its collaborators from one AppServices bundle and builds the preview model. It then seeds
 * preview visibility and recent archives from saved settings, loads favorites, and subscribes to
 * session, key, index, edit-access and viewer events. When the index reports ready, command states
 * are re-evaluated and automatic name dictionary building starts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.Models;
using RPFView.App.Services;
using RPFView.App.Viewers;

namespace RPFView.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly Stack<string> _back = new();
    private readonly Stack<string> _forward = new();
    private readonly AppServices _services;
    private readonly SettingsService _settings;
    private readonly ArchiveSessionManager _sessions;
    private readonly IDialogService _dialogs;
    private readonly ArchiveEditAccess _editAccess;
    private CancellationTokenSource? _navigationCts;
    private string? _navigationTarget;
    private bool _syncingTree;
    private IReadOnlyList<EntryItemViewModel> _selectedItems = Array.Empty<EntryItemViewModel>();
    private bool _initialized;
    private bool _startupNavigationDone;
    private bool _showPreviewPane;
    private string _searchText = "";
    private bool _isSearchActive;
    private bool _isSearching;
    private string _searchStatus = "";
    private ObservableCollection<SearchResultItem> _searchResultItems = new();

    public ObservableCollection<TreeNodeViewModel> RootNodes { get; } = new();
    public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new();
    public PreviewViewModel Preview { get; }
    private FileThumbnails? _thumbnails;
    private int _treeRefreshDepth;
    private string _keyStatusText;
    private IReadOnlyCollection<string>? _pendingSelection;
    private bool _handlingOwnEditAccess;
    private string? _undoNoticeArchive;
    
    public TaskManager Tasks => _services.Tasks;

    public KeyService Keys => _services.Keys;

    public GameIndexService Index => _services.Index;
    private string? _openingFavorite;
    private string? _lastFavoriteFolder;
    
    [ObservableProperty]
    public partial ObservableCollection<EntryItemViewModel> Items { get; private set; } = new();

    /// <summary>
    /// A location change also notifies IsArchiveLocation, which a path change does not.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle), nameof(IsArchiveLocation), nameof(CanGoUp))]
    public partial LocationInfo? CurrentLocation { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle), nameof(CanGoUp))]
    public partial string CurrentPath { get; private set; }

    public ObservableCollection<string> RecentArchives { get; }

    public ObservableCollection<FavoriteItem> Favorites { get; } = new();
    internal const int RatePromptThreshold = 5;
    public const int MaxSearchResults = 5000;
    /// <summary>
    /// The L suffix makes the product a long: 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes, which
    /// is one more than int.MaxValue.
    /// </summary>
    public const long MaxDragBytes = 2L * 1024 * 1024 * 1024;
    private CancellationTokenSource? _searchCts;

    public MainViewModel(AppServices services)
    {
        _services = services;
        _settings = services.Settings;
        _sessions = services.Sessions;
        _dialogs = services.Dialogs;
        _editAccess = services.EditAccess;
        Preview = new PreviewViewModel(services.Preview, services.ViewerHost, services.Dialogs);
        ShowPreviewPane = _settings.Current.ShowPreviewPane;
        // The ObservableCollection constructor copies the saved list, so later edits to this
        // collection do not touch the settings list.
        RecentArchives = new ObservableCollection<string>(_settings.Current.RecentArchives);
        RefreshFavorites();
        // Subscriptions come after the preview model, settings-derived state and favorites are set
        // up, so a handler never runs before that state exists.
        _sessions.ArchiveChanged += OnArchiveChanged;
        _sessions.BusyChanged += (_, _) => RefreshCommandStates();
        services.Keys.KeysChanged += OnKeysChanged;
        services.Index.IndexReady += OnIndexReady;
        _editAccess.EditModeChanged += OnEditModeChanged;
        _editAccess.ModsCopyCreated += OnModsCopyCreated;
        services.ViewerHost.TextureDictionarySaved += OnTextureDictionarySaved;
        Preview.OpenInDrawableStudioRequested += OnPreviewOpenInDrawableStudioRequested;
    }

    private void OnIndexReady(object? sender, EventArgs e)
    {
        RefreshCommandStates();
        // The build call is not awaited, so the handler returns right after command states are
        // refreshed.
        BuildNameDictionaryAutomaticallyAsync();
    }

    private bool _autoNameBuildStarted;

    private bool _rdr2TextureIndexBusy;
    
    internal const int FeedbackNoticeLaunch = 4;
    private TextureOptimizerViewModel? _textureOptimizer;
    private HashToolViewModel? _hashTool;
}
