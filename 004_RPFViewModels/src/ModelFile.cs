using System;
using System.Collections.Generic;
using System.IO;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Models.Internal;
using RPFView.Textures;

namespace RPFView.Models;

/// <summary>
/// The model formats the viewer understands.
/// </summary>
public enum ModelFileType
{
    /// <summary>A single drawable (.ydr - .wdr…).</summary>
    Drawable,
    /// <summary>A dictionary of drawables (.ydd - .wdd…).</summary>
    DrawableDictionary,
    /// <summary>A fragment: LOD set plus damage drawables (.yft - .wft…).</summary>
    Fragment,
    /// <summary>A collision boundary (.ybn - .wbn…).</summary>
    Bounds,
}

/// <summary>A model file - drawable, dictionary or fragment - already read in full.</summary>
public sealed class ModelFile
{
    /// <summary>The file type.</summary>
    public required ModelFileType Type { get; init; }

    /// <summary>File name without its extension.</summary>
    public required string Name { get; init; }

    /// <summary>Resource version.</summary>
    public int ResourceVersion { get; init; }

    /// <summary>Whether RDR2 conventions were applied while reading.</summary>
    public bool IsRdr2 { get; init; }

    /// <summary>
    /// Whether the file was read as a GTA IV resource.
    /// </summary>
    public bool IsGta4 { get; init; }

    /// <summary>The drawables in this file.</summary>
    public List<ModelDrawable> Drawables { get; } = new();

    /// <summary>Non-fatal problems found while reading.</summary>
    public List<string> Warnings { get; } = new();
}

/// <summary>Reads .ydr/.ydd/.yft model files.</summary>
public static class ModelReader
{
    /// <summary>Resource version of drawables/dictionaries (GTA V legacy).</summary>
    public const int DrawableVersion = 165;

    /// <summary>Resource version of fragments (GTA V legacy).</summary>
    public const int FragmentVersion = 162;

    /// <summary>Resource version of drawables/dictionaries (GTA V enhanced)</summary>
    public const int Gen9DrawableVersion = 159;

    /// <summary>Resource version of fragments (GTA V enhanced)</summary>
    public const int Gen9FragmentVersion = 171;

    /// <summary>Resource version of bounds.</summary>
    public const int BoundsVersion = 43;

    /// <summary>Drawable resource id inside RDR2 packfiles.</summary>
    public const int Rdr2DrawableId = 162;

    /// <summary>Fragment resource id inside RDR2 packfiles.</summary>
    public const int Rdr2FragmentId = 186;

    /// <summary>The GTA IV resource type of drawables (.wdr).</summary>
    public const int Gta4DrawableType = 110;

    /// <summary>The GTA IV resource type of fragments (.wft).</summary>
    public const int Gta4FragmentType = 112;

    /// <summary>The GTA IV resource type of collisions (.wbn).</summary>
    public const int Gta4BoundsType = 32;

    /// <summary>
    /// GTA IV material names used when reading collisions. Set BEFORE the first IV resource is read.
    /// </summary>
    public static IReadOnlyList<string>? Gta4MaterialNames { get; set; }

    /// <summary>
    /// Parses the IV material list - one name per line, the first non-empty, non-comment
    /// line being a header that is skipped. Only the first whitespace-separated token of
    /// each line is kept.
    /// </summary>
    public static IReadOnlyList<string> ParseGta4MaterialNames(IEnumerable<string> lines)
    {
        var names = new List<string>();
        bool header = true;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // The first meaningful line is a header and is dropped, so an input without one loses
            // its first real name.
            if (header) { header = false; continue; }
            // A trimmed, non-empty line always has a first token, so index 0 cannot fail.
            var name = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0];
            names.Add(name);
        }
        return names;
    }

    /// <summary>Whether the file name has a supported model extension.</summary>
    public static bool IsModelFile(string fileName) => GetFileType(fileName) is not null;

    /// <summary>Whether the given resource version is supported for the model type.</summary>
    public static bool IsSupportedVersion(ModelFileType type, int version) => type switch
    {
        ModelFileType.Drawable
            => version is 154 or Gen9DrawableVersion or 164 or DrawableVersion,
        ModelFileType.DrawableDictionary => version is Gen9DrawableVersion or DrawableVersion,
        ModelFileType.Fragment
            => version is 160 or FragmentVersion or Gen9FragmentVersion,
        ModelFileType.Bounds => version == BoundsVersion,
        _ => false,
    };

    /// <summary>Whether the resource version is a newer Gen9 model format.</summary>
    public static bool IsGen9Version(ModelFileType type, int version) => type switch
    {
        ModelFileType.Drawable => version is 154 or Gen9DrawableVersion,
        ModelFileType.DrawableDictionary => version == Gen9DrawableVersion,
        ModelFileType.Fragment => version == Gen9FragmentVersion,
        _ => false,
    };

    /// <summary>Determines the model type from the file name.</summary>
    public static ModelFileType? GetFileType(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        string ext = Path.GetExtension(fileName);
        if (ext.Equals(".ydr", StringComparison.OrdinalIgnoreCase)) return ModelFileType.Drawable;
        if (ext.Equals(".ydd", StringComparison.OrdinalIgnoreCase)) return ModelFileType.DrawableDictionary;
        if (ext.Equals(".yft", StringComparison.OrdinalIgnoreCase)) return ModelFileType.Fragment;
        if (ext.Equals(".ybn", StringComparison.OrdinalIgnoreCase)) return ModelFileType.Bounds;
        if (ext.Equals(".wdr", StringComparison.OrdinalIgnoreCase)) return ModelFileType.Drawable;
        if (ext.Equals(".wdd", StringComparison.OrdinalIgnoreCase)) return ModelFileType.DrawableDictionary;
        if (ext.Equals(".wft", StringComparison.OrdinalIgnoreCase)) return ModelFileType.Fragment;
        // IV collisions come as single .wbn or dictionary .wbd; both map to Bounds, and ReadGta4
        // tells them apart.
        if (ext.Equals(".wbn", StringComparison.OrdinalIgnoreCase) || ext.Equals(".wbd", StringComparison.OrdinalIgnoreCase)) return ModelFileType.Bounds;
        return null;
    }

    /// <summary>
    /// Reads a GTA V model file from a resource. Malformed data surfaces as a
    /// <see cref="ResourceFormatException"/>.
    /// </summary>
    public static ModelFile Read(ResourceFile resource, string fileName)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(fileName);

        if (GetFileType(fileName) is not { } type)
            throw new NotSupportedException($"'{Path.GetFileName(fileName)}' is not a .ydr, .ydd, .yft or .ybn file.");

        // Bounds are checked first so their error names the one bounds version instead of the
        // drawable pair.
        if (type == ModelFileType.Bounds && resource.Version != BoundsVersion)
            throw new NotSupportedException($"Unsupported {Path.GetExtension(fileName).ToLowerInvariant()} resource version {resource.Version} (expected {BoundsVersion}).");
        if (!IsSupportedVersion(type, resource.Version))
        {
            // The error lists only the two headline versions even though other versions are also
            // accepted.
            int legacyVersion = type == ModelFileType.Fragment ? FragmentVersion : DrawableVersion;
            int enhancedVersion = type == ModelFileType.Fragment ? Gen9FragmentVersion : Gen9DrawableVersion;
            throw new NotSupportedException($"Unsupported {Path.GetExtension(fileName).ToLowerInvariant()} resource version {resource.Version} (expected {legacyVersion} for GTA V Legacy or {enhancedVersion} for GTA V Enhanced).");
        }

        // The Gen9 flag is derived from the version, so 154 drawables are read with the newer
        // layout.
        var ctx = new ParseContext(new ResourceReader(resource)) { Gen9 = IsGen9Version(type, resource.Version) };
        return ReadCore(ctx, type, resource.Version, fileName);
    }

    /// <summary>Reads an RDR2 drawable, drawable dictionary or fragment from a packfile resource.</summary>
    public static ModelFile ReadRdr2(ResourceFile resource, string fileName)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(fileName);

        if (GetFileType(fileName) is not { } type)
            throw new NotSupportedException($"'{Path.GetFileName(fileName)}' is not a .ydr, .ydd or .yft file.");
        if (type == ModelFileType.Bounds)
            throw new NotSupportedException("Red Dead Redemption 2 collisions cannot be read yet.");
        // RDR2 packfiles store a resource id in the version slot, one for fragments and one shared
        // by drawables and dictionaries.
        int expectedId = type == ModelFileType.Fragment ? Rdr2FragmentId : Rdr2DrawableId;
        if (resource.Version != expectedId)
            throw new NotSupportedException($"Unsupported Red Dead Redemption 2 {Path.GetExtension(fileName).ToLowerInvariant()} resource id {resource.Version} (expected {expectedId}).");

        // RDR2 resources are always parsed with the Gen9 layout in addition to RDR2 conventions.
        var ctx = new ParseContext(new ResourceReader(resource)) { Gen9 = true, Rdr2 = true };
        return ReadCore(ctx, type, resource.Version, fileName);
    }

    /// <summary>Reads a drawable, dictionary, fragment or bounds file from a GTA IV resource
    /// (its resource type - 110/32/112 - identifies it).</summary>
    public static ModelFile ReadGta4(ResourceFile resource, string fileName)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(fileName);

        ModelFileType type = GetFileType(fileName)
            ?? throw new NotSupportedException($"'{Path.GetFileName(fileName)}' is not a .wdr, .wdd, .wft, .wbn or .wbd file.");
        int expected = type switch
        {
            ModelFileType.Fragment => Gta4FragmentType,
            ModelFileType.Bounds => Gta4BoundsType,
            _ => Gta4DrawableType,
        };
        if (resource.Version != expected)
            throw new NotSupportedException($"Unsupported GTA IV {Path.GetExtension(fileName).ToLowerInvariant()} resource type {resource.Version} (expected {expected}).");

        // Name tables are registered before parsing so hashes seen during reading can be resolved.
        ModelNames.EnsureRegistered();
        var ctx = new ParseContext(new ResourceReader(resource));
        string name = Path.GetFileNameWithoutExtension(fileName);
        var file = new ModelFile { Type = type, Name = name, ResourceVersion = resource.Version, IsGta4 = true };
        try
        {
            switch (type)
            {
                case ModelFileType.Drawable:
                    file.Drawables.Add(Gta4ModelReader.ReadDrawable(
                        ctx, ResourceReader.Gta4Base, name));
                    break;
                case ModelFileType.DrawableDictionary:
                    file.Drawables.AddRange(Gta4ModelReader.ReadDictionary(
                        ctx, ResourceReader.Gta4Base, name));
                    break;
                case ModelFileType.Fragment:
                    file.Drawables.Add(Gta4ModelReader.ReadFragment(
                        ctx, ResourceReader.Gta4Base, name));
                    break;
                case ModelFileType.Bounds:
                    // Only the extension separates a bounds dictionary from a single bound, since
                    // both share resource type 32.
                    if (Path.GetExtension(fileName).Equals(".wbd", StringComparison.OrdinalIgnoreCase))
                        file.Drawables.AddRange(Gta4BoundsReader.ReadDictionary(
                            ctx, ResourceReader.Gta4Base, name, Gta4MaterialNames));
                    else
                        file.Drawables.Add(Gta4BoundsReader.ReadSingle(
                            ctx, ResourceReader.Gta4Base, name, Gta4MaterialNames));
                    break;
            }
        }
        catch (Exception ex) when (ex is not ResourceFormatException && ParseContext.IsDataError(ex))
        {
            throw new ResourceFormatException(
                $"Malformed model resource '{Path.GetFileName(fileName)}': {ex.Message}", ex);
        }
        // Warnings are copied only after a successful read; on failure they are lost with the
        // exception.
        file.Warnings.AddRange(ctx.Warnings);
        return file;
    }

    private static ModelFile ReadCore(ParseContext ctx, ModelFileType type, int version, string fileName)
    {
        ModelNames.EnsureRegistered();
        string name = Path.GetFileNameWithoutExtension(fileName);
        // Only RDR2 is flagged here; IV files go through ReadGta4 and never reach this method.
        var file = new ModelFile { Type = type, Name = name, ResourceVersion = version, IsRdr2 = ctx.Rdr2 };
        try
        {
            switch (type)
            {
                case ModelFileType.Drawable:
                    file.Drawables.Add(DrawableReader.Read(ctx, ResourceReader.VirtualBase,
                        DrawableKind.Gta, name).Drawable);
                    break;
                case ModelFileType.DrawableDictionary:
                    file.Drawables.AddRange(ReadDictionary(ctx, ResourceReader.VirtualBase, name));
                    break;
                case ModelFileType.Fragment:
                    file.Drawables.AddRange(FragmentReader.Read(ctx, ResourceReader.VirtualBase, name));
                    break;
                case ModelFileType.Bounds:
                    file.Drawables.Add(Gta5BoundsReader.Read(ctx, ResourceReader.VirtualBase, name));
                    break;
            }
        }
        catch (Exception ex) when (ex is not ResourceFormatException && ParseContext.IsDataError(ex))
        {
            throw new ResourceFormatException(
                $"Malformed model resource '{Path.GetFileName(fileName)}': {ex.Message}", ex);
        }
        file.Warnings.AddRange(ctx.Warnings);
        return file;
    }

    /// <summary>
    /// Reads a model from raw file bytes, choosing the reader by the container: RDR2
    /// (<c>RSC8</c>), GTA IV (<c>RSC5</c>) or GTA V (<c>RSC7</c>). Malformed data surfaces as a
    /// <see cref="ResourceFormatException"/>.
    /// </summary>
    public static ModelFile FromRsc7(byte[] fileBytes, string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileBytes);

        // RSC8 and RSC5 are probed first; anything else is handed to the RSC7 path, which rejects
        // other data.
        if (ResourceFile.IsRsc8(fileBytes))
            return ReadRdr2(ResourceFile.FromRsc8(fileBytes), fileName);
        if (ResourceFile.IsRsc5(fileBytes))
            return ReadGta4(ResourceFile.FromRsc5(fileBytes, fileName), fileName);
        return Read(ResourceFile.FromRsc7(fileBytes), fileName);
    }

    private static List<ModelDrawable> ReadDictionary(ParseContext ctx, ulong root, string baseName)
    {
        var reader = ctx.Reader;
        // The hash array header sits 32 bytes into the dictionary and the drawable pointer array
        // 48 bytes in.
        var (hashesVirt, hashCount, _) = reader.ReadArrayHeader(root + 32);
        var (drawablesVirt, drawableCount, _) = reader.ReadArrayHeader(root + 48);
        // A hash array that is missing or out of range is treated as empty, so entries fall back
        // to indexed names rather than failing the whole file.
        var hashes = hashesVirt != 0 && hashCount > 0 && reader.IsValid(hashesVirt, hashCount * 4)
            ? reader.ReadUInt32Array(hashesVirt, hashCount) : Array.Empty<uint>();
        var drawableOffsets = drawablesVirt != 0 && drawableCount > 0
            ? reader.ReadUInt64Array(drawablesVirt, drawableCount) : Array.Empty<ulong>();

        var drawables = new List<ModelDrawable>(drawableOffsets.Length);
        for (int i = 0; i < drawableOffsets.Length; i++)
        {
            // Null pointers are skipped without a warning, so the result may hold fewer drawables
            // than slots.
            if (drawableOffsets[i] == 0) continue;
            // Computed before the try so the warning can name the entry even when its header
            // cannot be read.
            string rawName = i < hashes.Length ? HashNames.Shared.Resolve(hashes[i]) : $"{baseName}_{i}";
            try
            {
                // The entry's own header name is preferred when it matches the dictionary hash.
                string? embedded = DrawableReader.CleanName(DrawableHeader
                    .Read(ctx, drawableOffsets[i], DrawableKind.Gta).Name);
                string name;
                if (i < hashes.Length)
                {
                    uint hash = hashes[i];
                    // Name priority: embedded name matching the hash, then a known name for the
                    // hash, then the sole entry's own name, then the formatted hash.
                    if (embedded is not null && Jenkins.Hash(embedded) == hash)
                        name = embedded;
                    else if (HashNames.Shared.TryGetName(hash, out string? n))
                        name = n;
                    // a single-entry dictionary falls back to the entry's own name
                    else if (embedded is not null && drawableOffsets.Length == 1) name = embedded;
                    else name = HashNames.FormatHash(hash); // unresolved - show the real hash
                }
                else name = embedded ?? rawName;
                drawables.Add(DrawableReader.Read(ctx, drawableOffsets[i],
                    DrawableKind.Gta, name, preferFallbackName: true).Drawable);
            }
            catch (Exception ex) when (ParseContext.IsDataError(ex))
            {
                // One bad entry only adds a warning; the rest of the dictionary is still read.
                ctx.Warn($"Drawable {i} ({rawName}): {ex.Message}");
            }
        }
        return drawables;
    }
}
