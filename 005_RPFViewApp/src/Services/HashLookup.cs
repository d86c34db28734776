using System.Globalization;
using RPFView.Core.Hashing;

namespace RPFView.App.Services;

/// <summary>
/// Finds and extends the hash-name lists used by the Hash Lookup tab. The shared names and the
/// RDR2 file names are kept as separate sets. An imported name is saved even when nothing
/// references it yet.
/// </summary>
public static class HashLookup
{
    /// <summary>Reads a hex hash (0x- or hash_-prefixed, or bare) or decimal hash; false when the text is neither.</summary>
    public static bool TryParseHash(string text, out uint hash)
    {
        var trimmed = text.Trim();

        // A 0x prefix or "hash_" marks an explicitly hex hash; otherwise a decimal reading wins
        // over a hex one.
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // With "0x" alone, the empty remainder fails the parse, so the method returns false.
            return uint.TryParse(trimmed[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
        }

        if (trimmed.StartsWith("hash_", StringComparison.OrdinalIgnoreCase))
        {
            return uint.TryParse(trimmed[5..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
        }

        // NumberStyles.None accepts digits only, so "10" reads as decimal 10 and never as 0x10.
        if (uint.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out hash))
        {
            return true;
        }

        // A negative int's two's complement: "-1" names 0xFFFFFFFF, which
        // NumberStyles.None rejects on the minus sign.
        if (int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var signed))
        {
            hash = unchecked((uint)signed);
            return true;
        }

        // A bare hex hash of at most eight digits.
        return trimmed.Length is > 0 and <= 8 && uint.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
    }

    /// <summary>Looks the hash up in the names this install knows, and says which set had it.</summary>
    public static (string? Name, HashNameSource? Source) Find(uint hash)
    {
        // The order of these checks decides which name is shown when more than one set knows the
        // hash; the first set to match is the one reported.
        if (HashNames.Shared.TryGetName(hash, out var name))
        {
            return (name, HashNameSource.Names);
        }

        if (RPFView.Meta.MetaNames.TryGetName(hash, out name))
        {
            return (name, HashNameSource.Schema);
        }

        if (HashNames.Rdr2Files.TryGetName(hash, out name))
        {
            return (name, HashNameSource.Rdr2Files);
        }

        return HashNames.Gta4Files.TryGetName(hash, out name) ? (name, HashNameSource.Gta4Files) : ((string?)null, (HashNameSource?)null);
    }

    /// <summary>How many names the set currently holds.</summary>
    public static int Count(NameSet set) => Dictionary(set).Count;

    /// <summary>Where the set is saved.</summary>
    public static string FileOf(NameSet set) => set == NameSet.Rdr2Files ? AppPaths.Rdr2NamesFile : AppPaths.HashNamesFile;

    /// <summary>Writes the whole set to <paramref name="path"/>; returns the count.</summary>
    public static int Export(NameSet set, string path)
    {
        if (set == NameSet.Rdr2Files)
        {
            HashNames.Rdr2Files.SaveFile(path);
        }
        else
        {
            // Outside the RDR2 file names, exporting writes the schema names. Count still reports
            // the shared set, so the returned count may differ from the number of lines written.
            RPFView.Meta.MetaNames.SaveFile(path);
        }

        return Count(set);
    }

    /// <summary>Imports every name line in <paramref name="files"/>; lines that can't be saved are skipped.</summary>
    public static int Import(NameSet set, IEnumerable<string> files, string? saveTo = null)
    {
        var names = files
            .SelectMany(File.ReadAllLines)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#') && HashNames.CanBeSaved(line))
            .ToList();

        // RDR2 file names are lowercased before they are added, so they are stored in lowercase.
        var added = set == NameSet.Rdr2Files
            ? HashNames.Rdr2Files.AddRange(names.Select(name => name.ToLowerInvariant()))
            : RPFView.Meta.MetaNames.AddNames(names);

        // The file is written only when something was actually added, so importing names that are
        // all already known leaves the saved file as it is.
        if (added > 0)
        {
            Export(set, saveTo ?? FileOf(set));
        }

        return added;
    }

    private static HashNames Dictionary(NameSet set) => set == NameSet.Rdr2Files ? HashNames.Rdr2Files : HashNames.Shared;
}
