/*
 * Reads two kinds of map data. ReadArchetypes parses an RSC meta resource, finds the structure
 * layouts with hash-typed name and textureDictionary fields, and then walks the data blocks of
 * those structure types in fixed-size records to read the hashes. ReadTextureDictionaryParents
 * works on the XML that MetaConverter produces and collects the child/parent pairs listed under
 * txdRelationships. The two methods share only the field-name hashes computed once when the type
 * initialises.
 */
using System.Buffers.Binary;
using RPFView.Meta.Rsc;

namespace RPFView.Meta;

/// <summary>
/// The dictionary hashes a .ytyp archetype stores (<c>name</c>, <c>textureDictionary</c>, <c>drawableDictionary</c>).
/// </summary>
public readonly record struct ArchetypeDictionaries(uint Name, uint TextureDictionary, uint DrawableDictionary);

/// <summary>
/// A txdRelationships entry: the texture dictionary <see cref="Child"/> inherits textures from
/// <see cref="Parent"/>.
/// </summary>
public readonly record struct TextureDictionaryParent(string Child, string Parent);

/// <summary>
/// Reads archetype dictionary names and texture dictionary relationships out of map metadata.
/// </summary>
public static class MapTypes
{
    /// <summary>
    /// These hashes are compared against each structure entry's NameHash, so they must use the same
    /// schema hashing as the parsed metadata.
    /// </summary>
    private static readonly uint NameField = MetaNames.SchemaHash("name");
    private static readonly uint TextureDictionaryField = MetaNames.SchemaHash("textureDictionary");
    private static readonly uint DrawableDictionaryField = MetaNames.SchemaHash("drawableDictionary");

    /// <summary>
    /// Reads the archetype dictionary names a .ytyp stores: every structure with <c>name</c> and
    /// <c>textureDictionary</c> hash fields (<c>drawableDictionary</c> is optional).
    /// </summary>
    public static IReadOnlyList<ArchetypeDictionaries> ReadArchetypes(byte[] fileBytes)
    {
        ArgumentNullException.ThrowIfNull(fileBytes);

        var meta = RscMeta.Parse(fileBytes);
        // Maps a structure name hash to its record size and the byte offsets of its three hash
        // fields. A value of -1 marks a field the layout lacks.
        var layouts = new Dictionary<uint, (int Size, int Name, int TextureDict, int DrawableDict)>();
        foreach (var layout in meta.StructureInfos)
        {
            var name = -1;
            var dictionary = -1;
            var drawable = -1;
            foreach (var entry in layout.Entries)
            {
                // Only hash-typed entries count. A field with a matching name but another type is
                // ignored.
                if (entry.DataType != RscDataType.Hash)
                {
                    continue;
                }
                if (entry.NameHash == NameField)
                {
                    name = entry.DataOffset;
                }
                else if (entry.NameHash == TextureDictionaryField)
                {
                    dictionary = entry.DataOffset;
                }
                else if (entry.NameHash == DrawableDictionaryField)
                {
                    drawable = entry.DataOffset;
                }
            }
            // A positive size is required because the record loop below steps by it. TryAdd keeps
            // the first layout when two share a name hash.
            if (name >= 0 && dictionary >= 0 && layout.StructureSize > 0)
            {
                layouts.TryAdd(layout.NameHash, (layout.StructureSize, name, dictionary, drawable));
            }
        }

        var archetypes = new List<ArchetypeDictionaries>();
        if (layouts.Count == 0)
        {
            return archetypes;
        }

        foreach (var block in meta.DataBlocks)
        {
            if (!layouts.TryGetValue(block.StructureNameHash, out var layout))
            {
                continue;
            }
            var data = block.Data;
            // Steps through whole records only. With a size of 96 and a 200-byte block, records
            // are read at 0 and 96, and the trailing 8 bytes are skipped.
            for (var offset = 0; offset + layout.Size <= data.Length; offset += layout.Size)
            {
                var name = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + layout.Name));
                // Records whose name hash is zero produce no entry.
                if (name != 0)
                {
                    // Layouts without drawableDictionary report 0 for it.
                    var drawable = layout.DrawableDict < 0
                        ? 0
                        : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + layout.DrawableDict));
                    archetypes.Add(new ArchetypeDictionaries(
                        name,
                        BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + layout.TextureDict)),
                        drawable));
                }
            }
        }
        return archetypes;
    }

    /// <summary>
    /// Reads the <c>&lt;txdRelationships&gt;</c> parent/child pairs out of a metadata file (each child
    /// texture dictionary inherits textures from its parent).
    /// </summary>
    public static IReadOnlyList<TextureDictionaryParent> ReadTextureDictionaryParents(
        string fileName, byte[] fileBytes)
    {
        var xmlString = MetaConverter.ToXml(fileName, fileBytes);
        var pairs = new List<TextureDictionaryParent>();
        // A null resolver keeps the parser from fetching external DTDs or entities named in the
        // document.
        var document = new System.Xml.XmlDocument { XmlResolver = null };
        try
        {
            document.LoadXml(xmlString);
        }
        catch (System.Xml.XmlException e)
        {
            throw new InvalidDataException($"'{fileName}' is not well-formed XML: {e.Message}", e);
        }
        // Every direct child of any txdRelationships element, at any depth, is treated as one
        // pair.
        var items = document.SelectNodes("//txdRelationships/*");
        if (items is null)
        {
            return pairs;
        }
        foreach (System.Xml.XmlNode item in items)
        {
            var parent = item["parent"]?.InnerText.Trim();
            var child = item["child"]?.InnerText.Trim();
            // Pairs with a missing or blank parent or child are skipped. Note that the record
            // takes the child first.
            if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(child))
            {
                pairs.Add(new TextureDictionaryParent(child, parent));
            }
        }
        return pairs;
    }
}
