/*
 * Holds one model placed in the studio scene: its path, the loaded model and meshes, texture slots
 * and per-slot overrides, and the chosen drawable and level of detail. SelectionChanged and
 * VisibilityChanged tell the owner when to reload or redraw. SetDrawables and SetLods replace the
 * option lists without raising SelectionChanged. Each item carries its own cancellation source for
 * load work. After Release, Token is always cancelled and the loaded data is dropped.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

internal sealed class StudioSceneItem : ObservableObject
{
    private bool _isLoading;
    private string? _error;
    private StudioOption? _selectedDrawable;
    private StudioOption? _selectedLod;
    private string _path;
    private PedDrawableEntry? _pedDrawable;
    private bool _released;
    private bool _isVisible = true;
    private string _subtitle = "";
    private IReadOnlyList<StudioOption> _drawables = Array.Empty<StudioOption>();
    private IReadOnlyList<StudioOption> _lods = Array.Empty<StudioOption>();

    /// <summary>
    /// This is settable, so the owner can swap in a new source; Token reads whichever source is
    /// current until Release.
    /// </summary>
    public CancellationTokenSource Cts { get; set; } = new CancellationTokenSource();
    public List<StudioMesh> Meshes { get; set; } = new List<StudioMesh>();
    public ObservableCollection<StudioTextureSlot> TextureSlots { get; } = new ObservableCollection<StudioTextureSlot>();
    /// <summary>
    /// Override keys match case-insensitively.
    /// </summary>
    public Dictionary<string, TextureOverride> Overrides { get; } = new Dictionary<string, TextureOverride>(StringComparer.OrdinalIgnoreCase);
    public Rect3D Bounds { get; set; } = Rect3D.Empty;

    public StudioSceneItem(string path, PedDrawableEntry? pedDrawable)
    {
        _path = path;
        _pedDrawable = pedDrawable;
    }

    public event EventHandler? SelectionChanged;
    public event EventHandler? VisibilityChanged;

    public string Path
    {
        get => _path;
        set
        {
            if (SetProperty(ref _path, value))
            {
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string Name => StudioPaths.GetFileName(_path);

    // null for world objects; a component keeps its ymt entry, which names and orders its variations.
    public PedDrawableEntry? PedDrawable
    {
        get => _pedDrawable;
        set
        {
            if (SetProperty(ref _pedDrawable, value))
            {
                OnPropertyChanged(nameof(IsPedComponent));
                OnPropertyChanged(nameof(Badge));
            }
        }
    }

    public bool IsPedComponent => _pedDrawable != null;

    /// <summary>
    /// World objects show their file extension in capitals, e.g. ".ydd" gives "YDD". Ped components
    /// show the slot's display name, or the raw slot key when PedNaming has no entry for it.
    /// </summary>
    public string Badge => _pedDrawable == null
        ? StudioPaths.GetExtension(_path).TrimStart('.').ToUpperInvariant()
        : PedNaming.GetSlot(_pedDrawable.Slot)?.DisplayName ?? _pedDrawable.Slot;

    public int Version { get; set; }
    /// <summary>
    /// After Release this returns a new, already-cancelled token, so load work that checks it stops
    /// even though Cts has been disposed.
    /// </summary>
    public CancellationToken Token => _released ? new CancellationToken(true) : Cts.Token;
    public ModelFile? Model { get; set; }
    public ModelTextureLoader? Loader { get; set; }
    /// <summary>
    /// Both indexes read -1 while nothing is selected.
    /// </summary>
    public int DrawableIndex => _selectedDrawable?.Index ?? -1;
    public int LodIndex => _selectedLod?.Index ?? -1;

    // The whole-ped entry (-2) is a combined model built by the studio, not one the .ydd carries.
    public ModelDrawable? WholePed { get; set; }

    public ModelDrawable? CurrentDrawable
    {
        get
        {
            // Index -2 picks the combined model. Any other out-of-range index, or no model at all,
            // gives null.
            if (DrawableIndex == -2)
            {
                return WholePed;
            }

            return Model == null || DrawableIndex < 0 || DrawableIndex >= Model.Drawables.Count
                ? null
                : Model.Drawables[DrawableIndex];
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (SetProperty(ref _isVisible, value))
            {
                VisibilityChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public string? Error
    {
        get => _error;
        set
        {
            if (SetProperty(ref _error, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    public string Subtitle
    {
        get => _subtitle;
        set => SetProperty(ref _subtitle, value);
    }

    public IReadOnlyList<StudioOption> Drawables
    {
        get => _drawables;
        private set
        {
            if (SetProperty(ref _drawables, value))
            {
                OnPropertyChanged(nameof(HasSeveralDrawables));
            }
        }
    }

    public bool HasSeveralDrawables => _drawables.Count > 1;

    public StudioOption? SelectedDrawable
    {
        get => _selectedDrawable;
        set
        {
            // A null value is ignored, so a binding that clears its selection cannot unset the
            // choice. Only a real change raises SelectionChanged.
            if (value != null && SetProperty(ref _selectedDrawable, value))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public IReadOnlyList<StudioOption> Lods
    {
        get => _lods;
        private set
        {
            if (SetProperty(ref _lods, value))
            {
                OnPropertyChanged(nameof(HasSeveralLods));
            }
        }
    }

    public bool HasSeveralLods => _lods.Count > 1;

    public StudioOption? SelectedLod
    {
        get => _selectedLod;
        set
        {
            if (value != null && SetProperty(ref _selectedLod, value))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void SetDrawables(IReadOnlyList<StudioOption> options, int selected)
    {
        Drawables = options;
        // Picks the option whose Index matches selected, falling back to the first option. Writing
        // the field directly keeps SelectionChanged from firing. With an empty list, the selection
        // becomes null.
        _selectedDrawable = options.FirstOrDefault(o => o.Index == selected) ?? options.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedDrawable));
    }

    public void SetLods(IReadOnlyList<StudioOption> options, int selected)
    {
        Lods = options;
        // Same rule as SetDrawables, applied to levels of detail.
        _selectedLod = options.FirstOrDefault(o => o.Index == selected) ?? options.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedLod));
    }

    /// <summary>
    /// Meshes without a model count as zero triangles.
    /// </summary>
    public int Triangles => Meshes.Sum(m => m.Model == null ? 0 : m.Mesh.TriangleCount);

    public void Release()
    {
        _released = true;
        // Cancelling an already disposed source throws ObjectDisposedException, which is ignored
        // so Release can run more than once.
        try
        {
            Cts.Cancel();
            Cts.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }

        Model = null;
        WholePed = null;
        Loader = null;
        // A new empty list is assigned rather than clearing the old one, so any holder of the old
        // list keeps its contents.
        Meshes = new List<StudioMesh>();
        TextureSlots.Clear();
        Overrides.Clear();
        Bounds = Rect3D.Empty;
    }
}
