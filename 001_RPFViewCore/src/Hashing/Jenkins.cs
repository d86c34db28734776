namespace RPFView.Core.Hashing;

/// <summary>
/// The joaat hash the game uses for names: Jenkins one-at-a-time over each character's low byte, taken through a
/// lookup table that folds <c>A</c>-<c>Z</c> to lower case and <c>\</c> to <c>/</c>.
/// </summary>
public static class Jenkins
{
    private static readonly byte[] DefaultTable = CreateDefaultTable();

    /// <summary>GTA V's standard 256-byte hash lookup table.</summary>
    public static ReadOnlySpan<byte> DefaultLookupTable => DefaultTable;

    /// <summary>Hashes <paramref name="text"/>, folding case.</summary>
    public static uint Hash(string text) => Hash(text.AsSpan(), DefaultTable);

    /// <summary>Hashes <paramref name="text"/>, folding case.</summary>
    public static uint Hash(ReadOnlySpan<char> text) => Hash(text, DefaultTable);

    /// <summary>Hashes ASCII bytes; gives the same value as <see cref="Hash(string)"/> for the same text.</summary>
    public static uint HashBytes(ReadOnlySpan<byte> ascii)
    {
        uint h = 0;
        foreach (var b in ascii)
            h = Mix(h, DefaultTable[b]);
        return Finish(h);
    }

    /// <summary>Hashes <paramref name="text"/> through a given lookup table (the NG key selection uses the key set's table).</summary>
    internal static uint Hash(ReadOnlySpan<char> text, ReadOnlySpan<byte> lut)
    {
        uint h = 0;
        foreach (var c in text)
            h = Mix(h, lut[(byte)c]);
        return Finish(h);
    }

    private static uint Mix(uint h, byte value)
    {
        h += value;
        h += h << 10;
        return h ^ (h >> 6);
    }

    private static uint Finish(uint h)
    {
        h += h << 3;
        h ^= h >> 11;
        return h + (h << 15);
    }

    private static byte[] CreateDefaultTable()
    {
        var table = new byte[256];
        for (var i = 0; i < table.Length; i++)
            table[i] = (byte)(i is >= 'A' and <= 'Z' ? i + ('a' - 'A') : i == '\\' ? '/' : i);
        return table;
    }
}
