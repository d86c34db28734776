/*
 * Shows binary data as a hex dump list whose lines are formatted only when the list asks for them.
 * ShowData keeps the bytes and gives the list a HexLines wrapper, whose indexer calls FormatLine
 * for one line at a time. Copy turns the selected line strings back into line numbers through
 * HexLines.IndexOf, sorts them, formats them again and puts the text on the clipboard. OnSave
 * writes the whole buffer through a save dialog. UpdateCommandStates runs after every change, so
 * the Copy and Save buttons follow the selection and the data.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace RPFView.App.Viewers;

/// <summary>Hex and ASCII dump of a binary file, sixteen bytes a line, with copy and save.</summary>
public partial class HexViewer : UserControl
{
    private const int BytesPerLine = 16;

    private byte[] _data = [];
    private string _fileName = "data.bin";

    public HexViewer()
    {
        InitializeComponent();
        HexList.FontFamily = ViewerUtil.MonoFont;
        HeaderText.FontFamily = ViewerUtil.MonoFont;
        // The column numbers 00 to 0F are three characters each, so inserting at 24 puts an extra
        // space before 08, matching the gap FormatLine adds before byte 8; "Offset" plus four
        // spaces spans the ten characters of the offset and its two spaces.
        HeaderText.Text = "Offset    " + string.Join(" ", Enumerable.Range(0, BytesPerLine).Select(i => i.ToString("X2", CultureInfo.InvariantCulture)))
            .Insert(8 * 3, " ") + "  ASCII";
        ViewerTheme.Attach(this);
        UpdateCommandStates();
    }

    /// <summary>Shows <paramref name="data"/>; the preview pane's header shows its notice (such as "only the first 16 MB are shown").</summary>
    public void ShowData(byte[] data, string title)
    {
        _data = data ?? [];
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Binary" : title;
        _fileName = ViewerUtil.SanitizeFileName(Path.GetFileName(title ?? ""), "data.bin");
        SubtitleText.Text = $"{ViewerUtil.FormatBytes(_data.Length)} · {ViewerUtil.N(LineCount(_data.Length))} lines";
        HexList.ItemsSource = new HexLines(_data);
        // Brings the first line into view for the new data; an empty file has no items, so this is
        // skipped.
        if (HexList.Items.Count > 0)
            HexList.ScrollIntoView(HexList.Items[0]);
        InfoBar.Hide();
        StatusText.Text = "";
        UpdateCommandStates();
    }

    public void Clear()
    {
        _data = [];
        HexList.ItemsSource = null;
        TitleText.Text = "Binary";
        SubtitleText.Text = "";
        StatusText.Text = "";
        InfoBar.Hide();
        UpdateCommandStates();
    }

    /// <summary>
    /// Rounds up so a partial last line counts: 17 bytes gives (17 + 15) / 16 = 2 lines, and 0
    /// bytes gives 0, leaving the list empty.
    /// </summary>
    private static int LineCount(int bytes) => (bytes + BytesPerLine - 1) / BytesPerLine;

    /// <summary>One dump line: "00000010  48 65 6C 6C 6F 20 57 6F  72 6C 64 0A 00 00 00 00  Hello World.....".</summary>
    internal static string FormatLine(byte[] data, int line)
    {
        int start = line * BytesPerLine;
        int count = Math.Min(BytesPerLine, data.Length - start);
        var text = new StringBuilder(78);
        text.Append(start.ToString("X8", CultureInfo.InvariantCulture)).Append("  ");
        for (int i = 0; i < BytesPerLine; i++)
        {
            if (i == BytesPerLine / 2) text.Append(' ');
            text.Append(i < count ? data[start + i].ToString("X2", CultureInfo.InvariantCulture) : "  ").Append(' ');
        }
        text.Append(' ');
        for (int i = 0; i < count; i++)
        {
            byte b = data[start + i];
            // Only printable ASCII, 0x20 through 0x7E, is shown as itself; every other byte shows
            // as a dot.
            text.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');
        }
        return text.ToString();
    }

    private void UpdateCommandStates()
    {
        CopyButton.IsEnabled = HexList.SelectedItems.Count > 0;
        SaveButton.IsEnabled = _data.Length > 0;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int lines = HexList.SelectedItems.Count;
        StatusText.Text = lines == 0 ? "" : $"{ViewerUtil.N(lines)} line{(lines == 1 ? "" : "s")} selected";
        UpdateCommandStates();
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C works only with no other modifier held, and the key is marked handled so it goes
        // no further.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Copy();
            e.Handled = true;
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e) => Copy();

    /// <summary>Copies the selected lines in offset order.</summary>
    private void Copy()
    {
        if (HexList.ItemsSource is not HexLines lines || HexList.SelectedItems.Count == 0) return;
        // The selected items are line strings, so IndexOf maps them back to line numbers. Order
        // puts the lines in offset order whatever order they were clicked in, and any string that
        // maps to -1 is dropped.
        var indexes = HexList.SelectedItems.Cast<string>().Select(lines.IndexOf).Where(i => i >= 0).Order().ToList();
        var text = new StringBuilder(indexes.Count * 80);
        foreach (int index in indexes)
            text.AppendLine(FormatLine(_data, index));
        string? error = ViewerUtil.CopyTextToClipboard(text.ToString());
        if (error is null)
            InfoBar.Show(ViewerMessageSeverity.Success, $"Copied {ViewerUtil.N(indexes.Count)} line{(indexes.Count == 1 ? "" : "s")} to the clipboard.", autoHide: true);
        else
            InfoBar.Show(ViewerMessageSeverity.Error, error);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save as",
                FileName = _fileName,
                Filter = "All files (*.*)|*.*",
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(ViewerUtil.OwnerOf(this)) != true) return;
            string path = dialog.FileName;
            // The array reference is taken before the await, so the size in the message is the
            // size of what was written, even if ShowData swaps in new data meanwhile.
            byte[] data = _data;
            await File.WriteAllBytesAsync(path, data);
            InfoBar.Show(ViewerMessageSeverity.Success, $"Saved {ViewerUtil.FormatBytes(data.Length)} to {path}", autoHide: true);
        }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "Could not save the file: " + ViewerUtil.Describe(ex));
        }
    }

    /// <summary>The dump lines, made only when the list asks for them, so a 16 MiB file costs no more than its screenful.</summary>
    private sealed class HexLines(byte[] data) : IList
    {
        public object? this[int index]
        {
            // The uint cast rejects negative indexes and indexes past Count in one comparison.
            get => (uint)index < (uint)Count ? FormatLine(data, index) : throw new ArgumentOutOfRangeException(nameof(index));
            set => throw new NotSupportedException();
        }

        public int Count => LineCount(data.Length);
        public bool IsFixedSize => true;
        public bool IsReadOnly => true;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        /// <summary>A line's index from its offset column.</summary>
        public int IndexOf(object? value) =>
            value is string { Length: >= 8 } line && int.TryParse(line.AsSpan(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int offset)
                && offset % BytesPerLine == 0 && offset / BytesPerLine < Count && FormatLine(data, offset / BytesPerLine) == line
                ? offset / BytesPerLine
                : -1;

        public bool Contains(object? value) => IndexOf(value) >= 0;

        /// <summary>
        /// Enumerating formats every line in turn, and so does CopyTo, unlike the indexer, which
        /// formats only the line it is asked for.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return FormatLine(data, i);
        }

        public void CopyTo(Array array, int index)
        {
            for (int i = 0; i < Count; i++)
                array.SetValue(FormatLine(data, i), index + i);
        }

        /// <summary>
        /// The list is fixed and read-only, as IsFixedSize and IsReadOnly report, so every mutator
        /// throws.
        /// </summary>
        public int Add(object? value) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int index, object? value) => throw new NotSupportedException();
        public void Remove(object? value) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
    }
}
