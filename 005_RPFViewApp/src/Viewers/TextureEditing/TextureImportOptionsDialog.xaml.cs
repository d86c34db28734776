/*
 * Fills the dialog's controls from a context and starting options, and on accept folds the
 * controls back into a copy of those options. The constructor fills the format and size lists, and
 * shows the replaced-texture summary, the match check and the name-conflict choice only when they
 * apply. UpdateEnabled greys the encode controls while a replace matches the replaced texture.
 * OnAccept takes a hidden control's value from the starting options, so a dialog without conflicts
 * keeps the remembered conflict choice.
 */
using System.Windows;
using System.Windows.Controls;
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>Asks how image and DDS files become textures: format, size, mipmaps, normal map, quality, name conflicts; or edits the remembered defaults.</summary>
internal partial class TextureImportOptionsDialog : Window
{
    private readonly TextureImportDialogContext _context;

    public TextureImportOptionsDialog(TextureImportDialogContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        InitializeComponent();
        ViewerTheme.Attach(this);

        // Options starts as this GTA IV form when the context asks for it, so a cancelled dialog
        // reports the adjusted options rather than context.Initial.
        TextureImportOptions initial = context.Gta4 ? context.Initial.ForGta4() : context.Initial;
        Options = initial;
        Title = context.Title;
        SubtitleText.Text = context.Subtitle;
        AcceptButton.Content = context.AcceptText;

        foreach (TextureFormat? format in context.Gta4 ? TextureImportOptions.SelectableGta4Formats : TextureImportOptions.SelectableFormats)
            FormatCombo.Items.Add(new ComboBoxItem { Content = TextureImportOptions.FormatLabel(format), Tag = format });
        // The static Equals compares the boxed tags by value and also matches a null format. A
        // starting format missing from the list gives FindIndex -1, which Math.Max turns into the
        // first item.
        FormatCombo.SelectedIndex = Math.Max(0, FormatCombo.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => Equals(i.Tag, initial.Format)));
        foreach (TextureImportSize size in Enum.GetValues<TextureImportSize>())
            SizeCombo.Items.Add(new ComboBoxItem { Content = TextureImportOptions.SizeLabel(size), Tag = size });
        SizeCombo.SelectedIndex = Math.Max(0, SizeCombo.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => Equals(i.Tag, initial.Size)));

        MipmapsCheck.IsChecked = initial.GenerateMipmaps;
        NormalMapCheck.IsChecked = initial.IsNormalMap;
        HighQualityCheck.IsChecked = initial.HighQuality;
        AskEveryTimeCheck.IsChecked = initial.AskEveryTime;
        DdsNote.Visibility = context.HasDds ? Visibility.Visible : Visibility.Collapsed;

        if (context.Replaced.Count > 0)
        {
            // With five replaced textures, this names the first three and ends with " and 2
            // more."; a texture with one level reads "1 mip".
            ReplacedText.Text = "Replacing " + string.Join(", ", context.Replaced.Take(3).Select(t =>
                $"{t.Name} ({t.Width}×{t.Height}, {TextureImaging.FormatName(t)}, {t.MipLevels} mip{(t.MipLevels == 1 ? "" : "s")})"))
                + (context.Replaced.Count > 3 ? $" and {context.Replaced.Count - 3} more" : "") + ".";
            ReplacedText.Visibility = Visibility.Visible;
            MatchReplacedCheck.Visibility = Visibility.Visible;
            MatchReplacedCheck.IsChecked = initial.MatchReplaced;
        }
        // The remembered defaults cover every case, so each choice is offered.
        else if (context.EditsDefaults)
        {
            MatchReplacedCheck.Visibility = Visibility.Visible;
            MatchReplacedCheck.IsChecked = initial.MatchReplaced;
        }

        // The conflict choice appears only when a file clashes or when the defaults are edited,
        // because those defaults cover later clashes.
        if (context.NameConflicts > 0 || context.EditsDefaults)
        {
            // For example, two clashing files give "2 files have the names of existing textures:".
            ConflictText.Text = context.EditsDefaults
                ? "When an added file has the name of an existing texture:"
                : context.NameConflicts == 1
                    ? "One file has the name of an existing texture:"
                    : $"{context.NameConflicts} files have the names of existing textures:";
            ConflictPanel.Visibility = Visibility.Visible;
            ConflictReplaceRadio.IsChecked = initial.NameConflict == TextureNameConflict.Replace;
            ConflictKeepBothRadio.IsChecked = initial.NameConflict == TextureNameConflict.KeepBoth;
        }

        UpdateEnabled();
    }

    /// <summary>The chosen options; the initial ones until the dialog is accepted.</summary>
    public TextureImportOptions Options { get; private set; }

    private void OnMatchReplacedChanged(object sender, RoutedEventArgs e) => UpdateEnabled();

    /// <summary>While replacing to match, the replaced texture decides format, size and mipmaps.</summary>
    private void UpdateEnabled()
    {
        // With no replaced textures, the match check disables nothing, even when it is shown for
        // the defaults.
        bool matching = _context.Replaced.Count > 0 && MatchReplacedCheck.IsChecked == true;
        EncodePanel.IsEnabled = !matching;
        MipmapsCheck.IsEnabled = !matching;
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        // The with expression copies Options, so fields that have no control here pass through.
        // NameConflict becomes KeepBoth only when the panel is shown and that radio is checked. It
        // becomes Replace when the panel is shown otherwise, even with neither radio checked, and
        // keeps its old value when the panel is hidden.
        Options = Options with
        {
            Format = (FormatCombo.SelectedItem as ComboBoxItem)?.Tag as TextureFormat?,
            Size = (SizeCombo.SelectedItem as ComboBoxItem)?.Tag is TextureImportSize size ? size : TextureImportSize.Original,
            GenerateMipmaps = MipmapsCheck.IsChecked == true,
            IsNormalMap = NormalMapCheck.IsChecked == true,
            HighQuality = HighQualityCheck.IsChecked == true,
            MatchReplaced = MatchReplacedCheck.Visibility == Visibility.Visible ? MatchReplacedCheck.IsChecked == true : Options.MatchReplaced,
            NameConflict = ConflictPanel.Visibility == Visibility.Visible && ConflictKeepBothRadio.IsChecked == true
                ? TextureNameConflict.KeepBoth
                : ConflictPanel.Visibility == Visibility.Visible ? TextureNameConflict.Replace : Options.NameConflict,
            AskEveryTime = AskEveryTimeCheck.IsChecked == true,
        };
        // ShowDialog then returns true, and callers check that before they read Options.
        DialogResult = true;
    }
}
