// Stand-in for AvalonEdit (not served here): the find bar over the editor. It finds the pattern in
// the document (ignoring case), marks every match and moves between them. Only the members the App
// calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Search;

public sealed class SearchPanel : Border
{
    private readonly TextEditor _editor;
    private readonly TextBox _pattern = new() { Width = 180, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 60 };
    private List<(int Offset, int Length)> _matches = [];
    private Brush _markerBrush = new SolidColorBrush(Color.FromArgb(144, 255, 224, 106));

    private SearchPanel(TextEditor editor)
    {
        _editor = editor;
        Visibility = Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 4, 20, 0);
        Padding = new Thickness(6, 4, 4, 4);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        SetResourceReference(BackgroundProperty, SystemColors.ControlBrushKey);
        SetResourceReference(BorderBrushProperty, SystemColors.ActiveBorderBrushKey);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_pattern);
        row.Children.Add(_status);
        row.Children.Add(Button("↑", "Previous match (Shift+F3)", () => Move(-1)));
        row.Children.Add(Button("↓", "Next match (F3)", () => Move(1)));
        row.Children.Add(Button("✕", "Close (Esc)", Close));
        Child = row;

        _pattern.TextChanged += (_, _) => Find();
        _pattern.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Move(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
    }

    public string SearchPattern
    {
        get => _pattern.Text;
        set => _pattern.Text = value ?? "";
    }

    public Brush MarkerBrush
    {
        get => _markerBrush;
        set
        {
            _markerBrush = value;
            if (IsVisible) _editor.TextArea.MarkerBrush = value;
            _editor.TextArea.Redraw(force: true);
        }
    }

    /// <summary>Adds the panel to <paramref name="editor"/>, opened by Ctrl+F (seeded with a one-line selection); F3 and Shift+F3 move between matches.</summary>
    public static SearchPanel Install(TextEditor editor)
    {
        var panel = new SearchPanel(editor);
        editor.AddOverlay(panel);
        editor.CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (_, e) =>
        {
            string selection = editor.SelectedText;
            if (selection.Length > 0 && !selection.Contains('\n')) panel.SearchPattern = selection;
            panel.Open();
            panel.Reactivate();
            e.Handled = true;
        }));
        editor.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F3 && panel.Visibility == Visibility.Visible)
            {
                panel.Move(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1);
                e.Handled = true;
            }
        };
        return panel;
    }

    public void Open()
    {
        Visibility = Visibility.Visible;
        _editor.TextArea.MarkerBrush = _markerBrush;
        Find();
    }

    public void Close()
    {
        bool wasOpen = Visibility == Visibility.Visible;
        Visibility = Visibility.Collapsed;
        _matches = [];
        _editor.TextArea.Markers = _matches;
        _editor.TextArea.Redraw(force: true);
        if (wasOpen) _editor.TextArea.Box.Focus();
    }

    /// <summary>Puts the keyboard in the pattern box with its text selected.</summary>
    public void Reactivate()
    {
        _pattern.Focus();
        Keyboard.Focus(_pattern);
        _pattern.SelectAll();
    }

    /// <summary>Finds every match and selects the first one at or after the caret.</summary>
    private void Find()
    {
        string text = _editor.Document.Text, pattern = _pattern.Text;
        _matches = [];
        if (pattern.Length > 0 && Visibility == Visibility.Visible)
        {
            // This stub always matches plain text and ignores case. AvalonEdit's panel also offers
            // match case, whole words and regular expressions.
            for (int i = text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(pattern, i + pattern.Length, StringComparison.OrdinalIgnoreCase))
                _matches.Add((i, pattern.Length));
        }
        _editor.TextArea.Markers = _matches;
        _editor.TextArea.Redraw(force: true);
        int caret = _editor.TextArea.SelectionStart;
        int index = _matches.FindIndex(m => m.Offset >= caret);
        Show(index < 0 ? 0 : index);
    }

    private void Move(int step)
    {
        if (_matches.Count == 0) return;
        int caret = _editor.TextArea.SelectionStart;
        int current = _matches.FindIndex(m => m.Offset == caret);
        int index = current >= 0 ? current + step
            : step > 0 ? _matches.FindIndex(m => m.Offset > caret) : _matches.FindLastIndex(m => m.Offset < caret);
        Show(((index < 0 ? (step > 0 ? 0 : _matches.Count - 1) : index) % _matches.Count + _matches.Count) % _matches.Count);
    }

    private void Show(int index)
    {
        if (_matches.Count == 0)
        {
            _status.Text = _pattern.Text.Length == 0 ? "" : "No results";
            return;
        }
        var (offset, length) = _matches[index];
        _editor.TextArea.Select(offset, length);
        _status.Text = $"{index + 1} of {_matches.Count}";
    }

    private static Button Button(string text, string tip, Action click)
    {
        var button = new Button { Content = text, ToolTip = tip, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(2, 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }
}
