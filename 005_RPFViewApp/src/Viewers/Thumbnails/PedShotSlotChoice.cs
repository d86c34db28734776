using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// One clothing slot of the thumbnails dialog: whether it is ticked, its camera turn, and the
/// sample drawn in its turn tile. Ticking calls back to replan; turning calls back with the slot.
/// </summary>
internal sealed class PedShotSlotChoice : INotifyPropertyChanged
{
    private readonly int _drawables;
    private readonly Action _changed;
    private readonly Action<PedShotSlotChoice> _turnChanged;
    private bool _isChecked;
    private double _turn;
    private double _baseYaw;
    private string _detail;
    private bool _isSampleDrawing;
    private BitmapSource? _sample;

    public PedShotSlotChoice(PedSlotInfo slot, int drawableCount, Action changed, double turn,
        Action<PedShotSlotChoice> turnChanged)
    {
        Slot = slot;
        _drawables = drawableCount;
        _changed = changed;
        _turn = turn;
        _turnChanged = turnChanged;
        _detail = Count(drawableCount, "drawable");
    }

    public PedSlotInfo Slot { get; }

    /// <summary>How many drawables the slot has and, once planned, how many images they make.</summary>
    public string Detail
    {
        get => _detail;
        private set => Set(ref _detail, value);
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // An unchanged value is not passed on, so a binding writing back what it read does
            // not replan.
            if (!Set(ref _isChecked, value)) return;
            _changed();
        }
    }

    /// <summary>The camera turn in degrees, 0 for the angle as it is.</summary>
    public double Turn
    {
        get => _turn;
        set
        {
            if (!Set(ref _turn, value)) return;
            OnPropertyChanged(nameof(IsTurned));
            _turnChanged(this);
        }
    }

    public bool IsTurned => _turn != 0;

    /// <summary>Which way the camera of the chosen angle points at turn 0, in degrees.</summary>
    public double BaseYaw
    {
        get => _baseYaw;
        set => Set(ref _baseYaw, value);
    }

    public void SetDetail(int images) =>
        Detail = Count(_drawables, "drawable") + " · " + Count(images, "image");

    /// <summary>The planned drawables the sample is drawn from, the first that shows something.</summary>
    public IReadOnlyList<PedShotJob> SampleCandidates { get; set; } = [];

    /// <summary>What the shown (or drawing) sample was drawn from; an unchanged key is not redrawn.</summary>
    public string? SampleKey { get; set; }

    /// <summary>Cancels the sample being drawn; null when none is.</summary>
    public CancellationTokenSource? SampleCts { get; set; }

    /// <summary>The drawable the sample shows, tried first next time.</summary>
    public string? SampleDrawable { get; set; }

    public bool IsSampleDrawing
    {
        get => _isSampleDrawing;
        set => Set(ref _isSampleDrawing, value);
    }

    public BitmapSource? Sample
    {
        get => _sample;
        set => Set(ref _sample, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string Count(int count, string what) =>
        string.Create(CultureInfo.CurrentCulture, $"{count:N0} {what}{(count == 1 ? "" : "s")}");

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
