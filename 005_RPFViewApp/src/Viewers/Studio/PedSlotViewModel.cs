/*
 * Holds the UI state for one ped slot: the selected drawable and texture variation, whether the
 * slot is enabled, and its loading and error status. The step, cycle and enable actions are
 * callbacks supplied by the owner, so this class only passes on requests and the owner decides
 * what to load. The owner also writes back Drawable, Variations, Variation, Position and
 * AlternateCount. Setters raise change notices for the derived labels and refresh the variation
 * commands' can-execute state. StepVariation only works out the neighbouring entry and leaves
 * selecting it to the caller.
 */
using System.Globalization;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

internal sealed class PedSlotViewModel : ObservableObject
{
    private IReadOnlyList<PedVariationEntry> _variations = Array.Empty<PedVariationEntry>();
    private bool _isEnabled;
    private PedDrawableEntry? _drawable;
    private PedVariationEntry? _variation;
    private bool _isLoading;
    private string? _error;
    private readonly Action<PedSlotViewModel, bool> _setEnabled;

    /// <summary>
    /// This property raises no change notice, so after changing it (or Position), call
    /// RefreshLabels so that HasAlternates and the position label update.
    /// </summary>
    public int AlternateCount { get; set; } = 1;

    public PedSlotViewModel(PedSlotInfo info, int drawableCount, Action<PedSlotViewModel, bool> setEnabled,
        Action<PedSlotViewModel, int> stepDrawable, Action<PedSlotViewModel, int> stepVariation,
        Action<PedSlotViewModel> cycleAlternate)
    {
        Info = info;
        DrawableCount = drawableCount;
        _setEnabled = setEnabled;
        PreviousDrawableCommand = new RelayCommand(() => { stepDrawable(this, -1); });
        NextDrawableCommand = new RelayCommand(() => { stepDrawable(this, 1); });
        // Variation stepping is allowed with two or more variations, or with exactly one when none
        // is selected yet, so a lone variation can still be picked. With that one already
        // selected, there is nothing to step to.
        PreviousVariationCommand = new RelayCommand(() => { stepVariation(this, -1); }, () => _variations.Count > 1 || _variations.Count == 1 && _variation == null);
        NextVariationCommand = new RelayCommand(() => { stepVariation(this, 1); }, () => _variations.Count > 1 || _variations.Count == 1 && _variation == null);
        CycleAlternateCommand = new RelayCommand(() => { cycleAlternate(this); });
    }

    public PedSlotInfo Info { get; }
    public string Key => Info.Key;
    public string Title => Info.DisplayName;
    public string ToolTip => Info.Description + " (" + Info.Key + ")";
    public int DrawableCount { get; }
    public IRelayCommand PreviousDrawableCommand { get; }
    public IRelayCommand NextDrawableCommand { get; }
    public IRelayCommand PreviousVariationCommand { get; }
    public IRelayCommand NextVariationCommand { get; }
    public IRelayCommand CycleAlternateCommand { get; }

    public StudioSceneItem? Item { get; set; }
    public int Position { get; set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Only a real change reaches the owner's callback. Setting the same value again does
            // not.
            if (SetProperty(ref _isEnabled, value))
            {
                _setEnabled(this, value);
            }
        }
    }

    /// <summary>
    /// Updates the stored state and raises IsEnabled's change notice without calling the owner's
    /// callback. This is for when the owner itself changed the state and must not be called back.
    /// </summary>
    public void SetEnabledSilently(bool value)
    {
        SetProperty(ref _isEnabled, value, nameof(IsEnabled));
    }

    public PedDrawableEntry? Drawable
    {
        get => _drawable;
        set
        {
            if (SetProperty(ref _drawable, value))
            {
                OnPropertyChanged(nameof(DrawableLabel));
                OnPropertyChanged(nameof(DrawablePosition));
                OnPropertyChanged(nameof(HasAlternates));
                OnPropertyChanged(nameof(AlternateLabel));
            }
        }
    }

    public string DrawableLabel => _drawable?.ShortLabel ?? "—";
    /// <summary>
    /// Position is zero-based; e.g. Position 0 with 12 drawables shows "1 / 12".
    /// </summary>
    public string DrawablePosition => _drawable == null ? "" : string.Create(CultureInfo.CurrentCulture, $"{Position + 1} / {DrawableCount}");
    public bool HasAlternates => AlternateCount > 1;
    public string AlternateLabel => _drawable != null && _drawable.Alternate != 0 ? $"Alt {_drawable.Alternate}" : "Main";

    public IReadOnlyList<PedVariationEntry> Variations
    {
        get => _variations;
        set
        {
            if (SetProperty(ref _variations, value))
            {
                OnPropertyChanged(nameof(VariationLabel));
                OnPropertyChanged(nameof(VariationPosition));
                PreviousVariationCommand.NotifyCanExecuteChanged();
                NextVariationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public PedVariationEntry? Variation
    {
        get => _variation;
        set
        {
            if (SetProperty(ref _variation, value))
            {
                OnPropertyChanged(nameof(VariationLabel));
                OnPropertyChanged(nameof(VariationPosition));
                PreviousVariationCommand.NotifyCanExecuteChanged();
                NextVariationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shows "none" when the slot has no variations, and a dash when variations exist but none is
    /// selected.
    /// </summary>
    public string VariationLabel => _variation?.Name.Title ?? (_variations.Count == 0 ? "none" : "—");

    public string VariationPosition
    {
        get
        {
            if (_variations.Count == 0)
            {
                return "";
            }

            int index = _variation == null ? -1 : IndexOf(_variations, _variation);
            // If the selected variation is not found in the list, only the total is shown, e.g.
            // "4" instead of "2 / 4".
            return index >= 0 ? string.Create(CultureInfo.CurrentCulture, $"{index + 1} / {_variations.Count}") : string.Create(CultureInfo.CurrentCulture, $"{_variations.Count}");
        }
    }

    /// <summary>
    /// Matches entries by their virtual file paths through StudioPaths.AreEqual, not by reference,
    /// so an equal entry from a reloaded list is still found.
    /// </summary>
    private static int IndexOf(IReadOnlyList<PedVariationEntry> list, PedVariationEntry entry)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (StudioPaths.AreEqual(list[i].File.VirtualPath, entry.File.VirtualPath))
            {
                return i;
            }
        }

        return -1;
    }

    public PedVariationEntry? StepVariation(int direction)
    {
        if (_variations.Count == 0)
        {
            return null;
        }

        int current = _variation == null ? -1 : IndexOf(_variations, _variation);
        // With no current match, stepping forward starts at the first entry and stepping back
        // starts at the last.
        if (current < 0)
        {
            return direction < 0 ? _variations[^1] : _variations[0];
        }

        int count = _variations.Count;
        // Wraps around in both directions. A zero or positive direction counts as +1 and a
        // negative one as -1. E.g. count 3, current 0, direction -1: (-1 % 3 + 3) % 3 = 2, the
        // last entry. Current 2, direction 1: 3 % 3 = 0.
        int next = ((current + (direction >= 0 ? 1 : -1)) % count + count) % count;
        return _variations[next];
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

    /// <summary>
    /// Raises notices for the drawable labels without changing any state, for use after Position or
    /// AlternateCount was set directly.
    /// </summary>
    public void RefreshLabels()
    {
        OnPropertyChanged(nameof(DrawablePosition));
        OnPropertyChanged(nameof(HasAlternates));
        OnPropertyChanged(nameof(AlternateLabel));
        OnPropertyChanged(nameof(DrawableLabel));
    }
}
