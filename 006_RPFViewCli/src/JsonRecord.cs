using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RPFView.Cli;

/// <summary>
/// Small ordered JSON record. The CLI contract is a stream of flat objects
/// (<c>{"type":"item","path":"..."}</c>); this keeps the shape obvious at call sites
/// instead of pulling in a serializer annotated for it.
/// </summary>
internal sealed class JsonRecord
{
    private readonly List<(string Name, object? Value)> _fields = [];

    public JsonRecord(string type) => _fields.Add(("type", type));

    public JsonRecord Add(string name, object? value)
    {
        _fields.Add((name, value));
        return this;
    }

    public override string ToString()
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, Options))
        {
            WriteObject(writer, _fields);
        }
        // GetBuffer can be longer than the data written, so only the first Length bytes are
        // decoded.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    private static void WriteObject(Utf8JsonWriter w, IEnumerable<(string Name, object? Value)> fields)
    {
        w.WriteStartObject();
        foreach (var (name, value) in fields)
        {
            // Null fields are left out entirely rather than written as null. So the null case in
            // WriteValue is only reached for null items inside a list.
            if (value is null)
                continue;
            w.WritePropertyName(name);
            WriteValue(w, value);
        }
        w.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter w, object? value)
    {
        switch (value)
        {
            case null:
                w.WriteNullValue();
                break;
            case string s:
                w.WriteStringValue(s);
                break;
            case bool b:
                w.WriteBooleanValue(b);
                break;
            case int i:
                w.WriteNumberValue(i);
                break;
            case uint u:
                w.WriteNumberValue(u);
                break;
            case long l:
                w.WriteNumberValue(l);
                break;
            case float f:
                // Floats keep four decimals and doubles three, e.g. 1.234567f becomes 1.2346 and
                // 1.234567 becomes 1.235.
                w.WriteNumberValue(Math.Round(f, 4));
                break;
            case double d:
                w.WriteNumberValue(Math.Round(d, 3));
                break;
            case JsonRecord record:
                // A record made by Object() has an empty type, so its type field is skipped. A
                // nested record with a real type keeps it.
                WriteObject(w, record._fields.Skip(record._fields[0].Item2 is "" ? 1 : 0));
                break;
            // This must stay after the string case: a string is also IEnumerable and would
            // otherwise be written as an array of characters.
            case System.Collections.IEnumerable items:
                w.WriteStartArray();
                foreach (var item in items)
                    WriteValue(w, item);
                w.WriteEndArray();
                break;
            default:
                w.WriteStringValue(value.ToString());
                break;
        }
    }

    /// <summary>
    /// Anonymous sub-record (no <c>type</c> field) for nested values like
    /// <c>"start": {"x": 0, "y": 0, "z": 0}</c>.
    /// </summary>
    public static JsonRecord Object() => new("");

    /// <summary>
    /// An absent name yields null, the same as a field added with a null value.
    /// </summary>
    public object? Get(string name) => _fields.FirstOrDefault(f => f.Name == name).Value;

    /// <summary>
    /// The default output representation: the same data as the JSON artifact, written as
    /// labelled lines. <c>type</c> is implied by context (it is the first column of the
    /// table, or the heading of a command's output) so it is never repeated.
    /// </summary>
    public string ToText()
    {
        var text = new StringBuilder();
        AppendText(text, this, "");
        return text.ToString();
    }

    private static void AppendText(StringBuilder text, JsonRecord record, string indent)
    {
        foreach (var (name, value) in record._fields)
        {
            // This also drops the empty type of anonymous sub-records.
            if (value is null || name == "type")
                continue;
            switch (value)
            {
                case string:
                case bool:
                case int:
                case uint:
                case long:
                case float:
                case double:
                    text.Append(indent).Append(Label(name)).Append(": ").AppendLine(Scalar(value));
                    break;
                case JsonRecord nested:
                    text.Append(indent).Append(Label(name)).AppendLine(":");
                    AppendText(text, nested, indent + "  ");
                    break;
                case System.Collections.IEnumerable items:
                {
                    // The list is materialised because it is scanned once to choose the layout and
                    // again to print it.
                    var values = items.Cast<object?>().ToList();
                    if (values.All(i => i is not JsonRecord))
                    {
                        // An empty list prints "-" instead of an empty value.
                        text.Append(indent).Append(Label(name)).Append(": ")
                            .AppendLine(values.Count == 0 ? "-" : string.Join(", ", values.Select(Scalar)));
                        break;
                    }
                    text.Append(indent).Append(Label(name)).AppendLine(":");
                    foreach (var nested in values.OfType<JsonRecord>())
                    {
                        // Scalar entries share one line per entry (``- Size: 12, Mode: stored``)
                        // and nested ones follow indented below it.
                        var scalars = nested._fields.Where(f => f.Name != "type" && f.Value is string or bool or int or uint or long or float or double).ToList();
                        text.Append(indent).Append("  - ").AppendLine(string.Join(", ", scalars.Select(f => Label(f.Name) + ": " + Scalar(f.Value))));
                        // The remaining nested fields go into an untyped record so they print
                        // indented below the entry's line.
                        var rest = Object();
                        foreach (var f in nested._fields.Except(scalars))
                            rest.Add(f.Name, f.Value);
                        AppendText(text, rest, indent + "    ");
                    }
                    break;
                }
            }
        }
    }

    private static string Scalar(object? value) => value switch
    {
        bool b => b ? "yes" : "no",
        double d => d.ToString("0.###", CultureInfo.InvariantCulture),
        float f => f.ToString("0.####", CultureInfo.InvariantCulture),
        IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    /// <summary>Turns a camelCase field name into a spaced label with only its first letter upper-case.</summary>
    private static string Label(string name)
    {
        var text = new StringBuilder();
        foreach (var c in name)
        {
            // Example: "entryCount" becomes "Entry count". A leading capital is kept without a
            // space because the text is still empty.
            if (char.IsUpper(c) && text.Length > 0)
                text.Append(' ').Append(char.ToLowerInvariant(c));
            else
                text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : c);
        }
        return text.ToString();
    }

    private static readonly JsonWriterOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
