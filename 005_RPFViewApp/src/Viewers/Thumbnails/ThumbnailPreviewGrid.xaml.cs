using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// The preview of a thumbnail run: every image as it will be saved, in a scrolling grid that
/// makes only the rows in view and draws their tiles a few at a time.
/// </summary>
internal partial class ThumbnailPreviewGrid : UserControl, IThemeAwareViewer
{
    /// <summary>The picture's side in device-independent units, and a tile's width with its gap.</summary>
    private const int ImageSize = 136, TileWidth = 144;

    /// <summary>How many tiles draw at once.</summary>
    private const int Drawing = 4;

    private readonly SemaphoreSlim _gate = new(Drawing);
    private IReadOnlyList<ThumbnailPreviewTile> _tiles = [];
    private CancellationTokenSource _drawCts = new();
    private int _columns;
    private bool _opaque;

    public ThumbnailPreviewGrid()
    {
        InitializeComponent();
        UpdateTileBrush();
        SetResourceReference(ViewerTheme.ThemeProbeProperty, ViewerTheme.ProbeKey);
    }

    /// <summary>The tiles shown now.</summary>
    public IReadOnlyList<ThumbnailPreviewTile> Tiles => _tiles;

    /// <summary>
    /// Shows a new set of tiles. A tile whose identity was drawn before keeps that picture, so a
    /// changed option redraws only what it changes. <paramref name="stable"/> is for images
    /// without transparency (JPEG): their tiles sit on white, as the files will, not on a checker.
    /// </summary>
    public void Show(IReadOnlyList<ThumbnailPreviewTile> tiles, string summary, string emptyText,
        bool jumpToStart, bool stable)
    {
        var drawn = new Dictionary<string, ThumbnailPreviewTile>(StringComparer.Ordinal);
        foreach (var tile in _tiles)
            if (tile.IsDrawn) drawn.TryAdd(tile.Identity, tile);
        foreach (var tile in tiles)
            if (drawn.TryGetValue(tile.Identity, out var before)) tile.TakeOver(before);

        // Drawings of the old tiles stop; the new tiles start theirs as they come into view.
        Stop();
        _tiles = tiles;

        SummaryText.Text = summary;
        EmptyText.Text = emptyText;
        EmptyText.Visibility = tiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_opaque != stable)
        {
            _opaque = stable;
            UpdateTileBrush();
        }

        _columns = Columns();
        RowList.ItemsSource = Rows(tiles, _columns);
        if (jumpToStart && RowList.Template.FindName("Scroller", RowList) is ScrollViewer scroller)
            scroller.ScrollToTop();
    }

    /// <summary>Cancels every drawing still running.</summary>
    public void Stop()
    {
        _drawCts.Cancel();
        _drawCts.Dispose();
        _drawCts = new CancellationTokenSource();
    }

    void IThemeAwareViewer.OnThemeChanged() => UpdateTileBrush();

    private void UpdateTileBrush() =>
        Resources["PreviewTileBrush"] = _opaque
            ? Brushes.White
            : ViewerTheme.CreateCheckerBrush(ViewerTheme.IsDark(this), 6);

    private void OnTileLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ThumbnailPreviewTile tile } element) return;
        // Drawn in device pixels, so the picture is sharp at any display scale.
        var size = (int)Math.Round(ImageSize * VisualTreeHelper.GetDpi(element).DpiScaleX);
        ViewerUtil.Forget(tile.DrawAsync(size, _gate, _drawCts.Token), _ => { });
    }

    private void OnTileUnloaded(object sender, RoutedEventArgs e)
    {
        // A tile scrolled out of view before it was drawn gives its turn to those in view.
        if (sender is FrameworkElement { DataContext: ThumbnailPreviewTile tile })
            tile.CancelDraw();
    }

    private void OnListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;
        var columns = Columns();
        if (columns == _columns) return;
        _columns = columns;
        RowList.ItemsSource = Rows(_tiles, columns);
    }

    /// <summary>How many tiles fit across, leaving room for the scroll bar; at least one.</summary>
    private int Columns() =>
        Math.Max(1, (int)((RowList.ActualWidth - SystemParameters.VerticalScrollBarWidth) / TileWidth));

    private static List<ThumbnailPreviewTile[]> Rows(IReadOnlyList<ThumbnailPreviewTile> tiles, int columns)
    {
        var rows = new List<ThumbnailPreviewTile[]>((tiles.Count + columns - 1) / columns);
        for (var i = 0; i < tiles.Count; i += columns)
        {
            var row = new ThumbnailPreviewTile[Math.Min(columns, tiles.Count - i)];
            for (var j = 0; j < row.Length; j++) row[j] = tiles[i + j];
            rows.Add(row);
        }
        return rows;
    }
}
