/*
 * Shows a text asset in an AvalonEdit editor with switchable syntax highlighting, XML folding,
 * search, zoom, copy and save. ShowText and Clear reset the editor, load the text, then call
 * SelectSyntax. SelectSyntax sets the combo box while _suppressSyntaxEvents is raised, so
 * OnSyntaxChanged ignores that change, and then calls ApplySyntax itself. ApplySyntax stores
 * _currentSyntax, which UpdateFoldings and the status texts read. OnThemeChanged recolors
 * selection, caret, current line, search markers and folding markers from theme resources, then
 * reapplies the highlighting because definitions are fetched for dark or light. Status texts and
 * button states are refreshed after each content change.
 */
#nullable disable
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Win32;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RPFView.App.Viewers
{
    /// <summary>
    /// Syntax-highlighted text viewer for scripts, config, metadata and other text assets.
    /// </summary>
    public partial class TextViewer : UserControl, IThemeAwareViewer
    {
        /// <summary>
        /// Both the first combo item and the syntax label shown in status when there is no
        /// highlighting; choosing it maps to a null syntax.
        /// </summary>
        private const string PlainTextName = "Plain text";
        /// <summary>
        /// Size restored by Ctrl+0, which calls ChangeFontSize(0).
        /// </summary>
        private const double DefaultFontSize = 13;
        /// <summary>
        /// Folds are computed only for documents of at most 16 * 1024 * 1024 = 16,777,216
        /// characters; longer XML documents show no folds.
        /// </summary>
        private const int MaxFoldingLength = 16 * 1024 * 1024;

        /// <summary>
        /// One strategy is reused by every UpdateFoldings call; folded tags keep their attributes
        /// visible.
        /// </summary>
        private readonly XmlFoldingStrategy _xmlFolding = new XmlFoldingStrategy { ShowAttributesWhenFolded = true };
        private readonly SearchPanel _searchPanel;
        private readonly FoldingManager _foldingManager;
        private string _currentSyntax;
        /// <summary>
        /// Save-dialog name used until ShowText derives one; Clear restores it.
        /// </summary>
        private string _suggestedFileName = "text.txt";
        /// <summary>
        /// Raised while code sets SyntaxCombo.SelectedItem, so OnSyntaxChanged does not apply the
        /// syntax a second time.
        /// </summary>
        private bool _suppressSyntaxEvents;

        /// <summary>Width below which the header buttons switch to icon-only form.</summary>
        internal const double CompactHeaderWidth = 400;

        public TextViewer()
        {
            InitializeComponent();

            // The search panel and folding manager are kept in fields so later loads can close the
            // panel, clear folds and recolor markers.
            _searchPanel = SearchPanel.Install(Editor);
            _foldingManager = FoldingManager.Install(Editor.TextArea);

            // The document can become large, so no undo history is kept.
            Editor.Document.UndoStack.SizeLimit = 0;
            Editor.Options.EnableHyperlinks = false;
            Editor.Options.EnableEmailHyperlinks = false;
            Editor.Options.HighlightCurrentLine = true;
            Editor.Options.AllowScrollBelowDocument = false;

            // Caret moves and selection changes both refresh the "Ln, Col" status.
            Editor.TextArea.Caret.PositionChanged += (_, _) => UpdateCaretStatus();
            Editor.TextArea.SelectionChanged += (_, _) => UpdateCaretStatus();
            // Preview (tunneling) handlers let Ctrl+wheel and Ctrl shortcuts reach the viewer
            // before the editor acts on them.
            Editor.PreviewMouseWheel += OnEditorMouseWheel;
            PreviewKeyDown += OnViewerKeyDown;

            // The guard keeps the SelectedIndex assignment below from running OnSyntaxChanged
            // during construction.
            _suppressSyntaxEvents = true;
            SyntaxCombo.Items.Add(PlainTextName);
            foreach (string name in HighlightingThemes.Names)
            {
                SyntaxCombo.Items.Add(name);
            }

            SyntaxCombo.SelectedIndex = 0;
            _suppressSyntaxEvents = false;

            ViewerTheme.Attach(this);
            // Called once here so the editor brushes are set before any theme notification
            // arrives.
            OnThemeChanged();
            // The document is empty here, so Copy all and Save as start disabled.
            UpdateCommandStates();
        }

        /// <summary>Shows <paramref name="text"/> with the given syntax (a highlighting
        /// definition name such as "XML" or "Lua"); null, "Plain text" or unknown names show
        /// plain text.</summary>
        public void ShowText(string text, string syntax, string title, string suggestedFileName)
        {
            try
            {
                // State from the previous document is cleared before the new text loads, so old
                // folds and search results do not refer to old offsets.
                InfoBar.Hide();
                _searchPanel.Close();
                _foldingManager.Clear();

                TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Text" : title;
                // With no suggested name, the sanitized title is used and ".txt" is added only
                // when the title has no extension: "config" gets ".txt", "a.xml" gets nothing. A
                // suggested name is reduced to its file-name part first, so "x/y/a.meta" becomes
                // "a.meta" before sanitizing.
                _suggestedFileName = string.IsNullOrWhiteSpace(suggestedFileName)
                    ? ViewerUtil.SanitizeFileName(title, "text") + (System.IO.Path.HasExtension(title) ? "" : ".txt")
                    : ViewerUtil.SanitizeFileName(System.IO.Path.GetFileName(suggestedFileName), "text.txt");

                // Text is set before the syntax is chosen, so UpdateFoldings in ApplySyntax works
                // on the new document.
                Editor.Document.Text = text ?? "";
                Editor.ScrollToHome();
                Editor.TextArea.Caret.Offset = 0;

                // Resolve yields null when no definition matches; a non-blank unknown name gets an
                // informational message, while a null or blank name quietly shows plain text.
                string resolved = HighlightingThemes.Resolve(syntax);
                if (resolved == null && !string.IsNullOrWhiteSpace(syntax))
                {
                    InfoBar.Show(ViewerMessageSeverity.Informational,
                        $"Syntax highlighting “{syntax}” is not available; showing plain text.");
                }
                SelectSyntax(resolved);

                // Null text is told apart from empty text: an empty string shows silently, null
                // also shows an error.
                if (text == null)
                {
                    InfoBar.Show(ViewerMessageSeverity.Error, "No text to display.");
                }

                UpdateDocumentStatus();
                UpdateCaretStatus();
            }
            catch (Exception ex)
            {
                // Any failure while loading becomes an error message instead of escaping; the
                // finally block refreshes the buttons either way.
                InfoBar.Show(ViewerMessageSeverity.Error, $"Could not display the text: {ViewerUtil.Describe(ex)}");
            }
            finally
            {
                UpdateCommandStates();
            }
        }

        public void Clear()
        {
            _searchPanel.Close();
            _foldingManager.Clear();
            Editor.Document.Text = "";
            TitleText.Text = "Text";
            SubtitleText.Text = "";
            _suggestedFileName = "text.txt";
            InfoBar.Hide();
            SelectSyntax(null);
            UpdateDocumentStatus();
            UpdateCaretStatus();
            UpdateCommandStates();
        }

        private void SelectSyntax(string name)
        {
            _suppressSyntaxEvents = true;
            // The combo falls back to the Plain text item when the name is null or not among its
            // items.
            SyntaxCombo.SelectedItem = name != null && SyntaxCombo.Items.Contains(name) ? name : PlainTextName;
            _suppressSyntaxEvents = false;
            ApplySyntax(name);
        }

        private void OnSyntaxChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSyntaxEvents)
            {
                return;
            }
            string selected = SyntaxCombo.SelectedItem as string;
            // The Plain text item, or a non-string selection, maps to null, which means no
            // highlighting; the status is refreshed because it shows the syntax name.
            ApplySyntax(selected is { } s && s != PlainTextName ? s : null);
            UpdateDocumentStatus();
        }

        private void ApplySyntax(string name)
        {
            // Stored before the try, so if Get throws the editor shows no highlighting but
            // _currentSyntax keeps the name for folding and status.
            _currentSyntax = name;
            try
            {
                Editor.SyntaxHighlighting = name == null
                    ? null
                    : HighlightingThemes.Get(name, ViewerTheme.IsDark(this));
            }
            catch (Exception)
            {
                Editor.SyntaxHighlighting = null;
            }
            UpdateFoldings();
        }

        private void UpdateFoldings()
        {
            try
            {
                // The syntax name is compared to "XML" ignoring case; every other syntax, and any
                // exception while folding, leaves the document with no folds.
                if (_currentSyntax != null
                    && _currentSyntax.Equals("XML", StringComparison.OrdinalIgnoreCase)
                    && Editor.Document.TextLength <= MaxFoldingLength)
                {
                    _xmlFolding.UpdateFoldings(_foldingManager, Editor.Document);
                }
                else
                {
                    _foldingManager.Clear();
                }
            }
            catch (Exception)
            {
                _foldingManager.Clear();
            }
        }

        /// <summary>
        /// Forwards to the private method so the constructor can call it too.
        /// </summary>
        void IThemeAwareViewer.OnThemeChanged() => OnThemeChanged();

        private void OnThemeChanged()
        {
            bool dark = ViewerTheme.IsDark(this);
            // Each theme color falls back to a system color when the resource is missing or is not
            // a SolidColorBrush.
            Color accent = (TryFindResource("AccentFillColorDefaultBrush") as System.Windows.Media.SolidColorBrush)?.Color
                           ?? SystemColors.HighlightColor;
            Color foreground = (TryFindResource("TextFillColorPrimaryBrush") as System.Windows.Media.SolidColorBrush)?.Color
                               ?? SystemColors.WindowTextColor;
            Color muted = (TryFindResource("TextFillColorTertiaryBrush") as System.Windows.Media.SolidColorBrush)?.Color
                          ?? SystemColors.GrayTextColor;

            TextArea area = Editor.TextArea;
            // Selection uses the accent color at alpha 112 of 255 (about 44%) on dark themes and
            // 85 (about 33%) on light ones.
            area.SelectionBrush = Frozen(Color.FromArgb((byte)(dark ? 112 : 85), accent.R, accent.G, accent.B));
            area.SelectionBorder = null;
            area.SelectionForeground = null;
            area.SelectionCornerRadius = 2;
            area.Caret.CaretBrush = Frozen(foreground);
            // Current line is the foreground color at alpha 20 (about 8%) dark or 12 (about 5%)
            // light.
            area.TextView.CurrentLineBackground = Frozen(Color.FromArgb((byte)(dark ? 20 : 12), foreground.R, foreground.G, foreground.B));
            area.TextView.CurrentLineBorder = null;
            area.TextView.LinkTextForegroundBrush = Frozen(accent);
            // Search match markers use fixed colors, one per theme.
            _searchPanel.MarkerBrush = Frozen(dark ? Color.FromArgb(128, 200, 155, 30) : Color.FromArgb(144, 255, 224, 106));

            // Folding tokens (the {...} markers only show when a XML document is folded).
            FoldingMargin.SetFoldingMarkerBrush(Editor, Frozen(muted));
            FoldingMargin.SetFoldingMarkerBackgroundBrush(Editor, System.Windows.Media.Brushes.Transparent);
            FoldingMargin.SetSelectedFoldingMarkerBrush(Editor, Frozen(foreground));
            FoldingMargin.SetSelectedFoldingMarkerBackgroundBrush(Editor, Frozen(Color.FromArgb(32, foreground.R, foreground.G, foreground.B)));

            // Syntax highlighting colors depend on the theme, so rebuild when it changes.
            if (_currentSyntax != null)
            {
                // Reapplying also refreshes the folds through UpdateFoldings.
                ApplySyntax(_currentSyntax);
            }
        }

        /// <summary>
        /// A frozen brush cannot be modified afterwards and can be shared freely.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Frozen(Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A header 350 wide collapses the Copy all and Save as labels; exactly 400 keeps them.
            Visibility state = e.NewSize.Width < CompactHeaderWidth ? Visibility.Collapsed : Visibility.Visible;
            CopyAllLabel.Visibility = state;
            SaveAsLabel.Visibility = state;
        }

        private void OnWrapToggled(object sender, RoutedEventArgs e)
        {
            Editor.WordWrap = WrapToggle.IsChecked == true;
        }

        private void OnFind(object sender, RoutedEventArgs e)
        {
            // The selection becomes the search pattern only if it is non-empty, at most 200
            // characters and has no line break; otherwise the panel keeps its previous pattern.
            string selection = Editor.TextArea.Selection.IsEmpty || Editor.SelectionLength > 200
                ? ""
                : Editor.SelectedText;
            if (selection.Length > 0 && !selection.Contains('\n'))
            {
                _searchPanel.SearchPattern = selection;
            }
            _searchPanel.Open();
            _searchPanel.Reactivate();
        }

        private void OnFontSmaller(object sender, RoutedEventArgs e) => ChangeFontSize(-1);
        private void OnFontLarger(object sender, RoutedEventArgs e) => ChangeFontSize(+1);

        private void ChangeFontSize(double delta)
        {
            // A delta of 0 resets to 13; otherwise the size is clamped to 7..40, so 40 + 1 stays
            // 40.
            Editor.FontSize = delta == 0
                ? DefaultFontSize
                : Math.Clamp(Editor.FontSize + delta, 7, 40);
        }

        private void OnEditorMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Exactly Control is required (Ctrl+Shift does not count); marking the event handled
            // stops the editor from scrolling. Wheel up enlarges, wheel down shrinks.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                ChangeFontSize(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }
        }

        private void OnViewerKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.OemPlus:
                case Key.Add:
                    ChangeFontSize(1);
                    e.Handled = true;
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    ChangeFontSize(-1);
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    ChangeFontSize(0);
                    e.Handled = true;
                    break;
                case Key.S:
                    // Ctrl+S calls the save handler directly; because it is async void, it returns
                    // at its first await and e.Handled is set after that.
                    OnSaveAs(this, e);
                    e.Handled = true;
                    break;
            }
        }

        // --- header actions ---

        private void OnCopyAll(object sender, RoutedEventArgs e)
        {
            // Returns null on success, otherwise the message to show.
            string error = ViewerUtil.CopyTextToClipboard(Editor.Document.Text);
            if (error == null)
            {
                InfoBar.Show(ViewerMessageSeverity.Success,
                    $"Copied {ViewerUtil.N(Editor.Document.TextLength)} characters to the clipboard.");
            }
            else
            {
                InfoBar.Show(ViewerMessageSeverity.Error, error);
            }
        }

        private async void OnSaveAs(object sender, RoutedEventArgs e)
        {
            try
            {
                // For "a.xml" the filter starts with "XML file (*.xml)"; a name with no extension
                // offers only text and all files.
                string extension = System.IO.Path.GetExtension(_suggestedFileName);
                var dialog = new SaveFileDialog
                {
                    Title = "Save as",
                    FileName = _suggestedFileName,
                    Filter = string.IsNullOrEmpty(extension)
                        ? "Text files (*.txt)|*.txt|All files (*.*)|*.*"
                        : $"{extension.TrimStart('.').ToUpperInvariant()} file (*{extension})|*{extension}|Text files (*.txt)|*.txt|All files (*.*)|*.*",
                    AddExtension = true,
                    OverwritePrompt = true,
                };
                // Cancelling the dialog returns without any message.
                if (dialog.ShowDialog(ViewerUtil.OwnerOf(this)) != true)
                {
                    return;
                }

                // Path and text are read on the UI thread before Task.Run; the file is written as
                // UTF-8 without a byte-order mark, and any write exception returns through the
                // await into the catch.
                string path = dialog.FileName;
                string content = Editor.Document.Text;
                await Task.Run(() => File.WriteAllText(path, content, new UTF8Encoding(false)));
                InfoBar.Show(ViewerMessageSeverity.Success, "Saved " + path);
            }
            catch (Exception ex)
            {
                InfoBar.Show(ViewerMessageSeverity.Error, $"Could not save the file: {ViewerUtil.Describe(ex)}");
            }
        }

        private void UpdateCommandStates()
        {
            // Copy all and Save as are enabled only while the document has at least one character.
            bool hasText = Editor.Document.TextLength > 0;
            CopyAllButton.IsEnabled = hasText;
            SaveAsButton.IsEnabled = hasText;
        }

        private void UpdateDocumentStatus()
        {
            var document = Editor.Document;
            // An empty document clears both status texts instead of showing "0 lines".
            if (document.TextLength == 0)
            {
                SubtitleText.Text = "";
                DocumentStatusText.Text = "";
                return;
            }

            // The subtitle shows the syntax name and then the line count; the status bar shows
            // lines, characters and syntax.
            string syntax = _currentSyntax ?? PlainTextName;
            SubtitleText.Text = $"{syntax} · {ViewerUtil.N(document.LineCount)} lines";
            DocumentStatusText.Text = $"{ViewerUtil.N(document.LineCount)} lines · {ViewerUtil.N(document.TextLength)} characters · {syntax}";
        }

        private void UpdateCaretStatus()
        {
            // With no text, the caret line is blanked instead of showing "Ln 1, Col 1".
            if (Editor.Document.TextLength == 0)
            {
                CaretStatusText.Text = "";
                return;
            }

            Caret caret = Editor.TextArea.Caret;
            string status = $"Ln {ViewerUtil.N(caret.Line)}, Col {ViewerUtil.N(caret.Column)}";
            int selection = Editor.SelectionLength;
            // The selected-character count is appended only when something is selected.
            if (selection > 0)
            {
                status += $" · {ViewerUtil.N(selection)} selected";
            }
            CaretStatusText.Text = status;
        }
    }
}
