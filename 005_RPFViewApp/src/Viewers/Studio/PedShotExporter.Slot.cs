/*
 * Renders PED clothing and prop drawables to image files in a batch, and to single preview images.
 * Plan turns the catalog's chosen slots into jobs, one per drawable, each carrying the variations
 * to shoot. RunAsync runs the jobs concurrently under a semaphore and a memory guard. Each job
 * reserves its output paths, prepares the drawable's model once through PrepareAsync, then builds
 * per-variation meshes with MeshesForAsync and hands them to a renderer. The result counters that
 * concurrent jobs update, the progress count, the claimed-path set and the preview cache share one
 * lock. PreviewAsync reuses prepared models from a small most-recently-used cache, so moving
 * between variations does not reload the model.
 */
using System.Windows.Media.Media3D;
using RPFView.Models;
using RPFView.Textures;
using SkiaSharp;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Renders clothing and prop drawables for the PED shot window.
/// </summary>
internal sealed class PedShotExporter
{
    private const int ParallelDrawables = 2;

    /// <summary>
    /// Source of loaded models for PrepareAsync.
    /// </summary>
    private readonly IViewerHost _host;
    private readonly PedFolderCatalog _catalog;
    private readonly StudioDictionaryCache _dictionaries;
    /// <summary>
    /// Builds a texture resolver from a drawable's virtual path and the current token; PrepareAsync
    /// hands it to the model's texture loader.
    /// </summary>
    private readonly Func<string, CancellationToken, TextureResolver> _createResolver;

    /// <summary>
    /// Every output path claimed by Reserve, compared case-insensitively. Nothing here removes
    /// entries, so a path claimed in one run stays claimed for later runs on the same exporter, and
    /// a repeat name gets a numbered suffix.
    /// </summary>
    private readonly HashSet<string> _usedPaths =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the shared PedShotResult counters and lists, the progress count, _usedPaths and the
    /// preview cache, all of which concurrent jobs touch.
    /// </summary>
    private readonly object _lock = new();

    public PedShotExporter(
        IViewerHost host,
        PedFolderCatalog catalog,
        StudioDictionaryCache dictionaries,
        Func<string, CancellationToken, TextureResolver> createResolver)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _dictionaries = dictionaries ?? throw new ArgumentNullException(nameof(dictionaries));
        _createResolver = createResolver ?? throw new ArgumentNullException(nameof(createResolver));
    }

    /// <summary>
    /// Optional guard that can pause or stop a batch on memory pressure; when it is null, RunAsync
    /// makes its own with null arguments.
    /// </summary>
    internal ShotMemoryGuard? MemoryGuard { get; init; }

    /// <summary>
    /// Converts a model's own axes to the viewer's. Head props use
    /// `HeadPropOrientation`; other `p_*` meshes keep their own axes, and
    /// GTA IV models get `Gta4Orientation`.
    /// </summary>
    internal static Matrix3D? OrientationFor(string slot, string modelPath = null)
    {
        // Worked case: slot "p_eyes" returns HeadPropOrientation whatever the model path is. A
        // slot "uppr" with a GTA IV model path returns Gta4Orientation, and the same slot with a
        // null path, or any other model, returns null.
        if (slot is "p_head" or "p_eyes" or "p_ears" or "p_mouth")
        {
            return HeadPropOrientation;
        }

        // The p_ check runs after the head-prop names, so only the other prop slots reach it and
        // keep their own axes.
        if (modelPath is null || slot.StartsWith("p_", StringComparison.Ordinal) || !StudioPaths.IsGta4Model(modelPath))
        {
            return null;
        }

        return Gta4Orientation;
    }

    /// <summary>
    /// A property rather than a constant, so it can be changed at run time.
    /// </summary>
    internal static Matrix3D HeadPropOrientation { get; set; } = new(
          0,  0,  1, 0,
          0, -1,  0, 0,
          1,  0,  0, 0,
          0,  0,  0, 1);

    /// <summary>
    /// With WPF's row-vector convention this negates x and y, a half turn about z: the point (1, 2,
    /// 3) becomes (-1, -2, 3). The head-prop matrix above instead swaps x and z and negates y,
    /// taking (1, 2, 3) to (3, -2, 1).
    /// </summary>
    internal static Matrix3D Gta4Orientation { get; } = new(
         -1,  0,  0, 0,
          0, -1,  0, 0,
          0,  0,  1, 0,
          0,  0,  0, 1);

    /// <summary>
    /// A record struct has value equality, so two parts with the same alpha mode and map names
    /// share one key in Originals and in MeshesForAsync's per-call material cache.
    /// </summary>
    private readonly record struct Shading(
        TextureAlphaMode Alpha,
        string? Normal,
        string? Specular);

    /// <summary>
    /// Texture is the mesh material's diffuse texture name, or null when the material has none or
    /// names a blank one.
    /// </summary>
    private sealed record Part(BuiltMesh Mesh, string Texture, Shading Shading);

    /// <summary>
    /// A drawable's work that does not depend on the variation. Originals maps each distinct pair
    /// of texture name and shading to its material. Maps holds decoded normal and specular images
    /// by name, and Replaced is the set of texture names a variation's texture stands in for.
    /// </summary>
    private sealed record Prepared(
        List<Part> Parts,
        Dictionary<(string, Shading), Material> Originals,
        Dictionary<string, DecodedImage> Maps,
        HashSet<string> Replaced)
    {
        public Material? MaterialOf(DecodedImage diffuse, Shading shading)
        {
            // Normal and specular maps are looked up by name, and a map that is absent or failed
            // to decode is passed on as null.
            return ShotShading.ForClothing(diffuse, shading.Alpha, MapOf(shading.Normal), MapOf(shading.Specular));
        }

        private DecodedImage? MapOf(string? name)
        {
            return name is null ? null : Maps.GetValueOrDefault(name);
        }
    }

    /// <summary>
    /// Keeps a few drawables' prepared models between consecutive scrubs.
    /// </summary>
    private const int PreviewDrawables = 12;
    /// <summary>
    /// Maps a virtual path to its node in _previewOrder, so a hit is found and moved to the front
    /// without scanning the list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string VirtualPath, Task<Prepared> Task)>>
        _previewDrawables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Most recently used drawable at the front; eviction takes from the back.
    /// </summary>
    private readonly LinkedList<(string VirtualPath, Task<Prepared> Task)> _previewOrder = new();

    public static IReadOnlyList<PedShotJob> Plan(
        PedFolderCatalog catalog,
        IReadOnlyCollection<string> slotKeys,
        bool allVariations,
        bool includeAlternates)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var jobs = new List<PedShotJob>();
        foreach (var slot in catalog.Slots)
        {
            // LINQ Contains with a comparer, so slot keys match case-insensitively.
            if (!slotKeys.Contains(slot.Key, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var drawable in catalog.GetDrawables(slot.Key))
            {
                // Alternates, where Alternate is above zero, are planned only when
                // includeAlternates is set; drawables whose Alternate is zero or below are always
                // planned.
                if (drawable.Alternate <= 0 || includeAlternates)
                {
                    jobs.Add(new PedShotJob(slot, drawable, VariationsOf(catalog, drawable, allVariations)));
                }
            }
        }

        return jobs;
    }

    /// <summary>
    /// One variation per letter, preferring the best-ranked race. A drawable
    /// with no variations is still shot once, with its own textures.
    /// </summary>
    internal static IReadOnlyList<PedVariationEntry?> VariationsOf(
        PedFolderCatalog catalog,
        PedDrawableEntry drawable,
        bool all)
    {
        // Groups by letter, sorts the letters, and keeps the lowest-RaceRank variation in each.
        // Example: letter a in two races and letter b in one race gives two entries, a first; with
        // all false only the letter-a entry is returned.
        var variations = catalog.GetVariations(drawable.Slot, drawable.Index)
            .GroupBy(v => v.Letter)
            .OrderBy(g => g.Key)
            .Select(g => g.OrderBy(v => PedNaming.RaceRank(v.Race)).First())
            .ToList();
        if (variations.Count == 0)
        {
            // A single null entry makes the drawable count as one image, rendered with its own
            // textures.
            return [null];
        }

        return all ? variations : [variations[0]];
    }

    public static int CountImages(IEnumerable<PedShotJob> jobs)
    {
        // Because VariationsOf never returns an empty list, each planned job adds at least one
        // image to the total.
        return jobs.Sum(j => j.Variations.Count);
    }

    public async Task<PedShotResult> RunAsync(
        IReadOnlyList<PedShotJob> jobs,
        PedShotOptions options,
        IProgress<PedShotProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(options);

        var result = new PedShotResult();
        var total = CountImages(jobs);
        var done = 0;
        Directory.CreateDirectory(options.OutputFolder);
        // An initial report with zero done gives the total before any job starts.
        progress?.Report(new PedShotProgress(0, total, ""));

        // Called from concurrent jobs: the increment happens under the lock, and the report is
        // made outside it with the value read there.
        void Advance(string current, int images)
        {
            int soFar;
            lock (_lock)
            {
                soFar = done += images;
            }

            progress?.Report(new PedShotProgress(soFar, total, current));
        }

        // A linked source lets the batch stop itself, for example on memory exhaustion, while ct
        // still shows whether the caller cancelled.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var memory = MemoryGuard ?? new ShotMemoryGuard(null, null);
        var run = new ShotRunMetrics("clothing", options.Size);
        IShotRenderer renderer;
        try
        {
            renderer = await ShotRenderers.CreateAsync(
                options.UseWorkers, total, ct, options.Size);
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
            // Cancellation while the renderer is being created returns an empty, cancelled result
            // without touching progress.
            return result;
        }

        using (renderer)
        {
            run.Started(renderer, total);

            // Several models decode and draw while the window writes files.
            // Capping in flight bounds the decoded images held at once.
            using var gate = new SemaphoreSlim(renderer.Workers > 0 ? renderer.Concurrency + 2 : 2);
            var running = new List<Task>();
            try
            {
                foreach (var job in jobs)
                {
                    // Each job takes a slot before it starts, and RenderDrawableAsync releases it
                    // in its finally block, whatever the outcome.
                    await gate.WaitAsync(stop.Token);
                    // Finished tasks are pruned, so the memory guard's count below covers only
                    // work still running.
                    running.RemoveAll(t => t.IsCompleted);
                    // A false result means the guard has given up; stop.Cancel then ends the
                    // in-flight jobs through the linked token.
                    if (!await memory.WaitAsync(
                        () => running.Count(t => !t.IsCompleted), stop.Token))
                    {
                        // Out of memory: waiting on running work cannot help,
                        // and it is the work that exhausted the machine.
                        stop.Cancel();
                        break;
                    }

                    running.Add(RenderDrawableAsync(job));
                }

                // Every task is awaited before the renderer is disposed at the end of the using
                // block.
                await Task.WhenAll(running);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // After cancellation the remaining tasks are still awaited, so none is using
                    // the renderer when it is disposed; their own cancellations are swallowed.
                    await Task.WhenAll(running);
                }
                catch (OperationCanceledException)
                {
                }
            }

            result.OutOfMemory = memory.Stopped;
            // Example: the memory guard stopped the batch and the caller did not cancel, so
            // OutOfMemory is true and Cancelled false. A caller cancellation always reports
            // Cancelled.
            result.Cancelled = ct.IsCancellationRequested
                || (stop.IsCancellationRequested && !result.OutOfMemory);
            run.Finished(result.Written, result.Errors.Count,
                result.Cancelled, result.OutOfMemory, memory.Pauses);
            return result;

            // Local function so it can reach gate, stop, memory and Advance; it turns each failure
            // mode into a result entry, a memory stop, or a rethrow.
            async Task RenderDrawableAsync(PedShotJob job)
            {
                try
                {
                    await ExportDrawableAsync(job, options, renderer, result, Advance, stop.Token);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // The stop is either Cancel or running out of memory; the
                    // result at the end reports which.
                    throw;
                }
                catch (OutOfMemoryException e)
                {
                    // A decode or a draw needs more memory than the machine
                    // has. Letting it propagate would fault the whole batch.
                    memory.OutOfMemory(e);
                    stop.Cancel();
                }
                catch (Exception e)
                {
                    // A drawable that fails as a whole is recorded once under its name, and
                    // progress moves past all of its variations.
                    lock (_lock)
                    {
                        result.Errors.Add($"{NameOf(job.Drawable)}: {ViewerUtil.Describe(e)}");
                    }

                    Advance(job.Drawable.File.Name, job.Variations.Count);
                }
                finally
                {
                    // Released on every path, including rethrown cancellation, so the scheduling
                    // loop never waits on a slot that is not coming back.
                    gate.Release();
                }
            }
        }
    }

    private async Task ExportDrawableAsync(
        PedShotJob job,
        PedShotOptions options,
        IShotRenderer renderer,
        PedShotResult result,
        Action<string, int> advance,
        CancellationToken ct)
    {
        // The per-slot turn comes from the options, so every variation of one drawable is shot
        // from the same direction.
        var (look, up) = PedShotRenderer.Direction(
            options.Angle, options.TurnOf(job.Slot.Key));

        var subjects = job.Variations
            .Select(v => new PedShotSubject(_catalog.FolderName, job.Slot, job.Drawable, v))
            .ToList();

        // Reserve every name before drawing, and take the skips out of the
        // work: a resumed batch should not re-read models it has already
        // finished.
        var targets = subjects.Select(s => (Subject: s, Path: Reserve(options, s, result))).ToList();
        if (options.SkipExisting)
        {
            // Reserve returns null only when SkipExisting is set and the file exists, so without
            // SkipExisting every target keeps a path.
            var skipped = targets.RemoveAll(t => t.Path is null);
            if (skipped > 0)
            {
                lock (_lock)
                {
                    result.Skipped += skipped;
                }

                advance(job.Drawable.File.Name, skipped);
            }
        }

        // When every variation was skipped, the model is never loaded.
        if (targets.Count == 0)
        {
            return;
        }

        Prepared prepared;
        try
        {
            // Preparation runs once per drawable; every variation below reuses its meshes and
            // original materials.
            prepared = await PrepareAsync(job, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this job's own token is rethrown. Other failures, except
            // out-of-memory, become one error for the drawable, and progress moves past all its
            // remaining targets.
            throw;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            lock (_lock)
            {
                result.Errors.Add($"{NameOf(job.Drawable)}: {ViewerUtil.Describe(e)}");
            }

            advance(job.Drawable.File.Name, targets.Count);
            return;
        }

        // A stub model, or one drawn only with stub textures, is a
        // placeholder for the whole drawable, caught before any variation
        // is decoded.
        if (options.SkipPlaceholders &&
            (prepared.Parts.All(p => PedShotPlaceholder.IsStubTexture(p.Texture)) ||
            (PedShotPlaceholder.IsStubModel(prepared.Parts.Sum(p => p.Mesh.VertexCount)) ||
                PedShotPlaceholder.IsTinyModel(prepared.Parts.Sum(p => p.Mesh.VertexCount),
                    prepared.Parts.Select(p => p.Mesh.Bounds)))))
        {
            lock (_lock)
            {
                result.Placeholders += targets.Count;
            }

            advance(job.Drawable.File.Name, targets.Count);
            return;
        }

        // Each target advances progress exactly once: the placeholder branch advances and
        // continues, and every other outcome, error included, reaches the advance at the loop's
        // end.
        foreach (var (subject, path) in targets)
        {
            ct.ThrowIfCancellationRequested();
            var label = Path.GetFileName(path);
            try
            {
                var (meshes, missing, placeholder) = await MeshesForAsync(
                    subject.Variation, prepared, options.SkipPlaceholders, ct);
                if (missing.Count > 0)
                {
                    lock (_lock)
                    {
                        foreach (var name in missing)
                        {
                            var entry = $"{NameOf(job.Drawable)}: {name}";
                            // The list is capped at 200 entries, and a drawable-and-texture pair
                            // is stored only once across the whole batch.
                            if (result.MissingTextureNames.Count < 200 &&
                                !result.MissingTextureNames.Contains(entry))
                            {
                                result.MissingTextureNames.Add(entry);
                            }
                        }
                    }
                }

                if (placeholder)
                {
                    lock (_lock)
                    {
                        result.Placeholders++;
                    }

                    advance(label, 1);
                    continue;
                }

                // The orientation follows the slot and the model path, as chosen by
                // OrientationFor.
                var png = await renderer.RenderAsync(new ShotRenderRequest(
                    meshes, options.Size, look, up,
                    OrientationFor(job.Slot.Key, job.Drawable.File.VirtualPath), options.Format, options.Quality,
                    ShotLighting.Clothing),
                    ct);
                if (png is null)
                {
                    // A renderer that returns no image is treated as a failure of this variation
                    // and recorded under its file name.
                    throw new InvalidOperationException("Nothing to draw.");
                }

                await WriteAsync(path, png);
                lock (_lock)
                {
                    result.Written++;
                    // A written image that lacked any texture is still counted as written, and
                    // also counted once in MissingTextures.
                    if (missing.Count > 0)
                    {
                        result.MissingTextures++;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                lock (_lock)
                {
                    result.Errors.Add($"{label}: {ViewerUtil.Describe(e)}");
                }
            }

            advance(label, 1);
        }
    }

    /// <summary>
    /// Loads the drawable's model, builds its meshes, and gives each of its
    /// own textures a material. A variation's texture is resolved later, in
    /// `MeshesForAsync`.
    /// </summary>
    private async Task<Prepared> PrepareAsync(PedShotJob job, CancellationToken ct)
    {
        // The virtual path may carry an entry name; entry is null when it does not, and then the
        // first drawable with levels of detail is taken.
        var (virtualPath, entry) = StudioPaths.SplitEntry(job.Drawable.File.VirtualPath);
        var model = await _host.LoadModelAsync(virtualPath, ct);
        if (model is null || model.Drawables.Count == 0)
        {
            throw new InvalidOperationException("The file contains no drawables.");
        }

        // Match by the entry's name, not position: a file can hold several
        // drawables, and the first is not always the one the entry names.
        int drawableIndex = -1;
        for (var i = 0; i < model.Drawables.Count && drawableIndex < 0; i++)
        {
            // The null-conditional makes a null drawable compare as not greater than zero, so it
            // is skipped.
            if (model.Drawables[i]?.Lods.Count > 0 &&
                (entry is null || string.Equals(model.Drawables[i].Name, entry,
                    StringComparison.OrdinalIgnoreCase)))
            {
                drawableIndex = i;
            }
        }

        if (drawableIndex < 0 ||
            model.Drawables[drawableIndex] is not { Lods.Count: > 0 } drawable ||
            drawable.Lods[0] is not { } lod)
        {
            // Only the first level of detail is built.
            throw new InvalidOperationException("The model has no geometry.");
        }

        // Building the meshes is real work; keep it off the dispatcher.
        var built = await Task.Run(() => ModelSceneBuilder.Build(lod, ct), ct);
        var load = new ModelTextureLoader(model,
            _createResolver(job.Drawable.File.VirtualPath, ct), ct);

        var parts = new List<Part>();
        foreach (var mesh in built.Meshes)
        {
            if (mesh.Geometry is null)
            {
                continue;
            }

            // A material index outside the drawable's material list gives no material, so that
            // mesh has no texture and default alpha.
            var material = mesh.MaterialIndex >= 0 && mesh.MaterialIndex < drawable.Materials.Count
                ? drawable.Materials[mesh.MaterialIndex]
                : null;
            var texture = string.IsNullOrWhiteSpace(material?.DiffuseTexture)
                ? null
                : material.DiffuseTexture;
            var alpha = ModelTextureLoader.AlphaModeFor(material);
            var (normal, specular) = ShotShading.ClothingMaps(material, alpha);
            parts.Add(new Part(mesh, texture, new Shading(alpha, normal, specular)));
        }

        // Meshes without geometry were dropped above, so a model whose meshes all lack geometry
        // fails here.
        if (parts.Count == 0)
        {
            throw new InvalidOperationException("The model has no geometry.");
        }

        // Only the textures that name this drawable's slot and index are
        // swapped for a variation's; other meshes keep their own.
        var replaced = parts
            .Where(p => PedNaming.ParseTexture(p.Texture) is { } texture
                && texture.Slot == job.Drawable.Slot
                && texture.Index == job.Drawable.Name.Index)
            .Select(p => p.Texture!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When no texture names this drawable, fall back to any texture of
        // its slot, and then to a model whose meshes all share one texture:
        // that texture is the drawable's look.
        if (replaced.Count == 0)
        {
            // Example: a model with one texture of the drawable's slot at another index and one
            // texture of another slot gets only the first as replaced. If neither parses to the
            // slot but every textured mesh uses the same name, that name is chosen. Otherwise
            // Replaced stays empty and variations draw with the model's own textures.
            var single = parts
                .Where(p => PedNaming.ParseTexture(p.Texture) is { } texture
                    && texture.Slot == job.Drawable.Slot)
                .Select(p => p.Texture!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (single.Count == 0 &&
                parts.Select(p => p.Texture).OfType<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList() is { Count: 1 } all)
            {
                single = new HashSet<string>([all[0]], StringComparer.OrdinalIgnoreCase);
            }

            if (single.Count > 0)
            {
                replaced = single;
            }
        }

        var originals = new Dictionary<(string, Shading), Material>();
        var maps = new Dictionary<string, DecodedImage>(StringComparer.OrdinalIgnoreCase);
        var prepared = new Prepared(parts, originals, maps, replaced);

        // Decoding is real work too; keep it off the dispatcher.
        await Task.Run(() =>
        {
            // Each normal or specular map is decoded once by name, even when several parts share
            // it.
            foreach (var name in parts.SelectMany(p => new[] { p.Shading.Normal, p.Shading.Specular }).OfType<string>())
            {
                if (!maps.ContainsKey(name))
                {
                    maps[name] = Decode(load.Find(drawableIndex, name, out _));
                }
            }

            // Distinct pairs mean a texture used with two shadings gets two materials, while parts
            // that share both texture and shading share one decode.
            foreach (var (name, shading) in parts
                .Where(p => p.Texture is not null)
                .Select(p => (p.Texture!, p.Shading))
                .Distinct())
            {
                ct.ThrowIfCancellationRequested();
                // A texture that is not found or will not decode stores no material, and
                // MeshesForAsync then reports its name as missing.
                originals[(name, shading)] =
                    Decode(load.Find(drawableIndex, name, out _)) is { } image
                        ? prepared.MaterialOf(image, shading)!
                        : null;
            }
        }, ct);

        return prepared;
    }

    private static DecodedImage? Decode(GameTexture? texture)
    {
        // Returns null for a texture that is absent or has no data.
        if (texture is not { HasData: true })
        {
            return null;
        }

        try
        {
            // Decodes the largest mip that is at most 1024, which bounds the memory of each image.
            return TextureImaging.Decode(
                texture, TextureImaging.PickMipAtMost(texture, 1024), false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed decode becomes a missing texture rather than a failed drawable;
            // cancellation still propagates.
            return null;
        }
    }

    /// <summary>
    /// A drawable is its own model for every variation, so the model is
    /// built once. Only the texture changes: one dictionary opens, and each
    /// texture under it is decoded once. `missing` names each texture that
    /// has no material.
    /// </summary>
    private async Task<(List<PedShotMesh> Meshes, IReadOnlyCollection<string> Missing, bool Placeholder)> MeshesForAsync(
        PedVariationEntry? variation,
        Prepared prepared,
        bool skipPlaceholders,
        CancellationToken ct)
    {
        // The positional record deconstructs in declaration order; Maps is not needed here.
        var (parts, originals, _, replaced) = prepared;
        var missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        GameTexture? texture = null;

        // With no variation, or no replaced textures, no dictionary is opened and every part keeps
        // its original material.
        if (variation is not null && replaced.Count > 0)
        {
            texture = await VariationTextureAsync(variation, ct);
            var candidate = texture;
            if (skipPlaceholders && await Task.Run(() => PedShotPlaceholder.IsPlaceholder(candidate), ct))
            {
                // Nothing is drawn, so the drawable's own textures are
                // never decoded -- which is the point at this scale.
                return (new List<PedShotMesh>(), missing, true);
            }
        }

        DecodedImage? decoded = null;
        var variationMaterials = new Dictionary<Shading, Material?>();
        var meshes = new List<PedShotMesh>(parts.Count);
        foreach (var (mesh, name, shading) in parts)
        {
            Material? material = null;
            if (name is not null)
            {
                // A replaced part takes the variation's texture, except when the part already
                // names the variation's own texture and has an original material, which is then
                // reused without decoding again.
                if (texture is not null && replaced.Contains(name) &&
                    (!name.Equals(variation!.TextureName, StringComparison.OrdinalIgnoreCase) ||
                    originals.GetValueOrDefault((name, shading)) is null))
                {
                    // Example: two replaced parts with the same shading cost one decode and one
                    // material; if their alpha modes differ, there is still one decode but two
                    // materials.
                    if (!variationMaterials.TryGetValue(shading, out material))
                    {
                        var current = texture;
                        // Decoded lazily and at most once per call, and only when some part
                        // actually needs the variation's texture.
                        decoded ??= await Task.Run(() => TextureImaging.Decode(
                            current, TextureImaging.PickMipAtMost(current, 1024), false), ct);
                        var image = decoded;
                        material = await Task.Run(() => prepared.MaterialOf(image, shading), ct);
                        variationMaterials[shading] = material;
                    }
                }
                else
                {
                    material = originals.GetValueOrDefault((name, shading));
                }

                // A part without a texture name gets no material and is not reported missing.
                if (material is null)
                {
                    missing.Add(name);
                }
            }

            meshes.Add(new PedShotMesh(mesh.Geometry!, material, shading.Alpha));
        }

        return (meshes, missing, false);
    }

    /// <summary>
    /// Uses the dictionaries' own cache, so a variation already click-
    /// selected is free here.
    /// </summary>
    private async Task<GameTexture> VariationTextureAsync(PedVariationEntry variation, CancellationToken ct)
    {
        var dictionary = await _dictionaries.GetAsync(variation.File.VirtualPath, ct);
        // Example: a dictionary without the variation's named texture falls back to its first
        // texture that has data; a dictionary with none throws.
        return ModelTextureLoader.FindIn(dictionary, variation.TextureName)
            ?? dictionary.Textures.FirstOrDefault(t => t?.HasData == true)
            ?? throw new InvalidOperationException(
                $"{variation.File.Name} contains no usable texture.");
    }

    /// <summary>
    /// Claims the output path for a render, or returns null when the file
    /// already exists and is being skipped.
    /// </summary>
    private string? Reserve(PedShotOptions options, PedShotSubject subject, PedShotResult result)
    {
        // Formats the file name from the naming pattern, the subject and the format's extension.
        var name = options.Pattern.Format(subject, PedShotEncoder.ExtensionOf(options.Format));
        var path = Path.GetFullPath(Path.Combine(options.OutputFolder, name));
        // The folder is compared with a trailing separator, so a sibling such as "out2" does not
        // pass as lying inside "out".
        if (!path.StartsWith(
            Path.GetFullPath(options.OutputFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"“{name}” is outside the output folder.");
        }

        lock (_lock)
        {
            // The claim happens under the lock, so two concurrent jobs can never receive the same
            // path.
            if (!_usedPaths.Add(path))
            {
                // Two variations that normalise to the same name: keep both
                // rather than overwrite, and say so.
                var stem = Path.GetExtension(path);
                // stem holds the extension with its dot, so for "a.png" basePath is "a". The first
                // free candidate is "a-2.png", then "a-3.png", and so on.
                var basePath = path[..^stem.Length];
                for (var n = 2; ; n++)
                {
                    var candidate = $"{basePath}-{n}{stem}";
                    if (_usedPaths.Add(candidate))
                    {
                        result.Renamed++;
                        path = candidate;
                        break;
                    }
                }
            }
        }

        // The check runs after the claim, so a skipped file still holds its name, and a renamed
        // path is checked under its new name.
        return options.SkipExisting && File.Exists(path) ? null : path;
    }

    private static string NameOf(PedDrawableEntry drawable)
    {
        var collection = drawable.Collection;
        // The pack label distinguishes drawables that share a file name across collections.
        return collection is null
            ? drawable.File.Name
            : $"{drawable.File.Name} ({collection.PackLabel})";
    }

    private static async Task WriteAsync(string path, byte[] png)
    {
        // Creates the file's own directory, which may lie below the output folder when the
        // formatted name contains separators.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Through a temp file, so a cancelled or crashed batch never leaves
        // a truncated PNG that a resumed batch would then skip as done.
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, png);
        // The move replaces any existing file, so a rerun without skipping overwrites earlier
        // output.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Renders one variation for the preview. The drawable's prepared model
    /// is kept between scrubs, so scrubbing its variations does not reload it.
    /// </summary>
    public async Task<PedShotPreview> PreviewAsync(
        PedShotJob job,
        PedVariationEntry? variation,
        PedShotAngle angle,
        double turn,
        int size,
        StaRenderPool pool,
        CancellationToken lifetime,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(pool);

        // The prepared task is shared and runs under lifetime; WaitAsync lets this call give up on
        // ct without cancelling the shared work.
        var prepared = await PreparedForPreview(job, lifetime).WaitAsync(ct);
        // The same placeholder tests as the batch, but only reported: the preview still draws.
        var placeholder = prepared.Parts.All(p => PedShotPlaceholder.IsStubTexture(p.Texture))
            || PedShotPlaceholder.IsStubModel(prepared.Parts.Sum(p => p.Mesh.VertexCount))
            || PedShotPlaceholder.IsTinyModel(prepared.Parts.Sum(p => p.Mesh.VertexCount),
                prepared.Parts.Select(p => p.Mesh.Bounds));
        if (!placeholder && variation is not null && prepared.Replaced.Count > 0)
        {
            var texture = await VariationTextureAsync(variation, ct);
            placeholder = await Task.Run(() => PedShotPlaceholder.IsPlaceholder(texture), ct);
        }

        // skipPlaceholders is false so a placeholder variation is still drawn, with placeholder
        // set in the result.
        var (meshes, missing, _) = await MeshesForAsync(
            variation, prepared, skipPlaceholders: false, ct);

        var (look, up) = PedShotRenderer.Direction(angle, turn);
        var orientation = OrientationFor(job.Slot.Key, job.Drawable.File.VirtualPath);

        // Rendering runs on the pool rather than on the calling thread.
        var image = await pool.RunAsync(
            () => PedShotRenderer.Render(meshes, size, look, up, orientation, 2, ShotLighting.Clothing),
            ct);
        return new PedShotPreview(image, placeholder, missing);
    }

    private Task<Prepared> PreparedForPreview(PedShotJob job, CancellationToken lifetime)
    {
        var key = job.Drawable.File.VirtualPath;
        lock (_lock)
        {
            // A task that is still running counts as a hit, so concurrent requests for one
            // drawable share a single preparation.
            if (_previewDrawables.TryGetValue(key, out var hit) &&
                !hit.Value.Task.IsFaulted && !hit.Value.Task.IsCanceled)
            {
                _previewOrder.Remove(hit);
                _previewOrder.AddFirst(hit);
                return hit.Value.Task;
            }

            // A faulted or cancelled entry is dropped so that this call starts a fresh
            // preparation.
            if (hit is not null)
            {
                _previewOrder.Remove(hit);
                _previewDrawables.Remove(key);
            }

            // The work is shared; a caller's own cancellation applies per
            // call in `PreviewAsync`, not here.
            var task = PrepareAsync(job, lifetime);
            // Reading the exception of a faulted task marks it observed, so an evicted or
            // abandoned failure does not surface as an unobserved task exception.
            _ = task.ContinueWith(t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            _previewDrawables[key] = _previewOrder.AddFirst((key, task));
            // Example: preparing a thirteenth distinct drawable evicts the least recently used one
            // from both the list and the dictionary; a caller still awaiting the evicted task
            // keeps it.
            while (_previewOrder.Count > PreviewDrawables)
            {
                var node = _previewOrder.Last;
                if (node is null)
                {
                    break;
                }

                _previewOrder.RemoveLast();
                _previewDrawables.Remove(node.Value.VirtualPath);
            }

            return task;
        }
    }
}
