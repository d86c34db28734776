/*
 * Renders each RDR2 clothing item to an image file and builds single-item previews. RunAsync
 * admits items through a semaphore and a memory guard, then sends each one through
 * ExportItemAsync: reserve a unique output path, BuildAsync the meshes from the wardrobe's
 * drawables and textures, render with an IShotRenderer, and write through a temporary file.
 * PreviewAsync reuses builds from a small most-recently-used cache of tasks and renders them on an
 * STA pool. One lock guards the path set, the preview cache and every shared counter and list in
 * the result. Texture lookups try the wardrobe's file mapping first and the texture index after
 * it.
 */
using System.IO;
using System.Windows.Media.Media3D;
using RPFView.App.Services;
using RPFView.Meta;
using RPFView.Models;
using RPFView.Textures;
using Media3D = System.Windows.Media.Media3D;

namespace RPFView.App.Viewers.Studio;

internal sealed class Rdr2ClothingExporter
{
    /// <summary>
    /// All four dependencies are required. The texture index is passed as a factory and read at
    /// each lookup, so it may be null at one call and present at a later one.
    /// </summary>
    public Rdr2ClothingExporter(IViewerHost host, Rdr2Wardrobe wardrobe,
        StudioDictionaryCache dictionaries, Func<Rdr2TextureIndex?> textureIndex)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _wardrobe = wardrobe ?? throw new ArgumentNullException(nameof(wardrobe));
        _dictionaries = dictionaries ?? throw new ArgumentNullException(nameof(dictionaries));
        _textureIndex = textureIndex ?? throw new ArgumentNullException(nameof(textureIndex));
    }

    /// <summary>
    /// Passed as the orientation of every render, for both export and preview.
    /// </summary>
    internal static Media3D.Matrix3D? Orientation => null;
    /// <summary>
    /// ParallelItems is the size of the export gate when the renderer has no workers. PreviewItems
    /// is the number of preview builds kept in the cache.
    /// </summary>
    private const int ParallelItems = 2, PreviewItems = 24;
    private readonly IViewerHost _host;
    private readonly Rdr2Wardrobe _wardrobe;
    private readonly StudioDictionaryCache _dictionaries;
    private readonly Func<Rdr2TextureIndex?> _textureIndex;
    /// <summary>
    /// Full output paths handed out by Reserve, compared without case. The set is never cleared, so
    /// a later run on the same instance gets suffixed names for paths an earlier run already used.
    /// </summary>
    private readonly HashSet<string> _usedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Preview builds keyed by the item's name hash. _previewOrder lists the same keys with the
    /// most recently used first.
    /// </summary>
    private readonly Dictionary<uint, Task<Built>> _previews = [];
    private readonly LinkedList<uint> _previewOrder = [];

    /// <summary>
    /// Guards the progress counter, _usedPaths, the preview cache, and every counter and list on
    /// the result.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// When this is unset, each RunAsync creates its own guard, so pause and stop state doesn't
    /// carry over between runs.
    /// </summary>
    internal ShotMemoryGuard? MemoryGuard { get; init; }

    public async Task<PedShotResult> RunAsync(IReadOnlyList<Rdr2ClothingItem> items,
        Rdr2ClothingOptions options, IProgress<PedShotProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(options);

        var result = new PedShotResult();
        int total = items.Count, done = 0;
        Directory.CreateDirectory(options.OutputFolder);
        // The view direction depends only on the angle, so it is computed once and shared by every
        // item.
        var (look, up) = PedShotRenderer.Direction(options.Angle, 0);
        progress?.Report(new PedShotProgress(0, total, ""));

        // Called from the finally block of each started export. Items never started because the
        // run stopped are not counted, so progress can end below total.
        void Bump(string current)
        {
            int n;
            lock (_lock) n = ++done;
            progress?.Report(new PedShotProgress(n, total, current));
        }

        // Lets the memory guard and out-of-memory handling stop the remaining items without
        // touching the caller's token. Comparing the two tokens later tells a user cancel apart
        // from an internal stop.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var memory = MemoryGuard ?? new ShotMemoryGuard();

        var run = new ShotRunMetrics("clothing", options.Size);
        IShotRenderer renderer;
        // A cancel while the renderer is being created returns an empty result marked as
        // cancelled.
        try { renderer = await ShotRenderers.CreateAsync(options.UseWorkers, total, ct, options.Size); }
        catch (OperationCanceledException) { result.Cancelled = true; return result; }
        using (renderer)
        {
            run.Started(renderer, total);

            // With workers, Concurrency + 2 items may be in flight; for example, 4 workers allow
            // 6. Without workers the limit is 2. Each slot is taken before an item starts and
            // given back in Export's finally block.
            using var gate = new SemaphoreSlim(renderer.Workers > 0
                ? renderer.Concurrency + 2 : ParallelItems);

            async Task Export(Rdr2ClothingItem item)
            {
                try
                {
                    await ExportItemAsync(item, options, look, up, renderer, result, stop.Token);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    throw;
                }
                catch (OutOfMemoryException e)
                {
                    // The failing item is not added to Errors. The guard records the failure, and
                    // cancelling stop keeps further items from starting.
                    memory.OutOfMemory(e);
                    stop.Cancel();
                }
                catch (Exception e)
                {
                    lock (_lock) result.Errors.Add(item.Name + ": " + ViewerUtil.Describe(e));
                }
                finally
                {
                    Bump(item.Name);
                    gate.Release();
                }
            }

            var running = new List<Task>();
            try
            {
                foreach (var item in items)
                {
                    // Throws once stop is cancelled, which leads to the catch below that waits for
                    // exports already running.
                    await gate.WaitAsync(stop.Token);
                    // Drops finished tasks so the memory guard's count and the final WhenAll only
                    // cover live work.
                    running.RemoveAll(static t => t.IsCompleted);
                    // The guard is told how many exports are still running. A false answer ends
                    // the loop without cancelling any export that has already started.
                    if (!await memory.WaitAsync(() => running.Count(static t => !t.IsCompleted), stop.Token))
                    {
                        // The machine is about to be dragged into trouble. Nothing that is already
                        // being written is abandoned; what we have is kept and reported.
                        stop.Cancel();
                        break;
                    }
                    running.Add(Export(item));
                }
                await Task.WhenAll(running);
            }
            catch (OperationCanceledException)
            {
                // Wait for in-flight renders before unwinding so contexts aren't disposed immediately.
                try { await Task.WhenAll(running); }
                catch (OperationCanceledException) { }
            }

            // A stop is reported as Cancelled only when the caller cancelled, or when stop was
            // cancelled while the guard does not report Stopped.
            result.OutOfMemory = memory.Stopped;
            result.Cancelled = ct.IsCancellationRequested
                || (stop.IsCancellationRequested && !result.OutOfMemory);
            run.Finished(result.Written, result.Errors.Count,
                result.Cancelled, result.OutOfMemory, memory.Pauses);
            return result;
        }
    }

    private async Task ExportItemAsync(Rdr2ClothingItem item, Rdr2ClothingOptions options,
        Media3D.Vector3D look, Media3D.Vector3D up, IShotRenderer renderer,
        PedShotResult result, CancellationToken ct)
    {
        // Null means SkipExisting found the file already on disk. Reserve throws for a pattern
        // that leaves the output folder, and that is recorded as an error by Export.
        string? path = Reserve(options, new Rdr2ShotSubject(item), result);
        if (path is null)
        {
            lock (_lock) result.Skipped++;
            return;
        }

        var built = await BuildAsync(item, ct);
        if (built.Missing.Count > 0)
        {
            lock (_lock)
                foreach (string missing in built.Missing)
                {
                    string label = item.Name + ": " + missing;
                    // Labels are "item: description", deduplicated, and capped at 200 across the
                    // whole run.
                    if (result.MissingTextureNames.Count < 200
                        && !result.MissingTextureNames.Contains(label))
                        result.MissingTextureNames.Add(label);
                }
        }
        if (built.IsPlaceholder && options.SkipPlaceholders)
        {
            // No heavy projection, no render, no image written: the placeholder cube is
            // recognised by its footprint before anything is spent on it.
            lock (_lock) result.Placeholders++;
            return;
        }

        // A null image becomes an error for this item rather than an empty file.
        var image = await renderer.RenderAsync(new ShotRenderRequest(built.Meshes, options.Size,
                look, up, Orientation, options.Format, options.Quality, ShotLighting.Clothing), ct)
            ?? throw new InvalidOperationException("Nothing to draw.");
        await WriteAsync(path, image);

        lock (_lock)
        {
            result.Written++;
            // Counts written images that had at least one missing texture, unlike the capped list
            // of names.
            if (built.Missing.Count > 0) result.MissingTextures++;
        }
    }

    /// <summary>
    /// The build comes from the shared cache, but the render runs on the STA pool, not through
    /// IShotRenderer. Cancelling ct only stops this caller's wait and render.
    /// </summary>
    public async Task<PedShotPreview> PreviewAsync(Rdr2ClothingItem item, PedShotAngle angle, int size,
        StaRenderPool pool, CancellationToken lifetime, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(pool);

        // The shared build can't be cancelled per caller: confirming a choice abandons the grid
        // beneath it, but that build serves the next grid too, so its cancellation must belong
        // to every consumer rather than to the one that left first.
        var built = await BuiltForPreview(item, lifetime).WaitAsync(ct);
        var (look, up) = PedShotRenderer.Direction(angle, 0);
        var image = await pool.RunAsync(() => PedShotRenderer.Render(
            built.Meshes, size, look, up, Orientation, 2, ShotLighting.Clothing), ct);
        return new PedShotPreview(image, built.IsPlaceholder, built.Missing);
    }

    /// <summary>
    /// Returns the one shared build for <paramref name="item"/>, so that asking again for the
    /// same item doesn't build its models again. Built under <paramref name="lifetime"/>: a caller
    /// that gives up waiting must not cancel the build for the callers still waiting behind it.
    /// </summary>
    private Task<Built> BuiltForPreview(Rdr2ClothingItem item, CancellationToken lifetime)
    {
        // Items with the same name hash share one build.
        uint key = item.Item.Name;
        lock (_lock)
        {
            // A task that is still running or has succeeded is shared. A faulted or cancelled one
            // is replaced by a fresh build.
            if (_previews.TryGetValue(key, out var cached) && !cached.IsFaulted
                && !cached.IsCanceled)
            {
                // Moves the key to the front so it is the last to be evicted.
                _previewOrder.Remove(key);
                _previewOrder.AddFirst(key);
                return cached;
            }
            _previewOrder.Remove(key);
            var build = BuildAsync(item, lifetime);
            // A build that failed leaves a faulted task in the cache; if every caller had given
            // up before it failed, nobody would observe it and it would crash the process.
            _ = build.ContinueWith(static t => t.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            _previews[key] = build;
            _previewOrder.AddFirst(key);
            // Keeps at most 24 entries by dropping the least recently used. Callers already
            // holding an evicted task still get its result.
            while (_previewOrder.Count > PreviewItems && _previewOrder.Last is { } oldest)
            {
                _previewOrder.RemoveLast();
                _previews.Remove(oldest.Value);
            }
            return build;
        }
    }

    /// <summary>
    /// Builds every asset of the item into shaded meshes, gathering a sorted, case-insensitive set
    /// of missing parts instead of failing. It throws only when no mesh at all was produced. The
    /// result is a placeholder when any albedo looks like one, or when the total vertex count looks
    /// like a stub model.
    /// </summary>
    internal async Task<Built> BuildAsync(Rdr2ClothingItem item, CancellationToken ct)
    {
        var meshes = new List<PedShotMesh>();
        var missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        int vertices = 0;
        bool placeholder = false;
        int index = 0;

        foreach (ShopItemAsset asset in item.Item.Assets)
        {
            ct.ThrowIfCancellationRequested();
            // The piece number is 1-based and counts skipped pieces too, so labels match the
            // asset's position in the item.
            int pieceIndex = ++index;
            string? path = _wardrobe.DrawableOf(asset.Drawable, out uint? entry);
            if (path is null)
            {
                missing.Add($"model of piece {pieceIndex} (hash_{asset.Drawable:X8})");
                continue;
            }

            var file = await _host.LoadModelAsync(path, ct);

            // Without an entry hash, the first drawable with any LOD is used. With one, the
            // drawable's name hash must also match.
            ModelDrawable? drawable = file.Drawables.FirstOrDefault(d => d?.Lods.Count > 0
                && (entry is not { } want || Rdr2Wardrobe.NameHashOf(d.Name) == want));
            ModelLod? lod = drawable?.Lods[0];
            if (lod is null)
            {
                missing.Add($"model of piece {pieceIndex} (hash_{asset.Drawable:X8})");
                continue;
            }
            int drawableIndex = file.Drawables.IndexOf(drawable!);

            BuiltLod built = await Task.Run(() => ModelSceneBuilder.Build(lod, ct), ct);
            var loader = new ModelTextureLoader(file, _host.CreateTextureResolver(path), ct);

            var albedo = await PieceTextureAsync(asset.Albedo, ct);
            var normalTex = asset.Normal != 0 ? await PieceTextureAsync(asset.Normal, ct) : null;
            // The palette is only looked up when the asset names one and Tint0 is not 255, and
            // then only through the texture index.
            var paletteTex = asset.Palette != 0 && asset.Tint0 != 255
                ? await IndexedTextureAsync(asset.Palette, ct) : null;
            if (albedo is null)
                missing.Add($"albedo of piece {pieceIndex} (hash_{asset.Albedo:X8})");
            else if (await Task.Run(() => PedShotPlaceholder.IsPlaceholder(albedo), ct))
                placeholder = true;

            var piece = await Task.Run(() =>
            {
                DecodedImage? albedoImage = albedo is null ? null
                    : Tinted(Decode(albedo), paletteTex, asset);
                DecodedImage? normalImage = Decode(normalTex);

                // Pairs each mesh that has geometry with its drawable material. An out-of-range
                // material index gives a null material and no diffuse name.
                var all = built.Meshes
                    .Where(m => m.Geometry is not null)
                    .Select(m =>
                    {
                        ModelMaterial? material = m.MaterialIndex >= 0
                            && m.MaterialIndex < drawable!.Materials.Count
                                ? drawable.Materials[m.MaterialIndex] : null;
                        string? name = string.IsNullOrWhiteSpace(material?.DiffuseTexture)
                            ? null : material!.DiffuseTexture;
                        return (Mesh: m, Material: material, Name: name);
                    })
                    .ToList();
                // Meshes whose diffuse texture matches the piece's albedo by name or by hash get
                // that albedo. If none match, every mesh gets it.
                var preferred = albedo is null ? new List<(BuiltMesh Mesh, ModelMaterial? Material, string? Name)>()
                    : all.Where(p => p.Name is { } n && (n.Equals(albedo.Name, StringComparison.OrdinalIgnoreCase)
                        || Rdr2Wardrobe.NameHashOf(n) == asset.Albedo)).ToList();
                var shaded = preferred.Count > 0 ? preferred : all;

                var pieces = new List<(PedShotMesh Mesh, string? MissedDiffuse)>();
                // Materials are made once per combination of diffuse name, alpha mode and albedo
                // use, then shared by the meshes that have that combination.
                var painted = new Dictionary<(string?, TextureAlphaMode, bool), Material?>();
                foreach (var (mesh, material, name) in all)
                {
                    var alpha = ModelTextureLoader.AlphaModeFor(material);
                    bool cutout = shaded.Any(p => ReferenceEquals(p.Mesh, mesh));
                    if (!painted.TryGetValue((name, alpha, cutout), out var shadingPaint))
                    {
                        Material? paint;
                        if (cutout)
                        {
                            paint = albedoImage is null ? null
                                : ShotShading.ForClothing(albedoImage, alpha, normalImage);
                        }
                        else if (name is not null
                            && Decode(loader.Find(drawableIndex, name, out _)) is { } deferred)
                        {
                            string? bump = ShotShading.ClothingMaps(material!, alpha).Normal;
                            paint = ShotShading.ForClothing(deferred, alpha,
                                Decode(bump is null ? null : loader.Find(drawableIndex, bump, out _)));
                        }
                        else paint = null;
                        painted[(name, alpha, cutout)] = shadingPaint = paint;
                    }
                    // A mesh with no paint is still drawn. Its diffuse name is reported missing
                    // only when it was meant to use its own texture.
                    pieces.Add((new PedShotMesh(mesh.Geometry!, shadingPaint, alpha),
                        shadingPaint is null && !cutout ? name : null));
                }
                return pieces;
            }, ct);
            foreach (var (shotMesh, missedDiffuse) in piece)
            {
                meshes.Add(shotMesh);
                if (missedDiffuse is not null) missing.Add(missedDiffuse);
            }
            vertices += built.Vertices;
        }

        if (meshes.Count == 0) throw new InvalidOperationException(
            missing.Count > 0 ? "Not found: " + missing.First() + "." : "The item has no geometry.");
        return new Built(meshes, missing, placeholder || PedShotPlaceholder.IsStubModel(vertices));
    }

    /// <summary>
    /// Paints a colour-indexed albedo with the item's palette texture, using the tints of
    /// <see cref="ShopItemAsset"/> to pick the colours. Without a palette the albedo is returned as it is.
    /// </summary>
    private static DecodedImage? Tinted(DecodedImage? albedo, GameTexture? palette, ShopItemAsset asset)
    {
        if (albedo is null || palette is null) return albedo;
        var colours = TextureImaging.Decode(palette);
        // If the tint can't be applied, the untinted albedo is used.
        return ClothingTint.Apply(albedo.Bgra, colours.Bgra, colours.Width, colours.Height,
            asset.Tint0, asset.Tint1, asset.Tint2) is { } painted
            ? albedo with { Bgra = painted }
            : albedo;
    }

    /// <summary>
    /// Looks in the dictionary file the wardrobe assigns to the hash. It prefers the exact texture
    /// and otherwise takes the first one with data. A successfully read dictionary with no usable
    /// texture returns null without consulting the index.
    /// </summary>
    private async Task<GameTexture?> PieceTextureAsync(uint hash, CancellationToken ct)
    {
        if (_wardrobe.TextureFileOf(hash) is { } fileName)
        {
            try
            {
                var dict = await _dictionaries.GetAsync(fileName, ct);
                if (dict.FindByHash(hash) is { HasData: true } exact) return exact;
                return dict.Textures.FirstOrDefault(t => t?.HasData == true);
            }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
            {
                // Read failures are logged and fall back to the index. Cancellation and
                // out-of-memory errors propagate.
                AppLog.Info($"RDR2 clothing: {fileName} could not be read: {e.Message}");
            }
        }

        // Textures the wardrobe can't place, or whose file couldn't be read, are looked up by hash.
        return await IndexedTextureAsync(hash, ct);
    }

    /// <summary>
    /// Finds a texture in the extracted packages by its hash, trying at most three of the
    /// dictionaries that hold it, in descending path order.
    /// </summary>
    private async Task<GameTexture?> IndexedTextureAsync(uint hash, CancellationToken ct)
    {
        if (_textureIndex() is not { } index) return null;
        // For example, five matching paths are sorted in descending order ignoring case, and only
        // the first three are opened.
        foreach (string path in index.FindHash(hash).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase).Take(3))
        {
            try
            {
                if ((await _dictionaries.GetAsync(path, ct)).FindByHash(hash) is { HasData: true } found)
                    return found;
            }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
            {
                AppLog.Info($"RDR2 clothing: {path} could not be read: {e.Message}");
            }
        }
        return null;
    }

    private static DecodedImage? Decode(GameTexture? texture)
    {
        if (texture is null || !texture.HasData) return null;
        try
        {
            // Decodes the largest mip no bigger than 1024. A decode failure returns null, so the
            // caller treats that texture as absent.
            return TextureImaging.Decode(texture, TextureImaging.PickMipAtMost(texture, 1024));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    private string? Reserve(Rdr2ClothingOptions options, Rdr2ShotSubject subject, PedShotResult result)
    {
        // Paths are resolved to full form before the containment check, so a pattern result like
        // "../x" is rejected rather than written beside the folder.
        string relative = options.Pattern.Format(subject, PedShotEncoder.ExtensionOf(options.Format));
        string candidate = Path.GetFullPath(Path.Combine(options.OutputFolder, relative));
        string root = Path.GetFullPath(options.OutputFolder).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"“{relative}” is outside the output folder.");

        lock (_lock)
        {
            // The first claim of a path returns it unchanged. If "coat.png" is already taken,
            // later claims become "coat-2.png", "coat-3.png" and so on.
            if (_usedPaths.Add(candidate)) return options.SkipExisting && File.Exists(candidate) ? null : candidate;

            string folder = Path.GetDirectoryName(candidate)!;
            string stem = Path.GetFileNameWithoutExtension(candidate);
            string extension = Path.GetExtension(candidate);
            for (int suffix = 2; ; suffix++)
            {
                string path = Path.Combine(folder, stem + "-" + suffix + extension);
                if (!_usedPaths.Add(path)) continue;
                // Counted as renamed even when SkipExisting then skips the new name.
                result.Renamed++;
                return options.SkipExisting && File.Exists(path) ? null : path;
            }
        }
    }

    private static async Task WriteAsync(string path, byte[] image)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        // The bytes go to a ".tmp" file first and are then moved over the target, so the final
        // path never holds a partial image. The write takes no token, so a started write finishes
        // after a stop.
        await File.WriteAllBytesAsync(temp, image, CancellationToken.None);
        File.Move(temp, path, overwrite: true);
    }

    internal sealed record Built(List<PedShotMesh> Meshes, IReadOnlyCollection<string> Missing,
        bool IsPlaceholder);
}
