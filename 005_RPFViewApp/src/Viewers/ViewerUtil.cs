namespace RPFView.App.Viewers;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>Shared formatting/clipboard/encoding helpers for the viewer package.</summary>
internal static class ViewerUtil
{
    /// <summary>Monospace font for viewer text, limited to the families that load.</summary>
    public static readonly FontFamily MonoFont = LoadableFonts("Cascadia Mono", "Consolas", "Courier New");

    /// <summary>Segoe Fluent Icons / MDL2 glyph font for viewer chrome.</summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private static FontFamily LoadableFonts(params string[] names)
    {
        var families = names.Where(CanLoad).ToList();
        // The names are joined into a WPF fallback list. If none loads, the built-in "Global
        // Monospace" composite font is used.
        return new FontFamily(families.Count > 0 ? string.Join(", ", families) : "Global Monospace");
    }

    private static bool CanLoad(string name)
    {
        try
        {
            var family = new FontFamily(name);
            // Touching the glyph typeface and metrics for regular and bold makes a family that
            // fails to load throw here, inside the catch.
            foreach (var weight in new[] { FontWeights.Normal, FontWeights.Bold })
            {
                var typeface = new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal);
                typeface.TryGetGlyphTypeface(out _);
                _ = typeface.CapsHeight;
            }

            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            RPFView.App.Services.AppLog.Warn($"Font \"{name}\" cannot be loaded; it is not used.", ex);
            return false;
        }
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        // The loop stops at TB, so 2048 TB stays "2048 TB". Values under 1024, negatives included,
        // print as whole bytes: 1536 gives "1.5 KB".
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes:N0} bytes" : $"{value.ToString("0.##", CultureInfo.CurrentCulture)} {units[index]}";
    }

    public static string N(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    public static string Value(float value) => value.ToString("G6", CultureInfo.CurrentCulture);

    /// <summary>Human-readable message for any exception thrown while parsing/decompressing.</summary>
    public static string Describe(Exception ex)
    {
        // Only a single inner exception is unwrapped; several keep the aggregate's own message.
        if (ex is AggregateException { InnerExceptions.Count: 1 } ae)
        {
            ex = ae.InnerExceptions[0];
        }

        return ex switch
        {
            NotImplementedException => "This operation is not available in this build.",
            OutOfMemoryException => "Not enough memory to complete the operation.",
            _ when !string.IsNullOrWhiteSpace(ex.Message) => ex.Message,
            _ => ex.GetType().Name,
        };
    }

    /// <summary>A file name from <paramref name="name"/> (<see cref="RPFView.App.Services.VirtualPaths.ToSafeFileName"/>); a blank name gives <paramref name="fallback"/>.</summary>
    public static string SanitizeFileName(string name, string fallback = "")
        => string.IsNullOrWhiteSpace(name) ? fallback : RPFView.App.Services.VirtualPaths.ToSafeFileName(name);

    /// <summary>Unique path in <paramref name="folder"/>, appending " (2)", " (3)"… if the name is taken or was just written.</summary>
    public static string UniquePath(string folder, string fileName, ISet<string> used)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var candidate = Path.Combine(folder, fileName);
        var counter = 2;
        // Both the batch set and the disk are checked, and numbering starts at 2: "a.png" then "a
        // (2).png".
        while (used.Contains(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(folder, $"{stem} ({counter}){ext}");
            counter++;
        }

        // Recorded before the file exists, so a later call in the same batch skips this name.
        used.Add(candidate);
        return candidate;
    }

    /// <summary>Wrap a straight-alpha BGRA buffer in a frozen bitmap.</summary>
    public static BitmapSource CreateBgraBitmap(byte[] bgra, int width, int height)
    {
        // Stride is width * 4, so the buffer must hold at least width * height * 4 bytes. Bgra32
        // is straight, not premultiplied, alpha.
        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        source.Freeze();
        return source;
    }

    public static byte[] EncodePng(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Copy a bitmap to the clipboard as image + PNG (returns an error message, null on success). PNG keeps alpha for apps that only accept it.</summary>
    public static string? CopyImageToClipboard(BitmapSource bitmap)
    {
        try
        {
            var data = new DataObject();
            data.SetImage(bitmap);
            // With autoConvert off, the PNG stream is offered only under the "PNG" format.
            data.SetData("PNG", new MemoryStream(EncodePng(bitmap)), autoConvert: false);
            // copy: true keeps the data on the clipboard after the app exits.
            Clipboard.SetDataObject(data, copy: true);
            return null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException or InvalidOperationException or OutOfMemoryException)
        {
            return "Could not access the clipboard: " + ex.Message;
        }
    }

    /// <summary>Copy plain text to the clipboard (returns an error message, null on success).</summary>
    public static string? CopyTextToClipboard(string text)
    {
        try
        {
            Clipboard.SetDataObject(text, copy: true);
            return null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException or InvalidOperationException or OutOfMemoryException)
        {
            return "Could not access the clipboard: " + ex.Message;
        }
    }

    /// <summary>On the dispatcher's own thread, install a Dispatcher synchronization context when none is current.</summary>
    public static void EnsureDispatcherContext(Dispatcher dispatcher)
    {
        // Does nothing off the dispatcher's thread or when a dispatcher context is already
        // current.
        if (dispatcher.CheckAccess() && SynchronizationContext.Current is not DispatcherSynchronizationContext)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
        }
    }

    /// <summary>Fire-and-forget with errors surfaced via the supplied reporter (never an unobserved exception).</summary>
    public static async void Forget(this System.Threading.Tasks.Task task, Action<Exception> onError)
    {
        try
        {
            // Resumes on the captured context, so onError runs on the UI thread when Forget is
            // called there. Cancellation is ignored silently.
            await task.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Exceptions from the reporter are swallowed so none escape this async void method.
            try
            {
                onError(ex);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>The window hosting <paramref name="element"/>, or null.</summary>
    public static Window? OwnerOf(DependencyObject element) => Window.GetWindow(element);

    /// <summary>When the closing window is active, bring its visible, non-minimized owner forward.</summary>
    public static void ActivateOwnerOnClose(Window window)
    {
        // Focus is left alone unless the closing window holds it.
        if (!window.IsActive)
        {
            return;
        }

        var owner = window.Owner;
        if (owner != null && owner.IsVisible && owner.WindowState != WindowState.Minimized)
        {
            owner.Activate();
        }
    }
}
