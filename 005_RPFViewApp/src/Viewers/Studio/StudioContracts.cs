/*
 * Two helpers for studio loading work. StudioWorkQueue runs background jobs on a capped number of
 * thread-pool workers, taking the most recently queued job first; after Dispose it drops queued
 * jobs and ignores new ones. TextureOverride wraps one replacement texture, built from either a
 * game texture or an image file's BGRA pixels. It builds its material and thumbnail on demand in
 * the background and caches one task per alpha mode, so repeated requests share the same work.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Runs queued load work on a capped number of workers, newest job first.
/// </summary>
internal sealed class StudioWorkQueue : IDisposable
{
    private readonly int _maxWorkers;
    private int _workers;
    private readonly List<Func<CancellationToken, Task>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();

    public StudioWorkQueue(int maxWorkers = 3)
    {
        // Values below 1 are raised to 1, so the queue always has at least one worker.
        _maxWorkers = Math.Max(1, maxWorkers);
    }

    public CancellationToken Token => _cts.Token;
    public int PendingCount { get { lock (_lock) { return _pending.Count; } } }

    public void Enqueue(Func<CancellationToken, Task> job)
    {
        ArgumentNullException.ThrowIfNull(job);
        lock (_lock)
        {
            // Once the queue is disposed, new jobs are silently dropped.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            _pending.Add(job);
            // When every worker is busy, the job waits in the list and a running worker picks it
            // up on a later pass.
            if (_workers >= _maxWorkers)
            {
                return;
            }

            // The worker is counted under the lock before it starts, so concurrent Enqueue calls
            // cannot start more workers than the cap.
            _workers++;
        }

        _ = Task.Run(WorkAsync);
    }

    private async Task WorkAsync()
    {
        while (true)
        {
            Func<CancellationToken, Task> job;
            lock (_lock)
            {
                // A worker retires by decrementing the count under the same lock that Enqueue
                // checks. A job added after this point therefore starts a new worker instead of
                // being left in the list.
                if (_pending.Count == 0 || _cts.IsCancellationRequested)
                {
                    _workers--;
                    return;
                }

                // Newly visible items matter more than leftovers from a previous layout.
                job = _pending[^1];
                _pending.RemoveAt(_pending.Count - 1);
            }

            // Exceptions from a job are swallowed so that one failed load does not stop the
            // worker; jobs must report their own errors.
            try
            {
                // Every job gets the queue's shared token, so Dispose reaches running jobs too,
                // provided they observe the token.
                await job(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Drops only the queued jobs; running jobs and the token are left alone, so the queue stays
    /// usable afterwards.
    /// </summary>
    public void ClearPending()
    {
        lock (_lock)
        {
            _pending.Clear();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Cancelling and clearing under the lock means Enqueue cannot add a job between the
            // two steps.
            _cts.Cancel();
            _pending.Clear();
        }
    }
}

/// <summary>
/// One imported texture override: a harvested game texture or a host image, baked lazily per alpha mode.
/// </summary>
internal sealed class TextureOverride
{
    /// <summary>
    /// The material and thumbnail caches are keyed by alpha mode and share one lock.
    /// </summary>
    private readonly Dictionary<TextureAlphaMode, Task<Material>> _materials = new();
    private readonly object _lock = new();
    private readonly Dictionary<TextureAlphaMode, Task<ImageSource?>> _thumbnails = new();

    public string Detail { get; private init; } = "";

    private TextureOverride(TextureOverrideKind kind, string title, string sourcePath, int width, int height)
    {
        Kind = kind;
        Title = title;
        SourcePath = sourcePath;
        Width = width;
        Height = height;
    }

    public static TextureOverride FromTexture(TextureOverrideKind kind, GameTexture texture, string dictionaryPath, PedVariationEntry? variation = null)
    {
        ArgumentNullException.ThrowIfNull(texture);
        // A texture without pixel data is refused here, so later material and thumbnail builds can
        // rely on Texture having data.
        if (!texture.HasData)
        {
            throw new InvalidOperationException("The texture '" + texture.Name + "' has no pixel data.");
        }

        // An override tied to a variation is titled after that variation; otherwise it takes the
        // texture's own name.
        string title = variation != null ? "Variation " + variation.Name.Title : texture.Name;
        return new TextureOverride(kind, title, dictionaryPath, texture.Width, texture.Height)
        {
            Texture = texture,
            Variation = variation,
            HasAlpha = TextureFormats.HasAlpha(texture.Format),
            Detail = $"{StudioPaths.GetFileName(dictionaryPath)} · {StudioImaging.Size(texture.Width, texture.Height)} {TextureImaging.FormatName(texture)}"
        };
    }

    public static TextureOverride FromImage(HostImage image, string filePath)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The buffer must hold at least width × height × 4 bytes, four per BGRA pixel; e.g. 256 ×
        // 128 needs 131072 bytes. The long cast stops the product from overflowing int.
        if (image.Width <= 0 || image.Height <= 0 || image.Bgra == null || image.Bgra.Length < (long)image.Width * image.Height * 4)
        {
            throw new InvalidOperationException("The image has no usable pixels.");
        }

        if (image.Width > 8192 || image.Height > 8192)
        {
            throw new InvalidOperationException($"The image is too large ({StudioImaging.Size(image.Width, image.Height)}); the limit is {8192} pixels per side.");
        }

        return new TextureOverride(TextureOverrideKind.ImageFile, StudioPaths.GetFileName(filePath), filePath, image.Width, image.Height)
        {
            Image = image,
            HasAlpha = StudioImaging.HasTransparency(image.Bgra),
            Detail = "Image file · " + StudioImaging.Size(image.Width, image.Height)
        };
    }

    public TextureOverrideKind Kind { get; }
    public string Title { get; }
    public string SourcePath { get; private set; }
    public GameTexture? Texture { get; private init; }
    public HostImage? Image { get; private init; }
    public PedVariationEntry? Variation { get; private set; }
    public PedVariationEntry? ContextVariation { get; set; }
    /// <summary>
    /// An explicit Variation takes precedence over the context variation.
    /// </summary>
    public PedVariationEntry? EffectiveVariation => Variation ?? ContextVariation;
    public bool IsSaved { get; set; }

    /// <summary>Rewrites the held source path and variations through the given maps.</summary>
    public void Relocate(Func<string, string> map, Func<PedVariationEntry, PedVariationEntry> mapVariation)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(mapVariation);
        // Image-file overrides keep their host file path; only game-texture source paths are
        // remapped.
        if (Kind != TextureOverrideKind.ImageFile)
        {
            SourcePath = map(SourcePath);
        }

        if (Variation != null)
        {
            Variation = mapVariation(Variation);
        }

        if (ContextVariation != null)
        {
            ContextVariation = mapVariation(ContextVariation);
        }
    }

    public int Width { get; }
    public int Height { get; }
    public bool HasAlpha { get; private init; }

    /// <summary>A texture for saving or a texture dictionary, under the given name.</summary>
    public GameTexture AsTexture(string name)
    {
        // The two factories set exactly one of Texture and Image, so Image is non-null whenever
        // Texture is null.
        return Texture != null ? StudioImaging.Rename(Texture, name) : StudioImaging.CreateUncompressedTexture(name, Image!.Bgra, Image.Width, Image.Height);
    }

    public Task<Material> GetMaterialAsync(TextureAlphaMode alpha)
    {
        lock (_lock)
        {
            // A faulted or cancelled task is replaced, so a failed build is retried on the next
            // request. A running or finished task is shared.
            if (!_materials.TryGetValue(alpha, out Task<Material>? task) || task.IsFaulted || task.IsCanceled)
            {
                task = Task.Run(() => CreateMaterial(alpha));
                _materials[alpha] = task;
            }

            return task;
        }
    }

    private Material CreateMaterial(TextureAlphaMode alpha)
    {
        return Texture != null
            ? ModelTextureLoader.CreateTextureMaterial(Texture, alpha)
            : ModelTextureLoader.CreateImageMaterial(Image!.Bgra, Image.Width, Image.Height, alpha);
    }

    public Task<ImageSource?> GetThumbnailAsync(int size, TextureAlphaMode alpha)
    {
        lock (_lock)
        {
            // Unlike materials, a thumbnail task stays cached even when it yields null. The size
            // from the first call is kept for that alpha mode, and later calls with another size
            // get the cached result.
            if (!_thumbnails.TryGetValue(alpha, out Task<ImageSource?>? task))
            {
                task = Task.Run<ImageSource?>(() =>
                {
                    try
                    {
                        return Texture != null
                            ? StudioThumbnails.FromTexture(Texture, size, alpha)
                            : StudioThumbnails.FromPixels(Image!.Bgra, Image.Width, Image.Height, size, alpha);
                    }
                    catch (Exception)
                    {
                        // Any failure becomes a null thumbnail rather than a faulted task.
                        return null;
                    }
                });
                _thumbnails[alpha] = task;
            }

            return task;
        }
    }
}
