using System.Collections.Concurrent;
using RPFView.Core.Hashing;

namespace RPFView.Meta.Internal;

/// <summary>
/// Name lookup for meta conversion: a table of literal names keyed by <see cref="LiteralHash"/>,
/// backed by the shared Jenkins name dictionary.
/// </summary>
internal static class NameStore
{
    /// <summary>
    /// Keyed by LiteralHash; the first name added for a hash is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, string> Literal = new();

    public static int LiteralCount => Literal.Count;

    /// <summary>All names in the literal table.</summary>
    public static IReadOnlyCollection<string> LiteralNames => Literal.Values.ToArray();

    /// <summary>One-at-a-time hash over the low byte of each character.</summary>
    public static uint LiteralHash(ReadOnlySpan<char> text)
    {
        uint h = 0;
        foreach (var c in text)
        {
            // Only the low byte of each character counts, so 'A' and U+0141 hash alike.
            h += (byte)c;
            h += h << 10;
            h ^= h >> 6;
        }

        // Final mixing of the one-at-a-time hash; nothing is lower-cased, so the hash is
        // case-sensitive.
        h += h << 3;
        h ^= h >> 11;
        h += h << 15;
        return h;
    }

    /// <summary>Resolves a tag/attribute name: literal table first, then the shared dictionary.</summary>
    public static bool TryResolveSchema(uint hash, out string name)
    {
        if (Literal.TryGetValue(hash, out name!) || HashNames.Shared.TryGetName(hash, out name!))
            return true;
        name = string.Empty;
        return false;
    }

    /// <summary>Resolves a hash-typed value: shared dictionary first, then the literal table, then file names.</summary>
    public static bool TryResolveValue(uint hash, out string name)
    {
        if (HashNames.Shared.TryGetName(hash, out name!)
            || Literal.TryGetValue(hash, out name!)
            || HashNames.Rdr2Files.TryGetName(hash, out name!))
            return true;
        name = string.Empty;
        return false;
    }

    /// <summary>Adds names to the literal table and, where not yet known, to the shared dictionary.</summary>
    public static int AddRange(IEnumerable<string> names)
    {
        var fallback = new List<string>();
        // Keeps one name per Jenkins hash within a single call.
        var seenHashes = new HashSet<uint>();
        var n = 0;
        var shared = HashNames.Shared;

        foreach (var raw in names)
        {
            // Null or blank entries are skipped; others are trimmed before hashing.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var name = raw.Trim();
            // A name counts as added when it is new to the literal table or supplies a Jenkins
            // hash the shared dictionary lacks.
            var added = Literal.TryAdd(LiteralHash(name), name);
            var hash = Jenkins.Hash(name);
            // A hash the shared dictionary already resolves is not added again.
            if (!shared.TryGetName(hash, out _) && seenHashes.Add(hash))
            {
                fallback.Add(name);
                added = true;
            }
            if (added) n++;
        }

        // Missing names reach the shared dictionary in one batch at the end.
        if (fallback.Count > 0) shared.AddRange(fallback);
        return n;
    }
}
