// Stand-in for AvalonEdit (not served here): the text editor control the App's TextViewer uses, over
// a WPF TextBox. It shows and edits the document, wraps words, numbers lines, folds and finds; it draws
// no syntax colours. Only the members the App calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

/// <summary>The editor: a text area over one document, with overlays (the search panel) on top.</summary>
public class TextEditor : Control
{
    private readonly Grid _root = new();

    public TextEditor()
    {
        OverridesDefaultStyle = true;
        TextArea = new TextArea(Document);
        _root.Children.Add(TextArea);
        AddVisualChild(_root);
    }

    public TextDocument Document { get; } = new();
    public TextEditorOptions Options { get; } = new();
    public TextArea TextArea { get; }

    /// <summary>Kept for the document's colouring; the stand-in draws the text in one colour.</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public bool IsReadOnly { get => TextArea.ReadOnly; set => TextArea.ReadOnly = value; }
    public bool ShowLineNumbers { get => TextArea.ShowLineNumbers; set => TextArea.ShowLineNumbers = value; }
    public bool WordWrap { get => TextArea.Box.TextWrapping == TextWrapping.Wrap; set => TextArea.Box.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap; }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get => TextArea.Box.HorizontalScrollBarVisibility; set => TextArea.Box.HorizontalScrollBarVisibility = value; }
    public ScrollBarVisibility VerticalScrollBarVisibility { get => TextArea.Box.VerticalScrollBarVisibility; set => TextArea.Box.VerticalScrollBarVisibility = value; }

    public int SelectionLength => TextArea.SelectionEnd - TextArea.SelectionStart;
    public string SelectedText => Document.Text.Substring(TextArea.SelectionStart, SelectionLength);

    public void ScrollToHome() => TextArea.Box.ScrollToHome();

    internal void AddOverlay(UIElement element) => _root.Children.Add(element);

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

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == BackgroundProperty)
            _root.Background = Background;
        else if (e.Property == ContextMenuProperty)
            TextArea.Box.ContextMenu = ContextMenu; // the box would otherwise show its own menu
        else if (e.Property == ForegroundProperty || e.Property == FontSizeProperty || e.Property == FontFamilyProperty)
            TextArea.Redraw(force: true);
    }
}

public class TextEditorOptions
{
    /// <summary>Kept for callers; the stand-in makes no links.</summary>
    public bool EnableHyperlinks { get; set; } = true;
    /// <summary>Kept for callers; the stand-in makes no links.</summary>
    public bool EnableEmailHyperlinks { get; set; } = true;
    public bool HighlightCurrentLine { get; set; }
    /// <summary>Kept for callers; the box scrolls to the last line only.</summary>
    public bool AllowScrollBelowDocument { get; set; }
}
