using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RPFView.App.Services;
using RPFView.App.ViewModels;
using RPFView.Textures;

namespace RPFView.App.Viewers;

/// <summary>
/// Asynchronous, memory-bounded thumbnails for the Details file list. Nothing is decoded until
/// an item is requested; requests are decoded on background worker tasks and cached in a
/// size-bounded LRU cache keyed by generation, path, sizes, modified flag and write time.
/// </summary>
public sealed class FileThumbnails : IDisposable
{
    public const int Size = 128;

    // skip absurd files before the read itself; real textures are far below this
    public const long MaxFileBytes = 48L * 1024 * 1024;
    private const int MaxWorkers = 2;

    private readonly LruCache<string, ImageSource> _cache = new(4000, 128L * 1024 * 1024, Weigh);
    private readonly List<(EntryItemViewModel Item, string Key)> _pending = [];
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Func<string, long, byte[]> _readFile;   // (virtualPath, maxBytes) → bytes
    private readonly SynchronizationContext? _context;
    private long _generation;
    private int _workers;
    private bool _disposed;

    public FileThumbnails(Func<string, long, byte[]> readFile, SynchronizationContext? context)
    {
        _readFile = readFile;
        _context = context;
    }

    public static bool CanHaveThumbnail(string name) =>
        FileTypes.IsTextureDictionary(name) || ImageFileDecoder.IsSupported(name);

    /// <summary>Requests the item's thumbnail unless it's already requested or cached.</summary>
    public void Request(EntryItemViewModel item)
    {
        // Directories, unsupported names and files over the size limit never queue work and keep
        // no thumbnail.
        if (item.ThumbnailRequested || item.IsDirectory || !CanHaveThumbnail(item.Name) || item.Info.Size > MaxFileBytes)
        {
            return;
        }

        // Set before the cache lookup, so a row is requested at most once even if it is later
        // dropped by CancelPending or Invalidate.
        item.ThumbnailRequested = true;
        string key;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // The generation is read under the lock so a key never mixes an old generation with a
            // cleared cache.
            key = Key(item, _generation);
        }

        if (_cache.TryGet(key, out var cached))
        {
            item.Thumbnail = cached;
            return;
        }

        lock (_lock)
        {
            _pending.Add((item, key));
            // Two workers already running will pick this item up, so no new task is started.
            if (_workers >= MaxWorkers)
            {
                return;
            }

            _workers++;
        }

        var token = _cts.Token;
        _ = Task.Run(() => Work(token));
    }

    /// <summary>Drops requests that were queued but never started.</summary>
    public void CancelPending()
    {
        lock (_lock)
        {
            _pending.Clear();
        }
    }

    /// <summary>Navigation/refresh: bump the generation, drop queued requests and clear the cache.</summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            // Raising the generation makes every key built before this point miss, even if a
            // running worker stores its result after the cache is cleared.
            _generation++;
            _pending.Clear();
        }

        _cache.Clear();
    }

    private void Work(CancellationToken token)
    {
        while (true)
        {
            EntryItemViewModel item;
            string key;
            lock (_lock)
            {
                // A worker exits when the queue is empty or disposal cancelled the token; the
                // decrement happens under the lock so Request sees the right count and starts a
                // new worker if needed.
                if (_pending.Count == 0 || token.IsCancellationRequested)
                {
                    _workers--;
                    return;
                }

                (item, key) = _pending[^1];          // LIFO: newest visible rows first
                _pending.RemoveAt(_pending.Count - 1);
            }

            // Another worker may have filled this key while the request waited, so the cache is
            // checked again before reading.
            if (!_cache.TryGet(key, out var thumb))
            {
                thumb = TryLoad(item);
                // After disposal the decoded result is dropped, and the next loop turn ends the
                // worker.
                if (token.IsCancellationRequested)
                {
                    continue;                        // disposed: drop the result
                }

                // Null results are cached too, so a file that failed or had no usable texture is
                // not read again until Invalidate or a key change.
                _cache.Set(key, thumb);
            }

            var result = thumb;                      // null = none (negative-cached above)
            if (_context is null)
            {
                item.Thumbnail = result;
            }
            else
            {
                _context.Post(_ => item.Thumbnail = result, null);
            }
        }
    }

    /// <summary>Null = no thumbnail (name-only rows). Worker thread; read errors are logged-and-null.</summary>
    private ImageSource? TryLoad(EntryItemViewModel item)
    {
        try
        {
            var data = _readFile(item.VirtualPath, MaxFileBytes);
            return FileTypes.IsTextureDictionary(item.Name) ? FromTextureDictionary(data) : FromImage(data, item.Name);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AppLog.Info($"No thumbnail for '{item.VirtualPath}': {error.Message}");
            return null;
        }
    }

    /// <summary>Picks one texture from the dictionary and decodes it at thumbnail size.</summary>
    private static ImageSource? FromTextureDictionary(byte[] data)
    {
        var dictionary = TextureDictionary.FromRsc7(data);
        var texture = PickTexture(dictionary.Textures);
        return texture is null ? null : TextureImaging.DecodeThumbnail(texture, Size);
    }

    private static ImageSource? FromImage(byte[] data, string name)
    {
        var image = FileTypes.GetExtension(name) == ".dds"
            ? ImageFileDecoder.DecodeDds(data, name)
            : ImageFileDecoder.DecodeBitmap(data, name);
        var (bgra, w, h) = TextureImaging.Downscale(image.Bgra, image.Width, image.Height, Size);
        return ViewerUtil.CreateBgraBitmap(bgra, w, h);
    }

    /// <summary>Visible for testing. Among textures with data: a "diff" name first, then the largest
    /// texture that isn't a detail map, else the first one.</summary>
    internal static GameTexture? PickTexture(IReadOnlyList<GameTexture> textures)
    {
        var decodable = textures.Where(static t => t.HasData).ToList();
        if (decodable.Count == 0)
        {
            return null;
        }

        // A "diff" name wins first, then the largest non-detail texture by pixel count, e.g.
        // 1024×512 beats 512×512.
        return decodable.FirstOrDefault(static t => t.Name.Contains("diff", StringComparison.OrdinalIgnoreCase))
            ?? decodable.Where(static t => !IsDetailMap(t.Name))
                        .OrderByDescending(static t => (long)t.Width * t.Height)
                        .FirstOrDefault()
            ?? decodable[0];   // only detail maps present — decode one rather than show nothing
    }

    /// <summary>Normal/specular map naming conventions.</summary>
    private static bool IsDetailMap(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.EndsWith("_n", StringComparison.Ordinal) || lower.EndsWith("_s", StringComparison.Ordinal)
            || lower.Contains("normal", StringComparison.Ordinal) || lower.Contains("spec", StringComparison.Ordinal)
            || lower.Contains("_nrm", StringComparison.Ordinal);
    }

    private static string Key(EntryItemViewModel item, long generation)
    {
        var lastWrite = item.Info.LastWriteTime;
        // Size, stored size, modified flag and write ticks make an edited or replaced file miss
        // the old entry; the path is upper-cased so case differences share one entry.
        return $"{generation}|{item.VirtualPath.ToUpperInvariant()}|{item.Info.Size}|{item.Info.StoredSize}|{item.IsModified}|{lastWrite?.Ticks}";
    }

    private static long Weigh(ImageSource? image) =>
        image is BitmapSource bmp ? (long)bmp.PixelWidth * bmp.PixelHeight * 4 + 256 : 256;

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _pending.Clear();
        }

        // Cancellation stops workers after their current item; the cache is emptied so held
        // bitmaps can be released.
        _cts.Cancel();
        _cache.Clear();
    }
}
