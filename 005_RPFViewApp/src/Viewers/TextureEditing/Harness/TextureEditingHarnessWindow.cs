using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RPFView.App;
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing.Harness;

/// <summary>
/// <c>--viewer-debug textures</c>: a sandboxable window that puts <see cref="TextureViewer"/> into
/// the editing mode the inspector cannot reach on its own. No game and no codec — fake
/// textures and a pattern sampler are enough to exercise the selection, compare and preview panes,
/// including the busy cursor around the awaited work. Toolbar buttons toggle editable/read-only,
/// a slow encoder and cancelled saves; <c>Sample images</c> writes a few PNGs to <c>%TEMP%</c> to
/// import.
/// </summary>
public sealed class TextureEditingHarnessWindow : Window
{
    /// <summary>A real asset path, so the import dialog shows how it reads in the details box.</summary>
    private const string SamplePath = @"D:\Games\GTA V\mods\x64v.rpf\models\cdimages\streamedpeds_mp.rpf\mp_m_freemode_01\jbib_diff_003_a_uni.ytd";

    private readonly TextureViewer _viewer = new();
    private readonly FakeViewerHost _host = new();
    private readonly FakeTextureAuthoring _authoring = new(true);
    private readonly TextBlock _state = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// Counts UnsavedEditsChanged raises and shows them in the toolbar, so a missing or repeated
    /// notification is visible.
    /// </summary>
    private int _dirtyEvents;

    public TextureEditingHarnessWindow()
    {
        Title = "RPFView texture editing harness";
        Width = 1360;
        Height = 860;
        _viewer.Authoring = _authoring;
        _viewer.Host = _host;
        _viewer.UnsavedEditsChanged += (_, _) => { _dirtyEvents++; UpdateState(); };

        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        Panel(toolbar, "Editable", () => ShowSample(editable: true));
        Panel(toolbar, "Read-only", () => ShowSample(editable: false));
        Panel(toolbar, "Sample images", () => _state.Text = "Sample images: " + CreateSampleImages());
        Panel(toolbar, "Slow encoder", () => _authoring.EncodeDelay = _authoring.EncodeDelay == TimeSpan.Zero ? TimeSpan.FromSeconds(1.5) : TimeSpan.Zero);
        Panel(toolbar, "Cancel saves", () => _host.CancelSaves = !_host.CancelSaves);
        Panel(toolbar, "Light", () => Application.Current.ThemeMode = ThemeMode.Light);
        Panel(toolbar, "Dark", () => Application.Current.ThemeMode = ThemeMode.Dark);
        toolbar.Children.Add(_state);
        DockPanel dock = new();
        // A resource reference rather than a fixed brush, so the backdrop follows the Light and
        // Dark switches.
        dock.SetResourceReference(DockPanel.BackgroundProperty, "ApplicationBackgroundBrush");
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        dock.Children.Add(_viewer);
        Content = dock;
        ShowSample(editable: true);
    }

    /// <summary>The viewer under test, for snapshot scripts and assertions.</summary>
    public TextureViewer Viewer => _viewer;

    private void ShowSample(bool editable)
    {
        // Read-only mode drops the host as well as the edit path, so the viewer has nowhere to
        // save to.
        _viewer.Host = editable ? _host : null;
        _viewer.ShowDictionary(SampleDictionary(), Path.GetFileName(SamplePath), editable ? SamplePath : null);
        UpdateState();
    }

    private void UpdateState() =>
        _state.Text = $"HasUnsavedEdits = {_viewer.HasUnsavedEdits} · UnsavedEditsChanged ×{_dirtyEvents} · saves: {_host.Saved.Count}";

    /// <summary>One 512² diffuse texture, a 256² normal and a 256² spec map, plus a 256×512
    /// alpha-mask texture. Encoded uncompressed, so no codec is involved.</summary>
    internal static TextureDictionary SampleDictionary()
    {
        GameTexture diff() => Pattern("jbib_diff_003_a_uni", 512, 512, (u, v) =>
        {
            // An 8×8 checkerboard: the parity of the cell indices picks the blue. For example, u
            // 0.1 and v 0.2 give cells 0 and 1, an odd sum, so blue is 150.
            bool check = ((int)(u * 8) + (int)(v * 8)) % 2 == 0;
            return ((byte)(40 + 120 * v), (byte)(70 + 100 * u), check ? (byte)200 : (byte)150, (byte)255);
        });
        // Sine and cosine of 8π × the coordinate give four full cycles. 128 ± 90 keeps each
        // channel in 38..218, so the byte casts never wrap.
        GameTexture normal(string name) => Pattern(name, 256, 256, (u, v) =>
            ((byte)(128 + 90 * Math.Sin(u * 3.141592653589793 * 8)), (byte)(128 + 90 * Math.Cos(v * 3.141592653589793 * 8)), (byte)255, (byte)255));
        GameTexture gloss(string name) => Pattern(name, 256, 256, (u, v) =>
        {
            // The absolute value keeps the result in 0..255.
            byte g = (byte)(255 * Math.Abs(Math.Sin((u + v) * 3.141592653589793 * 3)));
            return (g, g, g, (byte)255);
        });
        GameTexture alpha() => Pattern("hair_alpha_mask", 256, 512, (u, v) =>
        {
            double band = Math.Abs(Math.Sin(u * 3.141592653589793 * 24));
            // Alpha fades to 0 at the bottom edge, and the × 1.4 scale plus the clamp lets it
            // saturate near the top. For example, band 1 and v 0.5 give 0.7, so alpha is 178.
            return ((byte)90, (byte)60, (byte)30, (byte)(255 * Math.Clamp(band * (1 - v) * 1.4, 0, 1)));
        });
        // RunScriptAsync reads Session.Entries by index, so this order decides which textures its
        // dialogs show.
        return new TextureDictionary(new[] { diff(), normal("jbib_normal_003"), gloss("jbib_spec_003"), alpha() }, null);
    }

    /// <summary>Fills a BGRA image from <paramref name="pixel"/> and encodes it uncompressed.</summary>
    private static GameTexture Pattern(string name, int width, int height, Func<double, double, (byte R, byte G, byte B, byte A)> pixel)
    {
        byte[] bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                (byte r, byte g, byte b, byte a) = pixel((x + 0.5) / width, (y + 0.5) / height);
                // Row-major, 4 bytes per pixel, stored B, G, R, A. Pixel centres sample at (x +
                // 0.5) / width, so u and v never reach exactly 0 or 1.
                int i = (y * width + x) * 4;
                bgra[i] = b; bgra[i + 1] = g; bgra[i + 2] = r; bgra[i + 3] = a;
            }
        return FakeTextureAuthoring.EncodeUncompressed(name, bgra, width, height, true);
    }

    /// <summary>Writes a few PNGs to <c>%TEMP%\RPFView.TextureEditingHarness</c> and returns the
    /// folder: a print with a circle, a transparent logo and a grayscale ramp.</summary>
    internal static string CreateSampleImages()
    {
        string folder = Path.Combine(Path.GetTempPath(), "RPFView.TextureEditingHarness");
        // Creates the folder if needed. Each call overwrites files of the same names.
        Directory.CreateDirectory(folder);
        WritePng(Path.Combine(folder, "my_shirt_print.png"), 640, 480, (u, v) =>
            Math.Sqrt((u - 0.5) * (u - 0.5) + (v - 0.5) * (v - 0.5)) < 0.3
                ? ((byte)230, (byte)60, (byte)90, (byte)255)
                : ((byte)245, (byte)240, (byte)230, (byte)255));
        WritePng(Path.Combine(folder, "logo with alpha.png"), 256, 256, (u, v) =>
        {
            // A plus shape: opaque where either coordinate is within 0.2 of the centre, fully
            // transparent elsewhere.
            bool letter = Math.Abs(u - 0.5) < 0.2 || Math.Abs(v - 0.5) < 0.2;
            return ((byte)30, (byte)140, (byte)230, letter ? (byte)255 : (byte)0);
        });
        WritePng(Path.Combine(folder, "jbib_spec_003.png"), 256, 256, (u, v) =>
        {
            byte g = (byte)(255 * u);
            return (g, g, g, (byte)255);
        });
        return folder;
    }

    private static void WritePng(string path, int width, int height, Func<double, double, (byte R, byte G, byte B, byte A)> pixel)
    {
        byte[] bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                (byte r, byte g, byte b, byte a) = pixel((x + 0.5) / width, (y + 0.5) / height);
                int i = (y * width + x) * 4;
                bgra[i] = b; bgra[i + 1] = g; bgra[i + 2] = r; bgra[i + 3] = a;
            }
        File.WriteAllBytes(path, PngWriter.EncodeBgra(bgra, width, height));
    }

    /// <summary>Drives a full editing session for snapshot review: import, rename, compare,
    /// options dialog, busy cursor, save, and a read-only inspector — in light and dark themes.
    /// Everything runs in-process against the fakes, so no game is involved.</summary>
    public async Task RunScriptAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        string images = CreateSampleImages();
        Application app = Application.Current!;
        TextureImportOptions savedOptions = TextureViewer.ImportOptions;
        // The per-import options prompt is switched off so the script never blocks on a modal
        // dialog. The previous options are restored in finally, even if a step throws.
        TextureViewer.ImportOptions = TextureImportOptions.Default with { AskEveryTime = false };
        try
        {
            app.ThemeMode = ThemeMode.Light;
            ShowSample(editable: true);
            await SnapAsync(folder, "01_view_light", 900);
            await _viewer.ReplaceSelectedAsync(Path.Combine(images, "my_shirt_print.png"));
            await _viewer.AddTexturesAsync(new[] { Path.Combine(images, "logo with alpha.png"), Path.Combine(images, "jbib_spec_003.png") });
            SelectRow("jbib_normal_003");
            _viewer.BeginRename();
            // Lets the rename box appear before its row is edited.
            await IdleAsync();
            // Under normal editing the name box's own TextChanged handler validates; the script
            // edits a standalone row, so it sets the text and the result directly, then commits —
            // Enter, the way a user confirms.
            TextureRow renaming = RowOf("jbib_normal_003");
            // A name already in the dictionary, so the 02 snapshot captures the validation result
            // for a clashing name.
            renaming.RenameText = "jbib_diff_003_a_uni";
            renaming.RenameError = _viewer.Session.ValidateName(renaming.RenameText, renaming.Entry);
            await SnapAsync(folder, "02_edited_light", 900);
            // Then a unique name, committed without accepting a duplicate.
            renaming.RenameText = "jbib_normal_003_custom";
            _viewer.CommitRename(renaming, commitDuplicate: false);

            app.ThemeMode = ThemeMode.Dark;
            await SnapAsync(folder, "03_edited_dark", 900);

            foreach (bool dark in new[] { false, true })
            {
                app.ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;
                TextureImportDialogContext replaceContext = new(
                    "Replace texture", "jbib_diff_003_a_uni  ←  my_shirt_print.png",
                    TextureImportOptions.Default, new[] { _viewer.Session.Entries[0].Original },
                    0, true, false, "Replace");
                await SnapDialogAsync(new TextureImportOptionsDialog(replaceContext), folder,
                    dark ? "04_options_dark" : "04_options_light");
                TextureImportDialogContext addContext = new(
                    "Add textures", "3 files: a.png, b.png, jbib_spec_003.dds",
                    TextureImportOptions.Default with { MatchReplaced = false }, new[] { _viewer.Session.Entries[2].Texture },
                    1, true, true, "Add");
                await SnapDialogAsync(new TextureImportOptionsDialog(addContext), folder,
                    dark ? "05_add_options_dark" : "05_add_options_light");
                await SnapDialogAsync(new TextureImportOptionsDialog(TextureImportDialogContext.ForDefaults(TextureImportOptions.Default)), folder,
                    dark ? "05_default_options_dark" : "05_default_options_light");
            }

            _authoring.EncodeDelay = TimeSpan.FromSeconds(2);
            // Not awaited yet. The 2 s encode delay keeps the import running while the busy
            // snapshot is taken about 700 ms in.
            Task pending = _viewer.AddTexturesAsync(new[] { Path.Combine(images, "my_shirt_print.png"), Path.Combine(images, "logo with alpha.png") });
            await Task.Delay(600);
            await SnapAsync(folder, "06_busy_dark", 100); // the wait cursor over the viewer
            _viewer.CancelEditing(); // abandons the in-flight import: nothing to apply
            // Awaited after cancelling so that the save below does not overlap the import.
            await pending;
            _authoring.EncodeDelay = TimeSpan.Zero;
            await _viewer.SaveAsync();
            await SnapAsync(folder, "07_saved_dark", 900);
            app.ThemeMode = ThemeMode.Light;
            await SnapAsync(folder, "08_saved_light", 900);

            ShowSample(editable: false);
            await SnapAsync(folder, "09_readonly_light", 900);
        }
        finally
        {
            TextureViewer.ImportOptions = savedOptions;
        }
    }

    private TextureRow RowOf(string name) =>
        _viewer.TextureList.Items.OfType<TextureRow>().First(row => string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase));

    private void SelectRow(string name) => _viewer.TextureList.SelectedItem = RowOf(name);

    /// <summary>
    /// Yields until the dispatcher has run all work above ApplicationIdle, including layout and
    /// render.
    /// </summary>
    private async Task IdleAsync() => await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    /// <summary>One-line progress for the driver to stream; never a dialog, so the script can run unattended.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Idle, wait, idle again: the wait lets asynchronous content settle, and the second idle
    /// flushes the layout it causes before capture.
    /// </summary>
    private async Task SnapAsync(string folder, string name, int delayMs = 900)
    {
        await IdleAsync();
        await Task.Delay(delayMs);
        await IdleAsync();
        Save((FrameworkElement)Content!, Path.Combine(folder, name + ".png"));
        Log?.Invoke(name + ": " + _viewer.InfoMessage);
    }

    /// <summary>Captures a dialog window — the import options dialog is modal, so the harness owns
    /// it just long enough to render, snapshot and close it.</summary>
    private async Task SnapDialogAsync(Window dialog, string folder, string name)
    {
        dialog.Owner = this;
        // Show rather than ShowDialog, so the await can continue. ShowActivated false keeps focus
        // on the harness.
        dialog.ShowActivated = false;
        dialog.Show();
        try
        {
            await IdleAsync();
            await Task.Delay(400);
            await IdleAsync();
            Save((FrameworkElement)dialog.Content!, Path.Combine(folder, name + ".png"));
        }
        finally
        {
            // Closed in finally, so a failed capture does not leave an owned window open.
            dialog.Close();
        }
    }

    private static void Save(FrameworkElement element, string path)
    {
        // The bitmap is sized in device pixels. At 150% scaling a 900-unit-wide element gives 1350
        // pixels at 144 DPI, which maps back to 900 units.
        DpiScale dpi = VisualTreeHelper.GetDpi(element);
        RenderTargetBitmap bitmap = new((int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        DrawingVisual backing = new();
        using (DrawingContext context = backing.RenderOpen())
        {
            // The theme background is painted first because the bitmap starts transparent and
            // uncovered areas would otherwise come out clear. White is used when the resource is
            // missing.
            Brush backdrop = element.TryFindResource("ApplicationBackgroundBrush") as Brush ?? Brushes.White;
            context.DrawRectangle(backdrop, null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
        bitmap.Render(backing);
        bitmap.Render(element);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Appends a toolbar button that runs action on each click.
    /// </summary>
    private static void Panel(StackPanel toolbar, string text, Action action)
    {
        Button button = new()
        {
            Content = text,
            Margin = new Thickness(3, 0, 3, 0),
            Padding = new Thickness(10, 4, 10, 4),
        };
        button.Click += (_, _) => action();
        toolbar.Children.Add(button);
    }
}
