// Stand-in for AvalonEdit (not served here): folding of XML elements. The strategy finds the
// elements and comments of the text that span lines; the manager keeps them and the text area shows
// a folded one by its title. Only the members the App calls.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

public sealed class FoldingSection
{
    internal FoldingSection(int start, int end, string title)
    {
        StartOffset = start;
        EndOffset = end;
        Title = title;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
    public string Title { get; }
    public bool IsFolded { get; set; }
}

public sealed class NewFolding(int start, int end)
{
    public int StartOffset { get; } = start;
    public int EndOffset { get; } = end;
    public string Name { get; set; } = "…";
}

public sealed class FoldingManager
{
    private readonly TextArea _area;
    private List<FoldingSection> _foldings = [];

    private FoldingManager(TextArea area) => _area = area;

    public IEnumerable<FoldingSection> AllFoldings => _foldings;

    /// <summary>
    /// In this stub, Install only links the manager to the text area, which then draws the markers
    /// itself. AvalonEdit's Install also adds a folding margin and an element generator that hide
    /// the folded text.
    /// </summary>
    public static FoldingManager Install(TextArea textArea)
    {
        var manager = new FoldingManager(textArea);
        textArea.FoldingManager = manager;
        return manager;
    }

    public void Clear()
    {
        DropAll();
        _area.RefreshDisplay();
    }

    /// <summary>Replaces the sections; one with the same range as before keeps its folded state.</summary>
    public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
    {
        // This stub ignores firstErrorOffset. In AvalonEdit, existing foldings that start after
        // that offset are kept even when newFoldings leaves them out.
        var folded = _foldings.Where(f => f.IsFolded).Select(f => (f.StartOffset, f.EndOffset)).ToHashSet();
        _foldings = newFoldings.OrderBy(f => f.StartOffset)
            .Select(f => new FoldingSection(f.StartOffset, f.EndOffset, f.Name) { IsFolded = folded.Contains((f.StartOffset, f.EndOffset)) })
            .ToList();
        _area.RefreshDisplay();
    }

    internal void DropAll() => _foldings = [];

    /// <summary>Unfolds the sections that hide any of [start, end); true when one was folded.</summary>
    internal bool UnfoldAround(int start, int end)
    {
        bool changed = false;
        foreach (var f in _foldings.Where(f => f.IsFolded && f.StartOffset < end && f.EndOffset > start))
        {
            f.IsFolded = false;
            changed = true;
        }
        return changed;
    }

    /// <summary>The outermost section starting on each line.</summary>
    internal Dictionary<int, FoldingSection> FoldStartsByLine(TextDocument document)
    {
        var starts = new Dictionary<int, FoldingSection>();
        foreach (var f in _foldings)
            starts.TryAdd(document.GetLineNumber(f.StartOffset), f);
        return starts;
    }
}

/// <summary>Folds the XML elements, comments and CDATA sections that span more than one line.</summary>
public sealed class XmlFoldingStrategy
{
    public bool ShowAttributesWhenFolded { get; set; }

    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var foldings = CreateNewFoldings(document.Text, out int firstErrorOffset);
        manager.UpdateFoldings(foldings, firstErrorOffset);
    }

    private List<NewFolding> CreateNewFoldings(string text, out int firstErrorOffset)
    {
        var foldings = new List<NewFolding>();
        var open = new Stack<(int Start, string Name, string Title)>();
        firstErrorOffset = -1;
        void Add(int start, int end, string title)
        {
            if (text.IndexOf('\n', start, end - start) >= 0)
                foldings.Add(new NewFolding(start, end) { Name = title });
        }

        int i = 0;
        while ((i = text.IndexOf('<', i)) >= 0)
        {
            if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0 || string.CompareOrdinal(text, i, "<![CDATA[", 0, 9) == 0)
            {
                bool comment = text[i + 1] == '!' && text[i + 2] == '-';
                int close = text.IndexOf(comment ? "-->" : "]]>", i + 4, StringComparison.Ordinal);
                if (close < 0) { firstErrorOffset = i; break; }
                Add(i, close + 3, comment ? "<!--…-->" : "<![CDATA[…]]>");
                i = close + 3;
                continue;
            }

            int end = TagEnd(text, i);
            if (end < 0) { firstErrorOffset = i; break; }
            if (i + 1 < text.Length && text[i + 1] is '?' or '!')
            {
                i = end + 1;
                continue;
            }

            // Here a closing tag with no open match is only noted in firstErrorOffset, and the
            // scan goes on. AvalonEdit's strategy reads the text with an XmlReader and stops
            // folding at the first XML error.
            if (text[i + 1] == '/')
            {
                string name = text.Substring(i + 2, end - i - 2).Trim();
                // Elements left open inside are dropped, so one slip does not end every fold.
                if (open.Any(o => o.Name == name))
                {
                    (int start, string openName, string title) = open.Pop();
                    while (openName != name) (start, openName, title) = open.Pop();
                    Add(start, end + 1, title);
                }
                else if (firstErrorOffset < 0) firstErrorOffset = i;
            }
            else if (text[end - 1] != '/')
            {
                int nameEnd = i + 1;
                while (nameEnd < end && !char.IsWhiteSpace(text[nameEnd]) && text[nameEnd] != '/') nameEnd++;
                string name = text.Substring(i + 1, nameEnd - i - 1);
                string title = ShowAttributesWhenFolded
                    ? "<" + string.Join(" ", text.Substring(i + 1, end - i - 1).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) + ">"
                    : "<" + name + ">";
                open.Push((i, name, title));
            }
            i = end + 1;
        }

        if (open.Count > 0 && firstErrorOffset < 0) firstErrorOffset = text.Length;
        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return foldings;
    }

    /// <summary>The '>' closing the tag at <paramref name="start"/>, skipping quoted attribute values; -1 when none.</summary>
    private static int TagEnd(string text, int start)
    {
        char quote = '\0';
        for (int i = start + 1; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (c is '"' or '\'') quote = c;
            else if (c == '>') return i;
        }
        return -1;
    }
}

/// <summary>The brushes of the fold markers, set on the editor and inherited by its text area.</summary>
public static class FoldingMargin
{
    public static readonly DependencyProperty FoldingMarkerBrushProperty = Register("FoldingMarkerBrush");
    public static readonly DependencyProperty FoldingMarkerBackgroundBrushProperty = Register("FoldingMarkerBackgroundBrush");
    public static readonly DependencyProperty SelectedFoldingMarkerBrushProperty = Register("SelectedFoldingMarkerBrush");
    public static readonly DependencyProperty SelectedFoldingMarkerBackgroundBrushProperty = Register("SelectedFoldingMarkerBackgroundBrush");

    /// <summary>
    /// In this stub every brush defaults to null, so the text area falls back to its own gray and
    /// transparent brushes. AvalonEdit registers these properties with default brushes.
    /// </summary>
    private static DependencyProperty Register(string name) => DependencyProperty.RegisterAttached(name, typeof(Brush), typeof(FoldingMargin),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetFoldingMarkerBrush(DependencyObject element, Brush value) => element.SetValue(FoldingMarkerBrushProperty, value);
    public static void SetFoldingMarkerBackgroundBrush(DependencyObject element, Brush value) => element.SetValue(FoldingMarkerBackgroundBrushProperty, value);
    public static void SetSelectedFoldingMarkerBrush(DependencyObject element, Brush value) => element.SetValue(SelectedFoldingMarkerBrushProperty, value);
    public static void SetSelectedFoldingMarkerBackgroundBrush(DependencyObject element, Brush value) => element.SetValue(SelectedFoldingMarkerBackgroundBrushProperty, value);
    internal static Brush? GetFoldingMarkerBrush(DependencyObject element) => (Brush?)element.GetValue(FoldingMarkerBrushProperty);
    internal static Brush? GetFoldingMarkerBackgroundBrush(DependencyObject element) => (Brush?)element.GetValue(FoldingMarkerBackgroundBrushProperty);
    internal static Brush? GetSelectedFoldingMarkerBrush(DependencyObject element) => (Brush?)element.GetValue(SelectedFoldingMarkerBrushProperty);
    internal static Brush? GetSelectedFoldingMarkerBackgroundBrush(DependencyObject element) => (Brush?)element.GetValue(SelectedFoldingMarkerBackgroundBrushProperty);
}
