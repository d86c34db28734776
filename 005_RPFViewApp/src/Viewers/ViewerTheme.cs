namespace RPFView.App.Viewers;

using System.Windows;
using System.Windows.Media;

/// <summary>Theme spine for the viewer area: viewer resource keys resolve from the host's Fluent theme, with a fallback palette over SystemColors.</summary>
internal static class ViewerTheme
{
    /// <summary>
    /// Bound to ProbeKey by resource reference, so the changed callback fires whenever that key
    /// resolves to a new value, such as on a theme switch.
    /// </summary>
    public static readonly DependencyProperty ThemeProbeProperty = DependencyProperty.RegisterAttached(
        "ThemeProbe",
        typeof(object),
        typeof(ViewerTheme),
        new PropertyMetadata(null, OnThemeProbeChanged));

    /// <summary>A host-Fluent theme key.</summary>
    public const string ProbeKey = "TextFillColorPrimaryBrush";
    /// <summary>
    /// The presence of this key marks the fallback dictionary among the merged dictionaries; its
    /// value is never read.
    /// </summary>
    private const string FallbackMarkerKey = "RPFView.Viewers.FallbackBrushes";

    /// <summary>Attach to a viewer root: viewer keys resolve from a host that supplies the theme, else from a SystemColors fallback; IThemeAwareViewer viewers get OnThemeChanged on theme switches.</summary>
    public static void Attach(FrameworkElement viewer)
    {
        // Run now so keys resolve at once, and again on Loaded because the parent, and with it the
        // host theme, may only be known then.
        EnsureBrushes(viewer);
        viewer.SetResourceReference(ThemeProbeProperty, ProbeKey);
        viewer.Loaded += (_, _) => EnsureBrushes(viewer);
    }

    private static void OnThemeProbeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IThemeAwareViewer viewer)
        {
            try
            {
                // Exceptions from a viewer's handler are swallowed so one viewer cannot break the
                // theme change.
                viewer.OnThemeChanged();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Ensure the viewer can resolve its theme keys: re-evaluate which source wins now that the host's theme is visible, and swap the fallback dictionary in or out accordingly (so switching Light/Dark/System keeps working when there is no host theme).</summary>
    public static void EnsureBrushes(FrameworkElement viewer)
    {
        // An existing fallback is removed and re-added rather than rebuilt, so at most one is ever
        // merged.
        var existing = viewer.Resources.MergedDictionaries.FirstOrDefault(d => d.Contains(FallbackMarkerKey));
        if (existing != null)
        {
            viewer.Resources.MergedDictionaries.Remove(existing);
        }

        if (!HostProvides(viewer))
        {
            viewer.Resources.MergedDictionaries.Add(existing ?? CreateFallback());
        }
    }

    private static bool HostProvides(FrameworkElement viewer)
    {
        // Without a logical parent, a loaded viewer is judged by its visual parent.
        var parent = viewer.Parent ?? (viewer.IsLoaded ? VisualTreeHelper.GetParent(viewer) : null);
        // The lookup starts at the parent because the viewer's own merged fallback would always
        // satisfy it.
        if (parent is FrameworkElement element && element.TryFindResource(ProbeKey) != null)
        {
            return true;
        }

        if (parent is FrameworkContentElement content && content.TryFindResource(ProbeKey) != null)
        {
            return true;
        }

        // Application resources are the last resort. With no Application, the result is false and
        // the fallback is used.
        return Application.Current?.TryFindResource(ProbeKey) != null;
    }

    /// <summary>True when the host theme is dark, judged by the resolved theme brush (falls back to the window color).</summary>
    public static bool IsDark(FrameworkElement element)
    {
        // The probe is the primary text brush. Light text means a dark theme, hence > 0.5, whereas
        // the window colour is a background and the test flips.
        if (element.TryFindResource(ProbeKey) is SolidColorBrush brush)
        {
            return Luminance(brush.Color) > 0.5;
        }

        return Luminance(SystemColors.WindowColor) < 0.5;
    }

    /// <summary>
    /// Weighted sum of the 0–255 channels scaled to 0..1: white is 1.0, pure green (0,255,0) is
    /// 0.7152.
    /// </summary>
    public static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    /// <summary>Frozen transparency checker (2x2 cells of <paramref name="cell"/> DIPs) for the image canvas.</summary>
    public static DrawingBrush CreateCheckerBrush(bool dark, double cell = 8)
    {
        var light = dark ? Color.FromRgb(0x3a, 0x3a, 0x3a) : Color.FromRgb(0xff, 0xff, 0xff);
        var mid = dark ? Color.FromRgb(0x2a, 0x2a, 0x2a) : Color.FromRgb(0xd6, 0xd6, 0xd6);

        var group = new DrawingGroup();
        // The tile is drawn in a 2x2 unit box and Stretch.Fill scales it to the viewport. With
        // cell = 8 the tile is 16x16 DIPs with 8 DIP squares.
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(light), null, new RectangleGeometry(new Rect(0, 0, 2, 2))));
        var dots = new GeometryGroup();
        dots.Children.Add(new RectangleGeometry(new Rect(0, 0, 1, 1)));
        dots.Children.Add(new RectangleGeometry(new Rect(1, 1, 1, 1)));
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(mid), null, dots));

        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, cell * 2, cell * 2),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
        };
        RenderOptions.SetCachingHint(brush, CachingHint.Cache);
        // A frozen brush can be shared and used from other threads.
        brush.Freeze();
        return brush;
    }

    private static ResourceDictionary CreateFallback()
    {
        static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

        // SystemColors are read once here, so the dictionary holds a snapshot of them.
        var window = SystemColors.WindowColor;
        var text = SystemColors.WindowTextColor;
        void Add(ResourceDictionary dictionary, string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            dictionary[key] = brush;
        }

        var dictionary = new ResourceDictionary { [FallbackMarkerKey] = true };
        var control = SystemColors.ControlColor;
        var disabled = SystemColors.GrayTextColor;
        var accent = SystemColors.HighlightColor;

        Add(dictionary, "TextFillColorPrimaryBrush", text);
        // Alpha 160 of 255 gives about 63% opacity for secondary text.
        Add(dictionary, "TextFillColorSecondaryBrush", WithAlpha(text, 160));
        Add(dictionary, "TextFillColorTertiaryBrush", disabled);
        Add(dictionary, "TextFillColorDisabledBrush", disabled);
        Add(dictionary, "TextOnAccentFillColorPrimaryBrush", SystemColors.HighlightTextColor);
        Add(dictionary, "TextOnAccentFillColorSelectedTextBrush", SystemColors.HighlightTextColor);
        Add(dictionary, "AccentTextFillColorPrimaryBrush", accent);
        Add(dictionary, "AccentFillColorDefaultBrush", accent);
        Add(dictionary, "AccentFillColorSelectedTextBackgroundBrush", accent);
        Add(dictionary, "SolidBackgroundFillColorBaseBrush", window);
        Add(dictionary, "SolidBackgroundFillColorSecondaryBrush", control);
        Add(dictionary, "SolidBackgroundFillColorTertiaryBrush", window);
        Add(dictionary, "SolidBackgroundFillColorQuarternaryBrush", window);
        Add(dictionary, "LayerFillColorDefaultBrush", control);
        Add(dictionary, "CardBackgroundFillColorDefaultBrush", window);
        Add(dictionary, "CardStrokeColorDefaultBrush", SystemColors.ActiveBorderColor);
        Add(dictionary, "ControlFillColorDefaultBrush", window);
        Add(dictionary, "ControlStrokeColorDefaultBrush", SystemColors.ActiveBorderColor);
        Add(dictionary, "DividerStrokeColorDefaultBrush", SystemColors.ControlDarkColor);
        Add(dictionary, "SubtleFillColorSecondaryBrush", WithAlpha(text, 16));
        // Status colours are fixed values, not taken from SystemColors.
        Add(dictionary, "SystemFillColorCriticalBrush", Color.FromRgb(0xc4, 0x2b, 0x1c));
        Add(dictionary, "SystemFillColorCriticalBackgroundBrush", Color.FromRgb(0xfd, 0xe7, 0xe9));
        Add(dictionary, "SystemFillColorCautionBrush", Color.FromRgb(0x9d, 0x5d, 0x00));
        Add(dictionary, "SystemFillColorCautionBackgroundBrush", Color.FromRgb(0xff, 0xf4, 0xce));
        Add(dictionary, "SystemFillColorSuccessBrush", Color.FromRgb(0x0f, 0x7b, 0x0f));
        Add(dictionary, "SystemFillColorSuccessBackgroundBrush", Color.FromRgb(0xdf, 0xf6, 0xdd));
        Add(dictionary, "SystemFillColorAttentionBrush", accent);
        Add(dictionary, "SystemFillColorAttentionBackgroundBrush", control);

        return dictionary;
    }
}
