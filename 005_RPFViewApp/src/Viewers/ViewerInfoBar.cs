/*
 * A bordered bar, collapsed until used, shows one message at a time with a severity icon and
 * colors, an optional dismiss button and an optional six-second auto-hide. Show sets the text,
 * icon and brushes, then makes the bar visible. The brushes are theme resource keys, so they
 * follow theme switches. Hide stops the timer, collapses the bar and clears the text; the close
 * button, the timer and callers all reach it. When usage statistics are active, an error message
 * is also reported under an area name found by walking up from the bar to the nearest app window
 * or viewer type.
 */
namespace RPFView.App.Viewers;

using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RPFView.App.Services;

/// <summary>Inline severity message for a viewer panel. Created in code.</summary>
public sealed class ViewerInfoBar : Border
{
    private readonly TextBlock _icon;
    private readonly TextBlock _message;
    private readonly Button _close;
    /// <summary>
    /// Created on the first auto-hide Show and reused. Show and Hide both stop it, so a later Show
    /// without autoHide cancels a pending hide.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _hideTimer;

    public ViewerInfoBar()
    {
        Visibility = Visibility.Collapsed;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 6, 4, 6);
        Margin = new Thickness(8, 6, 8, 2);
        SetResourceReference(BorderBrushProperty, "CardStrokeColorDefaultBrush");

        _icon = new TextBlock
        {
            FontSize = 16,
            FontFamily = ViewerUtil.IconFont,
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };

        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _message.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        _close = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = ViewerUtil.IconFont, FontSize = 10 },
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = "Dismiss",
        };
        _close.Click += (_, _) => Hide();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon stays in column 0 by default. The star column lets the message wrap while the
        // icon and close button keep their auto widths.
        Grid.SetColumn(_message, 1);
        Grid.SetColumn(_close, 2);
        grid.Children.Add(_icon);
        grid.Children.Add(_message);
        grid.Children.Add(_close);
        Child = grid;
    }

    /// <summary>The current message text; empty when the bar is hidden.</summary>
    public string Message => Visibility != Visibility.Visible ? "" : _message.Text;

    /// <param name="autoHide">Hide the bar again after a few seconds.</param>
    public void Show(ViewerMessageSeverity severity, string message, bool closable = true, bool autoHide = false)
    {
        // Stopping first means a repeated auto-hide Show restarts the six-second countdown, so an
        // earlier timer cannot hide the new message early.
        _hideTimer?.Stop();
        if (autoHide)
        {
            // Bound to this element's Dispatcher so the tick that calls Hide runs on the UI
            // thread.
            _hideTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(6), System.Windows.Threading.DispatcherPriority.Normal, (_, _) => Hide(), Dispatcher);
            _hideTimer.Start();
        }
        _message.Text = message;
        _close.Visibility = closable ? Visibility.Visible : Visibility.Collapsed;

        // Any severity other than Error, Warning or Success gets the attention icon and brushes.
        var (icon, foreground, background) = severity switch
        {
            ViewerMessageSeverity.Error => ("\uEA39", "SystemFillColorCriticalBrush", "SystemFillColorCriticalBackgroundBrush"),
            ViewerMessageSeverity.Warning => ("\uE7BA", "SystemFillColorCautionBrush", "SystemFillColorCautionBackgroundBrush"),
            ViewerMessageSeverity.Success => ("\uE73E", "SystemFillColorSuccessBrush", "SystemFillColorSuccessBackgroundBrush"),
            _ => ("\uE946", "SystemFillColorAttentionBrush", "SystemFillColorAttentionBackgroundBrush"),
        };
        _icon.Text = icon;
        _icon.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        SetResourceReference(BackgroundProperty, background);
        Visibility = Visibility.Visible;

        if (severity == ViewerMessageSeverity.Error && UsageStatistics.IsActive)
        {
            UsageStatistics.ErrorShown(Area(), null, "inline");
        }
    }

    /// <summary>
    /// Diagnostics area for this bar, derived from the hosting view (visual parents, falling back to logical parents);
    /// "viewer" when the bar is not inside a known view.
    /// </summary>
    internal string Area()
    {
        // Each step takes the visual parent when d is a Visual that has one, otherwise the logical
        // parent. The loop ends when both give null.
        for (DependencyObject? d = this; d != null; d = (d is Visual ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d))
        {
            if (d == this)
            {
                continue;
            }

            var type = d.GetType();
            // Types outside the app's namespaces are skipped; the ordinal prefix test also accepts
            // every sub-namespace.
            if (!(type.Namespace?.StartsWith("RPFView.App", StringComparison.Ordinal) == true))
            {
                continue;
            }

            var name = type.Name;
            if (name.EndsWith("Window", StringComparison.Ordinal))
            {
                // "MainWindow" becomes "Main" and then "main"; a type named exactly "Window" gives
                // an empty area.
                name = name[..^"Window".Length];
            }
            else if (!name.EndsWith("Viewer", StringComparison.Ordinal))
            {
                continue;
            }

            // The first match wins, so the nearest enclosing window or viewer names the area.
            return SnakeCase(name);
        }

        return "viewer";
    }

    private static string SnakeCase(string name)
    {
        var builder = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            // Every capital after the first letter gets its own underscore, so "DDSViewer" gives
            // "d_d_s_viewer".
            if (char.IsUpper(name[i]) && i > 0)
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(name[i]));
        }

        return builder.ToString();
    }

    public void Hide()
    {
        _hideTimer?.Stop();
        Visibility = Visibility.Collapsed;
        _message.Text = "";
    }
}
