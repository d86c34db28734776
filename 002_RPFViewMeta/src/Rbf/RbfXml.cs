/*
 * Parses RBF0 binary XML into an in-memory tree and renders that tree as indented text XML through
 * MetaXmlWriter. Parse walks the records with one byte cursor, interns record names in a list
 * indexed by the marker byte, and keeps the open element's ancestors on a stack. Children are
 * stored as Node, Value or raw byte arrays, and AddChild turns an element's leading values into
 * attributes. Write then recurses over the tree, decoding elements whose children are all byte
 * arrays as numbers or text according to their "content" attribute.
 */
using System.Buffers.Binary;
using RPFView.Meta.Internal;
using RPFView.Meta.Rsc;

namespace RPFView.Meta.Rbf;

/// <summary>
/// RBF0 binary XML. Records start with a name index byte and a type byte; record names are
/// length-prefixed and interned on first use. Elements carry three u16 words, the last of which
/// is the number of following values that become the element's attributes.
/// </summary>
internal static class RbfXml
{
    /// <summary>"RBF0" in memory.</summary>
    public const uint Magic = 0x30_46_42_52;

    // A crafted deeper tree would otherwise overflow the stack while writing. The record-count
    // cap likewise rejects pathological inputs instead of growing the in-memory tree without bound.
    private const int MaxDepth = 512;
    /// <summary>
    /// Every record counts toward this cap, including close and content records.
    /// </summary>
    private const int MaxNodes = 20_000_000;

    public static bool IsRbf(ReadOnlySpan<byte> data)
    {
        return data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) == Magic;
    }

    public static string Convert(byte[] data)
    {
        var root = Parse(data);
        // The first argument is max(4096, 4 × input length), so a 500-byte file gives 4096 and a
        // 10,000-byte file gives 40,000.
        var w = new MetaXmlWriter(Math.Max(4096, data.Length * 4), MetaXmlWriter.DefaultMaxChars);
        Write(w, root);
        return w.ToString();
    }

    /// <summary>
    /// Children mix Node, Value and byte[] entries in arrival order, and Write dispatches on each
    /// entry's runtime type.
    /// </summary>
    private sealed class Node(string name)
    {
        public string Name { get; } = name;
        public List<(string, string)> Attributes { get; } = new();
        public List<object> Children { get; } = new();
        public int PendingAttributes;
    }

    /// <summary>
    /// Parts holds the formatted strings: one for scalar types, none for no type, and three for
    /// 0x50 vectors.
    /// </summary>
    private sealed record Value(string Name, byte Type, string[] Parts);

    private static Node Parse(byte[] data)
    {
        if (!IsRbf(data))
            throw new InvalidDataException("Not an RBF0 file.");

        // A name's position in this list is the marker byte that refers to it later.
        var names = new List<(string Name, byte Type)>();
        // Holds the ancestors of current; the root is never pushed, so an empty stack at a close
        // means the root is being closed.
        var stack = new Stack<Node>();
        Node? current = null;
        Node? root = null;

        // Skips the four magic bytes that IsRbf checked.
        var pos = 4;
        var records = 0;
        while (true)
        {
            // Running out of data returns the root even if elements are still open; it throws only
            // when no element was ever seen.
            if (pos >= data.Length)
            {
                if (root != null && current == null)
                    return root;
                if (root != null)
                    return root; // document ended without every element being closed

                throw new InvalidDataException("RBF data ended before the root element.");
            }
            if (++records > MaxNodes)
                throw new InvalidDataException("RBF data contains too many records.");

            // 0xFF starts a close record and 0xFD a content record; any other value is a name
            // index.
            var marker = data[pos++];

            // Close element record sequence.
            if (marker == 0xFF)
            {
                Expect(data, ref pos, 0xFF);
                if (current == null)
                    throw new InvalidDataException("RBF close record without an open element.");

                // Popping yields the parent, and once the root closes, parsing stops and any
                // remaining bytes are not read.
                current = stack.Count > 0 ? stack.Pop() : null;
                if (current == null)
                    return root!;
                continue;
            }

            // Content record (raw bytes).
            if (marker == 0xFD)
            {
                Expect(data, ref pos, 0xFF);
                var length = ReadI32(data, ref pos);
                // Compares against the remaining byte count, so at pos 100 in 120 bytes a length
                // of 20 passes and 21 fails.
                if (length < 0 || length > data.Length - pos)
                    throw new InvalidDataException($"RBF content length {length} at 0x{pos - 4:X} is invalid.");

                if (current == null)
                    throw new InvalidDataException("RBF content outside of an element.");

                // The bytes are copied out so that Write can later concatenate every content
                // record of the element.
                current.Children.Add(data.AsSpan(pos, length).ToArray());
                pos += length;
                continue;
            }

            // Value / element name descriptor.
            var type = ReadByte(data, ref pos);
            string name;
            // With three names defined, marker 3 defines a new name, markers 0 to 2 reuse one, and
            // marker 4 throws, so names must be defined in order.
            if (marker == names.Count)
            {
                var len = ReadI16(data, ref pos);
                if (len < 0 || len > data.Length - pos)
                    throw new InvalidDataException("RBF name length is invalid.");

                name = XmlChars.Clean(System.Text.Encoding.ASCII.GetString(data, pos, len));
                pos += len;
                names.Add((name, type));
            }
            else if (marker < names.Count)
            {
                name = names[marker].Name;
            }
            else
            {
                throw new InvalidDataException($"RBF descriptor index {marker} at 0x{pos - 2:X} is undefined.");
            }

            // Type 0x00 opens an element with three i16 words, of which only the third is used; a
            // negative count is clamped to 0.
            if (type == 0x00)
            {
                _ = ReadI16(data, ref pos);    // unused here
                _ = ReadI16(data, ref pos);    // unused here
                var shortAttr = ReadI16(data, ref pos);      // values that become attributes

                var node = new Node(name) { PendingAttributes = Math.Max(0, (int)shortAttr) };
                if (current == null)
                {
                    if (root != null)
                        throw new InvalidDataException("RBF data has more than one root element.");
                    root = node;
                }
                else
                {
                    if (stack.Count >= MaxDepth)
                        throw new InvalidDataException("RBF elements are nested too deeply.");
                    // The node is attached before the parent is pushed; because it is not a Value,
                    // it also ends the parent's run of attributes.
                    AddChild(current, node);
                    stack.Push(current);
                }
                current = node;
                continue;
            }

            if (current == null)
                throw new InvalidDataException("RBF value outside of an element.");

            // 0x20 (true) and 0x30 (false) carry no payload.
            Value value = type switch
            {
                0x10 => new Value(name, type, [Fmt.Int(ReadI32(data, ref pos))]),
                0x20 => new Value(name, type, ["true"]),
                0x30 => new Value(name, type, ["false"]),
                0x40 => new Value(name, type, [Fmt.Float(ReadF32(data, ref pos))]),
                0x50 => new Value(name, type, [Fmt.Float(ReadF32(data, ref pos)), Fmt.Float(ReadF32(data, ref pos)), Fmt.Float(ReadF32(data, ref pos))]),
                0x60 => new Value(name, type, [ReadString(data, ref pos)]),
                _ => throw new InvalidDataException($"RBF value type 0x{type:X2} at 0x{pos - 1:X} is not supported.")
            };
            AddChild(current, value);
        }
    }

    // The first `PendingAttributes` children received after an element become its XML attributes.
    private static void AddChild(Node parent, object child)
    {
        // With PendingAttributes 2, values a, b and c give attributes a and b and child c; a 0x50
        // value is joined as "1, 2, 3".
        if (parent.PendingAttributes > 0 && child is Value value)
        {
            parent.PendingAttributes--;
            parent.Attributes.Add((value.Name, value.Parts.Length == 1 ? value.Parts[0] : string.Join(", ", value.Parts)));
            return;
        }

        // Any element or raw bytes ends the attribute run, so values that come after it become
        // children.
        parent.PendingAttributes = 0;
        parent.Children.Add(child);
    }

    private static void Write(MetaXmlWriter w, Node node)
    {
        // If "content" appears more than once, the last occurrence decides how the bytes are
        // decoded.
        string? content = null;
        foreach (var (key, value) in node.Attributes)
        {
            if (key == "content")
                content = value;
        }

        var allBytes = node.Children.Count > 0 && node.Children.TrueForAll(c => c is byte[]);
        if (node.Children.Count == 0)
        {
            w.Element(node.Name, node.Attributes);
            return;
        }

        if (allBytes)
        {
            // Content records are concatenated in order before decoding.
            var bytes = node.Children.Cast<byte[]>().SelectMany(b => b).ToArray();
            // Integer division drops trailing bytes, so a 7-byte short_array yields three values;
            // char_array and short_array read their values as unsigned.
            List<string>? numeric = content switch
            {
                "char_array" => bytes.Select(b => Fmt.Int(b)).ToList(),
                "short_array" => Enumerable.Range(0, bytes.Length / 2).Select(i => Fmt.Int(BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(i * 2)))).ToList(),
                "int_array" => Enumerable.Range(0, bytes.Length / 4).Select(i => Fmt.Int(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(i * 4)))).ToList(),
                "float_array" => Enumerable.Range(0, bytes.Length / 4).Select(i => Fmt.Float(BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 4)))).ToList(),
                _ => null
            };
            if (numeric != null)
            {
                w.Element(node.Name, node.Attributes, open: true);
                w.Lines(numeric);
                w.Close();
            }
            else
            {
                // Any other or missing "content" value renders the bytes as the element's text.
                w.Element(node.Name, node.Attributes, RscMetaXml.DecodeString(bytes));
            }
            return;
        }

        // CloseTo(start) closes everything opened for this element, returning the writer to the
        // depth recorded here.
        var start = w.Depth;
        w.Element(node.Name, node.Attributes, open: true);
        foreach (var child in node.Children)
        {
            if (child is Node childNode)
            {
                Write(w, childNode);
                continue;
            }

            if (child is Value value)
            {
                // Strings become text elements and vectors become x/y/z attributes; every other
                // value goes through Value with its first part, or null if it has none.
                if (value.Type == 0x60 && value.Parts.Length > 0)
                {
                    w.Text(value.Name, value.Parts[0]);
                    continue;
                }
                if (value.Type == 0x50)
                {
                    w.Element(value.Name, [("x", value.Parts[0]), ("y", value.Parts[1]), ("z", value.Parts[2])]);
                    continue;
                }
                w.Value(value.Name, value.Parts.Length == 0 ? null : value.Parts[0]);
                continue;
            }

            // Raw bytes mixed with other children cannot be the element's text, so they are
            // written as comments.
            if (child is byte[] raw)
                w.Comment($"text: {RscMetaXml.DecodeString(raw)}");
        }
        w.CloseTo(start);
    }

    private static void Expect(byte[] d, ref int pos, byte value)
    {
        // The byte is consumed even when it does not match, but the method then throws.
        var actual = ReadByte(d, ref pos);
        if (actual != value)
            throw new InvalidDataException($"RBF: expected 0x{value:X2} at 0x{pos - 1:X} but found 0x{actual:X2}.");
    }

    private static byte ReadByte(byte[] d, ref int pos)
    {
        if (pos >= d.Length)
            throw new InvalidDataException("RBF data is truncated.");
        return d[pos++];
    }

    private static ReadOnlySpan<byte> Take(byte[] d, ref int pos, int n)
    {
        // Written as pos > length - n so the check does not compute pos + n.
        if (pos > d.Length - n)
            throw new InvalidDataException("RBF data is truncated.");
        var s = d.AsSpan(pos, n);
        pos += n;
        return s;
    }

    private static short ReadI16(byte[] d, ref int pos) => BinaryPrimitives.ReadInt16LittleEndian(Take(d, ref pos, 2));
    private static int ReadI32(byte[] d, ref int pos) => BinaryPrimitives.ReadInt32LittleEndian(Take(d, ref pos, 4));
    private static float ReadF32(byte[] d, ref int pos) => BinaryPrimitives.ReadSingleLittleEndian(Take(d, ref pos, 4));

    private static string ReadString(byte[] d, ref int pos)
    {
        // The length is an i16 and a negative value is rejected; Take rejects lengths longer than
        // the remaining data.
        var len = ReadI16(d, ref pos);
        if (len < 0)
            throw new InvalidDataException("RBF string length is invalid.");
        return RscMetaXml.DecodeString(Take(d, ref pos, len));
    }
}
