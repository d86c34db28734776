/*
 * Keeps a process-wide table for turning 32-bit schema hashes back into names. A built-in list is
 * loaded once and lazily, and further names come from name lists, text files, XML text or raw byte
 * scans. Every adder feeds Internal.NameStore.AddRange and returns its count. Lookups and the
 * adders call EnsureBuiltInNamesLoaded first, so the built-ins are in the store before other
 * names. SaveFile merges HashNames.Shared's saved list with the store's names. The byte scanners
 * dedupe their candidates by the Jenkins hash of the bytes before they create strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using RPFView.Core.Hashing;

namespace RPFView.Meta;

public static class MetaNames
{
    /// <summary>
    /// Longest name accepted anywhere. It also sets the size of the stackalloc scratch buffers in
    /// both scanners, so raising it raises stack use.
    /// </summary>
    private const int MaxNameLength = 255;

    /// <summary>
    /// Volatile so that the unlocked fast-path read sees the write made under the lock.
    /// </summary>
    private static volatile bool _builtInLoaded;

    private static readonly object BuiltInLock = new();

    public static int SchemaNameCount => Internal.NameStore.LiteralCount;

    public static void EnsureBuiltInNamesLoaded()
    {
        if (_builtInLoaded) return;
        lock (BuiltInLock)
        {
            // This second check stops a thread that waited on the lock from adding the built-ins a
            // second time.
            if (_builtInLoaded) return;
            Internal.NameStore.AddRange(Names.BuiltInNames.Enumerate());
            // The flag is set only after AddRange returns, so if loading throws, the next call
            // tries again.
            _builtInLoaded = true;
        }
    }

    /// <summary>
    /// Null entries and names longer than 255 characters are dropped without an error.
    /// </summary>
    public static int AddNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        EnsureBuiltInNamesLoaded();
        return Internal.NameStore.AddRange(names.Where(n => n is not null && n.Length <= MaxNameLength));
    }

    /// <summary>
    /// A missing file, or a null path, returns 0 instead of throwing. Lines are trimmed, and blank
    /// lines and lines starting with '#' are skipped: "  Foo " adds "Foo", and "# x" adds nothing.
    /// </summary>
    public static int LoadFile(string path)
    {
        if (!File.Exists(path)) return 0;
        return AddNames(File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')));
    }

    public static void SaveFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The list is built in a temporary file next to the target, and the target is replaced
        // only after the whole list has been written.
        var tmp = full + ".tmp";
        try
        {
            HashNames.Shared.SaveFile(tmp);
            // The file that HashNames wrote is read back, so names it already holds are not
            // appended a second time.
            var written = new HashSet<string>(File.ReadLines(tmp), StringComparer.Ordinal);
            // Only names that HashNames.CanBeSaved accepts are appended, in ordinal order, so the
            // output is stable from run to run.
            var appended = Internal.NameStore.LiteralNames
                .Where(n => HashNames.CanBeSaved(n) && !written.Contains(n))
                .Order(StringComparer.Ordinal)
                .ToList();
            if (appended.Count > 0) File.AppendAllLines(tmp, appended);
            File.Move(tmp, full, overwrite: true);
        }
        catch
        {
            // Cleanup IO and permission errors are swallowed so that the original exception is the
            // one rethrown.
            try { File.Delete(tmp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    public static bool TryGetName(uint hash, [NotNullWhen(true)] out string? name)
    {
        EnsureBuiltInNamesLoaded();
        if (Internal.NameStore.TryResolveSchema(hash, out var resolved))
        {
            name = resolved;
            return true;
        }
        name = null;
        return false;
    }

    /// <summary>
    /// Only computes the hash through LiteralHash. It neither loads the built-ins nor adds the
    /// name.
    /// </summary>
    public static uint SchemaHash(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return Internal.NameStore.LiteralHash(name.AsSpan());
    }

    /// <summary>
    /// Collects element and attribute local names of 1 to 255 characters, and word tokens from
    /// attribute values, text and CDATA. Tokens gathered before a parse error stay in found, which
    /// the fallback also fills.
    /// </summary>
    public static int HarvestFromXml(string xmlText)
    {
        ArgumentNullException.ThrowIfNull(xmlText);
        EnsureBuiltInNamesLoaded();

        var found = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // With DTDs ignored and no resolver, external entities are never fetched. With
            // CheckCharacters off, invalid characters do not throw.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                CheckCharacters = false,
            };
            using var sr = new StringReader(xmlText);
            using var xr = System.Xml.XmlReader.Create(sr, settings);
            while (xr.Read())
            {
                switch (xr.NodeType)
                {
                    case System.Xml.XmlNodeType.Element:
                        AddIdentifier(found, xr.LocalName);
                        if (xr.HasAttributes)
                        {
                            while (xr.MoveToNextAttribute())
                            {
                                AddIdentifier(found, xr.LocalName);
                                AddTokens(found, xr.Value);
                            }
                            // Moves the reader back to the element so that the next Read continues
                            // after it.
                            xr.MoveToElement();
                        }
                        break;
                    case System.Xml.XmlNodeType.Text:
                    case System.Xml.XmlNodeType.CDATA:
                        AddTokens(found, xr.Value);
                        break;
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            // Malformed XML: fall back to raw token harvesting over the whole text.
            AddTokens(found, xmlText);
        }
        return Internal.NameStore.AddRange(found);
    }

    public static int HarvestStrings(ReadOnlySpan<byte> data, int minLength = 3)
    {
        EnsureBuiltInNamesLoaded();
        // For example, 0 becomes 1 and 1000 becomes 255.
        minLength = Math.Clamp(minLength, 1, MaxNameLength);

        // Both scans share seen, so a name found in ASCII and in UTF-16 is added once.
        var seen = new HashSet<uint>();
        var found = new List<string>();
        ScanAscii(data, minLength, seen, found);
        ScanUtf16(data, minLength, seen, found);
        return Internal.NameStore.AddRange(found);
    }

    private static bool IsWordByte(byte b) =>
        (b is >= (byte)'0' and <= (byte)'9') ||
        (b is >= (byte)'a' and <= (byte)'z') ||
        (b is >= (byte)'A' and <= (byte)'Z') ||
        b == (byte)'_';

    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

    /// <summary>
    /// Scan for ASCII identifier runs, skipping leading digits. Also joins
    /// "Ns::Name" into a second candidate "Ns__Name".
    /// </summary>
    private static void ScanAscii(
        ReadOnlySpan<byte> data,
        int minLength,
        HashSet<uint> seen,
        List<string> found
    )
    {
        const int maximumLength = MaxNameLength;

        int index = 0, length = data.Length;
        int prefixStart = -1, prefixEnd = -1;
        Span<byte> scratch = stackalloc byte[maximumLength];
        while (index < length)
        {
            if (!IsWordByte(data[index]))
            {
                index++;
                continue;
            }
            int runStart = index;
            while (index < length && IsWordByte(data[index])) index++;
            int runEnd = index;

            // Leading digits are stripped, so "12Foo" gives "Foo". A run of digits only has
            // bodyLength 0; it adds nothing and does not become a prefix.
            int digits = runStart;
            while (digits < runEnd && IsDigit(data[digits])) digits++;
            int bodyLength = runEnd - digits;

            // Bodies longer than 255 are skipped whole, not truncated.
            if (bodyLength >= minLength && bodyLength <= maximumLength)
                AddSpan(data[digits..runEnd], seen, found);

            // For "Foo::Bar", the run "Bar" starts two bytes after the prefix "Foo", with "::"
            // between them. combined is 3 + 2 + 3 = 8, and "Foo__Bar" is added along with "Foo"
            // and "Bar".
            if (prefixEnd >= 0 && runStart == prefixEnd + 2 &&
                data[prefixEnd] == ':' && data[prefixEnd + 1] == ':' && bodyLength > 0)
            {
                int combined = (prefixEnd - prefixStart) + 2 + bodyLength;
                if (combined <= maximumLength)
                {
                    var buffer = scratch[..combined];
                    data[prefixStart..prefixEnd].CopyTo(buffer);
                    buffer[prefixEnd - prefixStart] = (byte)'_';
                    buffer[prefixEnd - prefixStart + 1] = (byte)'_';
                    data[digits..runEnd].CopyTo(buffer[(prefixEnd - prefixStart + 2)..]);
                    AddSpan(buffer, seen, found);
                }
            }

            if (bodyLength > 0)
            {
                prefixStart = digits;
                prefixEnd = runEnd;
            }
        }
    }

    /// <summary>
    /// Scan for UTF-16LE identifier runs (ASCII letters at even offsets).
    /// Skips runs glued to an ASCII word byte.
    /// </summary>
    private static void ScanUtf16(
        ReadOnlySpan<byte> data,
        int minLength,
        HashSet<uint> seen,
        List<string> found
    )
    {
        const int maximumLength = MaxNameLength;

        // The loop stops one byte early so that data[index + 1] is always in range.
        int length = data.Length - 1;
        Span<byte> ascii = stackalloc byte[maximumLength];
        // Phase 0 finds strings at even offsets and phase 1 finds them at odd offsets.
        for (int phase = 0; phase < 2; phase++)
        {
            int index = phase;
            while (index < length)
            {
                if (data[index + 1] != 0 || !IsWordByte(data[index]))
                {
                    index += 2;
                    continue;
                }
                // The preceding byte is a word byte, so the pair may be the tail of ASCII text and
                // is not taken as a UTF-16 run.
                if (index > 0 && IsWordByte(data[index - 1]))
                {
                    index += 2;
                    continue;
                }
                int count = 0;
                bool truncated = false;
                while (index < length && data[index + 1] == 0 && IsWordByte(data[index]))
                {
                    byte b = data[index];
                    if (count == 0 && IsDigit(b))
                    {
                        index += 2;
                        continue;
                    }
                    if (count < maximumLength) ascii[count++] = b;
                    else truncated = true;
                    index += 2;
                }
                // Runs longer than 255 are dropped whole. The minimum here is never below 4, so a
                // minLength of 3 still needs 4 characters.
                if (!truncated && count >= Math.Max(minLength, 4))
                    AddSpan(ascii[..count], seen, found);
            }
        }
    }

    /// <summary>
    /// Dedupes by hash, not by bytes: when two different runs share a hash, only the first is kept.
    /// </summary>
    private static void AddSpan(ReadOnlySpan<byte> ascii, HashSet<uint> seen, List<string> found)
    {
        uint hash = Jenkins.HashBytes(ascii);
        if (!seen.Add(hash)) return;
        found.Add(Encoding.ASCII.GetString(ascii));
    }

    private static void AddTokens(HashSet<string> found, string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        int index = 0, length = text.Length;
        while (index < length)
        {
            if (!IsWordChar(text[index]))
            {
                index++;
                continue;
            }
            int runStart = index;
            while (index < length && IsWordChar(text[index])) index++;
            int digits = runStart;
            while (digits < index && char.IsAsciiDigit(text[digits])) digits++;
            // Needs at least 2 characters after leading digits: "9ab 42 c" yields only "ab".
            if (index - digits is >= 2 and <= MaxNameLength)
                found.Add(text[digits..index]);
        }
    }

    private static void AddIdentifier(HashSet<string> found, string? name)
    {
        // A null or empty name is ignored.
        int length = name?.Length ?? 0;
        if (length >= 1 && length <= MaxNameLength) found.Add(name!);
    }

    private static bool IsWordChar(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';
};
