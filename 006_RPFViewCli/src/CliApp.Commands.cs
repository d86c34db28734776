using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RPFView.App.Services;
using RPFView.Core;
using RPFView.Core.Crypto;
using RPFView.Core.Indexing;
using RPFView.Models;
using RPFView.Core.Archives;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Meta;
using RPFView.Meta.Gta4;
using RPFView.Textures;

namespace RPFView.Cli;

public sealed partial class CliApp
{
    #region Converting and inspecting

    /// <summary>
    /// <c>convert</c> (and its alias "meta2xml"): converts the matching metadata files (.ymt, .ymap,
    /// .ytyp, .meta, .pso, ...) and GTA IV text tables and placements to readable text. A binary
    /// metadata file is written as XML with ".xml" added to its name; other files keep their name.
    /// </summary>
    /// <remarks>
    /// Existing output files are kept unless <c>--overwrite</c>; files that could not be converted
    /// and a game whose archives could not be read fail the command (exit 1).
    /// </remarks>
    private int ConvertCommand(List<string> args, CancellationToken ct)
    {
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--out", "--to", "--list", "--overwrite"]);
        if (!HasSelection(_options))
            throw new UsageException("convert: give at least one file name pattern, e.g. rpfview-cli convert \"*.ymt\" --out ymts.");
        // xml is the only target format; --to is checked so other values fail clearly.
        string format = _options.To ?? "xml";
        if (format != "xml")
            throw new UsageException($"convert: '--to {_options.To}' is not supported; only xml is.");
        // With --list no output folder is needed and "." only fills the value.
        string outputArg = _options.Output ?? (_options.ListOnly ? "." : throw new UsageException("convert: give the output folder with --out <folder>."));
        string output = Path.GetFullPath(outputArg);
        var game = Prepare(_options);
        if (!_options.ListOnly && IsSameOrInside(output, game.Folder))
            throw new CliException($"The output folder must not be inside the game folder ({game.Folder}).");
        var index = LoadIndex(game, _options, ct);
        var selected = Select(game, index, _options.Arguments, _options);
        // Matching files that are not metadata are counted and noted, not reported as failures.
        var convertible = selected.Where(f => IsConvertible(f.Name)).ToList();
        int other = selected.Count - convertible.Count;
        if (_options.ListOnly)
        {
            foreach (var file in convertible)
                Emit(FileRecord("file", file), $"{file.RelativePath}\t{file.Entry.Size}");
            WriteSummary(game, index, "convert", $"{convertible.Count} file(s) to convert." + OtherNote(other),
                         new JsonRecord("summary").Add("found", convertible.Count).Add("notMetadata", other));
            return ExitOk;
        }
        Note($"Converting to {output}");
        var written = new List<(SelectedFile File, string Target, string Format)>();
        var skipped = new List<(SelectedFile File, string Target)>();
        var failed = new List<(SelectedFile File, string Error)>();
        var timer = Stopwatch.StartNew();
        ReadFiles(game, convertible, (file, data) =>
        {
            // Decoding runs on the reading thread, so the conversion is parallel as well.
            var decoded = Decode(file.Name, data, ct);
            // The decoded file's suggested name, in the file's folder: a binary metadata file gets
            // .xml added to its name; text files keep theirs.
            string folder = Path.GetDirectoryName(VirtualPaths.ToDiskPath(file.RelativePath)) ?? "";
            string target = Path.GetFullPath(Path.Combine(output, folder, decoded.FileName ?? file.Name));
            // As in extract, a name with ".." that leads outside the output folder is never
            // written.
            if (!IsSameOrInside(target, output))
            {
                lock (failed)
                    failed.Add((file, "the name leads outside the output folder; skipped."));
            }
            else if (File.Exists(target) && !_options.Overwrite)
            {
                lock (skipped)
                    skipped.Add((file, target));
            }
            else if (decoded.Text is null)
            {
                lock (failed)
                    failed.Add((file, decoded.Error ?? decoded.Format));
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // UTF-8 without a byte order mark, so the files read as plain text by other tools.
                File.WriteAllText(target, decoded.Text, new UTF8Encoding(false));
                lock (written)
                    written.Add((file, target, decoded.Format));
                if (decoded.Error is { } note)
                    Detail($"{file.RelativePath}: {note}");
            }
        }, (file, error) =>
        {
            lock (failed)
                failed.Add((file, error));
        }, ct);
        foreach (var (file, target, fileFormat) in written.OrderBy(w => w.File.RelativePath, StringComparer.OrdinalIgnoreCase))
            Emit(FileRecord("converted", file).Add("format", fileFormat).Add("output", target),
                 Path.GetRelativePath(output, target));
        foreach (var (file, target) in skipped)
            Emit(FileRecord("skipped", file).Add("reason", "exists").Add("output", target), null);
        ReportFailures(failed);
        string summary = $"{written.Count} file(s) converted to {output} in {timer.Elapsed.TotalSeconds:0.0} s."
                       + (skipped.Count > 0 ? $" {skipped.Count} already existed and were kept (use --overwrite to replace them)." : "")
                       + (failed.Count > 0 ? $" {failed.Count} failed." : "")
                       + OtherNote(other);
        WriteSummary(game, index, "convert", summary,
                     new JsonRecord("summary").Add("converted", written.Count).Add("skipped", skipped.Count)
                                              .Add("failed", failed.Count).Add("notMetadata", other).Add("output", output));
        // Failures and completely unreadable archives give exit 1, as for extract.
        return failed.Count == 0 && !AllArchivesFailed(index) ? ExitOk : ExitFailed;
    }

    /// <summary>The note appended to a convert result saying how many matched files are not metadata and were left out.</summary>
    private static string OtherNote(int other)
        => other > 0 ? $" {other} matching file(s) are not metadata and were left out." : "";
    #endregion

    #region Character search

    /// <summary>
    /// <c>grep</c>: searches the text of the selected metadata and text files (binary metadata and
    /// GTA IV tables as their text) with a regular expression and writes <c>path:line:text</c> for
    /// each matching line. Textures, models and other resources are skipped (no text). Without
    /// patterns, <c>--path</c> or <c>--type</c> the search covers every metadata and text file.
    /// </summary>
    /// <remarks>
    /// An invalid regular expression is a <see cref="UsageException"/> (the message suggests <c>-F</c>
    /// for plain text). Files are searched in parallel; lines that take a second or more to test are
    /// skipped and counted.
    /// </remarks>
    private int Grep(List<string> args, CancellationToken ct)
    {
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--ignore-case", "--fixed-strings", "--files-with-matches", "--limit"]);
        if (_options.Arguments.Count == 0)
            throw new UsageException("grep: give the expression to search for, e.g. rpfview-cli grep WEAPON_PISTOL_MK2 --type meta.");
        // The first argument is the expression; any further arguments are file patterns.
        string expression = _options.Arguments[0];
        var selectors = _options.Arguments.Skip(1).ToList();
        Regex regex;
        try
        {
            // -F escapes the text, so characters such as '.' or '(' match themselves.
            regex = new Regex(_options.FixedStrings ? Regex.Escape(expression) : expression,
                              RegexOptions.CultureInvariant | (_options.IgnoreCase ? RegexOptions.IgnoreCase : 0),
                              TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            throw new UsageException($"grep: '{expression}' is not a valid regular expression ({ex.Message}). Use -F to search for the text as it is.");
        }
        var game = Prepare(_options);
        var index = LoadIndex(game, _options, ct);
        // With a name, path or type given, every file that may hold text is searched (files whose
        // conversion gives none are counted and skipped); otherwise only metadata and text files.
        bool narrowed = selectors.Count > 0 || _options.Paths.Count > 0 || _options.Types.Count > 0;
        var files = Select(game, index, selectors, _options)
            .Where(f => narrowed ? FileTypes.Classify(f.Name) is not (PreviewKind.TextureDictionary or PreviewKind.Model or PreviewKind.Archive)
                               : IsSearchable(f.Name))
            .Where(f => f.Entry.Size <= MaxContentBytes)
            .ToList();
        Detail($"Searching {files.Count:N0} file(s).");
        var matches = new List<(SelectedFile File, int Line, string Text)>();
        var failed = new List<(SelectedFile File, string Error)>();
        int noText = 0, timeouts = 0;
        var timer = Stopwatch.StartNew();
        ReadFiles(game, files, (file, data) =>
        {
            var decoded = Decode(file.Name, data, ct);
            if (decoded.Text is null)
            {
                Interlocked.Increment(ref noText);
                return;
            }
            var found = new List<(SelectedFile, int, string)>();
            int number = 0;
            // Lines are taken from a span without copying each one; only matching lines become
            // strings.
            foreach (var line in decoded.Text.AsSpan().EnumerateLines())
            {
                number++;
                bool hit;
                try { hit = regex.IsMatch(line); }
                catch (RegexMatchTimeoutException) { Interlocked.Increment(ref timeouts); continue; }
                if (hit)
                {
                    string text = line.Trim().ToString();
                    // Matching lines longer than 500 characters are cut, so one huge line cannot
                    // flood the output.
                    found.Add((file, number, text.Length > 500 ? text[..500] + "…" : text));
                    // With -l the first match is enough for the file; the rest of it is not
                    // searched.
                    if (_options.FilesWithMatches)
                        break;
                }
            }
            if (found.Count > 0)
                lock (matches)
                    matches.AddRange(found);
        }, (file, error) =>
        {
            lock (failed)
                failed.Add((file, error));
        }, ct);
        var ordered = matches.OrderBy(m => m.File.RelativePath, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Line).ToList();
        int limit = _options.Limit ?? int.MaxValue;
        // Number of distinct files with a match, for the summary.
        int matchedFiles = ordered.Select(m => m.File.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        int shown = 0;
        foreach (var (file, line, text) in ordered)
        {
            if (shown >= limit)
                break;
            shown++;
            if (_options.FilesWithMatches)
                Emit(FileRecord("file", file), file.RelativePath);
            else
                Emit(new JsonRecord("match").Add("path", file.RelativePath).Add("line", line).Add("text", text),
                     $"{file.RelativePath}:{line}:{text}");
        }
        ReportFailures(failed);
        if (timeouts > 0)
            Problem($"Warning: the expression took too long on {timeouts} line(s); they were skipped.");
        if (noText > 0)
            Detail($"{noText} file(s) have no text and were skipped.");
        string foundText = _options.FilesWithMatches ? $"{matchedFiles} file(s) match"
                                                     : $"{ordered.Count} match(es) in {matchedFiles} file(s)";
        string summary = foundText + (shown < ordered.Count ? $", {shown} shown (--limit)" : "")
                       + $"; {files.Count} file(s) searched in {timer.Elapsed.TotalSeconds:0.0} s."
                       + (failed.Count > 0 ? $" {failed.Count} could not be read." : "");
        WriteSummary(game, index, "grep", summary,
                     new JsonRecord("summary").Add("matches", ordered.Count).Add("files", matchedFiles).Add("shown", shown)
                                              .Add("searched", files.Count).Add("noText", noText).Add("failed", failed.Count));
        // Exit 0 even with unread files or no matches, as grep results are reported in the
        // summary.
        return ExitOk;
    }
    #endregion

    #region Exporting textures and models

    /// <summary>The names <c>export-model --lod</c> takes, in the order of their level numbers.</summary>
    private static readonly string[] LodNames = ["high", "medium", "low", "verylow"];

    /// <summary>
    /// <c>export-textures</c>: saves the textures of the matching texture dictionaries and the textures
    /// inside the matching models, as DDS (every mip level) or PNG (one, <c>--mip</c>); <c>--texture</c>
    /// chooses textures by name and <c>--list</c> only lists them.
    /// </summary>
    private int ExportTextures(List<string> args, CancellationToken ct)
    {
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--out", "--format", "--mip", "--texture", "--list", "--overwrite"]);
        if (!HasSelection(_options))
            throw new UsageException("export-textures: give at least one file name pattern, e.g. rpfview-cli export-textures \"adder*.ytd\" --out textures.");
        string format = _options.Format ?? "dds";
        if (format is not ("dds" or "png"))
            throw new UsageException($"export-textures: '--format {format}' is not supported; use dds or png.");
        // --mip only makes sense for PNG, which holds one level.
        if (_options.Mip.HasValue && format != "png")
            throw new UsageException("export-textures: --mip is for --format png (a .dds file holds every mip level).");
        int mip = _options.Mip ?? 0;
        var (game, index, files, output) = PrepareExport("export-textures",
            f => FileTypes.IsTextureDictionary(f.Name) || FileTypes.IsModel(f.Name), ct);
        var texturePatterns = _options.TexturePatterns;
        var written = new List<(SelectedFile File, JsonRecord Record, string Text)>();
        var skipped = new List<(SelectedFile File, string Target)>();
        var failed = new List<(SelectedFile File, string Error)>();
        int textures = 0;
        var timer = Stopwatch.StartNew();
        ReadFiles(game, files,
                  (file, data) => ExportTexturesOf(file, data, format, mip, texturePatterns, output, written, skipped, failed, ref textures, ct),
                  (file, error) =>
                  {
                      lock (failed)
                          failed.Add((file, error));
                  }, ct);
        // Sorted by the text line, so the order is stable whatever order the threads finished in.
        foreach (var (_, record, text) in written.OrderBy(w => w.Text, StringComparer.OrdinalIgnoreCase))
            Emit(record, text);
        foreach (var (file, target) in skipped)
            Emit(FileRecord("skipped", file).Add("reason", "exists").Add("output", target), null);
        ReportFailures(failed);
        string summary = _options.ListOnly
            ? $"{textures} texture(s) in {files.Count} file(s)."
            : $"{written.Count} texture(s) of {files.Count} file(s) exported to {output} in {timer.Elapsed.TotalSeconds:0.0} s."
              + (skipped.Count > 0 ? $" {skipped.Count} already existed and were kept (use --overwrite to replace them)." : "")
              + (failed.Count > 0 ? $" {failed.Count} failed." : "");
        WriteSummary(game, index, "export-textures", summary,
                     new JsonRecord("summary").Add("files", files.Count).Add("textures", textures)
                                              .Add("exported", _options.ListOnly ? null : written.Count)
                                              .Add("skipped", skipped.Count).Add("failed", failed.Count).Add("output", output));
        return failed.Count == 0 && !AllArchivesFailed(index) ? ExitOk : ExitFailed;
    }

    /// <summary>The textures of a texture dictionary, or the textures embedded in a model (each name once).</summary>
    private static IReadOnlyList<GameTexture> TexturesOf(string name, byte[] data)
    {
        if (FileTypes.IsTextureDictionary(name))
            return TextureDictionary.FromRsc7(data).Textures;
        var model = ModelReader.FromRsc7(data, name);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A texture embedded in several drawables is exported once: the first with its name wins,
        // compared ignoring case.
        return model.Drawables.SelectMany(d => d.EmbeddedTextures?.Textures ?? [])
                              .Where(t => seen.Add(t.Name))
                              .ToList();
    }

    /// <summary>
    /// Exports (with <c>--list</c> lists) the textures of one texture dictionary or model that <c>--texture</c>
    /// chooses, into a folder named like the file: DDS with every mip level, or PNG of mip level <paramref name="mip"/>.
    /// </summary>
    /// <remarks>Called from several threads at once; the lists are locked as they are added to.</remarks>
    private void ExportTexturesOf(SelectedFile file, byte[] data, string format, int mip, List<string> texturePatterns,
                                  string? output, List<(SelectedFile File, JsonRecord Record, string Text)> written,
                                  List<(SelectedFile File, string Target)> skipped, List<(SelectedFile File, string Error)> failed,
                                  ref int textures, CancellationToken ct)
    {
        IReadOnlyList<GameTexture> all;
        try
        {
            all = TexturesOf(file.Name, data);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            lock (failed)
                failed.Add((file, ex.Message));
            return;
        }
        // Without --texture every texture is taken.
        var chosen = all.Where(t => texturePatterns.Count == 0 || GameFileScanner.MatchesAny(t.Name, texturePatterns)).ToList();
        Interlocked.Add(ref textures, chosen.Count);
        foreach (var texture in chosen)
        {
            ct.ThrowIfCancellationRequested();
            var record = new JsonRecord("texture").Add("path", file.RelativePath).Add("texture", texture.Name)
                                                  .Add("width", texture.Width).Add("height", texture.Height)
                                                  .Add("format", texture.FormatName).Add("mips", texture.MipLevels);
            if (_options.ListOnly || output is null)
            {
                lock (written)
                    written.Add((file, record, $"{file.RelativePath}\t{texture.Name}\t{texture.Width}x{texture.Height}\t{texture.FormatName}\t{texture.MipLevels}"));
                continue;
            }
            // One folder per file, named like it: out\...\vehicles.rpf\adder.ytd\adder_badges.dds.
            string target = Path.GetFullPath(Path.Combine(output, VirtualPaths.ToDiskPath(file.RelativePath),
                                                          VirtualPaths.ToSafeFileName(texture.Name) + "." + format));
            string error;
            if (!IsSameOrInside(target, output))
                error = "the name leads outside the output folder; skipped.";
            else if (File.Exists(target) && !_options.Overwrite)
            {
                lock (skipped)
                    skipped.Add((file, target));
                continue;
            }
            else if (!texture.HasData)
                error = $"{texture.Name}: the texture has no data.";
            else if (mip >= texture.MipLevels)
                error = $"{texture.Name}: there is no mip level {mip} (the texture has {texture.MipLevels}).";
            else
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (format == "png")
                        TextureExporter.SavePng(texture, target, mip);
                    else
                        TextureExporter.SaveDds(texture, target);
                    lock (written)
                        written.Add((file, record.Add("output", target), Path.GetRelativePath(output, target)));
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    error = $"{texture.Name}: {ex.Message}";
                }
            }
            lock (failed)
                failed.Add((file, error));
        }
    }

    /// <summary>
    /// Exports (with <c>--list</c> lists) the drawables of one model at level <paramref name="lod"/>: one .glb, or
    /// one folder with the .obj, .mtl and PNG textures, per drawable, next to where the file would be extracted.
    /// </summary>
    /// <remarks>Called from several threads at once; the lists are locked as they are added to.</remarks>
    private void ExportModelsOf(SelectedFile file, byte[] data, CliGameContext game, string format, int lod,
                                TextureResolverService? textures, string? output, List<(JsonRecord Record, string Text)> written,
                                List<(SelectedFile File, string Target)> skipped, List<(SelectedFile File, string Error)> failed,
                                CancellationToken ct)
    {
        ModelFile model;
        try
        {
            model = ModelReader.FromRsc7(data, file.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            lock (failed)
                failed.Add((file, ex.Message));
            return;
        }
        // Without texture search the exporters fall back to the model's embedded textures.
        TextureResolver resolver = textures?.CreateResolver(file.Entry.VirtualPath) ?? (_ => null);
        string modelBase = Path.GetFileNameWithoutExtension(file.Name);
        string folder = Path.GetDirectoryName(VirtualPaths.ToDiskPath(file.RelativePath)) ?? "";
        int number = 0;
        foreach (var drawable in model.Drawables)
        {
            ct.ThrowIfCancellationRequested();
            number++;
            // A single drawable takes the file's name; the drawables of a dictionary add their name
            // (or their position when it is blank).
            string name = model.Drawables.Count == 1
                ? modelBase
                : modelBase + "_" + VirtualPaths.ToSafeFileName(string.IsNullOrWhiteSpace(drawable.Name) ? number.ToString() : drawable.Name);
            if (drawable.Lods.Count == 0)
            {
                lock (failed)
                    failed.Add((file, $"{name}: the model has no geometry."));
                continue;
            }
            // Lods leaves out empty levels, so the level is found by its name: the asked level, else the
            // nearest more detailed one, so a model with fewer levels gives its lowest. A level of
            // another name (a collision) counts as the highest.
            int position = Math.Max(0, drawable.Lods.FindLastIndex(l =>
                Array.FindIndex(LodNames, n => n.Equals(l.Name, StringComparison.OrdinalIgnoreCase)) <= lod));
            var record = new JsonRecord("model").Add("path", file.RelativePath).Add("drawable", drawable.Name)
                                                .Add("lods", drawable.Lods.Select(l => l.Name).ToList())
                                                .Add("lod", drawable.Lods[position].Name);
            if (_options.ListOnly || output is null)
            {
                lock (written)
                    written.Add((record, $"{file.RelativePath}\t{name}\t{drawable.Lods[position].Name}"));
                continue;
            }
            string target = Path.GetFullPath(format == "obj"
                ? Path.Combine(output, folder, name, name + ".obj")
                : Path.Combine(output, folder, name + ".glb"));
            string error;
            if (!IsSameOrInside(target, output))
                error = "the name leads outside the output folder; skipped.";
            else if (File.Exists(target) && !_options.Overwrite)
            {
                lock (skipped)
                    skipped.Add((file, target));
                continue;
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (format == "obj")
                        ModelExporter.ExportObj(drawable, position, target, resolver, ct);
                    else
                        ModelExporter.ExportGlb(drawable, position, target, resolver, ct);
                    lock (written)
                        written.Add((record.Add("output", target), Path.GetRelativePath(output, target)));
                    continue;
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    error = $"{name}: {ex.Message}";
                }
            }
            lock (failed)
                failed.Add((file, error));
        }
    }

    /// <summary>
    /// What the export commands share: the output folder (none with <c>--list</c>), the game and its
    /// index, and the selected files <paramref name="accept"/> takes.
    /// </summary>
    private (CliGameContext Game, GameIndex Index, List<SelectedFile> Files, string? Output) PrepareExport(
        string command, Func<SelectedFile, bool> accept, CancellationToken ct)
    {
        if (_options.Output is null && !_options.ListOnly)
            throw new UsageException($"{command}: give the output folder with --out <folder>.");
        // The output is null only with --list; the commands then write nothing.
        string? output = _options.Output is null ? null : Path.GetFullPath(_options.Output);
        var game = Prepare(_options);
        if (output is not null && !_options.ListOnly && IsSameOrInside(output, game.Folder))
            throw new CliException($"The output folder must not be inside the game folder ({game.Folder}).");
        var index = LoadIndex(game, _options, ct);
        var selected = Select(game, index, _options.Arguments, _options);
        var accepted = selected.Where(accept).ToList();
        if (selected.Count > accepted.Count)
            Detail($"{selected.Count - accepted.Count} matching file(s) are of another kind and were left out.");
        if (!_options.ListOnly)
            Note("Exporting to " + output);
        return (game, index, accepted, output);
    }

    /// <summary>
    /// <c>export-model</c>: saves the matching models as glTF (.glb) or OBJ at one level of detail, with
    /// their textures looked up in the game unless <c>--no-texture-search</c>; <c>--list</c> only lists them.
    /// </summary>
    private int ExportModels(List<string> args, CancellationToken ct)
    {
        _options = CliOptions.Parse(args, [.. CliOptions.GameOptions, .. CliOptions.SelectionOptions,
                                           "--out", "--format", "--lod", "--no-texture-search", "--list", "--overwrite"]);
        if (!HasSelection(_options))
            throw new UsageException("export-model: give at least one file name pattern, e.g. rpfview-cli export-model adder.yft --out models.");
        string format = _options.Format ?? "glb";
        if (format is not ("glb" or "obj"))
            throw new UsageException($"export-model: '--format {format}' is not supported; use glb or obj.");
        int lod = 0;
        if (_options.Lod is { } level)
        {
            // Numbers 0-3 are taken as levels; anything else must be one of the level names.
            if (int.TryParse(level, out int number) && number is >= 0 and <= 3)
                lod = number;
            else
            {
                int named = Array.IndexOf(LodNames, level.ToLowerInvariant());
                if (named < 0)
                    throw new UsageException($"export-model: '--lod {level}' is not a detail level; use 0-3 or high, medium, low, verylow.");
                lod = named;
            }
        }
        var (game, index, files, output) = PrepareExport("export-model", f => FileTypes.IsModel(f.Name), ct);
        // The sessions keep archives open for texture lookups across models and are closed when
        // the command ends.
        using var sessions = new ArchiveSessionManager(() => game.Keys, () => game.Rdr2Keys, null) { Gta4KeyProvider = () => game.Gta4Key };
        TextureResolverService? textures = null;
        // The texture lookup is built only when textures will be written; --list and
        // --no-texture-search use none.
        if (!_options.NoTextureSearch && !_options.ListOnly)
        {
            var gameIndex = new GameIndexService(new TaskManager(null));
            // The index already loaded is reused, so the texture lookup does not build another
            // one.
            gameIndex.Use(index);
            textures = new TextureResolverService(sessions, gameIndex, () => game.Folder, 48, null, null);
            if (game.Game == CliGame.Rdr2)
                textures.SetRdr2Index(LoadRdr2TextureIndex(game.Folder), game.Folder);
        }
        var written = new List<(JsonRecord Record, string Text)>();
        var skipped = new List<(SelectedFile File, string Target)>();
        var failed = new List<(SelectedFile File, string Error)>();
        var timer = Stopwatch.StartNew();
        ReadFiles(game, files,
                  (file, data) => ExportModelsOf(file, data, game, format, lod, textures, output, written, skipped, failed, ct),
                  (file, error) =>
                  {
                      lock (failed)
                          failed.Add((file, error));
                  }, ct);
        foreach (var (record, text) in written.OrderBy(w => w.Text, StringComparer.OrdinalIgnoreCase))
            Emit(record, text);
        foreach (var (file, target) in skipped)
            Emit(FileRecord("skipped", file).Add("reason", "exists").Add("output", target), null);
        ReportFailures(failed);
        string summary = _options.ListOnly
            ? $"{written.Count} model(s) in {files.Count} file(s)."
            : $"{written.Count} model(s) of {files.Count} file(s) exported to {output} in {timer.Elapsed.TotalSeconds:0.0} s."
              + (skipped.Count > 0 ? $" {skipped.Count} already existed and were kept (use --overwrite to replace them)." : "")
              + (failed.Count > 0 ? $" {failed.Count} failed." : "");
        WriteSummary(game, index, "export-model", summary,
                     new JsonRecord("summary").Add("files", files.Count).Add(_options.ListOnly ? "models" : "exported", written.Count)
                                              .Add("skipped", skipped.Count).Add("failed", failed.Count).Add("output", output));
        return failed.Count == 0 && !AllArchivesFailed(index) ? ExitOk : ExitFailed;
    }

    /// <summary>The saved RDR2 texture index of the game, when it can be read and is still current; null otherwise.</summary>
    private static Rdr2TextureIndex? LoadRdr2TextureIndex(string game)
    {
        try
        {
            // The fingerprint of the game folder decides whether the saved index is still current;
            // a stale or missing one gives null.
            return Rdr2TextureIndex.TryLoad(AppPaths.Rdr2TextureIndexFile, Rdr2TextureIndex.ComputeFingerprint(game));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An unreadable index only means RDR2 textures are looked up without it.
            return null;
        }
    }

    #endregion

    #region Hashes and names

    /// <summary>Loads the built-in names and the name files RPFView keeps (a file that cannot be read is reported).</summary>
    private void LoadNameDictionaries()
    {
        // Built-in names first; the user's files add to them.
        MetaNames.EnsureBuiltInNamesLoaded();
        try
        {
            MetaNames.LoadFile(HashNamesFile);
            HashNames.Rdr2Files.LoadFile(Rdr2NamesFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A name file that cannot be read is a warning; the command still looks up the names
            // it has.
            Problem($"Warning: a name file could not be read ({ex.Message}).");
        }
    }

    /// <summary><c>hash</c>: the joaat hash of each text (hex, unsigned, signed) and, in JSON, the case-sensitive one.</summary>
    private int Hash(List<string> args)
    {
        _options = CliOptions.Parse(args, ["--json"]);
        if (_options.Arguments.Count == 0)
            throw new UsageException("hash: give the text to hash, e.g. rpfview-cli hash adder WEAPON_PISTOL.");
        foreach (string text in _options.Arguments)
        {
            uint hash = Jenkins.Hash(text);
            // Also reported: the case-sensitive schema hash, since metadata field names are hashed
            // without lowering case.
            uint caseSensitive = MetaNames.SchemaHash(text);
            Emit(new JsonRecord("hash").Add("text", text).Add("hash", $"0x{hash:X8}").Add("unsigned", hash)
                                       .Add("signed", (int)hash).Add("caseSensitive", $"0x{caseSensitive:X8}"),
                 $"{text}\t0x{hash:X8}\t{hash}\t{(int)hash}");
        }
        return ExitOk;
    }

    /// <summary><c>unhash</c>: the name RPFView knows for each hash, and which dictionary it came from.</summary>
    private int Unhash(List<string> args)
    {
        _options = CliOptions.Parse(args, ["--json", "--quiet", "--verbose"]);
        if (_options.Arguments.Count == 0)
            throw new UsageException("unhash: give one or more hashes, e.g. rpfview-cli unhash 0xB779A091 hash_9C8EFFE2 -1216504417.");
        // Every hash is parsed before any name is loaded, so an invalid one fails the command at
        // once.
        var hashes = _options.Arguments.Select(argument => TryParseHash(argument, out uint parsed)
            ? parsed
            : throw new UsageException($"unhash: '{argument}' is not a hash (0x…, hash_…, a hexadecimal or a decimal number).")).ToList();
        LoadNameDictionaries();
        int known = 0;
        foreach (uint hash in hashes)
        {
            string? name, source;
            // Dictionaries are tried in a fixed order; the first that knows the hash gives the
            // name and its source.
            if (HashNames.Shared.TryGetName(hash, out string? sharedName))
            {
                name = sharedName;
                source = "names";
            }
            else if (MetaNames.TryGetName(hash, out string? schemaName))
            {
                name = schemaName;
                source = "schema";
            }
            else if (HashNames.Rdr2Files.TryGetName(hash, out string? rdr2Name))
            {
                name = rdr2Name;
                source = "rdr2-files";
            }
            else if (HashNames.Gta4Files.TryGetName(hash, out string? gta4Name))
            {
                name = gta4Name;
                source = "gta4-files";
            }
            else
            {
                name = null;
                source = null;
            }
            if (name is not null)
                known++;
            Emit(new JsonRecord("name").Add("hash", $"0x{hash:X8}").Add("name", name).Add("source", source),
                 $"0x{hash:X8}\t{name ?? "?"}");
        }
        Note($"{known} of {hashes.Count} hash(es) have a known name.");
        return ExitOk;
    }

    /// <summary>
    /// <c>names</c>: how many names RPFView knows; <c>export &lt;file&gt;</c> writes them to a file and
    /// <c>import &lt;file&gt;...</c> adds the names of text files to RPFView's dictionary (<c>--set</c> meta or rdr2).
    /// </summary>
    private int Names(List<string> args)
    {
        _options = CliOptions.Parse(args, ["--set", "--json", "--quiet", "--verbose"]);
        string setName = _options.Set ?? "meta";
        var (set, file) = setName switch
        {
            "meta" => (NameSet.Names, HashNamesFile),
            "rdr2" => (NameSet.Rdr2Files, Rdr2NamesFile),
            _ => throw new UsageException($"names: '--set {_options.Set}' is not a name set; use meta or rdr2."),
        };
        string? action = _options.Arguments.FirstOrDefault()?.ToLowerInvariant();
        var files = _options.Arguments.Skip(1).ToList();
        if (action is not (null or "export" or "import"))
            throw new UsageException($"names: unknown action '{_options.Arguments[0]}'; use export <file> or import <file>....");
        if (action == "export" && files.Count != 1)
            throw new UsageException("names: export takes one file, e.g. rpfview-cli names export names.txt.");
        if (action == "import" && files.Count == 0)
            throw new UsageException("names: import takes one or more text files with one name per line.");
        // The files are checked before the names are loaded, so a typing mistake fails at once.
        if (action == "import" && files.FirstOrDefault(f => !File.Exists(f)) is { } missing)
            throw new CliException($"'{missing}' does not exist.");
        LoadNameDictionaries();
        if (action == "export")
        {
            string output = Path.GetFullPath(files[0]);
            int exported = HashLookup.Export(set, output);
            Emit(new JsonRecord("exported").Add("set", setName).Add("count", exported).Add("output", output), output);
            Note($"{exported} name(s) of the {setName} set written to {output}.");
        }
        else if (action == "import")
        {
            // Saved to the set's own file, so the app and later commands know the names too.
            int added = HashLookup.Import(set, files, saveTo: file);
            Emit(new JsonRecord("imported").Add("set", setName).Add("added", added).Add("files", files.Count).Add("file", file),
                 $"{added} new name(s) added to {file}.");
        }
        else
        {
            int count = HashLookup.Count(set);
            Emit(new JsonRecord("names").Add("set", setName).Add("count", count)
                                        .Add("schemaNames", MetaNames.SchemaNameCount).Add("file", file),
                 $"{count} name(s) in the {setName} set ({file}), {MetaNames.SchemaNameCount} schema name(s).");
        }
        return ExitOk;
    }

    /// <summary>Reads a hash written as 0x…, hash_…, a decimal number (also negative) or up to eight hexadecimal digits.</summary>
    internal static bool TryParseHash(string text, out uint hash)
    {
        // Leading and trailing spaces are ignored.
        string value = text.Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
        if (value.StartsWith("hash_", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(value[5..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
        // Plain digits are read as decimal first, so "12345678" is the number 12,345,678 and not
        // the hex value.
        if (uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out hash))
            return true;
        // A negative decimal is the signed form of the hash: -1 becomes 0xFFFFFFFF.
        if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int signed))
        {
            hash = (uint)signed;
            return true;
        }
        // Only what is neither decimal nor signed is tried as hex, at most eight digits:
        // "B779A091" works, a ninth digit does not.
        return value.Length is > 0 and <= 8
               && uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
    }

    #endregion
}
