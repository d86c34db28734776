using System.Diagnostics.CodeAnalysis;

namespace RPFView.Core.Hashing;

/// <summary>
/// A thread-safe dictionary from <see cref="Jenkins"/> hashes back to the names they were made from.
/// The first name added for a hash wins.
/// </summary>
public sealed class HashNames
{
    private readonly object _gate = new();
    private readonly Dictionary<uint, string> _names = new();

    private HashNames()
    {
    }

    /// <summary>General names: shaders, bones, meta fields, textures.</summary>
    public static HashNames Shared { get; } = new();

    /// <summary>RDR2 file-name stems.</summary>
    public static HashNames Rdr2Files { get; } = new();

    /// <summary>GTA IV file names and text labels.</summary>
    public static HashNames Gta4Files { get; } = new();

    /// <summary>Number of names held.</summary>
    public int Count
    {
        get { lock (_gate) return _names.Count; }
    }

    /// <summary>Looks up the name of <paramref name="hash"/>.</summary>
    public bool TryGetName(uint hash, [NotNullWhen(true)] out string? name)
    {
        lock (_gate)
            return _names.TryGetValue(hash, out name);
    }

    /// <summary>The name of <paramref name="hash"/>, or <see cref="FormatHash"/> of it.</summary>
    public string Resolve(uint hash) => TryGetName(hash, out var name) ? name : FormatHash(hash);

    /// <summary>Adds <paramref name="name"/> under its hash; false when the hash already has a name.</summary>
    public bool Add(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        var hash = Jenkins.Hash(name);
        lock (_gate)
            return _names.TryAdd(hash, name);
    }

    /// <summary>Adds each name; returns the number added.</summary>
    public int AddRange(IEnumerable<string> names)
    {
        var added = 0;
        foreach (var name in names)
        {
            if (Add(name))
                added++;
        }
        return added;
    }

    /// <summary>
    /// Adds the names of a file, one per line (trimmed; blank lines and lines starting with '#' skipped).
    /// Returns the number added; 0 when the file does not exist.
    /// </summary>
    public int LoadFile(string path)
    {
        if (!File.Exists(path))
            return 0;
        return AddRange(File.ReadLines(path)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#')));
    }

    /// <summary>Writes every name, one per line.</summary>
    public void SaveFile(string path)
    {
        string[] names;
        lock (_gate)
            names = _names.Values.Where(CanBeSaved).ToArray();
        Array.Sort(names, StringComparer.Ordinal);
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        File.WriteAllLines(path, names);
    }

    /// <summary>The form used for a hash that has no name: <c>hash_XXXXXXXX</c>.</summary>
    public static string FormatHash(uint hash) => $"hash_{hash:X8}";

    /// <summary>True when <paramref name="name"/> can be written as one line of a name file and read back.</summary>
    public static bool CanBeSaved(string name) =>
        !string.IsNullOrEmpty(name)
        && name == name.Trim()
        && name.IndexOfAny(['\r', '\n']) < 0
        && !name.StartsWith('#');
}
