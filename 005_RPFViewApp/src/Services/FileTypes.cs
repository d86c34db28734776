/*
 * Maps file names to preview categories, readable descriptions, icon glyphs and editor syntax
 * names, and adds helpers for sniffing text content, formatting byte counts and pairing models
 * with texture dictionaries. Every name-based check goes through GetExtension, which lowercases
 * the extension, so the predicates can compare it with lowercase literals or case-insensitive
 * sets. Classify runs those predicates in a fixed priority order, and the first match decides the
 * preview kind. The three lookup tables are only read after they are initialised.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RPFView.App.Services;

/// <summary>
/// Describes, categorises and visualises the RPF formats this tool understands.
/// </summary>
public static class FileTypes
{
    /// <summary>
    /// Case-insensitive table used by Describe for labels and by IsKnownType; an extension missing
    /// here can still count as known through the other two sets.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".rpf"] = "RPF archive",
        [".img"] = "IMG archive",
        [".wtd"] = "Texture dictionary (GTA IV)",
        [".wdr"] = "Drawable (GTA IV)",
        [".wdd"] = "Drawable dictionary (GTA IV)",
        [".wft"] = "Fragment (GTA IV)",
        [".wbd"] = "Collision dictionary (GTA IV)",
        [".wbn"] = "Collisions (GTA IV)",
        [".wad"] = "Animation dictionary (GTA IV)",
        [".wnv"] = "Navigation mesh (GTA IV)",
        [".wpl"] = "Placement (GTA IV)",
        [".sco"] = "Script (GTA IV)",
        [".gxt"] = "Game text (GTA IV)",
        [".ytd"] = "Texture dictionary",
        [".ydr"] = "Drawable",
        [".ydd"] = "Drawable dictionary",
        [".yft"] = "Fragment",
        [".ymap"] = "Map data",
        [".ytyp"] = "Archetype definitions",
        [".ymt"] = "Metadata",
        [".ymf"] = "Manifest",
        [".meta"] = "Meta",
        [".xml"] = "XML document",
        [".dat"] = "Data file",
        [".ybn"] = "Static collisions",
        [".ycd"] = "Clip dictionary",
        [".ynv"] = "Navigation mesh",
        [".ynd"] = "Path nodes",
        [".ysc"] = "Script",
        [".awc"] = "Audio wave container",
        [".rel"] = "Audio data",
        [".gxt2"] = "Text table",
        [".ypt"] = "Particle effects",
        [".yed"] = "Expression dictionary",
        [".yld"] = "Cloth dictionary",
        [".yvr"] = "Vehicle record",
        [".ywr"] = "Waypoint record",
        [".cut"] = "Cutscene",
        [".fxc"] = "Shader",
        [".gfx"] = "Scaleform movie",
        [".txt"] = "Text document",
        [".ini"] = "Configuration",
        [".cfg"] = "Configuration",
        [".json"] = "JSON document",
        [".csv"] = "CSV document",
        [".log"] = "Log file",
        [".ide"] = "Item definitions",
        [".ipl"] = "Item placement",
        [".lua"] = "Lua script",
        [".exe"] = "Application",
        [".dll"] = "Application extension",
    };

    /// <summary>
    /// ".dat" is also in MetaExtensions, and Classify tests meta first, so .dat files preview as
    /// Meta rather than Text.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".xml", ".meta", ".ini", ".cfg", ".json", ".csv", ".log",
        ".ide", ".ipl", ".lua", ".nametable", ".lst", ".gfxfontlib",
        ".sps", ".htm", ".html", ".css", ".js", ".md", ".bat", ".cmd", ".ps1",
        ".vdf", ".acf", ".yml", ".yaml", ".rgl", ".dat",
    };

    /// <summary>
    /// The binary formats listed by IsBinaryMetaExtension are all in this set too, so they also
    /// classify as Meta.
    /// </summary>
    private static readonly HashSet<string> MetaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".meta", ".xml", ".ymt", ".ytyp", ".ymap", ".ymf", ".pso", ".dat",
    };

    // -------------------------------------------------------------------
    // Glyphs (Segoe MDL2 Assets) — shared by both views.
    // -------------------------------------------------------------------

    public const string GlyphFolder = "\uE8B7";
    public const string GlyphFolderOpen = "\uE838";
    public const string GlyphArchive = "\uE7B8";       // package
    public const string GlyphDocument = "\uE8A5";
    public const string GlyphTexture = "\uE91B";        // file image
    public const string GlyphModel = "\uF158";          // cube
    public const string GlyphVehicle = "\uE804";        // car
    public const string GlyphCode = "\uE943";           // code
    public const string GlyphText = "\uE8D2";           // document text
    public const string GlyphGame = "\uE7FC";           // game
    public const string GlyphDrive = "\uEDA2";
    public const string GlyphScript = "\uE9F5";         // command prompt

    // -------------------------------------------------------------------

    public static string GetExtension(string name)
    {
        // An ArgumentException from the path API gives an empty extension, which matches no
        // category; a name without an extension also gives an empty string.
        try { return System.IO.Path.GetExtension(name).ToLowerInvariant(); }
        catch (ArgumentException) { return string.Empty; }
    }

    public static bool IsArchive(string name)
    {
        var ext = GetExtension(name);
        return ext is ".rpf" or ".img";
    }

    public static bool IsTextureDictionary(string name)
    {
        var ext = GetExtension(name);
        return ext is ".ytd" or ".wtd";
    }

    /// <summary>
    /// Collision bounds count as models, so Classify sends .ybn/.wbn/.wbd to the model preview.
    /// </summary>
    public static bool IsModel(string name) => IsDrawableModel(name) || IsCollision(name);

    /// <summary>Renderable geometry (drawables and fragments).</summary>
    public static bool IsDrawableModel(string name)
    {
        var ext = GetExtension(name);
        return ext is ".ydr" or ".ydd" or ".yft" or ".wdr" or ".wdd" or ".wft";
    }

    /// <summary>Static collision and physics bounds.</summary>
    public static bool IsCollision(string name)
    {
        var ext = GetExtension(name);
        return ext is ".ybn" or ".wbn" or ".wbd";
    }

    /// <summary>
    /// Collision formats are left out, so only these three make GetModelTextureDictionaryNames look
    /// for .wtd instead of .ytd.
    /// </summary>
    public static bool IsGta4Model(string name)
    {
        var ext = GetExtension(name);
        return ext is ".wdr" or ".wdd" or ".wft";
    }

    public static bool IsMetaCandidate(string name)
        => MetaExtensions.Contains(GetExtension(name));

    /// <summary>Meta files stored as binary PSO structures rather than XML.</summary>
    public static bool IsBinaryMetaExtension(string name)
    {
        var ext = GetExtension(name);
        return ext is ".ymt" or ".ytyp" or ".ymap" or ".ymf" or ".pso";
    }

    public static bool IsTextExtension(string name)
        => TextExtensions.Contains(GetExtension(name));

    public static bool IsKnownType(string name)
    {
        var ext = GetExtension(name);
        // For example, ".lst" has no description but is in TextExtensions, so it is still known.
        return Descriptions.ContainsKey(ext) || TextExtensions.Contains(ext) || MetaExtensions.Contains(ext);
    }

    /// <summary>
    /// Order matters: ".xml" and ".dat" sit in both the meta and text sets and come out as Meta.
    /// ".wpl" has a description but is in no set, so it falls through to Binary.
    /// </summary>
    public static PreviewKind Classify(string name)
    {
        if (IsArchive(name)) return PreviewKind.Archive;
        if (IsTextureDictionary(name)) return PreviewKind.TextureDictionary;
        if (IsModel(name)) return PreviewKind.Model;
        if (IsMetaCandidate(name)) return PreviewKind.Meta;
        if (IsTextExtension(name)) return PreviewKind.Text;
        return PreviewKind.Binary;
    }

    public static string Describe(string name, bool isDirectory = false)
    {
        if (isDirectory) return "Folder";
        var ext = GetExtension(name);
        // A name such as "README" has no extension and is labelled "File".
        if (ext.Length == 0) return "File";
        // An unlisted extension is upper-cased as a fallback, e.g. ".abc" gives "ABC file".
        return Descriptions.TryGetValue(ext, out var description)
            ? description
            : $"{ext.TrimStart('.').ToUpperInvariant()} file";
    }

    public static string GetGlyph(string name, bool isDirectory = false)
    {
        if (isDirectory) return GlyphFolder;
        // Image formats with no description still get the texture glyph, and fragments get their
        // own glyph apart from the other geometry.
        return GetExtension(name) switch
        {
            ".rpf" or ".img" => GlyphArchive,
            ".ytd" or ".wtd" or ".dds" or ".png" or ".jpg" or ".bmp" => GlyphTexture,
            ".yft" or ".wft" => GlyphVehicle,
            ".ydr" or ".ydd" or ".wdr" or ".wdd" or ".ybn" or ".wbn" or ".wbd" => GlyphModel,
            ".ymap" or ".ytyp" or ".ymt" or ".ymf" or ".meta" or ".xml" or ".pso" or ".json" or ".wpl" => GlyphCode,
            ".ysc" or ".sco" or ".lua" => GlyphScript,
            ".txt" or ".ini" or ".cfg" or ".log" or ".csv" or ".dat" or ".gxt2" or ".gxt" => GlyphText,
            _ => GlyphDocument,
        };
    }

    /// <summary>AvalonEdit highlighting keyword for a file type, or null for plain text.</summary>
    public static string? GetSyntax(string name)
    {
        // Only XML-style meta files and a few INI-like formats get highlighting; everything else,
        // including .json and .lua, shows as plain text.
        return GetExtension(name) switch
        {
            ".xml" or ".ymt" or ".ymf" or ".pso" or ".meta" or ".ytyp" or ".ymap" => "XML",
            ".ini" or ".cfg" or ".gxt" => "INI",
            _ => null,
        };
    }

    /// <summary>
    /// Best-effort binary detection: a buffer containing a NUL byte or more than 2% control bytes is binary.
    /// Used before handing unknown extensions to a text decoder.
    /// </summary>
    public static bool LooksLikeText(ReadOnlySpan<byte> data)
    {
        // An empty buffer counts as text.
        if (data.Length == 0) return true;

        // UTF-16 byte-order marks.
        if (data.Length >= 2 &&
            ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF)))
        {
            // UTF-16 text has a NUL in every ASCII character, so the BOM test has to come before
            // the NUL scan below or such files would read as binary.
            return true;
        }

        // Only the first 8192 bytes are inspected, which bounds the cost on large files.
        var sample = data[..Math.Min(data.Length, 8192)];
        var controlBytes = 0;
        foreach (var b in sample)
        {
            if (b == 0) return false;
            // Counted bytes are 0x01–0x08, 0x0E–0x1A and 0x1C–0x1F. Tab, LF, VT, FF, CR and ESC
            // are allowed, and the loop exits early on any NUL.
            if (b < 0x09 || (b > 0x0D && b < 0x20 && b != 0x1B)) controlBytes++;
        }

        // Integer form of the 2% rule: a 1000-byte sample allows 20 control bytes (2000 ≤ 2000),
        // while 21 makes it binary.
        return controlBytes * 100 <= sample.Length * 2; // ≤2% control bytes
    }

    public static string FormatSize(long bytes)
    {
        // A negative size gives an empty string rather than a formatted value.
        if (bytes < 0) return string.Empty;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var i = 0;
        // Division stops at TB, so larger sizes appear as thousands of TB.
        while (size >= 1024d && i < units.Length - 1)
        {
            size /= 1024d;
            i++;
        }

        // For example, 1023 stays in bytes and prints with group separators as "1,023 B", while
        // 1536 gives "1.5 KB". Both follow the current culture's number format.
        return i == 0 ? $"{bytes:N0} B" : $"{size:0.##} {units[i]}";
    }

    // -------------------------------------------------------------------
    // Model ↔ texture-dictionary pairing.
    //
    // Geometry comes in LOD variants that share a base name:
    //     prop_tv_flat_01.ydr -> prop_tv_flat_01_hi.ydr
    // or, with a '+':
    //     hei_apa_winspltfrm.ydr -> hei_apa_winspltfrm+hi.ydr
    //
    // A single trailing "_hi"/"+hi" is stripped to find the base name; "_lod" is not
    // stripped, so such meshes only match their own or the base dictionary.
    // -------------------------------------------------------------------

    /// <summary>The model's name with any high-detail marker removed.</summary>
    public static string GetModelBaseName(string fileName)
    {
        // Drops any directory part and the extension before looking for markers.
        var name = System.IO.Path.GetFileNameWithoutExtension(fileName);
        foreach (var marker in new[] { "_hi", "+hi" })
        {
            // The length check keeps a bare "_hi" from becoming empty. Only one marker is removed,
            // so "x_hi_hi" gives "x_hi".
            if (name.Length > marker.Length && name.EndsWith(marker, StringComparison.OrdinalIgnoreCase))
            {
                return name[..^marker.Length];
            }
        }

        return name;
    }

    /// <summary>
    /// Candidate texture dictionaries for a model, best match first. Each entry is a full
    /// file name including its extension. Callers should walk the list until one exists.
    /// </summary>
    public static IReadOnlyList<string> GetModelTextureDictionaryNames(string modelFileName)
    {
        var ext = IsGta4Model(modelFileName) ? ".wtd" : ".ytd";
        var stem = System.IO.Path.GetFileNameWithoutExtension(modelFileName);
        var baseName = GetModelBaseName(modelFileName);
        var names = new List<string>();
        void Add(string n)
        {
            var file = n + ext;
            // Duplicates are skipped case-insensitively. For "a.ydr" the stem and base name are
            // the same, which yields ["a.ytd", "a+hi.ytd"].
            if (!names.Contains(file, StringComparer.OrdinalIgnoreCase)) names.Add(file);
        }

        // For "prop_tv_flat_01_hi.ydr" the list becomes prop_tv_flat_01_hi.ytd,
        // prop_tv_flat_01+hi.ytd, prop_tv_flat_01.ytd, in that order.
        Add(stem);                 // Exact: the model's own dictionary.
        Add(baseName + "+hi");     // The dictionary shared by the "+hi" lineage.
        Add(baseName);             // The root dictionary.
        return names;
    }
}
