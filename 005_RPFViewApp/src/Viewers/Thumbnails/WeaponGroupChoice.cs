using System.ComponentModel;
using RPFView.App.Viewers.Weapons;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// Wraps one weapon group for a checkbox list and calls back on every real toggle.
/// </summary>
internal sealed class WeaponGroupChoice : INotifyPropertyChanged
{
    private bool _isChecked;

    public WeaponGroupChoice(string title, IReadOnlyList<WeaponEntry> weapons, Action changed)
    {
        Title = title;
        Weapons = weapons;
        Changed = changed;
    }

    public string Title { get; }
    public IReadOnlyList<WeaponEntry> Weapons { get; }
    private Action Changed { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // An unchanged value is not passed on, so a binding writing back what it read does
            // not replan the run.
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            Changed();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
