/*
 * A WPF panel that collects the options for a batch render of weapon images from an open catalogue
 * and keeps a live description of that run. The constructor fills the controls from the settings
 * this session last used (the static s_last) or from defaults, and ShowCatalog builds the group
 * check boxes and the one-weapon picker. Option handlers call Refresh, which plans the jobs with
 * WeaponShotExporter.Plan, parses the three name patterns, fills the errors, warnings, example and
 * summary, rebuilds PreviewPlan and raises StateChanged. The _ready flag makes Refresh return at
 * once while several controls are set in bulk. TryCreate validates again, builds the
 * WeaponShotOptions and job list, and only on success stores the settings in s_last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RPFView.App.Viewers.Studio;
using RPFView.App.Viewers.Weapons;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// Options for the weapon catalogue's bundled render: every weapon, or ticked ones, with tints,
/// components, camos, finishes and each image named by its own pattern. Raises
/// <see cref="StateChanged"/> whenever they, the chosen weapons or a setting
/// changes; <see cref="CanCreate"/> and <see cref="PreviewPlan"/> describe what a run would
/// produce.
/// </summary>
internal partial class WeaponThumbnailsPanel : UserControl
{
    /// <summary>The weapon file-name pattern offered for GTA IV catalogues.</summary>
    internal const string Gta4DefaultWeaponText = "{dlc}/{weapon}";

    /// <summary>What the chosen options would create; "" until a catalogue is open.</summary>
    public string Summary { get; private set; } = "";

    public WeaponThumbnailsPanel()
    {
        InitializeComponent();

        // Null until a TryCreate in this session succeeds, so on first use every `?? default`
        // below supplies the starting value.
        Remembered last = s_last;
        WeaponShotSelection o = last?.Selection ?? new();
        WeaponsCheck.IsChecked = o.Weapons;
        TintsCheck.IsChecked = o.Tints;
        ComponentsCheck.IsChecked = o.Components;
        AloneRadio.IsChecked = o.ComponentsAlone;
        OnWeaponRadio.IsChecked = !o.ComponentsAlone;
        CamosCheck.IsChecked = o.Camos;
        LiveryCombo.ItemsSource = WeaponNaming.LiveryColours;
        LiveryCombo.SelectedIndex = Math.Clamp(o.LiveryColour, 0, WeaponNaming.LiveryColours.Count - 1);
        FinishesCheck.IsChecked = o.Finishes;
        foreach (int size in Sizes)
        {
            SizeCombo.Items.Add(new ComboBoxItem { Content = $"{size} × {size}", Tag = size });
        }

        // IndexOf gives -1 for a size not in Sizes and Math.Max turns that into the first entry
        // (128); the default 512 selects index 2.
        SizeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Sizes, last?.Size ?? 512));
        foreach ((WeaponShotAngle angle, string label) in Angles)
        {
            AngleCombo.Items.Add(new ComboBoxItem { Content = label, Tag = angle });
        }

        // The same fallback as sizes: an angle missing from Angles selects the first entry, "Side,
        // muzzle right".
        AngleCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Angles, a => a.Angle == (last?.Angle ?? WeaponShotAngle.SideRight)));
        LayFlatCheck.IsChecked = last?.LayFlat ?? true;
        foreach ((PedShotFormat format, string label) in Formats)
        {
            FormatCombo.Items.Add(new ComboBoxItem { Content = label, Tag = format });
        }

        FormatCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Formats, f => f.Format == (last?.Format ?? PedShotFormat.WebP)));
        QualitySlider.Value = last?.Quality ?? 90;
        SkipExistingCheck.IsChecked = last?.SkipExisting ?? false;
        // When WorkersChoiceText is null the check box is collapsed, and TryCreate then always
        // passes UseWorkers as false.
        if (ShotRenderers.WorkersChoiceText is string workers)
        {
            WorkersCheck.Content = workers;
            WorkersCheck.IsChecked = ShotRenderers.UseWorkers;
        }
        else
        {
            WorkersCheck.Visibility = Visibility.Collapsed;
        }

        FolderBox.Text = last?.Folder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "RPFView", "weapons");
        WeaponPatternBox.Text = last?.WeaponPattern ?? "{weapon}";
        TintPatternBox.Text = last?.TintPattern ?? "tints/{weapon}_{tint}";
        // The default component pattern follows the placement, using the same two texts
        // OnOptionChanged swaps between.
        ComponentPatternBox.Text = last?.ComponentPattern ?? (o.ComponentsAlone ? "components/{component}" : "components/{weapon}/{component}");
        PlaceholderHelp.Text = string.Join("\n", WeaponShotNamePattern.Placeholders.Select(p => $"{{{p.Name}}}  {p.Meaning} ({p.Example})")) + "\n\nNumbers take a digit count: {tint:00} → 03. “/” starts a subfolder. The file extension is added.";
        // Set only after every control is filled, so change handlers raised by the assignments
        // above skip Refresh; the single Refresh below computes the first state.
        _ready = true;
        Refresh();
    }

    /// <summary>The open catalogue, or null.</summary>
    public WeaponCatalog? Catalog => _catalog;

    /// <summary>Whether the form describes a run that can start.</summary>
    public bool CanCreate { get; private set; }

    /// <summary>What a run would write; null until a catalogue is open.</summary>
    public WeaponPreviewPlan? PreviewPlan { get; private set; }

    public event EventHandler? StateChanged;

    /// <summary>
    /// Shows a (new) catalogue: its groups, the one-weapon picker and the options that apply to it.
    /// </summary>
    public void ShowCatalog(WeaponCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Passing the same instance again is ignored, so the user's group ticks and one-weapon
        // choice survive.
        if (ReferenceEquals(catalog, _catalog)) return;
        _ready = false;
        _catalog = catalog;
        Remembered last = s_last;
        // Weapons are grouped by GroupTitle in catalogue order; each group is handed Refresh as
        // its callback, which stays inert while _ready is false.
        _groups = catalog.Weapons
            .GroupBy(w => w.GroupTitle)
            .Select(g => new WeaponGroupChoice(g.Key, g.ToList(), Refresh))
            .ToList();
        foreach (WeaponGroupChoice group in _groups)
        {
            // With no remembered run every group is ticked; otherwise only groups whose titles
            // were ticked last time, compared with the ordinal set built in TryCreate.
            group.IsChecked = last is null || last.Groups.Contains(group.Title);
        }

        GroupItems.ItemsSource = _groups;
        ShowGta4Options(catalog.IsGta4);
        List<WeaponEntry> all = catalog.Weapons.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
        OneWeaponCombo.ItemsSource = all;
        string? previous = last?.OneWeapon;
        // The remembered weapon is matched by name ignoring case; if this catalogue lacks it, the
        // combo shows the first weapon alphabetically and one-weapon mode stays off.
        WeaponEntry? one = previous is null ? null : all.FirstOrDefault(w => w.Name.Equals(previous, StringComparison.OrdinalIgnoreCase));
        // Any selection event raised here reaches OnOneWeaponChanged while _ready is false, so it
        // doesn't tick the check box; the next line decides that.
        OneWeaponCombo.SelectedItem = one ?? all.FirstOrDefault();
        OneWeaponCheck.IsChecked = one is not null;
        _ready = true;
        Refresh();
    }

    /// <summary>Whether the open catalogue is GTA IV's: no tints, components, camos or finishes.</summary>
    private bool IsGta4 => _catalog?.IsGta4 ?? false;

    private void ShowGta4Options(bool gta4)
    {
        Visibility hidden = gta4 ? Visibility.Collapsed : Visibility.Visible;
        foreach (FrameworkElement row in new FrameworkElement[]
        {
            TintsCheck, ComponentsCheck, PlacementRow, CamosCheck, LiveryRow, FinishesCheck,
            TintPatternLabel, TintPatternBox, ComponentPatternLabel, ComponentPatternBox,
        })
        {
            row.Visibility = hidden;
        }

        WeaponsCheck.Content = gta4 ? "The weapon" : "The weapon as it comes (default components)";
        // The weapon pattern is swapped only while it still equals the other game's default, so
        // hand-edited text is kept; "{weapon}" becomes "{dlc}/{weapon}" for a GTA IV catalogue and
        // back for another.
        string weaponPattern = WeaponPatternBox.Text.Trim();
        if (gta4 && weaponPattern == "{weapon}")
        {
            WeaponPatternBox.Text = Gta4DefaultWeaponText;
        }
        else if (!gta4 && weaponPattern == Gta4DefaultWeaponText)
        {
            WeaponPatternBox.Text = "{weapon}";
        }
    }

    private void OnOptionChanged(object sender, RoutedEventArgs e)
    {
        // The _ready test keeps the constructor's radio assignments from rewriting the pattern.
        if (_ready && (ReferenceEquals(sender, AloneRadio) || ReferenceEquals(sender, OnWeaponRadio)))
        {
            // Follow the switch unless the pattern was changed by hand.
            string pattern = ComponentPatternBox.Text.Trim();
            if (Alone && pattern == "components/{weapon}/{component}") ComponentPatternBox.Text = "components/{component}";
            else if (!Alone && pattern == "components/{component}") ComponentPatternBox.Text = "components/{weapon}/{component}";
        }

        Refresh();
    }

    private void OnOneWeaponChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a weapon by hand turns on one-weapon mode; ShowCatalog's programmatic selection
        // does not.
        if (_ready) OneWeaponCheck.IsChecked = true;
        Refresh();
    }

    private void OnQualityChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        Refresh();
    }

    /// <summary>
    /// WebP is used when no format item is selected.
    /// </summary>
    private PedShotFormat Format => FormatCombo.SelectedItem is ComboBoxItem item && item.Tag is PedShotFormat format
        ? format
        : PedShotFormat.WebP;

    /// <summary>
    /// The slider value is rounded to a whole number, e.g. 89.6 gives 90.
    /// </summary>
    private int Quality => (int)Math.Round(QualitySlider.Value);

    private bool Alone => AloneRadio.IsChecked == true;

    private WeaponShotAngle Angle => AngleCombo.SelectedItem is ComboBoxItem item && item.Tag is WeaponShotAngle angle
        ? angle
        : WeaponShotAngle.SideRight;

    /// <summary>
    /// Null when one-weapon mode is off or nothing is selected, which makes SelectedWeapons fall
    /// back to the ticked groups.
    /// </summary>
    private WeaponEntry? OneWeapon => OneWeaponCheck.IsChecked == true ? OneWeaponCombo.SelectedItem as WeaponEntry : null;

    /// <summary>
    /// For GTA IV tints, components, camos and finishes are forced off whatever the hidden check
    /// boxes hold; the boxes keep their state for the next catalogue.
    /// </summary>
    private WeaponShotSelection Selection => new()
    {
        Weapons = WeaponsCheck.IsChecked == true,
        Tints = !IsGta4 && TintsCheck.IsChecked == true,
        Components = !IsGta4 && ComponentsCheck.IsChecked == true,
        ComponentsAlone = Alone,
        Camos = !IsGta4 && CamosCheck.IsChecked == true,
        LiveryColour = LiveryCombo.SelectedItem is WeaponLiveryColour b ? b.Index : 0,
        Finishes = !IsGta4 && FinishesCheck.IsChecked == true,
    };

    /// <summary>One weapon, or every weapon of the chosen groups.</summary>
    private IReadOnlyList<WeaponEntry> SelectedWeapons
    {
        get
        {
            WeaponEntry? one = OneWeapon;
            // One weapon overrides the group ticks; otherwise the weapons of ticked groups are
            // concatenated in group order.
            return one is not null
                ? [one]
                : _groups.Where(g => g.IsChecked).SelectMany(g => g.Weapons).ToList();
        }
    }

    private void OnSelectAll(object sender, RoutedEventArgs e) => SetAll(true);

    private void OnSelectNone(object sender, RoutedEventArgs e) => SetAll(false);

    private void SetAll(bool value)
    {
        // Clearing _ready stops each group's Refresh callback from running once per group; one
        // Refresh follows.
        _ready = false;
        foreach (WeaponGroupChoice group in _groups)
        {
            group.IsChecked = value;
        }

        _ready = true;
        Refresh();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        string? path = ThumbnailFiles.BrowseFolder(Window.GetWindow(this), FolderBox.Text, "Folder for the images");
        // Null means the dialog was cancelled and the folder text stays as it was.
        if (path is not null) FolderBox.Text = path;
    }

    /// <summary>Recomputes the summary and the preview from the current selection.</summary>
    private void Refresh()
    {
        if (!_ready)
        {
            return;
        }

        PedShotFormat format = Format;
        bool quality = PedShotEncoder.UsesQuality(format);
        // Formats for which UsesQuality is false disable the slider and show a dash instead of a
        // number.
        QualityLabel.IsEnabled = QualitySlider.IsEnabled = QualityText.IsEnabled = quality;
        QualityText.Text = quality ? Quality.ToString(System.Globalization.CultureInfo.CurrentCulture) : "—";
        ImageNote.Text = format switch
        {
            PedShotFormat.WebP => Quality >= 100 ? "Transparent background, lossless (quality 100: about as large as PNG). Lower values make much smaller files." : "Transparent background. Lower quality makes smaller files; 100 is lossless.",
            PedShotFormat.Jpeg => "JPG has no transparency: the background is white. Lower quality makes smaller files.",
            _ => "Transparent background, lossless. Highest-detail models; each image is framed to fill the image.",
        };
        bool single = OneWeaponCheck.IsChecked == true;
        AllButton.IsEnabled = NoneButton.IsEnabled = GroupsBorder.IsEnabled = !single;
        // The placement radios only apply when components are rendered, and the livery row only
        // when camos are.
        AloneRadio.IsEnabled = OnWeaponRadio.IsEnabled = ComponentsCheck.IsChecked == true;
        LiveryRow.IsEnabled = CamosCheck.IsChecked == true;

        WeaponShotSelection selection = Selection;
        IReadOnlyList<WeaponEntry> weapons = SelectedWeapons;
        IReadOnlyList<WeaponShotJob> jobs = WeaponShotExporter.Plan(weapons, selection);
        // Empty without a catalogue, "Nothing selected." for zero jobs, otherwise e.g. "1,234
        // images of 56 weapons." with N0 grouping, prefixed "Up to " when tints are on.
        string summary = _catalog is null ? ""
            : jobs.Count == 0 ? "Nothing selected."
            : $"{(selection.Tints ? "Up to " : "")}{jobs.Count:N0} image{(jobs.Count == 1 ? "" : "s")} of {weapons.Count:N0} weapon{(weapons.Count == 1 ? "" : "s")}.";

        // Each pattern needs to tell apart everything it covers.
        (TextBox Box, WeaponShotKind Kind, string What)[] fields =
        [
            (WeaponPatternBox, WeaponShotKind.Weapon, "Weapons"),
            (TintPatternBox, WeaponShotKind.Tint, "Tints"),
            (ComponentPatternBox, WeaponShotKind.Component, "Components"),
        ];
        List<string> errors = [], collisions = [], examples = [];
        // Holds only patterns that parse; a failing one is reported in errors and skipped, so
        // PreviewPlan receives null for that kind through GetValueOrDefault.
        Dictionary<WeaponShotKind, WeaponShotNamePattern> patterns = [];
        string extension = PedShotEncoder.ExtensionOf(format);
        foreach ((TextBox box, WeaponShotKind kind, string what) in fields)
        {
            if (!WeaponShotNamePattern.TryParse(box.Text, out WeaponShotNamePattern? pattern, out string error))
            {
                errors.Add($"{what}: {error}");
                continue;
            }

            patterns[kind] = pattern!;
            // The example uses the first planned job whose subject fits this pattern; per Matches,
            // camos and finishes are named by the component pattern.
            WeaponShotJob? sample = jobs.FirstOrDefault(j => Matches(j.Subject.Kind, kind));
            if (sample is not null)
            {
                examples.Add(pattern!.Format(sample.Subject, extension));
            }

            // Only where the pattern is actually written.
            if (UsedBy(selection, kind) && pattern!.MayCollide(kind, kind == WeaponShotKind.Component && Alone))
            {
                // The second MayCollide argument is true only for the component pattern with
                // stand-alone placement, which is why its message asks only for {component} there.
                collisions.Add(kind switch
                {
                    WeaponShotKind.Weapon => "Weapons: include {weapon}, or all weapons get the same name.",
                    WeaponShotKind.Tint => "Tints: include {weapon} and {tint}, or images get the same name.",
                    _ => Alone
                        ? "Components: include {component}, or images get the same name."
                        : "Components: include {weapon} and {component} (one component fits several weapons), or images get the same name.",
                });
            }
        }

        PatternError.Text = string.Join("\n", errors);
        PatternError.Visibility = errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Collision warnings are shown but don't affect CanCreate; only parse errors, an empty
        // plan or a folder error do.
        PatternWarning.Text = collisions.Count > 0
            ? string.Join("\n", collisions) + "\nLater images with the same name get “-2”, “-3” … added."
            : "";
        PatternWarning.Visibility = collisions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ExampleText.Text = examples.Count > 0 ? $"Example: {string.Join(", ", examples)}" : "";
        bool flat = LayFlatCheck.IsChecked == true;

        // One description of the run.
        PreviewPlan = _catalog is null
            ? null
            : new WeaponPreviewPlan(_catalog, jobs, Angle, flat,
                patterns.GetValueOrDefault(WeaponShotKind.Weapon), patterns.GetValueOrDefault(WeaponShotKind.Tint), patterns.GetValueOrDefault(WeaponShotKind.Component), format,
                string.Join("|",
                    OneWeapon?.Name ?? string.Join(",", _groups.Where(g => g.IsChecked).Select(g => g.Title)),
                    selection,
                    Angle,
                    flat,
                    string.Join(",", patterns.Values.Select(p => p.Text)),
                    format));
        string? folderError = ThumbnailFiles.FolderError(FolderBox.Text, @"D:\Images\weapons");
        // A folder error replaces the summary only when the box isn't blank and a catalogue is
        // open; a blank folder still blocks CanCreate but leaves the summary unchanged.
        if (folderError is not null && FolderBox.Text.Trim().Length > 0 && _catalog is not null)
        {
            summary = folderError;
        }

        Summary = summary;
        CanCreate = jobs.Count > 0 && errors.Count == 0 && folderError is null;
        // Raised on every completed Refresh, even when nothing changed.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether a subject of <paramref name="kind"/> fills a pattern of <paramref name="pattern"/> kind.</summary>
    private static bool Matches(WeaponShotKind kind, WeaponShotKind pattern) => pattern switch
    {
        WeaponShotKind.Weapon => kind == WeaponShotKind.Weapon,
        WeaponShotKind.Tint => kind == WeaponShotKind.Tint,
        _ => kind is WeaponShotKind.Component or WeaponShotKind.Camo or WeaponShotKind.Finish,
    };

    /// <summary>Whether a selection renders anything of that kind.</summary>
    private static bool UsedBy(WeaponShotSelection selection, WeaponShotKind pattern) => pattern switch
    {
        WeaponShotKind.Weapon => selection.Weapons,
        WeaponShotKind.Tint => selection.Tints,
        _ => selection.Components || selection.Camos || selection.Finishes,
    };

    /// <summary>What to render. Null unless the form is complete and the folder is valid.</summary>
    public bool TryCreate([NotNullWhen(true)] out WeaponShotOptions? options, out IReadOnlyList<WeaponShotJob> jobs)
    {
        options = null;
        jobs = [];
        // Patterns are parsed again from the boxes rather than taken from Refresh, and any parse
        // or folder error returns false with options null and jobs empty.
        if (_catalog is null
            || !WeaponShotNamePattern.TryParse(WeaponPatternBox.Text, out WeaponShotNamePattern? weaponPattern, out _)
            || !WeaponShotNamePattern.TryParse(TintPatternBox.Text, out WeaponShotNamePattern? tintPattern, out _)
            || !WeaponShotNamePattern.TryParse(ComponentPatternBox.Text, out WeaponShotNamePattern? componentPattern, out _)
            || ThumbnailFiles.FolderError(FolderBox.Text, "") is not null)
        {
            return false;
        }

        WeaponShotSelection selection = Selection;
        // The jobs are planned again from the current controls, so they match what is returned
        // even if no Refresh ran since the last change.
        jobs = WeaponShotExporter.Plan(SelectedWeapons, selection);
        if (jobs.Count == 0)
        {
            return false;
        }

        WeaponShotAngle angle = Angle;
        // The size falls back to 512 when no size item is selected.
        int size = SizeCombo.SelectedItem is ComboBoxItem item && item.Tag is int s ? s : 512;
        // The trimmed folder text is made absolute, so a relative entry resolves against the
        // process's current directory.
        string folder = Path.GetFullPath(FolderBox.Text.Trim());
        options = new WeaponShotOptions
        {
            Size = size,
            Angle = angle,
            LayFlat = LayFlatCheck.IsChecked == true,
            OutputFolder = folder,
            WeaponPattern = weaponPattern,
            TintPattern = tintPattern,
            ComponentPattern = componentPattern,
            SkipExisting = SkipExistingCheck.IsChecked == true,
            Format = Format,
            Quality = Quality,
            UseWorkers = WorkersCheck.Visibility == Visibility.Visible && WorkersCheck.IsChecked == true,
        };
        // The worker choice is written back to the shared ShotRenderers setting only while the
        // option is shown.
        if (WorkersCheck.Visibility == Visibility.Visible)
        {
            ShotRenderers.UseWorkers = WorkersCheck.IsChecked == true;
        }

        // Stored only after a successful build; the next panel or catalogue in this session reads
        // these values as its defaults.
        s_last = new Remembered(_groups.Where(g => g.IsChecked).Select(g => g.Title).ToHashSet(StringComparer.Ordinal),
            OneWeapon?.Name, selection, size, angle, options.LayFlat, folder,
            weaponPattern.Text, tintPattern.Text, componentPattern.Text, options.SkipExisting, Format, Quality);
        return true;
    }

    /// <summary>
    /// The sizes offered, in pixels per side; 512 is the default selection.
    /// </summary>
    private static readonly int[] Sizes = [128, 256, 512, 1024];
    /// <summary>
    /// PNG is first, so a remembered format missing from this list selects PNG, though the default
    /// without a remembered run is WebP.
    /// </summary>
    private static readonly (PedShotFormat Format, string Label)[] Formats = [(PedShotFormat.Png, "PNG"), (PedShotFormat.WebP, "WebP"), (PedShotFormat.Jpeg, "JPG")];
    /// <summary>
    /// Order is the combo order; SideRight first makes it the fallback as well as the default.
    /// </summary>
    private static readonly (WeaponShotAngle Angle, string Label)[] Angles =
    [
        (WeaponShotAngle.SideRight, "Side, muzzle right"),
        (WeaponShotAngle.SideLeft, "Side, muzzle left"),
        (WeaponShotAngle.ThreeQuarter, "Three-quarter (front right)"),
        (WeaponShotAngle.Top, "Top"),
    ];
    /// <summary>The weapon options the last run used, in this session: switching tabs forgets the catalogue, not these.</summary>
    private static Remembered? s_last;

    /// <summary>
    /// Null until ShowCatalog; Refresh then leaves Summary empty and PreviewPlan null.
    /// </summary>
    private WeaponCatalog? _catalog;
    /// <summary>
    /// One entry per distinct GroupTitle of the open catalogue; empty before ShowCatalog.
    /// </summary>
    private List<WeaponGroupChoice> _groups = [];
    /// <summary>
    /// False while controls are being set in bulk; Refresh and the change handlers test it.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// A snapshot of one successful TryCreate: group titles, one weapon's name, selection, size,
    /// angle, lay-flat, folder, the three pattern texts, the skip option, format and quality.
    /// </summary>
    private sealed record Remembered(HashSet<string> Groups, string? OneWeapon, WeaponShotSelection Selection, int Size, WeaponShotAngle Angle, bool LayFlat, string Folder, string WeaponPattern, string TintPattern, string ComponentPattern, bool SkipExisting, PedShotFormat Format, int Quality);
}
