// Stand-in for AvalonEdit (not served here): the document model. Only the members the App calls.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>The text being edited, with its line starts.</summary>
public sealed class TextDocument
{
    private string _text = "";
    private List<int>? _lineStarts;

    public string Text
    {
        get => _text;
        set => SetText(value ?? "", fromView: false);
    }

    public int TextLength => _text.Length;
    public int LineCount => LineStarts.Count;
    public UndoStack UndoStack { get; } = new();

    /// <summary>Raised after the text changes; the flag tells whether the editor's own box made the change.</summary>
    internal event Action<bool>? Changed;

    internal void SetText(string text, bool fromView)
    {
        _text = text;
        _lineStarts = null;
        Changed?.Invoke(fromView);
    }

    /// <summary>The 1-based line holding <paramref name="offset"/>.</summary>
    internal int GetLineNumber(int offset)
    {
        int index = LineStarts.BinarySearch(Math.Clamp(offset, 0, _text.Length));
        return index >= 0 ? index + 1 : ~index;
    }

    internal int GetLineStart(int line) => LineStarts[Math.Clamp(line - 1, 0, LineStarts.Count - 1)];

    private List<int> LineStarts
    {
        get
        {
            if (_lineStarts is null)
            {
                _lineStarts = [0];
                for (int i = _text.IndexOf('\n'); i >= 0; i = _text.IndexOf('\n', i + 1))
                    _lineStarts.Add(i + 1);
            }
            return _lineStarts;
        }
    }
}

public sealed class UndoStack
{
    private int _sizeLimit = int.MaxValue;

    /// <summary>How many edits can be undone; 0 keeps no history.</summary>
    public int SizeLimit
    {
        get => _sizeLimit;
        set { _sizeLimit = value; SizeLimitChanged?.Invoke(); }
    }

    internal event Action? SizeLimitChanged;
}
