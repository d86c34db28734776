// Stand-in for AvalonEdit (not served here): the text view's brushes. Only the members the App calls.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView
{
    /// <summary>Drawn behind the caret's line when the options ask for it.</summary>
    public Brush? CurrentLineBackground { get; set; }
    /// <summary>Kept for callers; the current line is drawn without a border.</summary>
    public Pen? CurrentLineBorder { get; set; }
    /// <summary>Kept for callers; the stand-in makes no links.</summary>
    public Brush? LinkTextForegroundBrush { get; set; }
}
