using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RPFView.App.Viewers;

/// <summary>
/// Width-aware resizing for a viewer's toolbar: stepped layouts that compact the bar
/// until its protected parts fit the available width.
/// </summary>
internal static class ToolbarFit
{
    /// <summary>
    /// Walks <paramref name="apply"/> through compaction steps (0 = widest, <paramref name="steps"/>-1
    /// = most compact), stopping at the first that fits the bar's available width — the protected
    /// <paramref name="parts"/> — or at the last step (which always applies).
    /// </summary>
    public static int Fit(Border bar, int steps, Action<int> apply, params FrameworkElement[] parts)
    {
        // Only the content box counts: padding and border on both sides are subtracted from the
        // rendered width, so a 400-wide bar with 8 padding and 1 border each side leaves 382.
        double available = bar.ActualWidth - bar.Padding.Left - bar.Padding.Right - bar.BorderThickness.Left - bar.BorderThickness.Right;
        int step = 0;
        while (true)
        {
            apply(step);
            // The last step is accepted without measuring, so steps below 1 never end the loop.
            if (step == steps - 1 || DesiredWidth(parts) <= available)
                break;
            step++;
        }
        return step;
    }

    public static double DesiredWidth(params FrameworkElement[] parts)
    {
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        double sum = 0;
        foreach (var part in parts)
        {
            // Collapsed parts take no space and are skipped, so hiding a part in an earlier step
            // shrinks the sum.
            if (part.Visibility == Visibility.Collapsed) continue;
            // Measure is skipped for elements whose measure is still valid, so the whole subtree
            // is invalidated to pick up changes made by the step.
            Invalidate(part);
            // Infinite size reports each part's natural width, not one clipped to the current
            // layout.
            part.Measure(infinite);
            sum += part.DesiredSize.Width;
        }
        return sum;
    }

    private static void Invalidate(DependencyObject element)
    {
        if (element is UIElement ui)
            ui.InvalidateMeasure();
        int count = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < count; i++)
            Invalidate(VisualTreeHelper.GetChild(element, i));
    }

    public static void Show(bool visible, params UIElement[] elements)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var element in elements)
            element.Visibility = visibility;
    }
}
