using System.Buffers.Binary;
using System.Text;

namespace RPFView.Meta.Gta4;

/// <summary>
/// GTA IV text file (<c>.gxt</c>): a version word (4) and character width (16), then a <c>TABL</c>
/// chunk listing the tables (8-byte name, offset). Each table holds a <c>TKEY</c> chunk of
/// (offset, key hash) pairs and a <c>TDAT</c> chunk of zero-terminated UTF-16 strings the offsets
/// point into. Every table but the first (MAIN) repeats its name before its <c>TKEY</c>.
/// </summary>
public static class Gta4TextTable
{
    private const int TableRecordSize = 12;
    private const int KeyRecordSize = 8;
    private static ReadOnlySpan<byte> TablMagic => "TABL"u8;
    private static ReadOnlySpan<byte> TkeyMagic => "TKEY"u8;
    private static ReadOnlySpan<byte> TdatMagic => "TDAT"u8;

    /// <summary>Reads every table. Malformed data throws <see cref="InvalidDataException"/>.</summary>
    public static IReadOnlyList<Gta4TextSection> Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < 12 || BinaryPrimitives.ReadUInt16LittleEndian(data) != 4
            || BinaryPrimitives.ReadUInt16LittleEndian(data[2..]) != 16 || !data[4..8].SequenceEqual(TablMagic))
        {
            throw new InvalidDataException("Not a GTA IV text file (.gxt).");
        }

        var tables = Chunk(data, 4, TablMagic);
        var sections = new List<Gta4TextSection>(tables.Length / TableRecordSize);
        for (var i = 0; i + TableRecordSize <= tables.Length; i += TableRecordSize)
        {
            var name = Name(tables.Slice(i, 8));
            var offset = BinaryPrimitives.ReadInt32LittleEndian(tables[(i + 8)..]);
            if (offset < 0 || offset > data.Length - 8)
            {
                throw new InvalidDataException($"Table {name} starts outside the file.");
            }
            // Tables after MAIN carry their name again before the key chunk.
            if (!data.Slice(offset, 4).SequenceEqual(TkeyMagic))
            {
                offset += 8;
            }

            var keys = Chunk(data, offset, TkeyMagic);
            var text = Chunk(data, offset + 8 + keys.Length, TdatMagic);
            var entries = new List<Gta4TextEntry>(keys.Length / KeyRecordSize);
            for (var k = 0; k + KeyRecordSize <= keys.Length; k += KeyRecordSize)
            {
                var at = BinaryPrimitives.ReadInt32LittleEndian(keys[k..]);
                var hash = BinaryPrimitives.ReadUInt32LittleEndian(keys[(k + 4)..]);
                if (at < 0 || at >= text.Length)
                {
                    throw new InvalidDataException($"String {k / KeyRecordSize + 1} of table {name} starts outside its data.");
                }
                entries.Add(new Gta4TextEntry(hash, ReadString(text[at..])));
            }
            sections.Add(new Gta4TextSection(name, entries));
        }

        return sections;
    }

    /// <summary>
    /// Renders the file as INI-style text: a <c>[TABLE]</c> line per table, then <c>KEY = text</c>
    /// lines, each key as its hash in hex.
    /// </summary>
    public static string ToText(ReadOnlySpan<byte> data, string? fileName = null)
    {
        var sections = Read(data);
        var sb = new StringBuilder();
        sb.Append("; ").Append(fileName ?? "Text").Append(": GTA IV game text, ")
            .Append(sections.Sum(s => s.Entries.Count)).Append(" strings in ")
            .Append(sections.Count).AppendLine(" tables.");
        sb.AppendLine("; The game stores the hash of each key, not its name.");
        foreach (var section in sections)
        {
            sb.Append('[').Append(section.Name).AppendLine("]");
            foreach (var entry in section.Entries)
                Gxt2TextTable.AppendLine(sb, $"hash_{entry.KeyHash:X8}", entry.Text);
        }
        return sb.ToString();
    }

    /// <summary>The body of the chunk at <paramref name="offset"/>, which must carry <paramref name="magic"/>.</summary>
    private static ReadOnlySpan<byte> Chunk(ReadOnlySpan<byte> data, int offset, ReadOnlySpan<byte> magic)
    {
        var tag = Encoding.ASCII.GetString(magic);
        if (offset < 0 || offset > data.Length - 8 || !data.Slice(offset, 4).SequenceEqual(magic))
        {
            throw new InvalidDataException($"The {tag} chunk is missing at 0x{offset:X}.");
        }
        var size = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]);
        if (size < 0 || size > data.Length - offset - 8)
        {
            throw new InvalidDataException($"The {tag} chunk is longer than the file.");
        }
        return data.Slice(offset + 8, size);
    }

    /// <summary>An 8-byte, zero-padded ASCII table name.</summary>
    private static string Name(ReadOnlySpan<byte> name)
    {
        var end = name.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? name : name[..end]);
    }

    /// <summary>A zero-terminated UTF-16 string; without a terminator the rest of the data is taken.</summary>
    private static string ReadString(ReadOnlySpan<byte> text)
    {
        var length = 0;
        while (length + 1 < text.Length && (text[length] | text[length + 1]) != 0)
        {
            length += 2;
        }
        return Encoding.Unicode.GetString(text[..length]);
    }
}
