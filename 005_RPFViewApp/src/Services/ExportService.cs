/*
 * Exports items from opened archives to a disk folder, either raw or converted into textures,
 * models or XML. ExportAsync runs Export on a worker thread. Export first expands directories into
 * (item, relative path) pairs through the session manager. It then calls TryConvert for each file
 * when conversion is on, and extracts the file raw when TryConvert returns false or throws.
 * FindExistingOutputsAsync builds output paths the same way through ExistingOutputs, so overwrites
 * can be checked before exporting. ExportForDragAsync exports raw into a uniquely named temp
 * folder, and CleanupTempExports deletes such folders once they are older than a day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RPFView.Meta;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Services;

/// <summary>
/// Files counts every file attempted, including failed ones. Converted counts files for which
/// TryConvert returned true. Skipped counts single outputs, so a texture dictionary with three
/// existing textures adds three.
/// </summary>
public sealed record ExportSummary(int Files, int Converted, IReadOnlyList<string> Errors, bool Cancelled, IReadOnlyList<string> TopLevelOutputs)
{
    public int Skipped { get; init; }
}

public sealed class ExportService(ArchiveSessionManager sessions, TextureResolverService textures)
{
    private readonly ArchiveSessionManager _sessions = sessions;
    private readonly TextureResolverService _textures = textures;

    /// <summary>
    /// The task is started with CancellationToken.None, so it runs even if ct is already cancelled;
    /// Export checks ct itself and reports cancellation through the summary's Cancelled flag.
    /// </summary>
    public Task<ExportSummary> ExportAsync(IReadOnlyList<ItemInfo> items, string destinationFolder, ExportOptions options, IProgress<OperationProgress>? progress, CancellationToken ct) =>
        Task.Run(() => Export(items, destinationFolder, options, progress, ct), CancellationToken.None);

    /// <summary>Pre-check for overwrite prompts: which files of a planned export already exist at the destination.</summary>
    public Task<IReadOnlyList<string>> FindExistingOutputsAsync(IReadOnlyList<ItemInfo> items, string destinationFolder, ExportOptions options, int limit = 1000, CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            var existing = new List<string>();
            // With no destination folder there is nothing to overwrite.
            if (!Directory.Exists(destinationFolder))
                return existing;
            // Different items can yield the same path, so paths are deduplicated
            // case-insensitively before being counted against the limit.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemInfo item in items)
            {
                ct.ThrowIfCancellationRequested();
                IEnumerable<(ItemInfo Item, string Relative)> entries;
                if (item.IsDirectory)
                {
                    // A selected directory with no matching folder at the destination cannot have
                    // outputs, so its recursive enumeration is skipped.
                    if (!Directory.Exists(Path.Combine(destinationFolder, VirtualPaths.ToSafeFileName(item.Name))))
                        continue;
                    entries = _sessions.EnumerateFilesRecursive(item.VirtualPath, ct);
                }
                else
                {
                    // A directly selected file has its own name as its relative path, so it lands
                    // in the destination root.
                    entries = new[] { (item, item.Name) };
                }

                foreach ((ItemInfo child, string relative) in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    string target = Path.Combine(destinationFolder, SafeRelative(relative));
                    foreach (string path in ExistingOutputs(child, target, options))
                    {
                        if (seen.Add(path))
                            existing.Add(path);
                        // Returns as soon as the count reaches the limit; with limit 1000, the
                        // 1000th distinct path ends the scan.
                        if (existing.Count >= limit)
                            return existing;
                    }
                }
            }

            return existing;
        }, ct);

    // Outputs a conversion of this file may write, following the same cases as TryConvert.
    private static IEnumerable<string> ExistingOutputs(ItemInfo item, string target, ExportOptions options)
    {
        // The target was built with Path.Combine under the destination, so it always has a
        // directory part.
        string folder = Path.GetDirectoryName(target)!;
        if (options.Convert && !item.IsArchive)
        {
            switch (FileTypes.Classify(item.Name))
            {
                case PreviewKind.TextureDictionary:
                    // A texture dictionary only counts as existing when its folder has entries,
                    // because an empty leftover folder overwrites nothing.
                    string folderPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(item.Name));
                    if (IsNonEmptyDirectory(folderPath))
                        yield return folderPath;
                    yield break;
                case PreviewKind.Model:
                    // Collision models can still be exported raw (see the RSC8 case in
                    // TryConvert), so the raw target is reported alongside any converted outputs.
                    if (FileTypes.IsCollision(item.Name) && File.Exists(target))
                        yield return target;
                    string baseName = Path.GetFileNameWithoutExtension(item.Name);
                    if (options.ModelFormat == ModelExportFormat.Obj)
                    {
                        string objPath = Path.Combine(folder, baseName);
                        if (IsNonEmptyDirectory(objPath))
                            yield return objPath;
                        yield break;
                    }

                    // One drawable writes base.glb, and several write base_suffix.glb; the
                    // wildcard picks up the second form, e.g. "prop_*.glb" matches prop_1.glb.
                    string glbPath = Path.Combine(folder, baseName + ".glb");
                    if (File.Exists(glbPath))
                        yield return glbPath;
                    if (!Directory.Exists(folder))
                        yield break;
                    foreach (string split in Directory.EnumerateFiles(folder, baseName + "_*.glb"))
                        yield return split;
                    yield break;
                case PreviewKind.Meta:
                    if (options.MetaToXml)
                    {
                        string xmlPath = Path.Combine(folder, MetaConverter.GetXmlFileName(item.Name));
                        if (File.Exists(xmlPath))
                            yield return xmlPath;
                        yield break;
                    }

                    // Meta files are left unconverted when XML output is off, so they fall through
                    // to the raw target check.
                    break;
            }
        }

        // Archives, kinds that are never converted and raw-only exports check just the raw target.
        if (File.Exists(target))
            yield return target;
    }

    /// <summary>
    /// Reports false rather than throwing when the folder can't be read, so the pre-check keeps
    /// going.
    /// </summary>
    private static bool IsNonEmptyDirectory(string path)
    {
        try
        {
            return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Collects all files first so progress can be given as a fraction of a known total, then
    /// exports them one by one.
    /// </summary>
    private ExportSummary Export(IReadOnlyList<ItemInfo> items, string destinationFolder, ExportOptions options, IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        var errors = new List<string>();
        var top = new List<string>();
        var all = new List<(ItemInfo Item, string Relative)>();
        bool skipExisting = options.Conflicts == ExportConflictMode.Skip;
        // NaN marks indeterminate progress while files are still being collected.
        progress?.Report(new OperationProgress(double.NaN, "Collecting files…"));
        Directory.CreateDirectory(destinationFolder);
        foreach (ItemInfo item in items)
        {
            if (ct.IsCancellationRequested)
                break;
            try
            {
                if (item.IsDirectory)
                {
                    all.AddRange(_sessions.EnumerateFilesRecursive(item.VirtualPath, ct));
                    // The folder for a selected directory is recorded as its single top-level
                    // output before any of its files are written.
                    top.Add(Path.Combine(destinationFolder, VirtualPaths.ToSafeFileName(item.Name)));
                }
                else
                {
                    all.Add((item, item.Name));
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // One item that fails to enumerate is recorded, and collection goes on with the
                // rest.
                errors.Add($"{item.Name}: {exception.Message}");
            }
        }

        int converted = 0, done = 0, skipped = 0;
        foreach ((ItemInfo item, string relative) in all)
        {
            if (ct.IsCancellationRequested)
                break;
            // The fraction counts files finished before this one; the 3rd of 4 files reports 2/4 =
            // 0.5.
            progress?.Report(new OperationProgress(all.Count == 0 ? 1 : done / (double)all.Count, item.Name));
            string target = Path.Combine(destinationFolder, SafeRelative(relative));
            try
            {
                string outputPath = target;
                bool wasConverted = false;
                if (options.Convert)
                {
                    try
                    {
                        // True means the file was handled by conversion (written, skipped, or
                        // partly failed with errors recorded); false means it still needs a raw
                        // export.
                        wasConverted = TryConvert(item, target, options, out outputPath, errors, ref skipped);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
                    {
                        // The exception is swallowed with wasConverted still false, so the raw
                        // extract below runs as a fallback.
                        errors.Add(relative + ": conversion failed (" + exception.Message + "); exported raw.");
                    }
                }

                if (wasConverted)
                    converted++;
                else if (skipExisting && File.Exists(target))
                {
                    skipped++;
                    outputPath = target;
                }
                else
                {
                    _sessions.ExtractToFile(item.VirtualPath, target);
                    outputPath = target;
                }

                // A relative path with no backslash means the file was selected directly; nested
                // files are already covered by their directory's entry in top.
                if (!relative.Contains('\\'))
                    top.Add(outputPath);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                errors.Add(relative + ": " + exception.Message);
            }

            // Incremented for failed files too, so Files in the summary counts attempts, not
            // successes.
            done++;
        }

        progress?.Report(new OperationProgress(1, null));
        // Cancelled reflects the token's state when the loop ends.
        return new ExportSummary(done, converted, errors, ct.IsCancellationRequested, top) { Skipped = skipped };
    }

    /// <summary>
    /// The token only stops the task from starting; a running extract is not cancelled.
    /// </summary>
    public Task ExportRawFileAsync(ItemInfo item, string destinationFile, CancellationToken ct) =>
        Task.Run(() => _sessions.ExtractToFile(item.VirtualPath, destinationFile), ct);

    public async Task<IReadOnlyList<string>> ExportForDragAsync(IReadOnlyList<ItemInfo> items, CancellationToken ct)
    {
        // A local timestamp plus the first eight hex digits of a GUID gives every drag its own
        // folder, and CleanupTempExports scans this same root.
        string folder = Path.Combine(AppPaths.TempFolder, "drag", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        ExportSummary summary = await ExportAsync(items, folder, ExportOptions.Raw, null, ct).ConfigureAwait(false);
        // Throws only when nothing usable was produced, and puts at most the first five errors in
        // the message.
        if (summary.Errors.Count > 0 && summary.TopLevelOutputs.Count == 0)
            throw new IOException(string.Join(Environment.NewLine, summary.Errors.Take(5)));
        // Top-level entries are recorded even when their export failed, e.g. a directory's folder,
        // so only paths that really exist are handed on.
        return summary.TopLevelOutputs.Where(path => File.Exists(path) || Directory.Exists(path)).ToList();
    }

    public static void CleanupTempExports()
    {
        try
        {
            string root = Path.Combine(AppPaths.TempFolder, "drag");
            if (!Directory.Exists(root))
                return;
            foreach (string folder in Directory.EnumerateDirectories(root))
            {
                try
                {
                    // Per-folder catches keep one locked folder from stopping the others, and the
                    // outer catch swallows any failure of the whole sweep.
                    if (Directory.GetCreationTime(folder) < DateTime.Now.AddDays(-1))
                        Directory.Delete(folder, recursive: true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true when the file was handled as a conversion and false when the caller should
    /// extract it raw; output starts as the raw target and is replaced by the converted path or
    /// folder.
    /// </summary>
    private bool TryConvert(ItemInfo item, string target, ExportOptions options, out string output, List<string> errors, ref int skipped)
    {
        output = target;
        if (item.IsArchive)
            return false;
        bool skipExisting = options.Conflicts == ExportConflictMode.Skip;
        PreviewKind kind = FileTypes.Classify(item.Name);
        string folder = Path.GetDirectoryName(target)!;
        switch (kind)
        {
            case PreviewKind.TextureDictionary:
                // The whole file is read into memory before parsing.
                TextureDictionary dictionary = TextureDictionary.FromRsc7(_sessions.ReadFile(item.VirtualPath));
                string outFolder = Path.Combine(folder, Path.GetFileNameWithoutExtension(item.Name));
                Directory.CreateDirectory(outFolder);
                foreach (GameTexture texture in dictionary.Textures)
                {
                    // Textures without data are skipped silently and do not count as skipped.
                    if (!texture.HasData)
                        continue;
                    string safe = VirtualPaths.ToSafeFileName(texture.Name);
                    string dest = Path.Combine(outFolder, safe + (options.TextureFormat == TextureExportFormat.Png ? ".png" : ".dds"));
                    if (skipExisting && File.Exists(dest))
                    {
                        skipped++;
                        continue;
                    }

                    try
                    {
                        if (options.TextureFormat == TextureExportFormat.Png)
                            TextureExporter.SavePng(texture, dest);
                        else
                            TextureExporter.SaveDds(texture, dest);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        // A failed texture is recorded, and the dictionary is still reported as
                        // converted, so no raw fallback follows.
                        errors.Add(item.Name + " › " + texture.Name + ": " + exception.Message);
                    }
                }

                output = outFolder;
                return true;
            case PreviewKind.Model:
                byte[] data = _sessions.ReadFile(item.VirtualPath);
                // RSC8 collision data goes to the raw fallback instead of the model reader.
                if (FileTypes.IsCollision(item.Name) && RPFView.Core.Resources.ResourceFile.IsRsc8(data))
                    return false; // RSC8 collision files are exported raw
                ModelFile model = ModelReader.FromRsc7(data, item.Name);
                TextureResolver? resolver = _textures?.CreateResolver(item.VirtualPath);
                string modelBase = Path.GetFileNameWithoutExtension(item.Name);
                // OBJ output goes into a subfolder named after the model (a.ydr gives a/a.obj),
                // while GLB files sit beside the raw target.
                string modelFolder = options.ModelFormat == ModelExportFormat.Obj
                    ? Path.Combine(folder, modelBase)
                    : folder;
                Directory.CreateDirectory(modelFolder);
                int index = 0;
                foreach (ModelDrawable drawable in model.Drawables)
                {
                    index++;
                    if (drawable.Lods.Count == 0)
                    {
                        errors.Add(item.Name + " › " + drawable.Name + ": no geometry");
                        continue;
                    }

                    // A single drawable uses the base name; otherwise a suffix is added, using the
                    // 1-based index when the name is blank, so the second unnamed drawable of
                    // car.yft becomes car_2.
                    string name = model.Drawables.Count == 1
                        ? modelBase
                        : modelBase + "_" + VirtualPaths.ToSafeFileName(string.IsNullOrWhiteSpace(drawable.Name) ? index.ToString() : drawable.Name);
                    string modelPath = Path.Combine(modelFolder, name + (options.ModelFormat == ModelExportFormat.Obj ? ".obj" : ".glb"));
                    // For GLB, output ends up as the last drawable's path.
                    output = modelPath;
                    if (skipExisting && File.Exists(modelPath))
                    {
                        skipped++;
                        continue;
                    }

                    try
                    {
                        if (options.ModelFormat == ModelExportFormat.Obj)
                            ModelExporter.ExportObj(drawable, 0, modelPath, resolver);
                        else
                            ModelExporter.ExportGlb(drawable, 0, modelPath, resolver);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        errors.Add(item.Name + " › " + drawable.Name + ": " + exception.Message);
                    }
                }

                // For OBJ, the folder rather than a single file is the reported output.
                if (options.ModelFormat == ModelExportFormat.Obj)
                    output = modelFolder;
                return true;
            case PreviewKind.Meta:
                if (options.MetaToXml)
                {
                    string xml = Path.Combine(folder, MetaConverter.GetXmlFileName(item.Name));
                    if (skipExisting && File.Exists(xml))
                    {
                        skipped++;
                        output = xml;
                        // An existing XML file skipped under skip mode still counts as converted,
                        // so no raw copy is written.
                        return true;
                    }

                    byte[] metaBytes = _sessions.ReadFile(item.VirtualPath);
                    if (!MetaConverter.TryToXml(item.Name, metaBytes, out string? text, out string message) || text is null)
                    {
                        errors.Add(item.Name + ": XML conversion failed (" + message + "); exported raw.");
                        // A failed XML conversion returns false, so the caller writes the raw file
                        // instead.
                        return false;
                    }

                    output = xml;
                    // No raw extract has run yet, so the target folder may not exist.
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(output, text);
                    return true;
                }

                return false;
        }

        // Any other kind is exported raw.
        return false;
    }

    /// <summary>
    /// Splits the archive path on backslashes, drops empty segments, sanitizes each segment and
    /// joins them with the platform separator, so "x\\y.ytd" becomes segments x and y.ytd.
    /// </summary>
    private static string SafeRelative(string relative) =>
        string.Join(Path.DirectorySeparatorChar, relative.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(VirtualPaths.ToSafeFileName));
}
