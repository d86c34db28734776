/*
 * Wraps clothing categories as checkable choices whose toggles raise a change notification and
 * then call a shared callback, and defines a preview plan record. Plans count as the same by
 * wardrobe identity, ped and choice string alone.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Thumbnails;

internal sealed class Rdr2CategoryChoice : INotifyPropertyChanged
{
    private bool _isChecked;

    public Rdr2CategoryChoice(Rdr2ClothingCategory category, Action changed)
    {
        Category = category;
        Changed = changed;
        // Plural only when the count is not exactly one: 1 gives "1 item", and 1500 gives "1,500
        // items" under a culture that groups with commas.
        Detail = string.Create(CultureInfo.CurrentCulture, $"{category.Items.Count:N0} item{(category.Items.Count == 1 ? string.Empty : "s")}");
    }

    public Rdr2ClothingCategory Category { get; }
    private Action Changed { get; }
    public string Key => Category.Key;
    public string Title => Category.Title;
    public string Detail { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Assigning the current value does nothing, so neither the event nor the callback
            // fires.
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

internal sealed record Rdr2ClothingPreviewPlan(
    Rdr2Wardrobe Wardrobe,
    string Ped,
    IReadOnlyList<Rdr2ClothingItem> Items,
    PedShotAngle Angle,
    bool SkipPlaceholders,
    Rdr2ShotNamePattern Pattern,
    PedShotFormat Format,
    string Choices)
{
    /// <summary>
    /// Items, Angle, SkipPlaceholders, Pattern and Format are ignored here, and a null plan is
    /// never the same.
    /// </summary>
    public bool SameAs(Rdr2ClothingPreviewPlan? other) =>
        other is not null
        && ReferenceEquals(Wardrobe, other.Wardrobe)
        && Ped == other.Ped
        && Choices == other.Choices;
}
