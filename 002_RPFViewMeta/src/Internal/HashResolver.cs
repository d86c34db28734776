using System.Collections.Generic;
using RPFView.Core.Hashing;

namespace RPFView.Meta.Internal;

/// <summary>Resolves hashes against the shared name table.</summary>
internal sealed class HashResolver
{
    /// <summary>
    /// Null only if constructed with null; every use goes through ?. so recording is then skipped.
    /// </summary>
    private readonly MetaHashStatistics? _stats;

    public HashResolver(MetaHashStatistics? stats) => _stats = stats;

    /// <summary>A tag/attribute name hash — unknown hashes are formatted as <c>hash_XXXXXXXX</c>.</summary>
    public string Name(uint hash)
    {
        // Names check the literal table before the shared dictionary, while values use the
        // opposite order, so one hash can render differently as a tag and as a value.
        var known = NameStore.TryResolveSchema(hash, out var name);
        _stats?.RecordSchema(hash, known);
        return known ? name : HashNames.FormatHash(hash);
    }

    /// <summary>A value that was stored as a hash — unknown hashes are formatted as hex.</summary>
    public string Value(uint hash)
    {
        // A zero hash renders as an empty string and is not recorded in the statistics.
        if (hash == 0) return string.Empty;
        var known = NameStore.TryResolveValue(hash, out var name);
        _stats?.RecordValue(hash, known);
        return known ? name : HashNames.FormatHash(hash);
    }

    /// <summary>Maps an enum storage value to its member name, or to the number when no member matches.</summary>
    public string EnumValue(IReadOnlyList<(uint NameHash, int Value)>? values, long value)
    {
        if (values != null)
        {
            // The first member whose value matches wins; a null list or no match gives the decimal
            // number.
            foreach (var (hash, v) in values)
                if (v == value) return Name(hash);
        }
        return Fmt.Int(value);
    }

    /// <summary>
    /// Flag text: the names of the set bits, space-separated. An enum value is a bit index; bits with
    /// no name are written as their number, and no set bit gives an empty string.
    /// </summary>
    public string Flags(IReadOnlyList<(uint NameHash, int Value)>? values, uint bits) => Flags(values, [bits]);

    /// <summary>Like <see cref="Flags(IReadOnlyList{ValueTuple{uint, int}}?, uint)"/>; bit i of word k is bit k·32+i.</summary>
    public string Flags(IReadOnlyList<(uint NameHash, int Value)>? values, uint[] bits)
    {
        var names = new List<string>();
        for (var k = 0; k < bits.Length; k++)
            for (var i = 0; i < 32; i++)
                if ((bits[k] & (1u << i)) != 0) names.Add(EnumValue(values, k * 32L + i));
        return string.Join(' ', names);
    }
}
