/*
 * Shows a panel for picking one ped's clothing categories and the image settings, then turns those
 * choices into render options. The constructor fills the combo boxes from the static tables and
 * from the choices last stored by TryCreate. ShowList swaps in another ped's categories while
 * carrying over the ticks, the folder and the angle. Every change goes through Refresh, which
 * recomputes Summary, CanCreate and PreviewPlan and raises StateChanged. The _ready flag holds
 * Refresh off while many controls change at once, and TryCreate stores the choices in s_last for
 * the next panel or ped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// The clothing part of the thumbnail dialog: which categories of one ped's clothing to draw, how big, from which angle,
/// in which image format and what to call the files.
/// </summary>
internal partial class Rdr2ClothingPanel : UserControl
{
    /// <summary>
    /// Shared by all panels: only TryCreate sets it and only ForgetChoices clears it, so the
    /// choices outlive the dialog. The constructor and ShowList read it to pre-fill their controls.
    /// </summary>
    private static Remembered? s_last;

    /// <summary>Forgets the ticked categories and the other choices.</summary>
    internal static void ForgetChoices() => s_last = null;

    // The image sizes the dialog offers.
    private static readonly int[] Sizes = [128, 256, 512, 1024];
    /// <summary>
    /// The order here is the order in the combo box; WebP is the default when nothing is remembered
    /// and the fallback in the Format property.
    /// </summary>
    private static readonly (PedShotFormat Format, string Name)[] Formats =
        [(PedShotFormat.Png, "PNG"), (PedShotFormat.WebP, "WebP"), (PedShotFormat.Jpeg, "JPG")];

    /// <summary>The angles offered: front, corners, side, back.</summary>
    private static readonly (PedShotAngle Angle, string Name)[] Angles =
        [(PedShotAngle.Front, "Front"), (PedShotAngle.ThreeQuarter, "Three-quarter (front left)"),
         (PedShotAngle.ThreeQuarterRight, "Three-quarter (front right)"), (PedShotAngle.Side, "Side"),
         (PedShotAngle.Back, "Back")];

    /// <summary>
    /// Set together with _ped by ShowList; while either is null, Refresh reports nothing and
    /// TryCreate fails.
    /// </summary>
    private Rdr2Wardrobe? _wardrobe;
    private string? _ped;
    // Which categories are picked (by their key): it carries to the next ped; null when all were ticked.
    private HashSet<string>? _ticked;
    // To follow a changed default folder but not overwrite a path the user typed themselves.
    private string? _autoFolder;
    // null before the first list: the first one takes the angle that was last used.
    private PedShotAngle? _autoAngle;
    // False while the controls are being filled, so that Refresh waits until they are all set.
    private bool _ready;
    /// <summary>
    /// Rebuilt on each ShowList; every choice gets Refresh as its callback, so ticking one box
    /// updates the summary.
    /// </summary>
    private List<Rdr2CategoryChoice> _categories = [];
    public string Summary { get; private set; } = "";

    /// <summary>
    /// _ready is false until the end of the constructor, so handlers fired by setting the controls
    /// here reach Refresh and return at once; the single Refresh at the end sees them all set.
    /// </summary>
    public Rdr2ClothingPanel()
    {
        InitializeComponent();
        var last = s_last;
        foreach (var size in Sizes)
        {
            SizeCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = $"{size} × {size}", Tag = size });
        }

        // IndexOf gives -1 for a size not in Sizes, and Math.Max turns that into 0 (128). Example:
        // a remembered 512 selects index 2.
        SizeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Sizes, last?.Size ?? 512));
        foreach (var (angle, name) in Angles)
        {
            AngleCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = name, Tag = angle });
        }

        AngleCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Angles, a => a.Angle == (last?.Angle ?? PedShotAngle.Front)));
        PlaceholdersCheck.IsChecked = last?.SkipPlaceholders ?? true;
        SkipExistingCheck.IsChecked = last?.SkipExisting ?? false;
        // The workers box appears only when ShotRenderers supplies a text; when it is collapsed,
        // TryCreate passes UseWorkers as false and leaves the shared setting alone.
        if (ShotRenderers.WorkersChoiceText is { } claim)
        {
            WorkersCheck.Content = claim;
            WorkersCheck.IsChecked = ShotRenderers.UseWorkers;
        }
        else
        {
            WorkersCheck.Visibility = Visibility.Collapsed;
        }

        foreach (var (format, name) in Formats)
        {
            FormatCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = name, Tag = format });
        }

        FormatCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Formats, f => f.Format == (last?.Format ?? PedShotFormat.WebP)));
        QualitySlider.Value = last?.Quality ?? 90;
        PatternBox.Text = last?.Pattern ?? "{category}/{item}";
        _ticked = last?.Categories;
        // A hidden first item acts as the combo's caption. OnPresetChanged returns to it after
        // each pick, so choosing the same preset again still raises a change.
        PresetCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Presets", Visibility = Visibility.Collapsed });
        foreach (var preset in Rdr2ShotNamePattern.Presets)
        {
            PresetCombo.Items.Add(PresetItem(preset));
        }

        PresetCombo.SelectedIndex = 0;
        // Each line is the placeholder name in braces (the tripled braces yield literal ones), its
        // description and its example.
        PlaceholderHelp.Text = string.Join("\n", Rdr2ShotNamePattern.Placeholders.Select(p => $"{{{p.Name}}}  {p.Description} ({p.Example})"))
                               + "\n\n“/” starts a subfolder. “.png” is added. Item names are only stored as numbers in the game; RPFView knows "
                               + "about half of them, the others are named after their hash (“hash_…”). RedM scripts use {number}.";
        _ready = true;
        Refresh();
    }

    /// <summary><c>null</c> until <see cref="ShowList"/> is called.</summary>
    public string? Ped => _ped;

    /// <summary>The wardrobe whose clothing is shown, or <c>null</c> before a list is shown.</summary>
    public Rdr2Wardrobe? Wardrobe => _wardrobe;

    /// <summary>Whether <see cref="TryCreate"/> would succeed with the current settings - the button's state.</summary>
    public bool CanCreate { get; private set; }

    /// <summary>What the tree shows for the current settings, for the confirmation shown before the files are written.</summary>
    public Rdr2ClothingPreviewPlan? PreviewPlan { get; private set; }

    /// <summary>The settings changed, or a list was shown; the window re-reads <see cref="Summary"/> and <see cref="CanCreate"/>.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Shows one ped's clothing categories from <paramref name="wardrobe"/>.</summary>
    public void ShowList(Rdr2Wardrobe? wardrobe, string? ped)
    {
        // The same wardrobe instance and ped means nothing to redo, so the ticks and a typed
        // folder are not touched.
        if (ReferenceEquals(wardrobe, _wardrobe) && ped == _ped)
        {
            return;
        }

        _ready = false;
        // Carry the ticked categories to the next ped; when none of them is in its list, all are ticked.
        if (_categories.Count > 0)
        {
            // The outgoing list's ticks are saved before it is replaced; a fully ticked list is
            // saved as null so that the next ped starts with everything ticked.
            _ticked = _categories.All(c => c.IsChecked) ? null : _categories.Where(c => c.IsChecked).Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
        }

        _wardrobe = wardrobe;
        _ped = ped;
        if (wardrobe is null || ped is null)
        {
            _categories = [];
            CategoryItems.ItemsSource = null;
            _ready = true;
            Refresh();
            return;
        }

        _categories = wardrobe.CategoriesOf(ped).Select(c => new Rdr2CategoryChoice(c, Refresh)).ToList();
        // The remembered ticks are applied only if at least one of their keys is in the new list.
        // Example: only "hats" was ticked and the new ped has no hats, so every category is
        // ticked.
        bool kept = _ticked is not null && _categories.Any(c => _ticked.Contains(c.Key));
        foreach (var category in _categories)
        {
            category.IsChecked = !kept || _ticked!.Contains(category.Key);
        }

        CategoryItems.ItemsSource = _categories;
        // A folder remembered by TryCreate wins; otherwise each ped gets its own default folder.
        string folder = s_last?.Folder ?? DefaultFolder(ped);
        // The box is overwritten only on the first list or when it still holds the last automatic
        // value. Example: the user typed a path, so it differs from _autoFolder and is kept for
        // the next ped.
        if (_autoFolder is null || FolderBox.Text == _autoFolder)
        {
            FolderBox.Text = folder;
        }

        _autoFolder = folder;
        // Horse lists are shown from the side; the others take the last angle chosen, or the front.
        var angle = IsAnimalList(ped) ? PedShotAngle.Side : s_last?.Angle ?? PedShotAngle.Front;
        if (_autoAngle is null || Angle == _autoAngle)
        {
            AngleCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Angles, a => a.Angle == angle));
        }

        _autoAngle = angle;
        _ready = true;
        Refresh();
    }

    private static bool IsAnimalList(string ped) => ped.StartsWith("Horses", StringComparison.Ordinal);

    private static string DefaultFolder(string ped) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RPFView", "Red Dead Redemption 2", ped);

    /// <summary>
    /// The item shows the preset's title above its example; the Tag holds the pattern text that
    /// OnPresetChanged copies into the box.
    /// </summary>
    private static System.Windows.Controls.ComboBoxItem PresetItem(PedShotNamePreset preset)
    {
        var example = new System.Windows.Controls.TextBlock
        {
            Text = preset.Example, FontSize = 12, MaxWidth = 420, TextWrapping = TextWrapping.Wrap,
        };
        example.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = preset.Title });
        stack.Children.Add(example);
        return new System.Windows.Controls.ComboBoxItem { Content = stack, Tag = preset.Text };
    }

    private void OnPresetChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Going back to index 0 raises this handler again, but the caption item has no string Tag,
        // so nothing happens.
        if (PresetCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string text })
        {
            PatternBox.Text = text;
            PresetCombo.SelectedIndex = 0;
        }
    }

    private void OnOptionChanged(object sender, System.Windows.RoutedEventArgs e) => Refresh();

    private void OnQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Refresh();

    private void OnSelectAll(object sender, System.Windows.RoutedEventArgs e) => SetAll(true);

    private void OnSelectNone(object sender, System.Windows.RoutedEventArgs e) => SetAll(false);

    /// <summary>
    /// Ticking raises each choice's Refresh callback; with _ready false those return early, and one
    /// Refresh runs after the loop.
    /// </summary>
    private void SetAll(bool value)
    {
        _ready = false;
        foreach (var category in _categories)
        {
            category.IsChecked = value;
        }

        _ready = true;
        Refresh();
    }

    private void OnBrowse(object sender, System.Windows.RoutedEventArgs e)
    {
        // A null result leaves the folder box unchanged.
        if (ThumbnailFiles.BrowseFolder(System.Windows.Window.GetWindow(this), FolderBox.Text, "Folder for the images") is { } folder)
        {
            FolderBox.Text = folder;
        }
    }

    /// <summary>
    /// These four properties read the selected item's Tag and fall back to the constructor's
    /// defaults when nothing is selected.
    /// </summary>
    private PedShotFormat Format => FormatCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: PedShotFormat format } ? format : PedShotFormat.WebP;
    private int Quality => (int)Math.Round(QualitySlider.Value);
    private PedShotAngle Angle => AngleCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: PedShotAngle angle } ? angle : PedShotAngle.Front;
    private int Size => SizeCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: int size } ? size : 512;

    /// <summary>
    /// The items of every ticked category, in category order; Refresh uses it for the count and
    /// TryCreate for the result.
    /// </summary>
    private List<Rdr2ClothingItem> SelectedItems() => _categories.Where(c => c.IsChecked).SelectMany(c => c.Category.Items).ToList();

    /// <summary>
    /// The quality and format controls are updated even with no list shown; the rest needs a
    /// wardrobe and a ped.
    /// </summary>
    private void Refresh()
    {
        if (!_ready)
        {
            return;
        }

        var format = Format;
        bool quality = PedShotEncoder.UsesQuality(format);
        QualityLabel.IsEnabled = QualitySlider.IsEnabled = QualityText.IsEnabled = quality;
        QualityText.Text = quality ? Quality.ToString(CultureInfo.CurrentCulture) : "—";
        ImageNote.Text = format == PedShotFormat.WebP
            ? "Transparent background. Lower quality makes smaller files; 100 is lossless."
            : format == PedShotFormat.Jpeg
                ? "JPG has no transparency: the background is white. Lower quality makes smaller files."
                : "Transparent background, lossless. Highest-detail LOD, in the colours of each item; each item is framed to fill the image.";
        PatternError.Visibility = PatternWarning.Visibility = Visibility.Collapsed;
        ExampleText.Text = "";
        if (_wardrobe is null || _ped is null)
        {
            PreviewPlan = null;
            SetState("", false);
            return;
        }

        var selected = SelectedItems();
        // With placeholders skipped the count is only an upper bound, hence "Up to". Example: 1500
        // items give "Up to 1,500 images." in an English culture, and one item gives "1 image.".
        string summary = selected.Count > 0
            ? $"{(PlaceholdersCheck.IsChecked == true ? "Up to " : "")}{selected.Count:N0} image{(selected.Count == 1 ? "" : "s")}."
            : "Nothing selected.";
        bool patternOk = Rdr2ShotNamePattern.TryParse(PatternBox.Text, out var pattern, out string? patternError);
        PatternError.Text = patternError ?? "";
        PatternError.Visibility = patternOk ? Visibility.Collapsed : Visibility.Visible;
        // The plan is built even for an invalid pattern (pattern is null then). Its last argument
        // joins the ticked keys, angle, placeholder flag, pattern text and format with "|".
        PreviewPlan = new Rdr2ClothingPreviewPlan(_wardrobe, _ped, selected, Angle, PlaceholdersCheck.IsChecked == true,
            pattern, format, string.Join("|",
                string.Join(",", _categories.Where(c => c.IsChecked).Select(c => c.Key)), Angle,
                PlaceholdersCheck.IsChecked == true, pattern?.Text, format));
        if (pattern is not null)
        {
            // When nothing is ticked, the example still uses the first item of any category.
            var first = selected.FirstOrDefault() ?? _categories.SelectMany(c => c.Category.Items).FirstOrDefault();
            if (first is not null)
            {
                var preset = Rdr2ShotNamePattern.Presets.FirstOrDefault(p => p.Text.Equals(pattern.Text, StringComparison.OrdinalIgnoreCase));
                ExampleText.Text = "Example: " + pattern.Format(new Rdr2ShotSubject(first), PedShotEncoder.ExtensionOf(format))
                    + (preset is null ? "" : " · " + preset.Title);
            }

            if (pattern.MayCollide)
            {
                PatternWarning.Text = "This pattern gives every item of a category the same name; later ones get “-2”, “-3” … added. Include {item}, {number} or {hash}.";
                PatternWarning.Visibility = Visibility.Visible;
            }
        }

        // The second argument differs from the one TryCreate passes. A blank folder does not
        // replace the summary, but any folder error still keeps CanCreate false.
        string? folderError = ThumbnailFiles.FolderError(FolderBox.Text, @"D:\Images\rdr2");
        if (folderError is not null && FolderBox.Text.Trim().Length > 0)
        {
            summary = folderError;
        }

        SetState(summary, selected.Count > 0 && patternOk && folderError is null);
    }

    /// <summary>
    /// StateChanged is raised on every call, even when Summary and CanCreate are unchanged.
    /// </summary>
    private void SetState(string summary, bool canCreate)
    {
        Summary = summary;
        CanCreate = canCreate;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The renderer settings and items of the current dialog choices; <c>false</c> when the dialog is not valid.
    /// Also remembers the choices for the next ped.
    /// </summary>
    public bool TryCreate([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Rdr2ClothingOptions? options, out IReadOnlyList<Rdr2ClothingItem> items)
    {
        // The outputs are set first so that every false return gives null options and an empty
        // list.
        options = null;
        items = [];
        if (_wardrobe is null ||
            _ped is null ||
            !Rdr2ShotNamePattern.TryParse(PatternBox.Text, out var pattern, out _) ||
            ThumbnailFiles.FolderError(FolderBox.Text, "") is not null)
        {
            return false;
        }

        items = SelectedItems();
        if (items.Count == 0)
        {
            return false;
        }

        // GetFullPath turns a relative path into an absolute one, so the options and the
        // remembered folder hold a full path.
        string folder = Path.GetFullPath(FolderBox.Text.Trim());
        options = new Rdr2ClothingOptions
        {
            Size = Size,
            Angle = Angle,
            OutputFolder = folder,
            Pattern = pattern,
            SkipExisting = SkipExistingCheck.IsChecked == true,
            SkipPlaceholders = PlaceholdersCheck.IsChecked == true,
            Format = Format,
            Quality = Quality,
            UseWorkers = WorkersCheck.Visibility == Visibility.Visible && WorkersCheck.IsChecked == true,
        };
        // The shared workers setting is only written when the box is shown to the user.
        if (WorkersCheck.Visibility == Visibility.Visible)
        {
            ShotRenderers.UseWorkers = WorkersCheck.IsChecked == true;
        }

        // A folder equal to this ped's default, ignoring case, is remembered as null, so the next
        // ped gets its own default folder instead of this one.
        bool defaultFolder = string.Equals(folder, Path.GetFullPath(DefaultFolder(_ped)), StringComparison.OrdinalIgnoreCase);
        s_last = new Remembered(_categories.Where(c => c.IsChecked).Select(c => c.Key).ToHashSet(StringComparer.Ordinal),
            options.SkipPlaceholders, options.Size, options.Angle, options.SkipExisting, options.Format, options.Quality,
            defaultFolder ? null : folder, pattern.Text);
        return true;
    }

    /// <summary>
    /// Holds the choices from the last successful TryCreate; Folder is null when it was the default
    /// folder.
    /// </summary>
    private sealed record Remembered(HashSet<string> Categories, bool SkipPlaceholders, int Size, PedShotAngle Angle,
        bool SkipExisting, PedShotFormat Format, int Quality, string? Folder, string Pattern);
}
