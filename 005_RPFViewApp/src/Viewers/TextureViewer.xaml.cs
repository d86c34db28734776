/*
 * Shows a texture dictionary and, when it can be edited, applies edits through a session and saves
 * the rebuilt bytes through the host. ShowDictionary replaces the session and thumbnail queue.
 * Every session change rebuilds the rows, keeping a row whose entry still holds the same texture
 * object so its thumbnail survives. Selecting a row decodes its mip on a worker, and each new
 * decode cancels the last through _viewCts. Imports run under _editCts in RunBusyAsync, and its
 * _busy count together with _saving disables the commands. SaveAsync snapshots the textures and
 * accepts the changes only if nothing changed while it wrote.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RPFView.App.Services;
using RPFView.App.Viewers.TextureEditing;
using RPFView.Textures;

namespace RPFView.App.Viewers;

/// <summary>
/// Texture dictionary viewer: the textures with thumbnails, one texture by mip, channel and zoom on
/// a checker background, copy and save of the image. Given an edit path and a host it also edits:
/// replace, add, rename, remove and discard through a <see cref="TextureEditSession"/>, and saves the
/// dictionary back through the host, which checks it against the content stamp it was opened with.
/// </summary>
public partial class TextureViewer : UserControl, IThemeAwareViewer, IUnsavedEditsSource
{
    private const int ThumbnailSize = 96;

    /// <summary>
    /// ResetState disposes this queue and makes a new one for each dictionary; every row's list
    /// item is handed the queue current when the row is made.
    /// </summary>
    private ThumbnailQueue _queue = new(ThumbnailSize);
    private List<TextureRow> _rows = [];
    private TextureDictionary? _dictionary;
    /// <summary>
    /// Null means read-only: nothing is open, the dictionary is RDR2, or no path was given. A save
    /// can move it to the path the host actually wrote.
    /// </summary>
    private string? _editPath;
    /// <summary>
    /// The stamp of the bytes last read or written, which is passed to a conflict-checking host as
    /// the expected stamp.
    /// </summary>
    private string? _contentStamp;
    /// <summary>
    /// Never null. CancelEditing cancels it and puts a fresh one in its place, so work started
    /// afterwards is not born cancelled.
    /// </summary>
    private CancellationTokenSource _editCts = new();
    /// <summary>
    /// Belongs to the decode that is shown now; each DecodeAsync cancels the previous one before it
    /// starts.
    /// </summary>
    private CancellationTokenSource? _viewCts;
    /// <summary>
    /// The decoded BGRA of the shown mip, kept so that a channel change filters it again without
    /// decoding it again.
    /// </summary>
    private DecodedImage? _shown;
    /// <summary>
    /// The texture whose decode was started last. RebuildRows compares it with the selected entry's
    /// texture to notice a replace on the same row.
    /// </summary>
    private GameTexture? _shownTexture;
    /// <summary>
    /// The bitmap on screen after channel filtering; copy and save-image act on exactly this
    /// bitmap.
    /// </summary>
    private BitmapSource? _shownBitmap;
    /// <summary>
    /// A count rather than a flag, so overlapping imports keep the commands disabled until the last
    /// one ends.
    /// </summary>
    private int _busy;
    private bool _saving;
    /// <summary>
    /// The value last reported through UnsavedEditsChanged, so the event fires only when the value
    /// flips.
    /// </summary>
    private bool _lastDirty;
    /// <summary>
    /// Set while this code itself changes ItemsSource or the mip list, so that the selection
    /// handlers skip those changes.
    /// </summary>
    private bool _suppressEvents;

    public TextureViewer()
    {
        InitializeComponent();
        // The empty session lets every member use Session before a dictionary is shown. It takes
        // Authoring as it is now; a later Authoring reaches the sessions that ShowDictionary and
        // Clear create.
        Session = new TextureEditSession([], Authoring);
        PreviewKeyDown += OnViewerKeyDown;
        // Unloading stops a decode in flight; its result would be dropped.
        Unloaded += (_, _) => _viewCts?.Cancel();
        ViewerTheme.Attach(this);
        OnThemeChanged();
        UpdateCommandStates();
    }

    /// <summary>Encodes, renames and builds for the edit session; the harness puts a slow one here.</summary>
    internal ITextureAuthoring Authoring { get; set; } = TextureAuthoringService.Instance;

    /// <summary>Loads image files and saves the dictionary; without it the viewer only shows.</summary>
    public IViewerHost? Host { get; set; }

    /// <summary>The import options used when no dialog is asked for, and the dialog's starting point.</summary>
    internal static TextureImportOptions ImportOptions { get; set; } = TextureImportOptions.Default;

    internal TextureEditSession Session { get; private set; }

    public event EventHandler? UnsavedEditsChanged;

    /// <summary>
    /// A read-only view never counts as unsaved, even if its session were dirty.
    /// </summary>
    public bool HasUnsavedEdits => _editPath is not null && Session.IsDirty;

    public bool IsSaving => _saving;

    /// <summary>The message the viewer shows now: the info bar's, else the status line.</summary>
    public string InfoMessage => InfoBar.Message.Length > 0 ? InfoBar.Message : StatusText.Text;

    /// <summary>
    /// Editing needs both a path to write to and a host to write through.
    /// </summary>
    private bool IsEditable => _editPath is not null && Host is not null;

    private TextureRow? SelectedRow => TextureList.SelectedItem as TextureRow;

    /// <summary>
    /// Shows <paramref name="dictionary"/>. With <paramref name="editPath"/> (the file's path) and a
    /// <see cref="Host"/>, its textures can be edited and saved back there; <paramref name="contentStamp"/>
    /// is the stamp of the file as it was read, which the save checks against.
    /// </summary>
    public void ShowDictionary(TextureDictionary dictionary, string title, string? editPath, string? contentStamp = null)
    {
        ViewerUtil.EnsureDispatcherContext(Dispatcher);
        // This runs while Session is still the old one, so the old session's Changed handler is
        // removed and its import and decode are cancelled.
        ResetState();
        _dictionary = dictionary;
        _contentStamp = contentStamp;
        // RDR2 dictionaries are shown only: the writer makes GTA V and GTA IV dictionaries.
        _editPath = dictionary.IsRdr2 ? null : editPath;
        // Session.IsGta4 later sets the GTA IV mode of both the importer and the options dialog.
        Session = new TextureEditSession(dictionary.Textures, Authoring) { IsGta4 = dictionary.IsGta4, IsGen9 = dictionary.IsGen9 };
        Session.Changed += OnSessionChanged;

        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Textures" : title;
        InfoBar.Hide();
        // The notice appears only when editing was asked for, not for a plain view.
        if (editPath is not null && dictionary.IsRdr2)
            InfoBar.Show(ViewerMessageSeverity.Informational, "RDR2 texture dictionaries cannot be written back, so this one is read-only.");
        RebuildRows();
        if (_rows.Count == 0)
            ShowMessage("This dictionary holds no textures.");
        UpdateSubtitle();
        UpdateCommandStates();
        // Replacing a dirty session with a clean one raises the event once, with no unsaved edits.
        RaiseIfDirtyChanged();
    }

    public void Clear()
    {
        ResetState();
        _dictionary = null;
        Session = new TextureEditSession([], Authoring);
        TitleText.Text = "Textures";
        SubtitleText.Text = "";
        InfoBar.Hide();
        TextureList.ItemsSource = null;
        UpdateCommandStates();
        RaiseIfDirtyChanged();
    }

    private void ResetState()
    {
        // CancelEditing still sees the old rows here, so their rename boxes are closed.
        CancelEditing();
        _viewCts?.Cancel();
        _queue.Dispose();
        _queue = new ThumbnailQueue(ThumbnailSize);
        Session.Changed -= OnSessionChanged;
        _rows = [];
        _editPath = null;
        _contentStamp = null;
        // ShowImage(null) also drops the decoded pixels, so ApplyChannels cannot bring back the
        // previous dictionary's image.
        ShowImage(null);
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        RebuildRows();
        UpdateSubtitle();
        UpdateCommandStates();
        RaiseIfDirtyChanged();
    }

    /// <summary>Makes a row per entry, keeping the rows (and thumbnails) of entries whose texture did not change.</summary>
    private void RebuildRows()
    {
        TextureEditEntry? selected = SelectedRow?.Entry;
        // The old rows are keyed by entry object, so a kept entry can find its row.
        var old = _rows.ToDictionary(r => r.Entry);
        var rows = new List<TextureRow>(Session.Entries.Count);
        for (int i = 0; i < Session.Entries.Count; i++)
        {
            TextureEditEntry entry = Session.Entries[i];
            // An entry whose texture was replaced gets a new row and list item, and so a new
            // thumbnail. An entry that was only renamed in place keeps its row and just refreshes
            // its name and state.
            if (old.TryGetValue(entry, out TextureRow? row) && ReferenceEquals(row.Item.Texture, entry.Texture))
                row.Refresh();
            else
                row = new TextureRow(entry, new TextureListItem(entry.Texture, i, _queue));
            rows.Add(row);
        }

        _rows = rows;
        // Swapping ItemsSource clears the selection. Without the flag, the handler would commit
        // renames and decode for that transient state.
        _suppressEvents = true;
        TextureList.ItemsSource = rows;
        _suppressEvents = false;
        // The previously selected entry is selected again if it survived. Otherwise the first row
        // is selected, or nothing when the list is empty.
        TextureList.SelectedItem = rows.FirstOrDefault(r => r.Entry == selected) ?? rows.FirstOrDefault();
        // Selecting the row that was selected raises no change, yet its texture may be new.
        if (SelectedRow is null || !ReferenceEquals(SelectedRow.Entry.Texture, _shownTexture))
            ShowSelected();
    }

    private void UpdateSubtitle()
    {
        // For example, "12 textures · GTA V · unsaved: 1 added, 2 changed, 0 removed". GTA IV is
        // tested first, then RDR2, then Gen9.
        int count = Session.Entries.Count;
        string text = $"{count} texture{(count == 1 ? "" : "s")}";
        if (_dictionary is { } d)
            text += d.IsGta4 ? " · GTA IV" : d.IsRdr2 ? " · RDR2" : d.IsGen9 ? " · GTA V Enhanced" : " · GTA V";
        if (_editPath is not null && Host is not null)
        {
            var (added, modified, removed) = Session.Counts;
            text += Session.IsDirty ? $" · unsaved: {added} added, {modified} changed, {removed} removed" : " · editable";
        }
        SubtitleText.Text = text;
    }

    private void UpdateCommandStates()
    {
        bool editable = IsEditable;
        // Idle means no import is running and no save is in progress.
        bool idle = _busy == 0 && !_saving;
        EditBar.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
        bool selected = SelectedRow is not null;
        ReplaceButton.IsEnabled = idle && selected;
        AddButton.IsEnabled = idle;
        RenameButton.IsEnabled = idle && selected;
        RemoveButton.IsEnabled = idle && selected;
        // Save and Discard only make sense with pending changes.
        SaveButton.IsEnabled = idle && Session.IsDirty;
        DiscardButton.IsEnabled = idle && Session.IsDirty;
        CopyButton.IsEnabled = _shownBitmap is not null;
        SaveImageButton.IsEnabled = _shownBitmap is not null;
        // A null cursor falls back to the inherited one.
        Cursor = _busy > 0 || _saving ? Cursors.Wait : null;
    }

    private void RaiseIfDirtyChanged()
    {
        // Adding to a clean session raises the event once; further edits that leave it dirty raise
        // nothing.
        bool dirty = HasUnsavedEdits;
        if (dirty == _lastDirty)
            return;
        _lastDirty = dirty;
        UnsavedEditsChanged?.Invoke(this, EventArgs.Empty);
    }

    // --- one texture ---

    private void OnTextureSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the selection changes that RebuildRows makes itself.
        if (_suppressEvents) return;
        // Leaving a row ends its rename.
        foreach (var row in _rows.Where(r => r.IsRenaming && r != SelectedRow).ToList())
            CommitRename(row, commitDuplicate: false);
        // Reached only for the user's own selection changes.
        ShowSelected();
        UpdateCommandStates();
    }

    private void ShowSelected()
    {
        // With no selection, the decode is cancelled and the image, details and shown texture are
        // cleared.
        if (SelectedRow is not { } row)
        {
            _viewCts?.Cancel();
            _shownTexture = null;
            ShowImage(null);
            DetailsText.Text = "";
            return;
        }

        GameTexture texture = row.Entry.Texture;
        // Filling MipCombo and setting index 0 would fire OnMipChanged and start a second decode
        // of the same level.
        _suppressEvents = true;
        MipCombo.Items.Clear();
        int count = TextureImaging.MipCount(texture);
        for (int level = 0; level < count; level++)
            MipCombo.Items.Add($"Mip {level} · {TextureImaging.MipWidth(texture, level)}×{TextureImaging.MipHeight(texture, level)}");
        MipCombo.SelectedIndex = 0;
        // A single-level texture leaves nothing to choose.
        MipCombo.IsEnabled = count > 1;
        _suppressEvents = false;
        // Forget hands any fault to ReportUnexpected, since nothing awaits this task.
        ViewerUtil.Forget(DecodeAsync(texture, 0), ReportUnexpected);
    }

    private void OnMipChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the list is being cleared.
        if (_suppressEvents || SelectedRow is not { } row || MipCombo.SelectedIndex < 0) return;
        ViewerUtil.Forget(DecodeAsync(row.Entry.Texture, MipCombo.SelectedIndex), ReportUnexpected);
    }

    private async Task DecodeAsync(GameTexture texture, int level)
    {
        _viewCts?.Cancel();
        // The local cts is kept so that the later checks test this decode's token and not a newer
        // decode's token.
        var cts = _viewCts = new CancellationTokenSource();
        // This is set before any await, so RebuildRows treats a decode as already shown for this
        // texture.
        _shownTexture = texture;
        // The details appear at once; the stretched value range is added once the decode finishes.
        DetailsText.Text = Describe(texture, null);
        if (!texture.HasData)
        {
            ShowImage(null);
            ShowMessage("This texture holds no pixel data (it is only a reference by name).");
            return;
        }

        DecodedImage image;
        try
        {
            // The token only stops a task that has not started. A Decode that is already running
            // finishes, and the check below drops its result.
            image = await Task.Run(() => TextureImaging.Decode(texture, level, forViewing: true), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // A failure after cancellation is ignored, because a newer decode owns the view.
            if (cts.IsCancellationRequested) return;
            ShowImage(null);
            ShowMessage("Could not decode the texture: " + ViewerUtil.Describe(ex));
            return;
        }

        if (cts.IsCancellationRequested) return;
        _shown = image;
        DetailsText.Text = Describe(texture, image);
        ApplyChannels();
    }

    private static string Describe(GameTexture texture, DecodedImage? image)
    {
        string text = $"{texture.Name} · {texture.Width}×{texture.Height} · {TextureImaging.FormatName(texture)} · "
            + $"{TextureImaging.MipCount(texture)} mip{(TextureImaging.MipCount(texture) == 1 ? "" : "s")}";
        if (texture.Metadata?.Usage is { } usage)
            text += $" · {usage}";
        if (texture.HasData)
            text += $" · {ViewerUtil.FormatBytes(texture.Data!.Length)}";
        // Present only after a decode, which makes the shown values differ from the stored ones.
        if (image?.Stretched is { } range)
            text += $" · values {range.Min:G4}…{range.Max:G4} stretched for viewing";
        return text;
    }

    private void OnChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection event can fire while InitializeComponent is still building the controls,
        // before ImageView exists.
        if (ImageView is null) return;
        ApplyChannels();
    }

    /// <summary>Shows the decoded mip through the chosen channels.</summary>
    private void ApplyChannels()
    {
        // Nothing decoded yet, for example a texture with no data or a decode still running.
        if (_shown is not { } image)
            return;
        (ChannelMask mask, bool alphaAsGrey) = ChannelCombo.SelectedIndex switch
        {
            1 => (ChannelMask.Red | ChannelMask.Green | ChannelMask.Blue, false),
            2 => (ChannelMask.Red, false),
            3 => (ChannelMask.Green, false),
            4 => (ChannelMask.Blue, false),
            5 => (ChannelMask.All, true),
            _ => (ChannelMask.All, false),
        };
        // Filters the kept decoded pixels, so switching channels never decodes again.
        byte[] pixels = TextureImaging.ApplyChannels(image.Bgra, mask, alphaAsGrey);
        ShowImage(ViewerUtil.CreateBgraBitmap(pixels, image.Width, image.Height));
    }

    private void ShowImage(BitmapSource? bitmap)
    {
        _shownBitmap = bitmap;
        // Clearing the bitmap also drops the decoded pixels; setting a bitmap from ApplyChannels
        // keeps them.
        if (bitmap is null)
            _shown = null;
        ImageView.Source = bitmap;
        // Any message is hidden here, so callers call ShowMessage after ShowImage(null), as
        // DecodeAsync does.
        MessageText.Visibility = Visibility.Collapsed;
        ApplyZoom();
        // Copy and save-image follow whether a bitmap is shown.
        UpdateCommandStates();
    }

    private void ShowMessage(string text)
    {
        MessageText.Text = text;
        MessageText.Visibility = Visibility.Visible;
    }

    private void OnZoomChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ImageView is null) return;
        ApplyZoom();
    }

    /// <summary>Fit shrinks a large image into the pane; a percentage shows it at that scale, with scroll bars.</summary>
    private void ApplyZoom()
    {
        // A tag such as "2" shows the image at double size with nearest-neighbour scaling, so the
        // pixels stay sharp; "0.5" shows it at half size with high-quality scaling. An item
        // without a parseable tag falls back to fit.
        if (ZoomCombo.SelectedItem is ComboBoxItem { Tag: string tag } && double.TryParse(tag, System.Globalization.CultureInfo.InvariantCulture, out double zoom))
        {
            ImageView.Stretch = Stretch.None;
            ImageView.LayoutTransform = new ScaleTransform(zoom, zoom);
            RenderOptions.SetBitmapScalingMode(ImageView, zoom > 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            ImageScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            ImageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        else
        {
            ImageView.Stretch = Stretch.Uniform;
            ImageView.LayoutTransform = Transform.Identity;
            RenderOptions.SetBitmapScalingMode(ImageView, BitmapScalingMode.HighQuality);
            ImageScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            ImageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
    }

    void IThemeAwareViewer.OnThemeChanged() => OnThemeChanged();

    /// <summary>
    /// The checker background is chosen for the current light or dark theme, so transparent pixels
    /// stay visible.
    /// </summary>
    private void OnThemeChanged() => ImageBorder.Background = ViewerTheme.CreateCheckerBrush(ViewerTheme.IsDark(this));

    // --- copy and save ---

    private void OnCopyImage(object sender, RoutedEventArgs e) => CopyImage();

    private void CopyImage()
    {
        if (_shownBitmap is null) return;
        // A null result means the copy worked; otherwise the string is the error to show.
        string? error = ViewerUtil.CopyImageToClipboard(_shownBitmap);
        if (error is null)
            InfoBar.Show(ViewerMessageSeverity.Success, "Copied the image to the clipboard.", autoHide: true);
        else
            InfoBar.Show(ViewerMessageSeverity.Error, error);
    }

    private async void OnSaveImage(object sender, RoutedEventArgs e)
    {
        // Saving needs both the shown bitmap and the row whose name goes into the file name.
        if (_shownBitmap is not { } bitmap || SelectedRow is not { } row) return;
        try
        {
            // A texture named "rock" at mip 2 is offered as "rock_mip2.png"; mip 0 gets no suffix,
            // and a level of -1 counts as 0.
            int level = Math.Max(0, MipCombo.SelectedIndex);
            var dialog = new SaveFileDialog
            {
                Title = "Save image",
                FileName = ViewerUtil.SanitizeFileName(row.Name + (level > 0 ? $"_mip{level}" : ""), "texture") + ".png",
                Filter = "PNG image (*.png)|*.png",
                AddExtension = true,
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(ViewerUtil.OwnerOf(this)) != true) return;
            string path = dialog.FileName;
            // This is the channel-filtered bitmap on screen, not the raw mip.
            byte[] png = ViewerUtil.EncodePng(bitmap);
            await File.WriteAllBytesAsync(path, png);
            InfoBar.Show(ViewerMessageSeverity.Success, "Saved " + path, autoHide: true);
        }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "Could not save the image: " + ViewerUtil.Describe(ex));
        }
    }

    // --- editing ---

    private TextureImporter CreateImporter() =>
        new(Authoring, (path, ct) => Host!.LoadImageFileAsync(path, ct)) { Gta4 = Session.IsGta4 };

    /// <summary>Asks for the import options when they say so; null when the user cancelled.</summary>
    private TextureImportOptions? AskOptions(TextureImportDialogContext context)
    {
        // With AskEveryTime off, the remembered options are used without a dialog.
        if (!ImportOptions.AskEveryTime)
            return ImportOptions;
        // The session's GTA IV flag overrides whatever the context held.
        var dialog = new TextureImportOptionsDialog(context with { Gta4 = Session.IsGta4 }) { Owner = ViewerUtil.OwnerOf(this) };
        if (dialog.ShowDialog() != true)
            return null;
        // The accepted options become the remembered ones, including a choice to stop asking.
        ImportOptions = dialog.Options;
        return dialog.Options;
    }

    /// <summary>Runs an import or other slow edit with the wait cursor; <see cref="CancelEditing"/> abandons it.</summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> work)
    {
        // The token is taken before any await. CancelEditing replaces _editCts, so it cancels this
        // work without affecting work started later.
        CancellationToken ct = _editCts.Token;
        _busy++;
        UpdateCommandStates();
        try
        {
            await work(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            StatusText.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, ViewerUtil.Describe(ex));
        }
        finally
        {
            _busy--;
            UpdateCommandStates();
        }
    }

    /// <summary>Replaces the selected texture's pixels with <paramref name="file"/> (PNG, JPG, DDS, …); its name stays.</summary>
    public async Task ReplaceSelectedAsync(string file)
    {
        if (!IsEditable || SelectedRow is not { } row) return;
        // The entry is held so that a selection change during the import still replaces the right
        // texture.
        TextureEditEntry entry = row.Entry;
        bool dds = TextureNameRules.IsDds(file);
        // The context lists the texture being replaced, so the dialog can offer to match it, and
        // reports no name conflicts.
        TextureImportOptions? options = AskOptions(new TextureImportDialogContext(
            "Replace texture", $"{entry.Name}  ←  {Path.GetFileName(file)}", ImportOptions, [entry.Texture], 0, !dds, dds, "Replace"));
        if (options is null) return;

        await RunBusyAsync(async ct =>
        {
            GameTexture texture = await CreateImporter().ImportAsync(new TextureImportRequest(file, entry.Name, entry.Texture), options, ct);
            ct.ThrowIfCancellationRequested();
            // The entry may have been removed or discarded while the import ran.
            if (!Session.Entries.Contains(entry))
                throw new InvalidOperationException($"“{entry.Name}” is no longer in the dictionary.");
            Session.Replace(entry, texture);
            StatusText.Text = $"Replaced {entry.Name} with {Path.GetFileName(file)}.";
        });
    }

    /// <summary>Adds a texture per file, named after the file; a name already present replaces that texture or is made unique, as the options say.</summary>
    public async Task AddTexturesAsync(IEnumerable<string> files)
    {
        // The files are materialized once, because the list is walked several times.
        var list = files.ToList();
        if (!IsEditable || list.Count == 0) return;
        // For example, "C:\\art\\My Rock.png" becomes "My_Rock".
        var names = list.Select(TextureNameRules.FromFileName).ToList();
        // Distinct entries, so two files that clash with the same texture count as one conflict in
        // the dialog.
        var clashing = names.Select(n => Session.Find(n)).OfType<TextureEditEntry>().Distinct().ToList();
        bool anyDds = list.Any(TextureNameRules.IsDds);
        string subtitle = list.Count == 1
            ? Path.GetFileName(list[0])
            : $"{list.Count} files: {string.Join(", ", list.Take(3).Select(Path.GetFileName))}{(list.Count > 3 ? ", …" : "")}";
        TextureImportOptions? options = AskOptions(new TextureImportDialogContext(
            "Add textures", subtitle, ImportOptions, clashing.Select(c => c.Texture).ToList(), clashing.Count,
            list.Any(f => !TextureNameRules.IsDds(f)), anyDds, "Add"));
        if (options is null) return;

        await RunBusyAsync(async ct =>
        {
            var failed = new List<string>();
            int added = 0, replaced = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // Cancellation stops the loop before the next file and reaches RunBusyAsync as
                // "Cancelled".
                ct.ThrowIfCancellationRequested();
                try
                {
                    // The lookup is repeated per file, because earlier files in the batch may have
                    // added names. With two "rock.png" files from different folders and no texture
                    // named "rock", Replace adds "rock" and then replaces it with the second file,
                    // while KeepBoth adds "rock" and "rock_2".
                    TextureEditEntry? existing = Session.Find(names[i]);
                    if (existing is not null && options.NameConflict == TextureNameConflict.Replace)
                    {
                        GameTexture texture = await CreateImporter().ImportAsync(new TextureImportRequest(list[i], existing.Name, existing.Texture), options, ct);
                        ct.ThrowIfCancellationRequested();
                        Session.Replace(existing, texture);
                        replaced++;
                    }
                    else
                    {
                        // The unique name is taken before the import, so the texture is encoded
                        // under its final name.
                        string name = Session.MakeUniqueName(names[i]);
                        GameTexture texture = await CreateImporter().ImportAsync(new TextureImportRequest(list[i], name, null), options, ct);
                        ct.ThrowIfCancellationRequested();
                        Session.Add(texture, name);
                        added++;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed.Add($"{Path.GetFileName(list[i])}: {ViewerUtil.Describe(ex)}");
                }
            }

            // For example, "Added 2 textures, replaced 1."
            StatusText.Text = $"Added {added} texture{(added == 1 ? "" : "s")}" + (replaced > 0 ? $", replaced {replaced}" : "") + ".";
            // At most three failures are spelled out; the count covers all of them.
            if (failed.Count > 0)
                InfoBar.Show(ViewerMessageSeverity.Warning,
                    $"{failed.Count} file{(failed.Count == 1 ? "" : "s")} could not be added: {string.Join("; ", failed.Take(3))}{(failed.Count > 3 ? "; …" : "")}");
        });
    }

    /// <summary>Opens the name box of the selected texture.</summary>
    public void BeginRename()
    {
        // Renaming is refused during an import, whose result could replace the entry.
        if (!IsEditable || _busy > 0 || SelectedRow is not { } row) return;
        // Only one name box is open at a time.
        foreach (var other in _rows.Where(r => r.IsRenaming && r != row))
            other.IsRenaming = false;
        // The text and error are reset before the box is shown. OnRenameBoxVisibleChanged then
        // focuses the box and selects that text.
        row.RenameText = row.Name;
        row.RenameError = null;
        row.IsDuplicateName = false;
        row.IsRenaming = true;
    }

    /// <summary>
    /// Renames the row's texture to its <see cref="TextureRow.RenameText"/>. A name (or name hash)
    /// of another texture is refused unless <paramref name="commitDuplicate"/>, which removes that
    /// other texture first; a badly formed name is always refused and the box stays open.
    /// </summary>
    internal void CommitRename(TextureRow row, bool commitDuplicate)
    {
        // Guards against a second commit, such as LostFocus firing after Enter has already closed
        // the box.
        if (!row.IsRenaming) return;
        string name = row.RenameText.Trim();
        string? problem = Session.ValidateName(name, row.Entry);
        if (problem is not null)
        {
            // A clashing texture is looked up only for a well-formed name, so a badly formed name
            // never removes anything.
            TextureEditEntry? other = TextureNameRules.ValidateFormat(name) is null ? Session.Find(name) : null;
            // Refused when the problem is not a clash with another entry, or when replacing that
            // entry was not allowed.
            if (other is null || other == row.Entry || !commitDuplicate)
            {
                row.RenameError = problem;
                // This flag lets the row offer the replace button, which commits again with
                // commitDuplicate.
                row.IsDuplicateName = other is not null && other != row.Entry;
                return;
            }
            // The other texture is removed first, so the rename below no longer clashes.
            Session.Remove(other);
        }

        // The box closes before the rename, so a rename error shown below leaves it closed.
        row.IsRenaming = false;
        row.IsDuplicateName = false;
        row.RenameError = null;
        try
        {
            Session.Rename(row.Entry, name);
        }
        catch (ArgumentException ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, ex.Message);
        }
    }

    /// <summary>Closes an open name box without renaming and abandons an import in flight.</summary>
    public void CancelEditing()
    {
        // RenameError is left as it is; BeginRename clears it the next time a box opens.
        foreach (var row in _rows.Where(r => r.IsRenaming))
        {
            row.IsRenaming = false;
            row.IsDuplicateName = false;
        }
        // Cancelling abandons an import in flight; the fresh source serves later work.
        _editCts.Cancel();
        _editCts = new CancellationTokenSource();
    }

    private void RemoveSelected()
    {
        if (!IsEditable || _busy > 0 || SelectedRow is not { } row) return;
        // The session's Changed event rebuilds the rows, and the first row is selected when the
        // removed row was the selected one.
        Session.Remove(row.Entry);
        StatusText.Text = $"Removed {row.Name}.";
    }

    private void Discard()
    {
        // Discard is allowed during an import but not during a save; the import is cancelled
        // first, so it cannot add its texture afterwards.
        if (!IsEditable || _saving) return;
        CancelEditing();
        Session.Discard();
        StatusText.Text = "Changes discarded.";
    }

    /// <summary>
    /// Writes the dictionary back through the host. The host asks before it replaces a file that
    /// changed since it was read (the content stamp); its answer may be a different path (a mods
    /// copy), which later saves go to.
    /// </summary>
    public async Task SaveAsync()
    {
        // Nothing to write, already writing, or read-only.
        if (!IsEditable || _saving || !Session.IsDirty) return;
        // Problems are reported before any build or write.
        string? problem = Session.ValidateForSave();
        if (problem is not null)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, problem);
            return;
        }

        // The host, path, textures and session are captured before the awaits, because
        // ShowDictionary may replace them while the save runs.
        IViewerHost host = Host!;
        string path = _editPath!;
        IReadOnlyList<GameTexture> snapshot = Session.CurrentTextures;
        TextureEditSession session = Session;
        _saving = true;
        UpdateCommandStates();
        try
        {
            // The build runs on a worker thread from the snapshot, not from the live session.
            byte[] bytes = await Task.Run(() => session.Build(snapshot));
            // A conflict-checking host gets the stamp so it can ask before overwriting a changed
            // file; any other host just writes.
            string? written = host is IConflictCheckingViewerHost checking
                ? await checking.SaveTextureDictionaryAsync(path, bytes, new HostSaveOptions { ExpectedContentStamp = _contentStamp })
                : await host.SaveTextureDictionaryAsync(path, bytes);
            // Null means the host wrote nothing, so the edits stay pending.
            if (written is null)
            {
                InfoBar.Show(ViewerMessageSeverity.Informational, "The dictionary was not saved; your changes are kept.");
                return;
            }
            // Another dictionary is shown now, so its path, stamp and session must not be touched;
            // the finally block still refreshes the UI for it.
            if (!ReferenceEquals(session, Session))
                return;

            // Later saves go to the path that was actually written.
            _editPath = written;
            // The stamp of the bytes just written, which the next save is checked against.
            _contentStamp = ContentStamp.Compute(bytes);
            // Edits made while saving were not written, so they stay pending.
            if (Session.CurrentTextures.SequenceEqual(snapshot))
                Session.AcceptChanges();
            // The count comes from the snapshot, which is what was written.
            InfoBar.Show(ViewerMessageSeverity.Success, $"Saved {snapshot.Count} texture{(snapshot.Count == 1 ? "" : "s")} to {written}.", autoHide: true);
        }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "Could not save the dictionary: " + ViewerUtil.Describe(ex));
        }
        finally
        {
            // This runs on every outcome, including a save that was declined or failed.
            _saving = false;
            UpdateSubtitle();
            UpdateCommandStates();
            RaiseIfDirtyChanged();
        }
    }

    private void OnReplaceClick(object sender, RoutedEventArgs e)
    {
        // The filter accepts the image kinds the decoder reads, DDS included.
        var dialog = new OpenFileDialog { Title = "Replace texture", Filter = ImageFileDecoder.DialogFilter };
        if (dialog.ShowDialog(ViewerUtil.OwnerOf(this)) == true)
            ViewerUtil.Forget(ReplaceSelectedAsync(dialog.FileName), ReportUnexpected);
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Add textures", Filter = ImageFileDecoder.DialogFilter, Multiselect = true };
        if (dialog.ShowDialog(ViewerUtil.OwnerOf(this)) == true)
            ViewerUtil.Forget(AddTexturesAsync(dialog.FileNames), ReportUnexpected);
    }

    private void OnRenameClick(object sender, RoutedEventArgs e) => BeginRename();
    private void OnRemoveClick(object sender, RoutedEventArgs e) => RemoveSelected();
    private void OnDiscardClick(object sender, RoutedEventArgs e) => Discard();
    private void OnSaveClick(object sender, RoutedEventArgs e) => ViewerUtil.Forget(SaveAsync(), ReportUnexpected);

    private void OnOptionsClick(object sender, RoutedEventArgs e)
    {
        // The defaults context, with the session's GTA IV flag, lets the user edit the remembered
        // options without importing.
        var dialog = new TextureImportOptionsDialog(TextureImportDialogContext.ForDefaults(ImportOptions) with { Gta4 = Session.IsGta4 })
        {
            Owner = ViewerUtil.OwnerOf(this),
        };
        // Only an accepted dialog changes the remembered options.
        if (dialog.ShowDialog() == true)
            ImportOptions = dialog.Options;
    }

    private void OnRenameTextChanged(object sender, TextChangedEventArgs e)
    {
        // The name is checked as it is typed. The current name itself is no error, and the
        // duplicate flag resets so the replace button waits for a commit attempt.
        if (sender is FrameworkElement { DataContext: TextureRow { IsRenaming: true } row })
        {
            string name = ((TextBox)sender).Text.Trim();
            row.RenameError = name == row.Entry.Name ? null : Session.ValidateName(name, row.Entry);
            row.IsDuplicateName = false;
        }
    }

    private void OnRenameKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TextureRow row }) return;
        if (e.Key == Key.Enter)
        {
            // Enter never replaces a duplicate; only the replace button does that.
            CommitRename(row, commitDuplicate: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes the box without renaming.
            row.IsRenaming = false;
            row.IsDuplicateName = false;
            e.Handled = true;
        }
    }

    private void OnRenameLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // A name that cannot be used keeps the box open, so focus may leave it (for the replace button).
        if (sender is FrameworkElement { DataContext: TextureRow { IsRenaming: true } row } && row.RenameError is null)
            CommitRename(row, commitDuplicate: false);
    }

    private void OnRenameBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The focus call is deferred to input priority, so the box that has just become visible
        // can take focus.
        if (sender is TextBox { IsVisible: true } box)
            Dispatcher.InvokeAsync(() => { box.Focus(); box.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnReplaceDuplicateClick(object sender, RoutedEventArgs e)
    {
        // This is the only path that lets a rename remove the texture it clashes with.
        if (sender is FrameworkElement { DataContext: TextureRow row })
            CommitRename(row, commitDuplicate: true);
    }

    private void OnViewerKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box, such as the name box, are left for editing the text.
        if (e.OriginalSource is TextBox) return;
        var modifiers = Keyboard.Modifiers;
        // Ctrl+S and Delete act only when editing is possible; F2 relies on BeginRename's own
        // checks.
        if (e.Key == Key.C && modifiers == ModifierKeys.Control)
            CopyImage();
        else if (e.Key == Key.S && modifiers == ModifierKeys.Control && IsEditable)
            ViewerUtil.Forget(SaveAsync(), ReportUnexpected);
        else if (e.Key == Key.F2 && modifiers == ModifierKeys.None)
            BeginRename();
        else if (e.Key == Key.Delete && modifiers == ModifierKeys.None && IsEditable)
            RemoveSelected();
        else
            return;
        // Only the recognised shortcuts are marked handled; any other key passes on.
        e.Handled = true;
    }

    /// <summary>
    /// Used as the fault handler for every fire-and-forget task started in this viewer.
    /// </summary>
    private void ReportUnexpected(Exception ex) =>
        InfoBar.Show(ViewerMessageSeverity.Error, "Unexpected error: " + ViewerUtil.Describe(ex));
}
