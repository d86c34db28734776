using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace RPFView.Meta.Gta4;

/// <summary>
/// GTA IV's binary <c>.wpl</c>: map placement lists. Little-endian: a version word, sixteen
/// section counts, then the records of each section in order, at a fixed size per section.
/// </summary>
public static class Gta4Placements
{
    private const uint Version = 3;
    /// <summary>
    /// A 4-byte version word plus sixteen 4-byte counts: 4 + 16 × 4 = 68.
    /// </summary>
    private const int HeaderSize = 68;
    private const int SectionCount = 16;

    /// <summary>Version word, then sixteen section counts whose records must fit in the data.</summary>
    public static bool IsPlacementFile(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(data) != Version)
            return false;
        // Counts are multiplied in long arithmetic, so even the largest 32-bit counts cannot
        // overflow the expected length.
        var expected = (long)HeaderSize;
        for (var i = 0; i < SectionCount; i++)
        {
            var count = BinaryPrimitives.ReadUInt32LittleEndian(data[(4 + i * 4)..]);
            // Size 0 marks a section with no known layout; any record in one rejects the file, so
            // readers can step past such sections by count alone.
            if (count != 0 && RecordSizes[i] == 0) return false;   // a section with no known layout
            expected += count * RecordSizes[i];
        }
        // Trailing bytes after the last record are allowed.
        return expected <= data.Length;
    }

    /// <summary>Per-section record counts, indexed 0 to 15.</summary>
    public static IReadOnlyList<int> SectionCounts(ReadOnlySpan<byte> data)
    {
        if (!IsPlacementFile(data))
            throw new InvalidDataException("Not a GTA IV placement file (.wpl version 3).");
        var counts = new int[SectionCount];
        // The casts fit in int because IsPlacementFile already bounded each section's records by
        // the data length.
        for (var i = 0; i < SectionCount; i++)
            counts[i] = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[(4 + i * 4)..]);
        return counts;
    }

    /// <summary>Renders the file as labelled, comma-separated lines, one record per line.</summary>
    public static string ToText(ReadOnlySpan<byte> data, string? fileName = null, Func<uint, string?>? modelName = null)
    {
        var counts = SectionCounts(data);
        var text = new StringBuilder();
        // counts[0] is the inst section, so the object total covers instances only.
        text.Append("# ").Append(fileName ?? "Placements")
            .Append(": GTA IV item placements (binary, version 3), shown as text. ")
            .Append(counts[0].ToString("N0", CultureInfo.InvariantCulture)).AppendLine(" objects.");
        // Records follow the header back to back, section after section in index order, with no
        // padding.
        var offset = HeaderSize;
        for (var s = 0; s < SectionCount; s++)
        {
            if (counts[s] == 0) continue;
            // Each section gives a comment naming its columns, the tag on its own line, one line
            // per record, then "end".
            text.AppendLine().Append("# ").AppendLine(Columns[s]).AppendLine(SectionNames[s]);
            for (var i = 0; i < counts[s]; i++)
            {
                WriteRecord(text, s, data.Slice(offset, RecordSizes[s]), modelName);
                text.AppendLine();
                offset += RecordSizes[s];
            }
            text.AppendLine("end");
        }
        return text.ToString();
    }

    /// <summary>Writes one record of the given section as comma-separated values.</summary>
    private static void WriteRecord(StringBuilder text, int section, ReadOnlySpan<byte> r, Func<uint, string?>? modelName)
    {
        // Every section with a nonzero record size has a case below; the others never hold
        // records.
        var line = new Line(text);
        switch (section)
        {
            // 48 bytes: seven floats at 0–27, model hash at 28, words at 32, 36 and 40, float at
            // 44.
            case 0:   // inst: model, position, rotation, flags, LOD index, block, unknown
                line.Model(Hash(r, 28), modelName);
                line.Floats(r, 0, 7);
                line.Unsigned(r, 32); line.Signed(r, 36); line.Signed(r, 40);
                line.Floats(r, 44, 1);
                break;
            // 48 bytes: eight floats, words at 32 and 36, then an 8-byte name at 40.
            case 2:   // grge: garage bounds, door and garage type, then the garage name
                line.Floats(r, 0, 8);
                line.Unsigned(r, 32); line.Unsigned(r, 36);
                line.Text(r.Slice(40, 8));
                break;
            // 56 bytes: six floats, model at 24, signed words 28–40, flags at 44, signed words at
            // 48 and 52.
            case 3:   // cars: a spawn point
                line.Floats(r, 0, 6);
                line.Model(Hash(r, 24), modelName);
                for (var at = 28; at <= 40; at += 4) line.Signed(r, at);
                line.Unsigned(r, 44); line.Signed(r, 48); line.Signed(r, 52);
                break;
            case 4:   // tcyc: a box, four words, then a name hash
                line.Floats(r, 0, 6);
                for (var at = 24; at <= 36; at += 4) line.Unsigned(r, at);
                // Always hash_ plus eight hex digits, with no name lookup.
                line.Value($"hash_{Hash(r, 40):X8}");
                break;
            // 64 bytes: a 24-byte name, words at 24, 28 and 32, then seven floats from 36.
            case 8:   // mlop: a name, three words, then position and rotation
                line.Text(r.Slice(0, 24));
                line.Unsigned(r, 24); line.Signed(r, 28); line.Unsigned(r, 32);
                line.Floats(r, 36, 7);
                break;
            case 9:   // lodm: bounds, unknown word, then up to 10 models by name or hash
                line.Floats(r, 0, 6);
                line.Unsigned(r, 24);
                // Ten hashes fill 28–67 and ten 32-byte names start at 68, so slot 9 ends at 68 +
                // 9 × 32 + 32 = 388, the record size.
                for (var slot = 0; slot < 10; slot++)
                {
                    // Only some slots carry a name; the rest are zeroed or hold a bare hash.
                    var name = Line.Decode(r.Slice(68 + slot * 32, 32));
                    var modelHash = Hash(r, 28 + slot * 4);
                    // A named slot writes its name and a fully zero slot writes nothing, so rows
                    // can have fewer than ten model columns.
                    if (name.Length > 0) line.Value(name);
                    else if (modelHash != 0) line.Model(modelHash, modelName);
                }
                break;
            case 10:  // slow: a box
                line.Floats(r, 0, 6);
                break;
            // 132 bytes: a word, 92 text bytes at 4–95, a word at 96, eight floats from 100.
            case 15:  // blok: a word, a description up to the first zero byte, a word, four corners
                line.Unsigned(r, 0);
                line.Text(r.Slice(4, 92));
                line.Unsigned(r, 96);
                line.Floats(r, 100, 8);
                break;
        }
    }

    private static uint Hash(ReadOnlySpan<byte> r, int at) => BinaryPrimitives.ReadUInt32LittleEndian(r[at..]);

    /// <summary>Section tags, in file order.</summary>
    private static readonly string[] SectionNames =
        ["inst", "section1", "grge", "cars", "tcyc", "section5", "section6", "section7", "mlop", "lodm", "slow", "section11", "section12", "section13", "section14", "blok"];

    /// <summary>
    /// Bytes per record for each section, by index; 0 means no known layout.
    /// </summary>
    private static readonly int[] RecordSizes = [48, 0, 48, 56, 44, 0, 0, 0, 64, 388, 24, 0, 0, 0, 0, 132];

    /// <summary>Columns per section, for the header comment. Sections 1, 5, 6, 7 and 11 to 14 have none.</summary>
    private static readonly string[] Columns =
    [
        "model, position x, y, z, rotation x, y, z, w, flags, lod index, block (-1: none), unknown",
        "",
        "x1, y1, z1, front x, front y, x2, y2, z2, door type, garage type, name",
        "position x, y, z, unknown, rotation 1, rotation 2, model, colour 1, colour 2, colour 3, specular colour, flags, alarm, unknown",
        "x1, y1, z1, x2, y2, z2, unknown 1, unknown 2, unknown 3, unknown 4, name",
        "", "", "",
        "model, flags, interior, unknown, position x, y, z, rotation x, y, z, w",
        "x1, y1, z1, x2, y2, z2, unknown, then up to 10 models",
        "x1, y1, z1, x2, y2, z2",
        "", "", "", "",
        "unknown, description, unknown, x1, y1, x2, y2, x3, y3, x4, y4",
    ];

    private readonly struct Line(StringBuilder text)
    {
        private readonly StringBuilder _text = text;
        /// <summary>
        /// Captured at creation so the first value of a record gets no leading separator.
        /// </summary>
        private readonly int _start = text.Length;

        public void Value(string value)
        {
            if (_text.Length > _start) _text.Append(", ");
            _text.Append(value);
        }

        /// <summary>
        /// A missing or null lookup falls back to hash_ plus eight hex digits.
        /// </summary>
        public void Model(uint hash, Func<uint, string?>? modelName) => Value(modelName?.Invoke(hash) ?? $"hash_{hash:X8}");

        /// <summary>
        /// Reads count little-endian floats four bytes apart, starting at offset at.
        /// </summary>
        public void Floats(ReadOnlySpan<byte> r, int at, int count)
        {
            for (var i = 0; i < count; i++)
                Value(BinaryPrimitives.ReadSingleLittleEndian(r[(at + i * 4)..]).ToString(CultureInfo.InvariantCulture));
        }

        public void Unsigned(ReadOnlySpan<byte> r, int at) =>
            Value(BinaryPrimitives.ReadUInt32LittleEndian(r[at..]).ToString(CultureInfo.InvariantCulture));

        public void Signed(ReadOnlySpan<byte> r, int at) =>
            Value(BinaryPrimitives.ReadInt32LittleEndian(r[at..]).ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Commas become semicolons so a name cannot add columns.
        /// </summary>
        public void Text(ReadOnlySpan<byte> r) => Value(Decode(r).Replace(',', ';'));

        /// <summary>Names are fixed-width and NUL-padded. Bytes above ASCII are Latin-1.</summary>
        public static string Decode(ReadOnlySpan<byte> r)
        {
            // Text stops at the first NUL, or fills the whole field when there is none;
            // surrounding whitespace is trimmed.
            var end = r.IndexOf((byte)0);
            return Encoding.Latin1.GetString(end < 0 ? r : r[..end]).Trim();
        }
    }
}
