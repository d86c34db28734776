/*
 * Implements the conflict-checking viewer host without any game files: listing returns empty
 * lists, model and dictionary loading and texture resolution throw NotSupportedException, and
 * content stamps, edit targets and archive pairs are null. Image loading does decode real files
 * from disk. Every save overload runs through one pipeline that records the expected stamp, runs
 * the hooks, waits, and then fails, returns null or records the bytes in memory, according to the
 * settable properties.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing.Harness;

internal sealed class FakeViewerHost : IConflictCheckingViewerHost
{
    /// <summary>
    /// Only saves that reach the end are appended, in completion order, under their final target
    /// path; failed or null-returning saves add nothing.
    /// </summary>
    public List<(string VirtualPath, byte[] Bytes)> Saved { get; } = new();
    public int LoadedImages { get; private set; }
    /// <summary>
    /// Awaited after any prompt wait and with the caller's token, so cancelling during the delay
    /// throws instead of returning null.
    /// </summary>
    public TimeSpan SaveDelay { get; set; } = TimeSpan.FromMilliseconds(150);
    public bool CancelSaves { get; set; }
    public string? RedirectSavesTo { get; set; }
    /// <summary>
    /// Checked before CancelSaves, so when both are set the save throws.
    /// </summary>
    public Exception? SaveError { get; set; }
    /// <summary>
    /// Appended first in every save, so it also holds stamps from saves that later throw or return
    /// null.
    /// </summary>
    public List<string?> ExpectedStamps { get; } = new();

    public Task<IReadOnlyList<HostFile>> ListSiblingsAsync(string virtualPath, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<HostFile>>(Array.Empty<HostFile>());

    public Task<IReadOnlyList<HostFile>> ListFilesBelowAsync(string folder, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<HostFile>>(Array.Empty<HostFile>());

    public Task<ModelFile> LoadModelAsync(string virtualPath, CancellationToken ct = default) =>
        throw new NotSupportedException("The debug host cannot load models.");

    public Task<TextureDictionary> LoadTextureDictionaryAsync(string virtualPath, CancellationToken ct = default) =>
        throw new NotSupportedException("The debug host cannot load texture dictionaries.");

    public TextureResolver CreateTextureResolver(string modelVirtualPath) =>
        throw new NotSupportedException("The debug host cannot resolve textures.");

    /// <summary>Decodes synchronously on the thread pool.</summary>
    public Task<HostImage> LoadImageFileAsync(string filePath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Counted before decoding, so a file that fails to decode still raises the count.
            LoadedImages++;
            if (TextureNameRules.IsDds(filePath))
            {
                // DDS files are decoded to BGRA by the texture code; all other formats go through
                // WPF's decoders.
                GameTexture dds = TextureExporter.FromDds(File.ReadAllBytes(filePath), "image");
                return new HostImage(TextureDecoder.DecodeToBgra(dds), dds.Width, dds.Height);
            }
            using FileStream stream = File.OpenRead(filePath);
            // OnLoad reads all pixels before the stream is disposed at the end of the lambda; only
            // the first frame is used.
            BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // Conversion guarantees 4 bytes per pixel, e.g. 640×480 gives stride 2,560 and
            // 1,228,800 bytes.
            if (frame.Format != PixelFormats.Bgra32)
                frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            byte[] pixels = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            frame.CopyPixels(pixels, frame.PixelWidth * 4, 0);
            return new HostImage(pixels, frame.PixelWidth, frame.PixelHeight);
        }, ct);

    /// <summary>
    /// Both shorter overloads wrap their arguments in HostSaveOptions and delegate, so the
    /// behaviour below applies to all three.
    /// </summary>
    public Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes, CancellationToken ct = default) =>
        SaveTextureDictionaryAsync(virtualPath, ytdBytes, new HostSaveOptions(), ct);

    /// <summary>Runs at the start of each save, so tests can race concurrent edits against it.</summary>
    public Action? DuringSave { get; set; }

    /// <summary>Runs between the conflict check and the write: the race a real host can only
    /// shorten, not close.</summary>
    public Action? DuringWrite { get; set; }

    /// <summary>When set, the save waits for it before going on, so tests can exercise
    /// the prompt window deterministically.</summary>
    public Task? PromptPhase { get; set; }

    public Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes,
        string? expectedContentStamp, CancellationToken ct = default) =>
        SaveTextureDictionaryAsync(virtualPath, ytdBytes, new HostSaveOptions { ExpectedContentStamp = expectedContentStamp }, ct);

    public async Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes,
        HostSaveOptions options, CancellationToken ct = default)
    {
        ExpectedStamps.Add(options.ExpectedContentStamp);
        DuringSave?.Invoke();
        if (PromptPhase is { } prompt) await prompt.WaitAsync(ct);
        await Task.Delay(SaveDelay, ct);
        if (SaveError != null) throw SaveError;
        if (CancelSaves) return null;
        // The caller's BeforeWrite runs before the test's DuringWrite hook, and both run only once
        // the save is going to succeed.
        options.BeforeWrite?.Invoke();
        DuringWrite?.Invoke();
        // Host semantics, not the session's invention: a write may redirect (Distribution →
        // Mods\<pack>), and callers must use the returned path from then on.
        string target = RedirectSavesTo ?? virtualPath;
        Saved.Add((target, ytdBytes));
        return target;
    }

    public Task<string?> GetContentStampAsync(string virtualPath, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);
    public Task<string?> GetEditTargetAsync(string virtualPath, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);
    public Task<(string Game, string Mods)?> GetArchivePairAsync(string virtualPath, CancellationToken ct = default) =>
        Task.FromResult<(string, string)?>(null);
}
