/*
 * Shows a catalogue of game weapons and draws the picked weapon off-screen, with its parts, tint,
 * livery colour, camera angle and background, then saves that picture. Open shows the window first
 * and starts OpenAsync. OpenAsync asks GameFolderScans.FindWeapons for a catalogue and scans the
 * game folder behind the busy overlay only when that returns null. ShowCatalog then builds the
 * filtered, grouped list, and picking a weapon builds a default WeaponLook that each control
 * edits. Every change ends in StartPreview, where _previewVersion drops renders that have gone
 * stale and _updating mutes handlers while the code sets controls itself. Closing cancels
 * _windowCts, which every build, render and scan watches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RPFView.App.Services;
using RPFView.App.Viewers.Studio;
using RPFView.Core.Crypto;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// Poses weapons from the game - components, factory camos, tints and liveries - and saves the
/// picture.
/// </summary>
public partial class WeaponStudioWindow : Window, IThemeAwareViewer
{
    /// <summary>
    /// Pixel size of the on-screen preview. Saving renders again at 1024 instead.
    /// </summary>
    private const int PreviewSize = 768;

    /// <summary>
    /// Each entry becomes an AngleCombo item whose Tag the Angle property reads back. The first
    /// entry is the default, because the constructor selects index 0.
    /// </summary>
    private static readonly (WeaponShotAngle Angle, string Label)[] Angles =
        [
            (WeaponShotAngle.SideRight, "Side, muzzle right"),
            (WeaponShotAngle.SideLeft, "Side, muzzle left"),
            (WeaponShotAngle.ThreeQuarter, "Three-quarter (front right)"),
            (WeaponShotAngle.Top, "Top"),
        ];

    private readonly IViewerHost _host;
    private readonly StudioDictionaryCache _dictionaries;
    /// <summary>
    /// Cancelled only in OnClosed. Every assembly, render and busy token depends on it, so a new
    /// selection does not cancel a render already under way.
    /// </summary>
    private readonly CancellationTokenSource _windowCts = new();
    /// <summary>
    /// Both tasks are kept so that WaitIdleAsync can wait for the scan and for the latest preview.
    /// </summary>
    private Task _openTask = Task.CompletedTask;
    private Task _previewTask = Task.CompletedTask;
    /// <summary>
    /// Replaced by each RunBusyAsync call. Its identity tells a current busy run from one that has
    /// been superseded.
    /// </summary>
    private CancellationTokenSource _busyCts;
    /// <summary>
    /// Created on the first render and shared by preview and save renders. It is disposed on close.
    /// </summary>
    private StaRenderPool _previewPool;
    private WeaponCatalog _catalog;
    private WeaponAssembler _assembler;
    private ICollectionView _view;
    private WeaponLook _look;
    private List<WeaponSlotChoice> _slots = [];
    /// <summary>
    /// Raised by one for each StartPreview. A render whose number no longer matches is thrown away.
    /// </summary>
    private int _previewVersion;
    private bool _closed;
    /// <summary>
    /// True while the code itself sets controls, so the tint, livery and slot handlers leave _look
    /// alone.
    /// </summary>
    private bool _updating;

    internal WeaponStudioWindow(IViewerHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // The same cache is handed to every WeaponAssembler that ShowCatalog builds, and it
        // outlives them. It is disposed only when the window closes.
        _dictionaries = new StudioDictionaryCache(host, null, 96);
        InitializeComponent();
        // The viewer keys resolve from the host's theme, or from the fallback without one, and the
        // checker behind the picture follows light and dark.
        ViewerTheme.Attach(this);
        // The default case of OnBackgroundChanged looks up this resource, and a theme change
        // replaces it.
        Resources["CheckerBrush"] = ViewerTheme.CreateCheckerBrush(ViewerTheme.IsDark(this));

        foreach ((WeaponShotAngle angle, string label) in Angles)
            AngleCombo.Items.Add(new ComboBoxItem { Content = label, Tag = angle });
        // Selecting here can raise change handlers before any look exists. Their checks for a null
        // _look turn those calls into no-ops.
        AngleCombo.SelectedIndex = 0;
        LiveryCombo.ItemsSource = WeaponNaming.LiveryColours;
        LiveryCombo.SelectedIndex = 0;

        Closed += OnClosed;
        // Stays up until a catalogue arrives or the scan fails.
        ShowEmpty("Finding the weapons…");
    }

    /// <summary>
    /// Opens the weapon studio over an explicitly chosen game install. Scanning the game's RPFs
    /// happens in the background, behind the blocking overlay.
    /// </summary>
    public static WeaponStudioWindow Open(
        IViewerHost host,
        string gameFolder,
        GtaKeys keys,
        Window owner = null,
        Gta4Key gta4Key = null)
    {
        // Arguments are checked before any window is created, so bad input shows nothing.
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrEmpty(gameFolder);
        ArgumentNullException.ThrowIfNull(keys);

        WeaponStudioWindow window = new(host);
        // An owner that has not loaded yet is not used, and the window centres on the screen
        // instead.
        if (owner is not null && owner.IsLoaded)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Shown before the scan starts, so the busy overlay is visible while the scan runs.
        window.Show();

        // The task is stored for WaitIdleAsync. Faults that OpenAsync does not catch itself go to
        // ReportUnexpected.
        window._openTask = window.OpenAsync(gameFolder, keys, gta4Key);
        ViewerUtil.Forget(window._openTask, window.ReportUnexpected);

        return window;
    }

    /// <summary>Shows an already-scanned catalogue at once instead of searching the game folder.
    /// No opener uses this; the tests do instead of writing a folder the size of a GTA V install.</summary>
    internal Task StartCatalog(WeaponCatalog catalog)
    {
        // Must run on the window's dispatcher, because it touches controls directly.
        ViewerUtil.EnsureDispatcherContext(Dispatcher);
        ShowCatalog(catalog);

        // ShowCatalog selects the first weapon, and that selection starts the first preview in the
        // same call, so the task returned is that render. With no weapons, the value is whatever
        // _previewTask held before.
        return _previewTask;
    }

    internal WeaponCatalog Catalog => _catalog;

    internal WeaponLook Look => _look;

    /// <summary>The drawn picture, or null while nothing is drawn.</summary>
    internal BitmapSource PreviewBitmap => PreviewImage.Source as BitmapSource;

    internal IReadOnlyList<WeaponSlotChoice> SlotChoices => _slots;

    /// <summary>What the last preview was assembled from - the models and the textures that did
    /// not resolve - so a test can see them.</summary>
    internal WeaponMeshes LastPreviewMeshes { get; private set; }

    /// <summary>
    /// Searches WeaponList.Items, which follows the view's filter, so a weapon hidden by the search
    /// box is not found. No match sets the selection to null, and OnWeaponSelectionChanged ignores
    /// that.
    /// </summary>
    internal void SelectWeapon(string name)
    {
        WeaponList.SelectedItem = WeaponList.Items.OfType<WeaponListItem>()
                                     .FirstOrDefault(
                                         i => i.Weapon.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Waits until the catalogue scan has finished and nothing is loading.</summary>
    internal async Task WaitIdleAsync(TimeSpan timeout)
    {
        // Polls in steps of at most 100 ms. On timeout or close it simply returns without
        // throwing.
        DateTime until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until && !_closed)
        {
            // The fields are read again on each pass, so a preview started while waiting is picked
            // up on the next round.
            await Task.WhenAny(Task.WhenAll(_openTask, _previewTask), Task.Delay(100));
            if (_openTask.IsCompleted && _previewTask.IsCompleted &&
                BusyOverlay.Visibility != Visibility.Visible)
                return;
        }
    }

    // ------------------------------------------------------------- scanning ----

    private async Task OpenAsync(string gameFolder, GtaKeys keys, Gta4Key gta4Key)
    {
        // Only when this yields null does the slower scan of the game folder start.
        WeaponCatalog catalog = GameFolderScans.FindWeapons(gameFolder);
        if (catalog is null)
        {
            // A GTA IV key chooses the GTA IV scan. Without one, the base game and DLC scan runs.
            string status = gta4Key is null
                ? "Finding the weapons of all DLC packs"
                : "Finding the weapons of GTA IV and its episodes";
            SubtitleText.Text = status + "…";
            try
            {
                // Task.Run keeps the scan off the UI thread. The token is cancelled by the
                // overlay's Cancel button or by closing the window.
                catalog = await RunBusyAsync(
                    status,
                    (progress, ct) => Task.Run(
                        () => gta4Key is null
                            ? GameFolderScans.ScanWeapons(gameFolder, keys, progress, ct)
                            : GameFolderScans.ScanGta4Weapons(gameFolder, gta4Key, progress, ct), ct));
            }
            catch (OperationCanceledException)
            {
                // Once the window has closed, no control is touched.
                if (!_closed)
                {
                    SubtitleText.Text = "";
                    ShowEmpty("Cancelled. Close the window and open it again to search the game folder.");
                }

                return;
            }
            catch (Exception exception)
            {
                if (!_closed)
                {
                    SubtitleText.Text = "";
                    ShowEmpty("The game folder could not be searched.");
                    InfoBar.Show(
                        ViewerMessageSeverity.Error,
                        $"The game folder could not be searched: {ViewerUtil.Describe(exception)}",
                        true);
                }

                return;
            }
        }

        // After the await, execution is back on the dispatcher, so ShowCatalog may set controls.
        if (!_closed)
            ShowCatalog(catalog);
    }

    private void ShowCatalog(WeaponCatalog catalog)
    {
        _catalog = catalog;
        // A catalogue that replaces an earlier one also replaces and disposes that catalogue's
        // assembler.
        _assembler?.Dispose();
        _assembler = new WeaponAssembler(_host, catalog, _dictionaries);

        // Counts the parts of every weapon. The total is shown only in the subtitle for the base
        // game.
        int parts = catalog.Weapons.Sum(w => w.Parts.Count());
        SubtitleText.Text = catalog.IsGta4
            ? $"GTA IV, The Lost and Damned and The Ballad of Gay Tony · {catalog.Weapons.Count} weapons"
            : $"Base game and all DLC packs · {catalog.Weapons.Count} weapons · {parts:N0} components, camos and finishes";
        if (catalog.IsGta4)
        {
            SearchPlaceholder.Text = "Search weapons…";
            NoSlotsText.Text = "GTA IV weapons have no components or tints.";
        }

        // With no weapons the list keeps no view and no preview starts, so _view stays null and
        // UpdateListStatus does nothing.
        if (catalog.Weapons.Count == 0)
        {
            ShowEmpty("No weapons were found in the game folder.");
            return;
        }

        // The list shows wrappers, grouped by their Group property and filtered by Matches.
        ListCollectionView view = new(
            catalog.Weapons.Select(w => new WeaponListItem(w)).ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(WeaponListItem.Group)));
        view.Filter = Matches;
        _view = view;
        WeaponList.ItemsSource = view;
        UpdateListStatus();

        // This selection raises OnWeaponSelectionChanged, which draws the first preview.
        WeaponList.SelectedIndex = 0;
    }

    private bool Matches(object item)
    {
        // Every space-separated word must appear somewhere in SearchText, in any order and
        // ignoring case. For example, "mk pistol" matches an entry whose text holds both words. An
        // empty box matches everything.
        string search = SearchBox.Text.Trim();
        if (search.Length == 0)
            return true;

        return item is WeaponListItem w &&
               search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                     .All(word => w.SearchText.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    // -------------------------------------------------------------- the look ----

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                                           ? Visibility.Visible
                                           : Visibility.Collapsed;
        // Refresh applies Matches again to every item.
        _view?.Refresh();
        UpdateListStatus();
    }

    private void UpdateListStatus()
    {
        if (_view is null || _catalog is null)
            return;

        // Enumerating the view yields only the items that pass the filter. For example, 12 of 80
        // shown gives "12 of 80 weapons".
        int shown = _view.Cast<object>().Count();
        ListStatus.Text = shown == _catalog.Weapons.Count
                              ? $"{shown} weapons"
                              : $"{shown} of {_catalog.Weapons.Count} weapons";
    }

    private void OnWeaponSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection, such as when the filter hides the selected weapon, keeps the current
        // look.
        if (WeaponList.SelectedItem is WeaponListItem item)
            ShowWeapon(item.Weapon);
    }

    private void ShowWeapon(WeaponEntry weapon, bool keepLivery = true)
    {
        // Every control reset below happens under _updating, so only the single StartPreview at
        // the end draws.
        _updating = true;
        try
        {
            // On a normal selection the livery colour carries over from the previous look. Reset
            // passes false, and the first weapon has no previous look, so both start at colour 0.
            _look = WeaponLook.Default(weapon) with { LiveryColour = keepLivery ? _look?.LiveryColour ?? 0 : 0 };
            // Clamps to the last list entry in case the colour index exceeds the list.
            LiveryCombo.SelectedIndex = Math.Min(_look.LiveryColour, LiveryCombo.Items.Count - 1);
            WeaponTitle.Text = weapon.Name;
            WeaponDetail.Text =
                $"{weapon.GroupTitle} · {weapon.PackLabel}\n{weapon.Model.Name}";

            TintCombo.Items.Clear();
            // One item for each tint, with the tint index in Tag. Tint 0 is labelled as the
            // factory finish.
            for (int i = 0; i < weapon.TintCount; i++)
                TintCombo.Items.Add(new ComboBoxItem
                                    {
                                        Content = i == 0 ? "0 (as it comes)" : i.ToString(CultureInfo.CurrentCulture),
                                        Tag = i,
                                    });
            TintCombo.SelectedIndex = 0;
            // The panel appears only when there is more than one tint to choose from.
            TintPanel.Visibility = weapon.TintCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            TintDetail.Text = $"{weapon.TintCount} tints";

            // Slots are paired with _look.Parts by index, so the default look must hold at least
            // one entry for each slot.
            _slots = weapon.Slots.Select((s, i) => new WeaponSlotChoice(s, _look.Parts[i], OnSlotChanged))
                           .ToList();
            SlotItems.ItemsSource = _slots;
            NoSlotsText.Visibility = _slots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _updating = false;
        }

        // Runs after the finally block, once _updating is false again.
        StartPreview();
    }

    private void OnTintChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes and items without an int Tag.
        if (_updating || _look is null || TintCombo.SelectedItem is not ComboBoxItem { Tag: int tint })
            return;

        _look = _look with { Tint = tint };
        StartPreview();
    }

    private void OnLiveryChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _look is null || LiveryCombo.SelectedItem is not WeaponLiveryColour colour)
            return;

        // Stores the colour's Index, not its position in the list.
        _look = _look with { LiveryColour = colour.Index };
        StartPreview();
    }

    /// <summary>Carries a picked part into the look, and refreshes the other panels whose rules
    /// follow from it - replacing a component may offer camos to dress it in.</summary>
    private void OnSlotChanged(WeaponSlotChoice choice)
    {
        if (_updating || _look is null)
            return;

        // A choice with no part clears that slot. Otherwise the look places the part itself.
        WeaponPart part = choice.Selected.Part;
        _look = part is null
                    ? _look.With(choice.Slot, null)
                    : _look.With(part);

        // One pick can change what other slots hold, so every slot is redrawn from the new look.
        // _updating makes any callback those updates raise return at once.
        _updating = true;
        try
        {
            // Stops at the shorter of the two lists.
            for (int i = 0; i < _slots.Count && i < _look.Parts.Count; i++)
                _slots[i].Show(_look.Parts[i]);
        }
        finally
        {
            _updating = false;
        }

        StartPreview();
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Passing false resets the livery colour to 0 as well as the parts and tint.
        if (_look is not null)
            ShowWeapon(_look.Weapon, false);
    }

    private void OnViewOptionChanged(object sender, RoutedEventArgs e)
    {
        // The option controls can raise events while the window is still loading. Those events are
        // ignored until it has loaded.
        if (IsLoaded)
            StartPreview();
    }

    /// <summary>
    /// Falls back to the right side view when nothing valid is selected.
    /// </summary>
    private WeaponShotAngle Angle => AngleCombo.SelectedItem is ComboBoxItem { Tag: WeaponShotAngle angle }
                                         ? angle
                                         : WeaponShotAngle.SideRight;

    private bool LayFlat => LayFlatCheck.IsChecked == true;

    private void OnBackgroundChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null when the handler fires before that element exists during loading.
        if (PreviewHost is null)
            return;

        // Index 0 or any unknown index gives the checker, 1 the theme's base fill, 2 a dark grey,
        // 3 a mid grey and 4 white. Only the host's background changes, and no new render starts.
        PreviewHost.Background = BackgroundCombo.SelectedIndex switch
                                 {
                                     1 => (Brush)FindResource("SolidBackgroundFillColorBaseBrush"),
                                     2 => new SolidColorBrush(Color.FromRgb(32, 32, 32)),
                                     3 => new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                                     4 => Brushes.White,
                                     _ => (Brush)FindResource("CheckerBrush"),
                                 };
    }

    // --------------------------------------------------------------- preview ----

    private void StartPreview()
    {
        if (_look is null || _assembler is null || _closed)
            return;

        // Reset becomes available once a weapon has been drawn.
        ResetButton.IsEnabled = true;

        // Hides the livery panel at once when no camo is fitted. DrawPreviewAsync decides again
        // later from the model's livery rows.
        if (!_look.Parts.Any(p => p?.Kind == WeaponPartKind.Camo))
            LiveryPanel.Visibility = Visibility.Collapsed;

        // The pre-increment gives every request a fresh number, and requests already in flight
        // compare against it.
        _previewTask = DrawPreviewAsync(_look, ++_previewVersion);
        ViewerUtil.Forget(_previewTask, ReportUnexpected);
    }

    private async Task DrawPreviewAsync(WeaponLook look, int version)
    {
        // Each request shows the chip, but only the latest one hides it.
        LoadingChip.Visibility = Visibility.Visible;
        try
        {
            BitmapSource image = await RenderAsync(look, PreviewSize, version);
            // For example, picking weapon A (version 1) and then B (version 2) means A's picture
            // arrives with 1 ≠ 2 and is dropped.
            if (version != _previewVersion || _closed)
                return;

            PreviewImage.Source = image;
            EmptyOverlay.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
            // LastPreviewMeshes belongs to this version here, because RenderAsync records meshes
            // only for the current version.
            if (image is null)
                EmptyText.Text = LastPreviewMeshes is { IsPlaceholder: true }
                                     ? $"{look.Weapon.Name} has only a placeholder model in this game version."
                                     : $"{look.Weapon.Name} has nothing to draw.";
            SaveImageButton.IsEnabled = image is not null;

            WeaponMeshes meshes = LastPreviewMeshes;
            List<string> notes = [];
            // Names at most three missing textures. With five missing it shows three followed by
            // "…".
            if (meshes?.MissingTextures is { Count: > 0 })
                notes.Add("texture not found: " +
                          string.Join(", ", meshes.MissingTextures.Take(3)) +
                          (meshes.MissingTextures.Count > 3 ? " …" : "") + " (drawn grey)");

            // Only the first two warnings are shown.
            if (meshes?.Warnings is { Count: > 0 })
                notes.Add(string.Join("; ", meshes.Warnings.Take(2)));

            if (meshes is not null && look.Weapon.TintCount > 1)
            {
                // Stays enabled while a tint above 0 is chosen, even if the model has no tint
                // rows, so the user can return to 0. With 8 tints in the catalogue but 4 rows in
                // the model, the detail reads "4 tints in the model".
                TintCombo.IsEnabled = meshes.TintRows > 0 || look.Tint > 0;
                TintDetail.Text = meshes.TintRows == 0
                                      ? "the model has no tints"
                                  : meshes.TintRows < look.Weapon.TintCount
                                      ? $"{meshes.TintRows} tints in the model"
                                      : $"{look.Weapon.TintCount} tints";
            }

            // The model's livery rows decide whether the livery panel shows, whatever StartPreview
            // did.
            bool hasLiveries = meshes is not null && meshes.LiveryRows > 0;
            LiveryPanel.Visibility = hasLiveries ? Visibility.Visible : Visibility.Collapsed;
            LiveryDetail.Text = hasLiveries ? $"{meshes.LiveryRows} colours" : "";

            // Any notes take the place of the description in the status line.
            StatusText.Text = notes.Count > 0
                                  ? string.Join(" · ", notes)
                                  : Describe(look, hasLiveries);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failure from a stale request is dropped in the same way as its picture.
            if (version != _previewVersion || _closed)
                return;

            PreviewImage.Source = null;
            SaveImageButton.IsEnabled = false;
            ShowEmpty($"{look.Weapon.Name} could not be drawn.");
            InfoBar.Show(
                ViewerMessageSeverity.Error,
                $"{look.Weapon.Name} could not be drawn: {ViewerUtil.Describe(exception)}",
                true);
        }
        finally
        {
            // An older request that finishes late leaves the chip of the newer one alone.
            if (version == _previewVersion)
                LoadingChip.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Assembles the finished weapon and draws it off-screen.</summary>
    private async Task<BitmapSource> RenderAsync(WeaponLook look, int size, int version)
    {
        CancellationToken ct = _windowCts.Token;
        WeaponMeshes meshes = await _assembler.BuildAsync(look, ct);
        // The save render passes -1, which never equals a preview version, so saving leaves
        // LastPreviewMeshes as it was.
        if (version == _previewVersion)
            LastPreviewMeshes = meshes;

        (System.Windows.Media.Media3D.Vector3D lookDirection, System.Windows.Media.Media3D.Vector3D up) = WeaponShotExporter.Direction(Angle);

        // Lay flat takes an orientation from the assembled meshes. Otherwise the model keeps its
        // own orientation.
        System.Windows.Media.Media3D.Matrix3D? orientation = LayFlat
                                           ? WeaponShotExporter.OrientationFor(meshes.Meshes)
                                           : null;

        _previewPool ??= new StaRenderPool(1);
        return await _previewPool.RunAsync(
                   () => PedShotRenderer.Render(
                       meshes.Meshes,
                       size,
                       lookDirection,
                       up,
                       orientation,
                       2,
                       lighting: ShotLighting.Weapon),
                   ct);
    }

    /// <summary>A status line that names what the picture shows.</summary>
    private static string Describe(WeaponLook look, bool livery)
    {
        // Builds, for example, "Pistol · tint 3 · Extended Clip" from the name, a tint above 0,
        // and each part that differs from its slot's default.
        List<string> parts = [look.Weapon.Name];

        if (look.EffectiveTint > 0)
            parts.Add($"tint {look.EffectiveTint}");

        for (int i = 0; i < look.Parts.Count && i < look.Weapon.Slots.Count; i++)
        {
            WeaponPart part = look.Parts[i];
            // Empty slots and default parts are left out.
            if (part is not null && part != look.Weapon.Slots[i].Default)
                parts.Add(part.Name);
        }

        // The colour is named only when the model actually has livery rows.
        if (livery)
            parts.Add("livery colour " + WeaponNaming.LiveryColourName(look.LiveryColour));

        return string.Join(" · ", parts);
    }

    void IThemeAwareViewer.OnThemeChanged() =>
        Resources["CheckerBrush"] = ViewerTheme.CreateCheckerBrush(ViewerTheme.IsDark(this));

    private void ShowEmpty(string text)
    {
        // Does not clear the picture. Callers clear it when needed.
        EmptyText.Text = text;
        EmptyOverlay.Visibility = Visibility.Visible;
    }

    // ----------------------------------------------------------------- save ----

    private void OnSaveImageClick(object sender, RoutedEventArgs e) =>
        ViewerUtil.Forget(SaveImageAsync(), ReportUnexpected);

    private async Task SaveImageAsync()
    {
        if (_look is null || _assembler is null)
            return;

        // Suggests the weapon's name as the file name, with WebP as the first format.
        SaveFileDialog dialog = new()
                                {
                                    Title = "Save image",
                                    FileName = _look.Weapon.Name,
                                    Filter = "WebP image (*.webp)|*.webp|PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg",
                                };
        if (dialog.ShowDialog(this) != true)
            return;

        // The chosen extension picks the encoder, and any extension not listed falls back to PNG.
        PedShotFormat format = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch
                               {
                                   ".webp" => PedShotFormat.WebP,
                                   ".jpg" or ".jpeg" => PedShotFormat.Jpeg,
                                   _ => PedShotFormat.Png,
                               };

        try
        {
            // Renders the look current after the dialog closes again at 1024 pixels, rather than
            // reusing the preview image.
            BitmapSource image = await RenderAsync(_look, 1024, version: -1);
            if (image is null)
                return; // A weapon with nothing to draw - the button is off, so this cannot happen.
            // Encoding runs on the thread pool, off the UI thread.
            byte[] bytes = await Task.Run(() => PedShotEncoder.Encode(image, format, 90));
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            InfoBar.Show(ViewerMessageSeverity.Success, $"Saved {dialog.FileName}.", true);
            UserMilestones.Succeeded();
            UsageStatistics.Capture(
                "weapon image saved",
                new Dictionary<string, object> { ["format"] = format.ToString().ToLowerInvariant() });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            InfoBar.Show(
                ViewerMessageSeverity.Error,
                $"The image could not be saved: {ViewerUtil.Describe(exception)}",
                true);
        }
    }

    // ------------------------------------------------------ blocking overlay ----

    /// <summary>Runs work behind the overlay with the shared cancellation wiring. The Cancel button
    /// cancels the token handed to the work; closing the window cancels it too.</summary>
    private async Task<T> RunBusyAsync<T>(string title, Func<IProgress<string>, CancellationToken, Task<T>> work)
    {
        // The new source is linked to the window's token, so closing the window also cancels the
        // busy work.
        _busyCts?.Dispose();
        _busyCts = CancellationTokenSource.CreateLinkedTokenSource(_windowCts.Token);
        // The local copy lets the progress callback and the finally block tell whether a later
        // RunBusyAsync has replaced this run. If so, they leave the overlay to that newer run.
        CancellationTokenSource cts = _busyCts;
        BusyTitle.Text = title;
        BusyText.Text = "";
        BusyCancelButton.IsEnabled = true;
        BusyOverlay.Visibility = Visibility.Visible;

        Progress<string> progress = new(text =>
                                        {
                                            if (ReferenceEquals(cts, _busyCts))
                                                BusyText.Text = text;
                                        });
        try
        {
            return await work(progress, cts.Token);
        }
        finally
        {
            if (ReferenceEquals(cts, _busyCts))
                BusyOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void OnBusyCancelClick(object sender, RoutedEventArgs e)
    {
        // Only asks for cancellation. The overlay stays until the work stops and RunBusyAsync's
        // finally block hides it.
        _busyCts?.Cancel();
        BusyCancelButton.IsEnabled = false;
        BusyText.Text = "Cancelling…";
    }

    private void ReportUnexpected(Exception ex)
    {
        // Errors that arrive after close are dropped, because the controls are gone.
        if (_closed)
            return;

        LoadingChip.Visibility = Visibility.Collapsed;
        InfoBar.Show(ViewerMessageSeverity.Error, $"Unexpected error: {ViewerUtil.Describe(ex)}", true);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The owner is activated only when nothing cancelled the close.
        if (!e.Cancel)
            ViewerUtil.ActivateOwnerOnClose(this);
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // _closed is set first so that continuations resuming later skip the UI. Cancelling comes
        // before disposal, so running work stops before its pool, assembler and cache go away.
        _closed = true;
        _windowCts.Cancel();
        _previewPool?.Dispose();
        _assembler?.Dispose();
        _dictionaries.Dispose();
    }
}
