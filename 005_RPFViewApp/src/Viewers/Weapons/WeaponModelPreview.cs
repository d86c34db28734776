/*
 * Records describing what a weapon shot shows and the indexed livery palette entries, each
 * carrying a precomputed frozen brush.
 */
using System.Numerics;
using System.Windows.Media;
using HelixToolkit.Wpf;
using RPFView.Meta;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Weapons;

internal sealed record WeaponShotSubject(
    WeaponEntry Weapon,
    WeaponShotKind Kind,
    WeaponSlot? Slot,
    WeaponPart? Part,
    int Tint,
    bool Alone = false);

/// <summary>
/// One indexed palette entry with a frozen swatch brush.
/// </summary>
internal sealed record WeaponLiveryColour(int Index, string Name, Color Colour)
{
    /// <summary>
    /// The brush is built once per record; freezing makes it read-only in WPF and usable from any
    /// thread.
    /// </summary>
    public Brush Swatch { get; } = Frozen(Colour);
    public string Label => Name;

    private static SolidColorBrush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
