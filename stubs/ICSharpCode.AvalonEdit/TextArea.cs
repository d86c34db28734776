// Stand-in for AvalonEdit (not served here): the text area, caret, selection and text view. The text
// is shown and edited in a WPF TextBox; folded sections are shown by their title, line numbers, fold
// markers, the current line and search matches are drawn beside and behind it. Only the members the
// App calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : Control
{
    private readonly Grid _root = new();
    private readonly Canvas _margin = new() { ClipToBounds = true };
    private readonly Canvas _behind = new() { ClipToBounds = true, IsHitTestVisible = false };
    private readonly TextDocument _document;
    private bool _readOnly;
    private bool _showLineNumbers;
    private bool _updatingBox;
    private object? _drawnFor;
    // The folded sections shown by their title, outermost only, in document order.
    private readonly List<(int DocStart, int DocEnd, int DispStart, int TitleLength)> _shown = [];

    internal TextArea(TextDocument document)
    {
        OverridesDefaultStyle = true;
        _document = document;
        Caret = new Caret(this);
        Selection = new Selection(this);
        Box = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            IsInactiveSelectionHighlightEnabled = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // The theme's TextBox style sets its own font and colour; the editor's are meant.
        foreach (var property in new[] { FontSizeProperty, FontFamilyProperty, ForegroundProperty })
            Box.SetBinding(property, new System.Windows.Data.Binding(property.Name) { Source = this });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_behind, 1);
        Grid.SetColumn(Box, 1);
        _root.Children.Add(_margin);
        _root.Children.Add(_behind);
        _root.Children.Add(Box);
        AddVisualChild(_root);

        _document.Changed += fromView =>
        {
            if (fromView) return;
            // In this stub, a text change made outside the box drops every folding. AvalonEdit
            // keeps its foldings as text segments that move with edits.
            FoldingManager?.DropAll();
            RefreshDisplay();
        };
        _document.UndoStack.SizeLimitChanged += () =>
        {
            Box.IsUndoEnabled = _document.UndoStack.SizeLimit > 0;
            if (Box.IsUndoEnabled) Box.UndoLimit = _document.UndoStack.SizeLimit;
        };
        Box.TextChanged += (_, _) =>
        {
            // Typing reaches the document only while nothing is folded (the box is read-only then).
            if (!_updatingBox && _shown.Count == 0) _document.SetText(Box.Text, fromView: true);
        };
        Box.SelectionChanged += (_, _) =>
        {
            Caret.RaisePositionChanged();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            Redraw();
        };
        Box.LayoutUpdated += (_, _) => Redraw();
    }

    public Caret Caret { get; }
    public Selection Selection { get; }
    public TextView TextView { get; } = new();
    public event EventHandler? SelectionChanged;

    public Brush SelectionBrush { get => Box.SelectionBrush; set => Box.SelectionBrush = value; }
    /// <summary>Kept for callers; the box draws its selection without a border.</summary>
    public Pen? SelectionBorder { get; set; }
    /// <summary>Kept for callers; the box keeps the text colour under the selection.</summary>
    public Brush? SelectionForeground { get; set; }
    /// <summary>Kept for callers; the box draws square selections.</summary>
    public double SelectionCornerRadius { get; set; }

    internal TextBox Box { get; }
    internal TextDocument Document => _document;
    internal FoldingManager? FoldingManager { get; set; }
    internal IReadOnlyList<(int Offset, int Length)> Markers { get; set; } = [];
    internal Brush? MarkerBrush { get; set; }

    internal bool ReadOnly
    {
        get => _readOnly;
        set { _readOnly = value; Box.IsReadOnly = value || _shown.Count > 0; }
    }

    internal bool ShowLineNumbers
    {
        get => _showLineNumbers;
        set { _showLineNumbers = value; Redraw(force: true); }
    }

    internal int SelectionStart => DisplayToDoc(Box.SelectionStart);
    internal int SelectionEnd => DisplayToDoc(Box.SelectionStart + Box.SelectionLength);

    /// <summary>Selects a document range, unfolding what hides it, and brings it into view.</summary>
    internal void Select(int offset, int length)
    {
        if (FoldingManager?.UnfoldAround(offset, offset + length) == true) RefreshDisplay();
        int start = DocToDisplay(offset);
        Box.Select(start, DocToDisplay(offset + length) - start);
        Box.ScrollToLine(Box.GetLineIndexFromCharacterIndex(start));
    }

    /// <summary>Rebuilds the box's text from the document and the folded sections.</summary>
    internal void RefreshDisplay()
    {
        int caret = DisplayToDoc(Box.CaretIndex);
        string text = _document.Text;
        _shown.Clear();
        var display = new System.Text.StringBuilder();
        int copied = 0, shift = 0;
        foreach (FoldingSection section in FoldingManager?.AllFoldings ?? [])
        {
            if (!section.IsFolded || section.StartOffset < copied || section.EndOffset > text.Length) continue;
            display.Append(text, copied, section.StartOffset - copied);
            _shown.Add((section.StartOffset, section.EndOffset, section.StartOffset - shift, section.Title.Length));
            display.Append(section.Title);
            shift += section.EndOffset - section.StartOffset - section.Title.Length;
            copied = section.EndOffset;
        }
        display.Append(text, copied, text.Length - copied);
        // A long document is costly to hand to the box, so an unchanged text is not handed again.
        string shown = _shown.Count == 0 ? text : display.ToString();
        if (!string.Equals(Box.Text, shown, StringComparison.Ordinal))
        {
            _updatingBox = true;
            Box.Text = shown;
            _updatingBox = false;
        }
        // While any section is folded, the box is read-only and nothing can be typed. AvalonEdit
        // lets the document be edited while sections are folded.
        Box.IsReadOnly = _readOnly || _shown.Count > 0;
        Box.CaretIndex = DocToDisplay(Math.Min(caret, text.Length));
        Redraw(force: true);
    }

    internal int DisplayToDoc(int display)
    {
        int shift = 0;
        foreach (var (docStart, docEnd, dispStart, titleLength) in _shown)
        {
            if (display <= dispStart) break;
            if (display < dispStart + titleLength) return docStart;
            shift += docEnd - docStart - titleLength;
        }
        return display + shift;
    }

    internal int DocToDisplay(int offset)
    {
        int shift = 0;
        foreach (var (docStart, docEnd, dispStart, titleLength) in _shown)
        {
            if (offset <= docStart) break;
            if (offset < docEnd) return dispStart;
            shift += docEnd - docStart - titleLength;
        }
        return offset - shift;
    }

    /// <summary>Draws line numbers and fold markers beside the visible lines, and the current line and search marks behind them.</summary>
    internal void Redraw(bool force = false)
    {
        int first = Box.GetFirstVisibleLineIndex(), last = Box.GetLastVisibleLineIndex();
        var key = (first, last, Box.HorizontalOffset, Box.ActualWidth, Box.ActualHeight, Box.FontSize, Box.SelectionStart, Box.Text.Length, Markers.Count, _showLineNumbers);
        if (!force && Equals(_drawnFor, key)) return;
        _drawnFor = key;
        _margin.Children.Clear();
        _behind.Children.Clear();
        if (first < 0 || last < first) return;

        var muted = Foreground?.Clone() ?? Brushes.Gray.Clone();
        muted.Opacity = 0.6;
        var starts = FoldingManager?.FoldStartsByLine(_document) ?? new Dictionary<int, FoldingSection>();
        double numberWidth = _showLineNumbers ? (Math.Max(2, _document.LineCount.ToString().Length) * 0.62 * Box.FontSize) + 8 : 0;
        double foldWidth = starts.Count > 0 ? 16 : 0;
        _margin.Width = numberWidth + foldWidth;
        string text = Box.Text;
        for (int line = first; line <= last; line++)
        {
            int index = Box.GetCharacterIndexFromLineIndex(line);
            if (index < 0) continue;
            Rect rect = Box.GetRectFromCharacterIndex(index);
            // Wrapped continuations carry no number.
            if (rect.IsEmpty || (index > 0 && text[index - 1] != '\n')) continue;
            int number = _document.GetLineNumber(DisplayToDoc(index));
            if (_showLineNumbers)
            {
                var label = new TextBlock { Text = number.ToString(), Foreground = muted, Width = numberWidth - 8, TextAlignment = TextAlignment.Right };
                Canvas.SetTop(label, rect.Top);
                _margin.Children.Add(label);
            }
            if (starts.TryGetValue(number, out FoldingSection? section))
                _margin.Children.Add(FoldMarker(section, numberWidth + 2, rect.Top + (rect.Height - 11) / 2));
        }

        if (TextView.CurrentLineBackground is { } lineBrush && Options?.HighlightCurrentLine == true)
        {
            Rect caret = Box.GetRectFromCharacterIndex(Box.CaretIndex);
            if (!caret.IsEmpty) Place(new Rect(0, caret.Top, Box.ActualWidth, caret.Height), lineBrush);
        }
        if (MarkerBrush is { } marker && Markers.Count > 0)
        {
            int from = DisplayToDoc(Box.GetCharacterIndexFromLineIndex(first));
            int lastIndex = Box.GetCharacterIndexFromLineIndex(last);
            int to = DisplayToDoc(lastIndex + Math.Max(0, Box.GetLineLength(last)));
            foreach (var (offset, length) in Markers)
            {
                if (offset + length < from) continue;
                if (offset > to) break;
                int start = DocToDisplay(offset), end = DocToDisplay(offset + length);
                Rect a = Box.GetRectFromCharacterIndex(start), b = Box.GetRectFromCharacterIndex(end);
                if (a.IsEmpty || b.IsEmpty) continue;
                double right = Math.Abs(b.Top - a.Top) < 1 ? b.Left : Box.ActualWidth;
                Place(new Rect(a.Left, a.Top, Math.Max(2, right - a.Left), a.Height), marker);
            }
        }
    }

    private TextEditorOptions? Options
    {
        get
        {
            for (DependencyObject? d = this; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is TextEditor editor) return editor.Options;
            return null;
        }
    }

    private void Place(Rect rect, Brush brush)
    {
        var box = new Border { Width = rect.Width, Height = rect.Height, Background = brush };
        Canvas.SetLeft(box, rect.Left);
        Canvas.SetTop(box, rect.Top);
        _behind.Children.Add(box);
    }

    private Border FoldMarker(FoldingSection section, double left, double top)
    {
        var marker = new Border
        {
            Width = 11,
            Height = 11,
            BorderThickness = new Thickness(1),
            BorderBrush = FoldingMargin.GetFoldingMarkerBrush(this) ?? Brushes.Gray,
            Background = FoldingMargin.GetFoldingMarkerBackgroundBrush(this) ?? Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = section.IsFolded ? section.Title : null,
            Child = new TextBlock
            {
                Text = section.IsFolded ? "+" : "−",
                FontSize = 10,
                LineHeight = 9,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = FoldingMargin.GetFoldingMarkerBrush(this) ?? Brushes.Gray,
            },
        };
        marker.MouseEnter += (_, _) =>
        {
            marker.BorderBrush = FoldingMargin.GetSelectedFoldingMarkerBrush(this) ?? marker.BorderBrush;
            marker.Background = FoldingMargin.GetSelectedFoldingMarkerBackgroundBrush(this) ?? marker.Background;
        };
        marker.MouseLeftButtonDown += (_, e) =>
        {
            section.IsFolded = !section.IsFolded;
            RefreshDisplay();
            e.Handled = true;
        };
        Canvas.SetLeft(marker, left);
        Canvas.SetTop(marker, top);
        return marker;
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;

    protected override Size MeasureOverride(Size constraint)
    {
        _root.Measure(constraint);
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}

public sealed class Caret
{
    private readonly TextArea _area;

    internal Caret(TextArea area) => _area = area;

    public event EventHandler? PositionChanged;

    /// <summary>The caret's place in the document.</summary>
    public int Offset
    {
        get => _area.DisplayToDoc(_area.Box.CaretIndex);
        set => _area.Box.CaretIndex = _area.DocToDisplay(Math.Clamp(value, 0, _area.Document.TextLength));
    }

    public int Line => _area.Document.GetLineNumber(Offset);
    public int Column => Offset - _area.Document.GetLineStart(Line) + 1;
    public Brush CaretBrush { get => _area.Box.CaretBrush; set => _area.Box.CaretBrush = value; }

    internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class Selection
{
    private readonly TextArea _area;

    internal Selection(TextArea area) => _area = area;

    public bool IsEmpty => _area.Box.SelectionLength == 0;
}
