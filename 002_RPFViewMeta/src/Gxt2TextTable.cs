using System.Buffers.Binary;
using System.Text;

namespace RPFView.Meta;

/// <summary>
/// GTA V text table (<c>.gxt2</c>): label hashes with offsets to UTF-8 strings stored in the same
/// file. It is not XML, so it is rendered as text lines. The game stores a hash of each label rather
/// than the label itself.
/// </summary>
public static class Gxt2TextTable
{
    private static ReadOnlySpan<byte> Magic => "2TXG"u8;

    /// <summary>
    /// Eight bytes cover the magic plus the entry count read by Read.
    /// </summary>
    public static bool IsTextTable(ReadOnlySpan<byte> data) =>
        data.Length >= 8 && data[..4].SequenceEqual(Magic);

    public static IReadOnlyList<Gxt2Entry> Read(ReadOnlySpan<byte> data)
    {
        if (!IsTextTable(data))
        {
            throw new InvalidDataException("Not a GTA V text file (.gxt2).");
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        // The count is widened to long so a count near uint.MaxValue cannot wrap; e.g. 3 entries
        // need 8 + 24 = 32 bytes.
        if (8 + count * 8L > data.Length)
        {
            throw new InvalidDataException("The string table is longer than the file.");
        }

        var entries = new List<Gxt2Entry>((int)count);
        for (var i = 0; i < count; i++)
        {
            var entry = data.Slice(8 + i * 8, 8);
            var labelHash = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            // Offsets point anywhere in the file, not past the entry table; only the start is
            // checked, and a missing terminator reads to the end of the file.
            if (offset >= data.Length)
            {
                throw new InvalidDataException($"String {i + 1} starts after the end of the file.");
            }

            var text = data[(int)offset..];
            // Strings are zero-terminated; without a zero byte the rest of the file is taken as
            // the text.
            var end = text.IndexOf((byte)0);
            entries.Add(new Gxt2Entry(labelHash, Encoding.UTF8.GetString(end < 0 ? text : text[..end])));
        }

        return entries;
    }

    /// <summary>Renders the table as <c>HASH = text</c> lines. <paramref name="labelName"/> maps a
    /// hash to its label name; unknown hashes stay as hex.</summary>
    public static string ToText(ReadOnlySpan<byte> data, string? fileName = null,
        Func<uint, string?>? labelName = null)
    {
        var entries = Read(data);
        var sb = new StringBuilder();
        sb.Append("; ").Append(fileName ?? "Text").Append(": GTA V game text, ")
            .Append(entries.Count).AppendLine(" strings.");
        sb.AppendLine("; The game stores the hash of each label, not its name.");
        foreach (var entry in entries)
        {
            // With no name for a hash, it is printed as eight hex digits, e.g. 0x1A2B for
            // hash_00001A2B.
            AppendLine(sb, labelName?.Invoke(entry.LabelHash) ?? $"hash_{entry.LabelHash:X8}", entry.Text);
        }
        return sb.ToString();
    }

    /// <summary>Appends one <c>label = text</c> line (also used for GTA IV text).</summary>
    internal static void AppendLine(StringBuilder sb, string label, string text)
    {
        sb.Append(label).Append(" = ");
        foreach (var c in text)
        {
            // Newlines are escaped and carriage returns dropped so each entry stays on one
            // line.
            switch (c)
            {
                case '\n': sb.Append("\\n"); break;
                case '\r': break;
                default: sb.Append(c); break;
            }
        }
        sb.AppendLine();
    }
}
