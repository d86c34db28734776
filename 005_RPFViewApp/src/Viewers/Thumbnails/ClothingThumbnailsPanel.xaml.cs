using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// The clothing thumbnails dialog's options: which clothing slots to make images of,
/// at what size, angle and camera turn, where to save them, and how to name them.
/// </summary>
internal partial class ClothingThumbnailsPanel : UserControl, IThemeAwareViewer
{
    private PedFolderCatalog? _catalog;

    /// <summary>What the user ticked, so changing the loaded file(s) keeps it where it
    /// still exists there.</summary>
    private HashSet<string>? _ticked;

    /// <summary>The image options of the last run, which the dialog opens with again.</summary>
    private static RememberedImage? s_image;
    /// <summary>
    /// Static: remembered per catalog kind for later dialogs in the same process, until
    /// ForgetChoices.
    /// </summary>
    private static readonly Dictionary<CatalogKind, RememberedFiles> s_files = [];
    /// <summary>
    /// Keyed by slot key alone, ignoring case, so a turn applies to that slot in every catalog.
    /// </summary>
    private static readonly Dictionary<string, double> s_turns = new(StringComparer.OrdinalIgnoreCase);
    private bool _shownBefore;
    /// <summary>
    /// The last folder and pattern the panel itself put in the boxes; while a box still equals its
    /// value, the user has not edited it.
    /// </summary>
    private string? _autoFolder;
    private string? _autoPattern;
    private bool _ready;

    internal const double SampleSize = 120;
    /// <summary>
    /// At most this many of a slot's planned drawables are tried for its sample.
    /// </summary>
    private const int SampleCandidates = 6;

    private static readonly int[] Sizes = [128, 256, 512, 1024];

    /// <summary>The image formats offered.</summary>
    private static readonly (PedShotFormat Format, string Label)[] Formats =
    [
        (PedShotFormat.Png, "PNG"),
        (PedShotFormat.WebP, "WebP"),
        (PedShotFormat.Jpeg, "JPG"),
    ];

    private static readonly (PedShotAngle Angle, string Label)[] Angles =
    [
        (PedShotAngle.Front, "Front"),
        (PedShotAngle.ThreeQuarter, "Three-quarter (front left)"),
        (PedShotAngle.ThreeQuarterRight, "Three-quarter (front right)"),
        (PedShotAngle.Side, "Side"),
        (PedShotAngle.Back, "Back"),
    ];

    /// <summary>Forgets what the dialog remembered of earlier runs.</summary>
    internal static void ForgetChoices()
    {
        s_image = null;
        s_files.Clear();
        s_turns.Clear();
    }

    private List<PedShotSlotChoice> _slots = [];

    /// <summary>Turning redraws the samples, so the clicks have to come to a rest first.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _turnTimer = new()
    { Interval = TimeSpan.FromMilliseconds(150) };

    /// <summary>
    /// What the options make: how many images (the dialog's button shows it), or why
    /// none can be made yet.
    /// </summary>
    public string Summary { get; private set; } = "";

    public ClothingThumbnailsPanel()
    {
        InitializeComponent();
        Resources["ThumbSampleCheckerBrush"] = ViewerTheme.CreateCheckerBrush(ViewerTheme.IsDark(this), 6);
        SetResourceReference(ViewerTheme.ThemeProbeProperty, "TextFillColorPrimaryBrush");
        _turnTimer.Tick += (_, _) =>
        {
            _turnTimer.Stop();
            Refresh();
        };

        var last = s_image;
        foreach (var size in Sizes)
            SizeCombo.Items.Add(new ComboBoxItem { Content = $"{size} × {size}", Tag = size });
        // IndexOf gives -1 when the remembered size is not offered; Math.Max turns that into the
        // first entry. The angle and format lookups below work the same way.
        SizeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Sizes, last?.Size ?? 512));

        foreach (var (angle, label) in Angles)
            AngleCombo.Items.Add(new ComboBoxItem { Content = label, Tag = angle });
        AngleCombo.SelectedIndex = Math.Max(0,
            Array.FindIndex(Angles, a => a.Angle == (last?.Angle ?? PedShotAngle.Front)));

        AllVariationsCheck.IsChecked = last?.AllVariations ?? true;
        AlternatesCheck.IsChecked = last?.Alternates ?? false;
        PlaceholdersCheck.IsChecked = last?.SkipPlaceholders ?? true;
        SkipExistingCheck.IsChecked = last?.SkipExisting ?? false;

        var workersText = ShotRenderers.WorkersChoiceText;
        if (workersText is not null)
        {
            WorkersCheck.Content = workersText;
            WorkersCheck.IsChecked = ShotRenderers.UseWorkers;
        }
        else
        {
            WorkersCheck.Visibility = Visibility.Collapsed;
        }

        foreach (var (format, label) in Formats)
            FormatCombo.Items.Add(new ComboBoxItem { Content = label, Tag = format });
        FormatCombo.SelectedIndex = Math.Max(0,
            Array.FindIndex(Formats, f => f.Format == (last?.Format ?? PedShotFormat.WebP)));
        QualitySlider.Value = last?.Quality ?? 90;

        // Until now _ready is false, so the Checked and SelectionChanged events raised while the
        // controls are filled do nothing.
        _ready = true;
        Refresh();
    }

    public PedFolderCatalog? Catalog => _catalog;

    public bool CanCreate { get; private set; }

    /// <summary>
    /// What "Preview jobs" shows: how many of which clothing the plan makes, without
    /// making any of them. Null while no catalog is shown.
    /// </summary>
    public ClothingPreviewPlan? PreviewPlan { get; private set; }

    public event EventHandler? StateChanged;

    /// <summary>Which way a camera on this side of the ped is pointing, in degrees.</summary>
    internal static double YawOf(Vector3D look) => Math.Atan2(look.X, look.Y) * 180.0 / Math.PI;

    void IThemeAwareViewer.OnThemeChanged() =>
        // The checker behind the sample images follows the theme.
        Resources["ThumbSampleCheckerBrush"] = ViewerTheme.CreateCheckerBrush(
            ViewerTheme.IsDark(this), 6);

    /// <summary>
    /// What draws the samples in the turn tiles; while it is null no samples are drawn.
    /// </summary>
    internal Func<PedFolderCatalog, PedShotJob, PedVariationEntry, PedShotAngle, double,
        int, System.Threading.CancellationToken, Task<PedShotPreview>>? SampleDrawer { get; set; }

    /// <summary>
    /// Show the catalog whose clothing can be photographed. Null empties the dialog.
    /// </summary>
    public void ShowCatalog(PedFolderCatalog? catalog)
    {
        // Showing the same catalog again keeps every tick, turn and sample as it is; the rebuild
        // below runs only for a different catalog or for null.
        if (ReferenceEquals(catalog, _catalog)) return;

        // Setting IsChecked on the choices calls Refresh through their callback; with _ready false
        // each of those calls returns at once, and the single Refresh at the end does the work.
        _ready = false;
        // All ticked is stored as null, so a catalog with other slots comes up fully ticked rather
        // than keeping a subset of the old one.
        if (_slots.Count > 0)
            _ticked = _slots.All(s => s.IsChecked)
                ? null : _slots.Where(s => s.IsChecked).Select(s => s.Slot.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Draws still running for the old slots are cancelled so they do not keep rendering for
        // tiles that are no longer shown.
        foreach (var slot in _slots) slot.SampleCts?.Cancel();
        _catalog = catalog;
        if (catalog is null)
        {
            _slots = [];
            SlotItems.ItemsSource = null;
            TurnItems.ItemsSource = null;
            _ready = true;
            Refresh();
            return;
        }

        var kind = KindOf(catalog);
        var remember = s_files.GetValueOrDefault(kind);
        // The first catalog of this panel takes the slots remembered for its kind from the last
        // run; later switches carry over what was ticked in this dialog.
        var keep = _shownBefore ? _ticked : remember?.Slots;
        _shownBefore = true;
        _slots = catalog.Slots.Select(s => new PedShotSlotChoice(s,
            catalog.GetDrawableIndexes(s.Key).Count,
            Refresh,
            s_turns.GetValueOrDefault(s.Key),
            OnTurnChanged)).ToList();
        // Kept ticks are used only if at least one of their keys exists in the new catalog;
        // otherwise every slot is ticked, so a switch never leaves the list empty. When restore is
        // true, keep is not null.
        var restore = keep is not null && _slots.Any(s => keep.Contains(s.Slot.Key));
        foreach (var s in _slots) s.IsChecked = !restore || keep!.Contains(s.Slot.Key);
        SlotItems.ItemsSource = _slots;
        TurnItems.ItemsSource = _slots;

        var folder = remember?.Folder ?? DefaultFolder(catalog);
        // The box is overwritten only while it still holds the folder the panel put there last (or
        // on the first show), so a folder the user typed survives a catalog switch.
        if (_autoFolder is null || FolderBox.Text == _autoFolder) FolderBox.Text = folder;
        _autoFolder = folder;

        var fiveM = !catalog.IsGta4;
        // A remembered pattern comes back, except a FiveM preset where the catalog has
        // no FiveM collections; the kind's default pattern is used then.
        var remembered = remember?.Pattern;
        var pattern = remembered switch
        {
            not null when fiveM || !(PresetOf(remembered)?.IsFiveM ?? false) => remembered,
            _ => DefaultPattern(kind),
        };

        // The pattern follows the choice without making the user pick it again each time:
        // kind to kind, but a pattern a user typed and reloads still returns.
        var boxPreset = PresetOf(PatternBox.Text.Trim());
        // A preset left in the box is replaced when the new catalog cannot fill it: game numbers
        // without a merged catalog, or a FiveM preset where fiveM is false.
        var stale = boxPreset is not null && (boxPreset.NeedsGameNumbers && !catalog.IsMerged
            || (boxPreset.IsFiveM && !fiveM));
        // Same rule as the folder: only the panel's own last pattern, or a stale preset, is
        // replaced.
        if (_autoPattern is null || PatternBox.Text == _autoPattern || stale) PatternBox.Text = pattern;
        _autoPattern = pattern;

        PresetCombo.Items.Clear();
        // Collapsed first item acting as the combo's caption. OnPresetChanged returns to it after
        // each pick, so choosing the same preset again still raises SelectionChanged.
        PresetCombo.Items.Add(new ComboBoxItem { Content = "Presets", Visibility = Visibility.Collapsed });
        foreach (var preset in PedShotNamePattern.Presets.Where(p => fiveM || !p.IsFiveM))
            PresetCombo.Items.Add(PresetItem(preset, catalog.IsMerged || !preset.NeedsGameNumbers));
        PresetCombo.SelectedIndex = 0;

        PlaceholderHelp.Text = string.Join("\n",
            PedShotNamePattern.Placeholders.Select(p => $"{{{p.Name}}}  {p.Description} ({p.Example})"))
            + "\n\nNumbers take a digit count: {drawable:000} → 003. “/” starts a subfolder. “.png” is added."
            + (catalog.IsMerged
                ? fiveM
                    ? "\n{drawable} is the game's number across the base game and all DLC packs (as scripts and FiveM use it); {local} is the file's."
                    : "\n{drawable} is the game's number across the game and its episodes; {local} is the file's."
                : catalog.IsStream
                    ? "\nDrawable numbers are the ones in the file names: the local indexes of the collection. Its game numbers depend on the other clothing of the server, so name the images after the collection instead."
                    : "\nDrawable numbers are the ones in this folder's file names, not the game's numbering across all DLC packs. For the game's numbers choose “All clothing” above.")
            + (fiveM
                ? "\nFiveM's collection natives (SetPedCollectionComponentVariation …) take {collectionName} and {local}, which do not change when new DLC packs shift the game's numbers. The base game's collection name is empty."
                : "");

        _ready = true;
        Refresh();
    }

    /// <summary>The preset the pattern box holds, if that is what it holds.</summary>
    private static PedShotNamePreset? PresetOf(string pattern) =>
        PedShotNamePattern.Presets.FirstOrDefault(p =>
            p.Text.Equals(pattern, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// IsMerged is checked first, so a catalog that is both merged and stream counts as
    /// AllClothing.
    /// </summary>
    private static CatalogKind KindOf(PedFolderCatalog catalog) =>
        catalog.IsMerged ? CatalogKind.AllClothing
            : catalog.IsStream ? CatalogKind.FiveM
            : CatalogKind.Folder;

    /// <summary>
    /// For a folder name F this gives My Pictures\RPFView\F, or My Pictures\RPFView\F (all
    /// clothing) for a merged catalog.
    /// </summary>
    private static string DefaultFolder(PedFolderCatalog catalog) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RPFView",
        catalog.IsMerged ? catalog.FolderName + " (all clothing)" : catalog.FolderName);

    private static string DefaultPattern(CatalogKind kind) => kind switch
    {
        // A folder per slot, named with the game's numbers.
        CatalogKind.AllClothing => "{slot}/{drawable}_{texture}",

        // FiveM style: the collection's name and the drawable's local number.
        CatalogKind.FiveM => "{gender}_{propPrefix}{id}_{collectionName}_{local}{textureSuffix}",
        _ => "{slot}/{model}_{letter}",
    };

    private void OnOptionChanged(object sender, RoutedEventArgs e) => Refresh();

    private void OnQualityChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e) => Refresh();

    /// <summary>The chosen image format; WebP when none is chosen.</summary>
    private PedShotFormat Format =>
        FormatCombo.SelectedItem is ComboBoxItem { Tag: PedShotFormat format } ? format : PedShotFormat.WebP;

    private int Quality => (int)Math.Round(QualitySlider.Value);

    /// <summary>Remembers a slot's turn and refreshes once the clicks have come to a rest.</summary>
    private void OnTurnChanged(PedShotSlotChoice slot)
    {
        // A turn of 0 is removed rather than stored, so s_turns holds only turned slots and
        // GetValueOrDefault returns 0 for the rest.
        if (slot.Turn == 0) s_turns.Remove(slot.Slot.Key);
        else s_turns[slot.Slot.Key] = slot.Turn;
        // The timer starts on the first change and is not restarted by later ones, so dragging
        // causes at most one Refresh per 150 ms. While _ready is false, the caller refreshes
        // itself.
        if (_ready && !_turnTimer.IsEnabled) _turnTimer.Start();
    }

    private void OnResetTurn(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PedShotSlotChoice slot })
            slot.Turn = 0;
    }

    private void OnResetAllTurns(object sender, RoutedEventArgs e)
    {
        // Without this, each slot's reset would start the timer; a single Refresh follows instead.
        _ready = false;
        foreach (var slot in _slots) slot.Turn = 0;
        s_turns.Clear();
        _ready = true;
        Refresh();
    }

    /// <summary>The turns of the turned slots, by slot key.</summary>
    private Dictionary<string, double> Turns() => _slots
        .Where(s => s.IsTurned)
        .ToDictionary(s => s.Slot.Key, s => s.Turn, StringComparer.OrdinalIgnoreCase);

    private void OnSelectAll(object sender, RoutedEventArgs e) => SetAll(true);

    private void OnSelectNone(object sender, RoutedEventArgs e) => SetAll(false);

    private void SetAll(bool value)
    {
        // Each IsChecked change would otherwise refresh on its own; one Refresh follows the loop.
        _ready = false;
        foreach (var slot in _slots) slot.IsChecked = value;
        _ready = true;
        Refresh();
    }

    /// <summary>The pattern is plain text, so the fixed patterns are offered as well.</summary>
    private static ComboBoxItem PresetItem(PedShotNamePreset preset, bool available)
    {
        var example = new TextBlock
        {
            Text = available
                ? preset.Example
                : "Only with “All clothing” (the game's numbers)",
            FontSize = 12,
            MaxWidth = 420,
            TextWrapping = TextWrapping.Wrap,
        };
        example.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return new ComboBoxItem
        {
            Content = new StackPanel
            {
                Margin = new Thickness(0, 2, 0, 2),
                Children =
                {
                    new TextBlock { Text = preset.Title },
                    example,
                },
            },
            Tag = preset.Text,
            // A preset that needs the game's numbers is offered only where the catalog has them.
            IsEnabled = available,
        };
    }

    private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedItem is not ComboBoxItem { Tag: string text }) return;
        // Setting SelectedIndex to 0 raises this handler again; the caption item has no string
        // Tag, so that call returns at the first line.
        PatternBox.Text = text;
        PresetCombo.SelectedIndex = 0;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var folder = ThumbnailFiles.BrowseFolder(Window.GetWindow(this), FolderBox.Text,
            "Folder for the images");
        if (folder is not null) FolderBox.Text = folder;
    }

    private bool AllVariations => AllVariationsCheck.IsChecked == true;
    private bool Alternates => AlternatesCheck.IsChecked == true;

    private PedShotAngle Angle => AngleCombo.SelectedItem is ComboBoxItem { Tag: PedShotAngle angle }
        ? angle : PedShotAngle.Front;

    private void Refresh()
    {
        if (!_ready) return;

        var format = Format;
        var usesQuality = PedShotEncoder.UsesQuality(format);
        QualityLabel.IsEnabled = QualitySlider.IsEnabled = QualityText.IsEnabled = usesQuality;
        QualityText.Text = usesQuality ? Quality.ToString(CultureInfo.CurrentCulture) : "—";
        // PNG and WebP both keep transparency; JPEG cannot, so the user should know what
        // the background will be.
        ImageNote.Text = format switch
        {
            PedShotFormat.WebP => Quality >= 100
                ? "Transparent background, lossless (quality 100: about as large as PNG). Lower values make much smaller files."
                : "Transparent background. Lower quality makes smaller files; 100 is lossless.",
            PedShotFormat.Jpeg =>
                "JPG has no transparency: the background is white. Lower quality makes smaller files.",
            _ => "Transparent background, lossless. Highest-detail LOD; each piece is framed to fill the image.",
        };
        PatternError.Visibility = PatternWarning.Visibility = Visibility.Collapsed;
        ExampleText.Text = "";

        var catalog = _catalog;
        if (catalog is null)
        {
            PreviewPlan = null;
            SetState("", false);
            return;
        }

        var chosen = _slots.Where(s => s.IsChecked).Select(s => s.Slot.Key).ToList();
        foreach (var slot in _slots)
        {
            // Every slot is planned, ticked or not, so each one shows its own image count and has
            // sample candidates ready if it is ticked later.
            var slotJobs = PedShotExporter.Plan(catalog, new[] { slot.Slot.Key }, AllVariations, Alternates);
            slot.SetDetail(PedShotExporter.CountImages(slotJobs));
            slot.SampleCandidates = [.. slotJobs.Take(SampleCandidates)];
        }

        var jobs = PedShotExporter.Plan(catalog, chosen, AllVariations, Alternates);
        var images = PedShotExporter.CountImages(jobs);

        // With placeholders skipped, not every counted image may be made: "Up to" says so.
        var note = images == 0 ? "Nothing selected." :
            $"{(PlaceholdersCheck.IsChecked == true ? "Up to " : "")}{images:N0} image{(images == 1 ? "" : "s")} from {jobs.Count:N0} drawable{(jobs.Count == 1 ? "" : "s")}.";

        // An unparsable pattern leaves parsed null, which also hides the example and the collision
        // warning below.
        var pattern = PedShotNamePattern.TryParse(PatternBox.Text, out var parsed, out var problem);
        PatternError.Text = problem ?? "";
        PatternError.Visibility = pattern ? Visibility.Collapsed : Visibility.Visible;
        var skipPlaceholders = PlaceholdersCheck.IsChecked == true;

        var turns = Turns();
        // Only ticked slots count for the badge, while turns (used by the reset button and the
        // plan) also include turned slots that are not ticked.
        var turned = _slots.Count(s => s.IsChecked && s.IsTurned);
        TurnsSummary.Text = $"{turned} turned";
        TurnsBadge.Visibility = turned == 0 ? Visibility.Collapsed : Visibility.Visible;
        ResetTurnsButton.IsEnabled = turns.Count > 0;
        // The turn-0 yaw of the chosen angle, which the tiles use as their starting direction.
        var baseYaw = YawOf(PedShotRenderer.Direction(Angle, 0).Item1);
        foreach (var slot in _slots) slot.BaseYaw = baseYaw;

        // The joined string identifies the plan. Turns are sorted by key and written with the
        // invariant culture, so the same choices always give the same text; a turn of −7.5 is
        // written "-7.5" in every locale.
        PreviewPlan = new ClothingPreviewPlan(catalog, jobs, Angle, turns, skipPlaceholders,
            parsed, format,
            string.Join("|",
            [
                string.Join(",", chosen),
                AllVariations, Alternates, Angle,
                string.Join(",", turns.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(x => $"{x.Key}={x.Value.ToString(CultureInfo.InvariantCulture)}")),
                skipPlaceholders, parsed?.Text, format,
            ]));

        if (parsed is not null)
        {
            // What a file gets called, with the first planned drawable (or any drawable of
            // the catalog) and its first texture.
            var example = jobs.FirstOrDefault()
                ?? PedShotExporter.Plan(catalog,
                    [.. catalog.Slots.Select(s => s.Key)], true, true).FirstOrDefault();
            if (example is not null)
            {
                var preset = PresetOf(parsed.Text);
                ExampleText.Text = "Example: "
                    + parsed.Format(new PedShotSubject(catalog.FolderName, example.Slot,
                        example.Drawable, example.Variations[0]),
                        PedShotEncoder.ExtensionOf(Format))
                    + (preset is null ? "" : " · " + preset.Title);
            }

            // A pattern that names too little gives several images the same name. Coarse
            // heuristic: does the pattern name enough to tell variations apart?
            if (parsed.MayCollide(Alternates, catalog.IsMerged))
            {
                PatternWarning.Text =
                    "This pattern can give several images the same name; later ones get “-2”, “-3” … added. Include the slot, drawable and texture (and {alt} or {model} with alternates).";
                PatternWarning.Visibility = Visibility.Visible;
            }
        }

        var folderProblem = ThumbnailFiles.FolderError(FolderBox.Text, @"D:\Images\peds");
        // An empty folder box keeps the image count as the note, but because folderProblem is not
        // null it still blocks Create.
        if (folderProblem is not null && FolderBox.Text.Trim().Length > 0) note = folderProblem;

        SetState(note, images > 0 && pattern && folderProblem is null);

        UpdateSamples();
    }

    /// <summary>
    /// Draw a sample of each checked slot in its turn tile while the turns are shown,
    /// off the main thread. A newer request for a slot cancels the one before.
    /// </summary>
    private void UpdateSamples()
    {
        // Samples are drawn only while the turn tiles are open; OnTurnsExpanded starts them on
        // opening.
        if (SampleDrawer is null || _catalog is not { } catalog || !TurnsExpander.IsExpanded) return;

        var dpi = VisualTreeHelper.GetDpi(this);
        // Samples are rendered in device pixels: 120 at a DPI scale of 1.5 gives 180. The result
        // is never below 16.
        var size = Math.Max(16, (int)Math.Round(SampleSize * dpi.DpiScaleX));
        var angle = Angle;

        foreach (var slot in _slots)
        {
            if (!slot.IsChecked) continue;
            var candidates = slot.SampleCandidates;
            // Angle, turn, size and candidate drawables decide the picture; if none of them
            // changed, the tile keeps what it has.
            var key = string.Create(CultureInfo.InvariantCulture,
                $"{angle}|{slot.Turn}|{size}|{string.Join(",", candidates.Select(j => j.Drawable.File.VirtualPath))}");
            if (slot.SampleKey == key) continue;
            slot.SampleKey = key;
            slot.SampleCts?.Cancel();
            // A slot with no planned drawables gets an empty tile instead of a draw.
            if (candidates.Count == 0)
            {
                slot.SampleCts = null;
                slot.IsSampleDrawing = false;
                slot.Sample = null;
                continue;
            }

            var cts = new System.Threading.CancellationTokenSource();
            slot.SampleCts = cts;
            ViewerUtil.Forget(DrawSampleAsync(SampleDrawer, catalog, slot, candidates, angle, size, cts), _ => { });
        }
    }

    private static async Task DrawSampleAsync(
        Func<PedFolderCatalog, PedShotJob, PedVariationEntry, PedShotAngle, double, int, System.Threading.CancellationToken, Task<PedShotPreview>> draw,
        PedFolderCatalog catalog, PedShotSlotChoice slot, IReadOnlyList<PedShotJob> candidates,
        PedShotAngle angle, int size, System.Threading.CancellationTokenSource cts)
    {
        // The flag is set even on a draw that gets superseded; only the latest request clears it
        // in finally.
        slot.IsSampleDrawing = true;
        try
        {
            // The drawable the tile showed last is tried first.
            var ordered = candidates.OrderBy(
                j => string.Equals(j.Drawable.File.VirtualPath, slot.SampleDrawable,
                    StringComparison.OrdinalIgnoreCase) ? 0 : 1);

            // The first candidate whose photograph has something in it; a placeholder one
            // only when every candidate's photograph is blank, so a model built entirely of
            // placeholder clothing shows what it actually draws.
            (PedShotJob, BitmapSource)? found = null, placeholder = null;
            foreach (var job in ordered)
            {
                // Only the first variation of each candidate is drawn.
                var preview = await draw(catalog, job, job.Variations[0], angle, slot.Turn, size, cts.Token);
                if (preview.Image is null) continue;
                if (!preview.IsPlaceholder) { found = (job, preview.Image); break; }
                placeholder ??= (job, preview.Image);
            }

            // Only the latest request may put its picture on the tile.
            if (slot.SampleCts == cts)
            {
                var drawn = found ?? placeholder;
                slot.SampleDrawable = drawn?.Item1.Drawable.File.VirtualPath;
                slot.Sample = drawn?.Item2;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { if (slot.SampleCts == cts) slot.Sample = null; }
        finally
        {
            // SampleCts is cleared before the source is disposed, so ShowCatalog and later
            // requests never cancel a disposed source of the latest draw.
            if (slot.SampleCts == cts)
            {
                slot.IsSampleDrawing = false;
                slot.SampleCts = null;
            }
            cts.Dispose();
        }
    }

    private void OnTurnsExpanded(object sender, RoutedEventArgs e) => UpdateSamples();

    private void SetState(string summary, bool canCreate)
    {
        Summary = summary;
        CanCreate = canCreate;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The window checks this before closing on "Create".</summary>
    public bool TryCreate([NotNullWhen(true)] out PedShotOptions? options, out IReadOnlyList<PedShotJob> jobs)
    {
        options = null;
        jobs = [];
        var catalog = _catalog;
        // The pattern and the folder are checked again here rather than trusting CanCreate, since
        // the boxes can change after the last Refresh.
        if (catalog is null || !PedShotNamePattern.TryParse(PatternBox.Text, out var parsed, out _)
            || ThumbnailFiles.FolderError(FolderBox.Text, "") is not null) return false;

        var slots = _slots.Where(s => s.IsChecked).Select(s => s.Slot.Key).ToList();
        jobs = PedShotExporter.Plan(catalog, slots, AllVariations, Alternates);
        if (jobs.Count == 0) return false;

        var angle = Angle;
        // 512 is used when no size is selected.
        var size = SizeCombo.SelectedItem is ComboBoxItem { Tag: int chosen } ? chosen : 512;

        // The full path is stored and compared, so a relative or padded entry matches the default
        // folder in the check below.
        var folder = Path.GetFullPath(FolderBox.Text.Trim());
        options = new PedShotOptions
        {
            SlotKeys = slots,
            AllVariations = AllVariations,
            IncludeAlternates = Alternates,
            Size = size,
            Angle = angle,
            SlotTurns = Turns(),
            OutputFolder = folder,
            Pattern = parsed,
            SkipExisting = SkipExistingCheck.IsChecked == true,
            SkipPlaceholders = PlaceholdersCheck.IsChecked == true,
            Format = Format,
            Quality = Quality,
            UseWorkers = WorkersCheck.Visibility == Visibility.Visible
                && WorkersCheck.IsChecked == true,
        };

        // The workers choice is remembered for the next run.
        if (WorkersCheck.Visibility == Visibility.Visible)
            ShotRenderers.UseWorkers = WorkersCheck.IsChecked == true;

        // What the dialog opens with next time.
        s_image = new RememberedImage(AllVariations, Alternates, options.SkipPlaceholders, size,
            angle, options.SkipExisting, Format, Quality);

        // The folder lives with the catalog kind that was used; a chosen folder comes
        // back when that kind is chosen again, the default one does not need to.
        var native = string.Equals(folder, Path.GetFullPath(DefaultFolder(catalog)),
            StringComparison.OrdinalIgnoreCase);
        // A folder equal to the default is stored as null, so the next catalog of this kind gets
        // its own default instead of this catalog's.
        s_files[KindOf(catalog)] = new RememberedFiles(slots.ToHashSet(StringComparer.OrdinalIgnoreCase),
            native ? null : folder, parsed.Text);
        return true;
    }

    private sealed record RememberedImage(bool AllVariations, bool Alternates, bool SkipPlaceholders,
        int Size, PedShotAngle Angle, bool SkipExisting, PedShotFormat Format, int Quality);

    private sealed record RememberedFiles(HashSet<string> Slots, string? Folder, string Pattern);

    private enum CatalogKind
    {
        Folder,
        AllClothing,
        FiveM,
    }
}
