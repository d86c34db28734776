using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace RPFView.App.Viewers.Studio;

/// <summary>The rendered preview of a ped shot subject and what was missing from it.</summary>
internal sealed record PedShotPreview(BitmapSource Image, bool IsPlaceholder, IReadOnlyCollection<string> MissingTextures);

/// <summary>The clothing item and texture variation a ped shot is rendered from.</summary>
internal sealed record PedShotSubject(string Ped, PedSlotInfo Slot, PedDrawableEntry Drawable, PedVariationEntry Variation)
{
    /// <summary>The texture variation letter (<c>a</c> when the drawable has no variation).</summary>
    public char Letter => Variation?.Letter ?? 'a';

    /// <summary>The zero-based index of the variation (<c>0</c> for variation <c>a</c>).</summary>
    public int TextureIndex => Letter - 'a';
}

/// <summary>A naming preset with an example of the file names it produces (for FiveM names,
/// the same as those of fivem-greenscreener).</summary>
internal sealed record PedShotNamePreset(string Title, string Example, string Text, bool NeedsGameNumbers = false, bool IsFiveM = false);

/// <summary>A parsed ped shot name pattern: <c>{placeholder}</c> fields (with an optional
/// <c>:00</c> number format) and the constants between them, parsed and formatted by
/// <see cref="NameTemplate"/>.</summary>
internal sealed class PedShotNamePattern
{
    private readonly NameTemplate _template;

    private PedShotNamePattern(NameTemplate template) => _template = template;

    /// <summary>The pattern as written.</summary>
    public string Text => _template.Text;

    /// <summary>The placeholders the pattern uses, lowercased.</summary>
    public IReadOnlySet<string> UsedNames => _template.UsedNames;

    /// <summary>Checks whether two different subjects could produce the same file name with
    /// these placeholders (the file name sans extension; the preview checks full paths):
    /// the ped and the slot, the local drawable (model), the texture (variation) and the
    /// alternate number must each appear without the others varying. With
    /// <paramref name="allClothing"/>, the kind and the prop prefix stand for the slot and
    /// the game drawable number for the local one (collections are distinguished by
    /// collection and DLC names, <c>{collectionName}</c> or <c>{dlc}</c>).</summary>
    public bool MayCollide(bool withAlternates, bool allClothing = false)
    {
        IReadOnlySet<string> used = UsedNames;
        // A model file name such as jbib_002_u carries the slot key and the local drawable number,
        // and a texture dictionary name such as jbib_diff_002_a_uni also carries the letter. So
        // either one covers the slot and the local drawable, and the variation name covers the
        // texture too.
        var modelOrVariation = used.Contains("model") || used.Contains("variation");
        bool slot =
            modelOrVariation ||
            used.Contains("slot") ||
            used.Contains("slotname") ||
            (used.Contains("id") && (!allClothing || used.Contains("kind") || used.Contains("propprefix")));
        bool localDrawable = modelOrVariation || used.Contains("local");
        bool drawable =
            used.Contains("drawable") ||
            (localDrawable && (!allClothing || used.Contains("collection") || used.Contains("collectionname") || used.Contains("dlc")));
        bool texture = used.Contains("variation") || used.Contains("texture") || used.Contains("texturesuffix") || used.Contains("letter");
        // Without alternates there is nothing to separate, so this condition is met. Otherwise the
        // model name (which ends in the alternate's file name) or the alternate number must
        // appear.
        bool alternate = !withAlternates || used.Contains("model") || used.Contains("alt");
        // A collision is possible unless all four are covered. For example,
        // {slot}/{drawable}_{texture} with alternates lacks the alternate and so may collide.
        return !(slot && drawable && texture && alternate);
    }

    /// <summary>The placeholders, with one-line descriptions (the numeric ones take a
    /// <c>:00</c> number format).</summary>
    public static readonly IReadOnlyList<(string Name, string Description, string Example)> Placeholders =
    [
        ("ped", "Ped name", "mp_m_freemode_01"),
        ("gender", "\"male\" or \"female\" (from the ped name; empty when it does not tell)", "male"),
        ("slot", "Slot key", "jbib, p_head"),
        ("slotName", "Slot name", "Tops, Hats"),
        ("id", "Component number, or prop anchor number for props", "11, 0"),
        ("kind", "\"component\" or \"prop\"", "component"),
        ("propPrefix", "\"prop_\" for props, empty for components", "prop_"),
        ("drawable", "Drawable number: the game's number in all-clothing mode, else the file's", "55"),
        ("local", "Drawable number in the file name: the local index in its collection", "2"),
        ("alt", "Alternate number (0 for the main model)", "0"),
        ("model", "Model file name without extension", "jbib_002_u"),
        ("texture", "Texture number (variation a = 0)", "0"),
        ("textureSuffix", "\"_\" and the texture number; empty for texture 0", "_1"),
        ("letter", "Variation letter", "a"),
        ("race", "Race code of the texture (may be empty)", "uni"),
        ("variation", "Texture dictionary name without extension", "jbib_diff_002_a_uni"),
        ("dlc", "DLC pack of the file (\"base\" for the base game; the resource for FiveM stream files)", "mpheist"),
        ("collection", "Clothing collection (the folder name; for props without the \"_p\")", "mp_m_freemode_01_male_heist"),
        ("collectionName", "Collection name of FiveM's collection natives (the .ymt's dlcName; empty for the base game)", "male_heist"),
    ];

    /// <summary>Built-in naming presets.</summary>
    public static readonly IReadOnlyList<PedShotNamePreset> Presets =
    [
        new("FiveM: game numbers", "male_11_55.png, male_prop_0_46.png · same names as fivem-greenscreener",
            FiveMGameNumbersText, NeedsGameNumbers: true, IsFiveM: true),
        new("FiveM: collections", "male_11_male_heist_3.png · stays right when game updates add clothing",
            FiveMCollectionsText, IsFiveM: true),
        new("File names", "jbib/jbib_003_u_a.png", DefaultText),
        new("File names per DLC pack", "mpheist/jbib/jbib_002_u_a.png", $"{{dlc}}/{DefaultText}"),
        new("Numbers per slot", "jbib/55_0.png", DefaultAllClothingText),
    ];

    /// <summary>The default pattern: per-slot folders with model-variation names.</summary>
    public const string DefaultText = "{slot}/{model}_{letter}";

    /// <summary>The default pattern in all-clothing mode, for FiveM overlays.</summary>
    public const string DefaultAllClothingText = "{slot}/{drawable}_{texture}";

    /// <summary>The registered preset with FiveM's own file names and the game's drawable
    /// numbers, typed in the expanded form (<c>kind</c>+<c>propPrefix</c>+<c>id</c>):
    /// <c>male_11_55.png</c> and <c>male_prop_0_46.png</c>.</summary>
    public const string FiveMGameNumbersText = "{gender}_{propPrefix}{id}_{drawable}{textureSuffix}";

    /// <summary>The preset for FiveM overlays of clothing added by later game updates
    /// (the game's own resmons): <c>male_11_male_heist_3.png</c> and
    /// <c>male_prop_0_male_heist_3.png</c> — <c>{local}</c> being the index in the
    /// collection's folder, which is all FiveM goes by, whatever the game's
    /// <c>collectionLocalIdx</c> says.</summary>
    public const string FiveMCollectionsText = "{gender}_{propPrefix}{id}_{collectionName}_{local}{textureSuffix}";

    /// <summary>Parses and resolves a pattern; <paramref name="error"/> has a
    /// user-facing message for an invalid one.</summary>
    public static bool TryParse(string text, [NotNullWhen(true)] out PedShotNamePattern? pattern, out string error)
    {
        pattern = null;
        // The known placeholder names and the numeric ones are handed over so that the template
        // can reject unknown fields and formats on non-numeric fields.
        if (!NameTemplate.TryParse(text, [.. Placeholders.Select(p => p.Name)], NumericNames, out NameTemplate? template, out error))
        {
            return false;
        }

        pattern = new PedShotNamePattern(template);
        return true;
    }

    /// <summary>Parses a pattern, throwing <see cref="FormatException"/> on invalid patterns.</summary>
    public static PedShotNamePattern Parse(string text)
        => TryParse(text, out PedShotNamePattern? pattern, out string error) ? pattern : throw new FormatException(error);

    /// <summary>Formats a subject into its file name with the given <paramref name="extension"/>.</summary>
    public string Format(PedShotSubject subject, string extension = ".png")
    {
        ArgumentNullException.ThrowIfNull(subject);
        return _template.Format((name, format) => Value(subject, name, format), extension, subject.Drawable.Name.Stem);
    }

    private static string Value(PedShotSubject s, string name, string format)
    {
        // Names arrive lowercased, as in UsedNames, so the cases here are lowercase. Any other
        // name formats as empty.
        return name switch
        {
            "ped" => s.Ped,
            "gender" => GenderOf(s.Ped),
            "slot" => s.Slot.Key,
            "slotname" => s.Slot.DisplayName,
            "id" => N(s.Slot.GameId),
            "kind" => s.Slot.IsProp ? "prop" : "component",
            "propprefix" => s.Slot.IsProp ? "prop_" : "",
            "drawable" => N(s.Drawable.Index),
            "local" => N(s.Drawable.Name.Index),
            "alt" => N(s.Drawable.Alternate),
            "model" => s.Drawable.Name.Stem,
            "texture" => N(s.TextureIndex),
            "texturesuffix" => s.TextureIndex == 0 ? "" : "_" + NameTemplate.Number(s.TextureIndex, null),
            "letter" => s.Letter.ToString(),
            "race" => s.Variation?.Race ?? "",
            "variation" => s.Variation?.TextureName ?? "",
            "dlc" => s.Drawable.Collection?.PackLabel ?? PackOf(s.Drawable.File.VirtualPath),
            "collection" => s.Drawable.Collection?.Name ?? CollectionOf(s.Drawable.File.VirtualPath),
            "collectionname" => s.Drawable.Collection?.DlcName ?? DlcNameOf(s.Drawable.File.VirtualPath),
            _ => "",
        };

        // Applies the field's :00 format, so 5 with format 00 gives "05".
        string N(int value) => NameTemplate.Number(value, format);
    }

    /// <summary>The gender in a ped's name: the first letter of its second underscore
    /// segment is <c>m</c> or <c>f</c> — empty when the ped's name does not tell (animals,
    /// custom peds).</summary>
    internal static string GenderOf(string ped)
    {
        var segments = ped.Split('_');
        // At least three segments are needed. mp_m_freemode_01 splits into mp, m, freemode, 01,
        // and "m" gives "male". A two-segment name gives "".
        return segments.Length > 2
            ? segments[1].ToLowerInvariant() switch { "m" => "male", "f" => "female", _ => "" }
            : "";
    }

    private static string PackOf(string virtualPath)
    {
        // An empty pack falls through to the path-based answer.
        if (PedFileLocation.Of(virtualPath) is { } location && location.Pack is { Length: > 0 } pack)
        {
            return pack;
        }

        // Without the location (a non-base project root), the archive name or, for FiveM
        // stream files, the resource — the same as the outfit/collection batch file location.
        return StudioPaths.IsStreamName(virtualPath) ? ResourceOf(virtualPath) : "base";
    }

    /// <summary>The resource of a FiveM stream file's path: the folder above the
    /// <c>stream</c> folder when there is one (<c>mp_m_freemode_01/stream</c> being the
    /// convention of one resource per ped), else the file's own folder.</summary>
    private static string ResourceOf(string virtualPath)
    {
        string[] folder = StudioPaths.GetFolder(virtualPath).Split('\\', '/');
        // The last stream folder is used, so a nested stream folder wins over an outer one.
        int stream = Array.FindLastIndex(folder, p => p.Equals("stream", StringComparison.OrdinalIgnoreCase));
        // A stream folder at index 0 has no folder above it, so the file's own folder is used
        // instead, e.g. "stream" itself.
        return stream > 0 ? folder[stream - 1] : folder[^1];
    }

    /// <summary>The clothing collection of a file inside a collection archive: its folder name
    /// with the <c>_p</c> of prop folders removed
    /// (<c>mp_m_freemode_01_male_heist_p</c> → <c>mp_m_freemode_01_male_heist</c>).</summary>
    private static string CollectionOf(string virtualPath)
    {
        string file = StudioPaths.GetFileName(StudioPaths.GetCatalogFolder(virtualPath));
        if (file.EndsWith("_p", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the trailing "_p": mp_m_freemode_01_male_heist_p gives
            // mp_m_freemode_01_male_heist.
            return file[..^2];
        }

        int index = file.IndexOf("_p_", StringComparison.OrdinalIgnoreCase);
        // Removes "_p" but keeps one underscore, so a_p_b gives a_b. A match at index 0 is left as
        // is.
        return index > 0 ? file[..index] + file[(index + 2)..] : file;
    }

    /// <summary>The name of the DLC pack inside a collection name: what follows the first
    /// two-digit number segment (<c>mp_m_freemode_01_male_heist</c> →
    /// <c>male_heist</c>); empty when the name has none.</summary>
    internal static string DlcNameOf(string virtualPath)
    {
        string collection = CollectionOf(virtualPath);
        // The scan starts at 1 and stops while i + 4 < Length, so a leading underscore is skipped
        // and a name must follow the digits. mp_m_freemode_01 alone matches nothing and gives "".
        // Only exactly two digits between underscores match.
        for (int i = 1; i + 4 < collection.Length; i++)
        {
            if (collection[i] is '_' &&
                char.IsAsciiDigit(collection[i + 1]) && char.IsAsciiDigit(collection[i + 2]) &&
                collection[i + 3] is '_')
            {
                return collection[(i + 4)..];
            }
        }

        return "";
    }

    /// <summary>
    /// Only these fields accept a :00 number format.
    /// </summary>
    private static readonly string[] NumericNames = ["id", "drawable", "local", "alt", "texture"];
}
