using System.Buffers.Binary;
using System.Text;
using RPFView.Core.Resources;
using RPFView.Meta.Internal;
using RPFView.Meta.Pso;
using RPFView.Meta.Rbf;
using RPFView.Meta.Rsc;

namespace RPFView.Meta;

/// <summary>
/// Converts game metadata from its on-disk encodings to XML.
///
/// The binary forms are:
/// <list type="bullet">
/// <item><term><c>RSC7</c> version 2</term><description>a packed <see cref="RscMeta"/> resource</description></item>
/// <item><term><c>RSC8</c> version 3</term><description>a packed <see cref="RscMeta"/> resource</description></item>
/// <item><term>PSO</term><description>a <see cref="PsoFile"/></description></item>
/// <item><term>RBF</term><description>a document read by <see cref="RbfXml"/></description></item>
/// </list>
/// </summary>
public static class MetaConverter
{
    private static readonly HashSet<string> MetaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".meta", ".xml", ".ymt", ".ytyp", ".ymap", ".ymf", ".pso", ".dat", ".txt", ".cut", ".rbf",
    };

    /// <summary>Extensions that hold PSO, RBF or RSC metadata on disk instead of being plain XML.</summary>
    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ymt", ".ytyp", ".ymap", ".ymf", ".pso", ".cut", ".rbf",
    };

    /// <summary>Whether <paramref name="fileName"/> has a metadata extension.</summary>
    public static bool IsMetaFile(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }
        return MetaExtensions.Contains(Path.GetExtension(fileName));
    }

    /// <summary>Identifies a metadata file by its content rather than its name.</summary>
    public static MetaFormat Detect(string fileName, ReadOnlySpan<byte> data)
    {
        // RSC8 is checked first; only resource id 3 is metadata.
        if (ResourceFile.IsRsc8(data))
        {
            return data[4] == 3 ? MetaFormat.ResourceMeta : MetaFormat.Unknown;
        }
        // Sixteen bytes are needed because a zero version falls back to the flag words at offsets
        // 8 and 12.
        if (data.Length >= 16 && ResourceFile.IsRsc7(data))
        {
            var version = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
            if (version == 0)
            {
                version = ResourceFlags.GetVersion(
                    BinaryPrimitives.ReadUInt32LittleEndian(data[8..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(data[12..]));
            }
            // Only version 2 is treated as metadata; other RSC7 resources are rejected.
            return version == 2 ? MetaFormat.ResourceMeta : MetaFormat.Unknown;
        }
        if (PsoFile.IsPso(data))
        {
            return MetaFormat.Pso;
        }
        if (RbfXml.IsRbf(data))
        {
            return MetaFormat.Rbf;
        }
        // Text detection runs last so binary formats whose bytes happen to look like text are
        // still matched first.
        return TextDetector.LooksLikeText(data) ? MetaFormat.Text : MetaFormat.Unknown;
    }

    /// <summary>Converts a metadata file to XML. Text is re-encoded to UTF-8.</summary>
    public static string ToXml(string fileName, byte[] data) => ToXml(fileName, data, statistics: null);

    /// <summary>
    /// Converts a metadata file to XML, recording how many hashes were resolved into
    /// <paramref name="statistics"/>.
    /// </summary>
    public static string ToXml(string fileName, byte[] data, MetaHashStatistics? statistics)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Detection works on content only, so a null name is passed on as empty.
        var format = Detect(fileName ?? string.Empty, data);
        if (format == MetaFormat.Unknown)
        {
            var kind = ResourceFile.IsRsc7(data)
                ? "an RSC7 resource that is not rage::Meta (version 2)"
                : ResourceFile.IsRsc8(data)
                    ? "a Red Dead Redemption 2 resource that is not rage::Meta (id 3)"
                    : "not a recognised metadata format";
            throw new NotSupportedException($"'{fileName}' is {kind}.");
        }

        if (format == MetaFormat.Text)
        {
            return TextDetector.Decode(data);
        }

        // Built-in names must be loaded before the resolver is made so hashes can be turned into
        // names.
        MetaNames.EnsureBuiltInNamesLoaded();
        var hashes = new HashResolver(statistics);

        try
        {
            switch (format)
            {
                case MetaFormat.ResourceMeta:
                    return RscMetaXml.Convert(RscMeta.Parse(data), hashes);
                case MetaFormat.Pso:
                    var pso = PsoFile.Parse(data);
                    if (pso.Strings.Count > 0)
                    {
                        // Strings embedded in a PSO file are added to the shared name store so its
                        // own hashes resolve.
                        NameStore.AddRange(pso.Strings);
                    }
                    return PsoXml.Convert(pso, hashes);
                default:
                    return RbfXml.Convert(data);
            }
        }
        catch (Exception e) when (e is not (InvalidDataException or NotSupportedException or OutOfMemoryException))
        {
            throw new InvalidDataException($"'{fileName}' could not be converted ({format}): {e.Message}", e);
        }
    }

    /// <summary>
    /// Like <see cref="ToXml(string, byte[])"/>, but turns any failure into a message.
    /// </summary>
    public static bool TryToXml(string fileName, byte[] data, out string? xml, out string? error)
    {
        try
        {
            xml = ToXml(fileName, data);
            error = null;
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            xml = null;
            error = e.Message;
            return false;
        }
    }

    /// <summary>
    /// The name a metadata file is exported under as XML: binary metadata gains <c>.xml</c>
    /// (e.g. <c>carcols.ymt.xml</c>). Other files keep their own name.
    /// </summary>
    public static string GetXmlFileName(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        return BinaryExtensions.Contains(Path.GetExtension(fileName)) ? fileName + ".xml" : fileName;
    }

    /// <summary>
    /// Like <see cref="GetXmlFileName(string)"/>, but for a file whose <see cref="MetaFormat"/> is
    /// known: text formats keep their own name (an <c>.xml</c> text file must not gain a second
    /// extension), binary ones become <c>&lt;name&gt;.xml</c>.
    /// </summary>
    public static string GetXmlFileName(string fileName, MetaFormat format)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        // A known format overrides the extension, so an .xml text file keeps its name and a binary
        // file gains .xml.
        return format switch
        {
            MetaFormat.Text => fileName,
            MetaFormat.ResourceMeta or MetaFormat.Pso or MetaFormat.Rbf => fileName + ".xml",
            _ => GetXmlFileName(fileName),
        };
    }
}
