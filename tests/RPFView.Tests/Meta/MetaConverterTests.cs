/*
 * Builds small metadata and text-table files byte by byte and checks what the converters make of
 * them: RBF, PSO and RSC7 resource metadata through MetaConverter.ToXml and Detect, GXT2 and GTA
 * IV GXT tables through their ToText and Read, and shop item XML through ClothingShopItems. The
 * static constructor registers the names the tests hash, so the expected XML can show names
 * instead of hashes. PSO data is written big-endian through Be and Chunk, while the resource
 * metadata, GXT2 and GXT builders write little-endian values.
 */
using System.Buffers.Binary;
using System.Text;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Meta;
using RPFView.Meta.Gta4;

namespace RPFView.Tests.Meta;

public class MetaConverterTests
{
    /// <summary>
    /// Each string here turns up in an expected result, either as an element name or as an enum,
    /// bitset or hashed value.
    /// </summary>
    static MetaConverterTests() =>
        MetaNames.AddNames(["CTestRoot", "fScale", "eMode", "flags", "label", "eTestMode", "MODE_A", "MODE_B", "MODE_C", "prop_tree_01"]);

    /// <summary>
    /// Every name the builders write goes through this one hash, so a written hash resolves to the
    /// text registered above.
    /// </summary>
    private static uint H(string name) => Jenkins.Hash(name);

    [Fact]
    public void Rbf_ConvertsElementsAttributesAndValues()
    {
        // The stream holds the RBF0 magic, then records that each start with a name index, a type
        // byte, a 16-bit length and the ASCII name.
        var rbf = new MemoryStream();
        var w = new BinaryWriter(rbf);
        w.Write("RBF0"u8);
        void Name(byte index, byte type, string name) { w.Write(index); w.Write(type); w.Write((short)name.Length); w.Write(Encoding.ASCII.GetBytes(name)); }
        // Element records (type 0x00) carry three shorts after the name; root, which gets the id
        // attribute, has 1 in the last one, and empty has 0.
        Name(0, 0x00, "root"); w.Write((short)0); w.Write((short)0); w.Write((short)1);
        // Type 0x10 followed by a 32-bit int is expected back as the attribute id="7" on root.
        Name(1, 0x10, "id"); w.Write(7);
        Name(2, 0x00, "empty"); w.Write((short)0); w.Write((short)0); w.Write((short)0);
        // This 0xFF 0xFF pair closes empty right after it opens, which is why it renders as <empty
        // />; the final pair closes root.
        w.Write((byte)0xFF); w.Write((byte)0xFF);
        // Type 0x50 takes three floats and comes out as x, y and z attributes; type 0x40 takes one
        // float and comes out as value.
        Name(3, 0x50, "pos"); w.Write(1f); w.Write(2f); w.Write(3f);
        Name(4, 0x40, "scale"); w.Write(1.5f);
        // 0xFD 0xFF starts a text run of the given 32-bit length; its "---" is expected as "- -
        // -", since an XML comment may not hold two hyphens in a row.
        w.Write((byte)0xFD); w.Write((byte)0xFF); w.Write(5); w.Write("a---b"u8);
        w.Write((byte)0xFF); w.Write((byte)0xFF);

        var xml = MetaConverter.ToXml("test.rbf", rbf.ToArray());

        Assert.Equal(MetaFormat.Rbf, MetaConverter.Detect("test.rbf", rbf.ToArray()));
        Assert.Contains("<root id=\"7\">", xml);
        Assert.Contains("<empty />", xml);
        Assert.Contains("<pos x=\"1\" y=\"2\" z=\"3\" />", xml);
        Assert.Contains("<scale value=\"1.5\" />", xml);
        Assert.Contains("<!-- text: a- - -b -->", xml);
    }

    [Fact]
    public void Pso_ConvertsMembersAtTheirOffsetsWithEnumsAndBitsets()
    {
        // The 16-byte instance holds float 1.5 at 0, enum value 1 at 4 and bitset 0b100101 at 8;
        // bits 0, 2 and 5 are set, so MODE_A and MODE_C are named and bit 5, with no enum value,
        // prints as the plain number 5.
        var data = new byte[16];
        BinaryPrimitives.WriteSingleBigEndian(data, 1.5f);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), 0b100101);

        // PSIN's body is eight zero bytes, then the instance, so the instance starts 16 bytes into
        // the chunk when its id and length are counted.
        var psin = Chunk("PSIN", [.. new byte[8], .. data]);
        // PMAP names the root structure by its CTestRoot hash; its values must agree with where
        // the instance sits in PSIN and how long it is.
        var pmap = Chunk("PMAP", [.. Be(1), .. Be(1 << 16), .. Be(H("CTestRoot")), .. Be(16), .. Be(0), .. Be(16)]);
        // Schema: a 3-member struct description at 28, the enum description after it.
        byte[] structDesc =
        [
            .. Be(3), .. Be(16), .. Be(0),
            .. Member(H("fScale"), 7, 0, 0, 0),
            .. Member(H("eMode"), 14, 0, 4, H("eTestMode")),
            .. Member(H("flags"), 15, 0, 8, (32u << 16) | 1),
        ];
        // The low bits of the first word hold 3, the number of hash and value pairs that follow:
        // MODE_A 0, MODE_B 1, MODE_C 2.
        byte[] enumDesc = [.. Be((1u << 24) | 3), .. Be(H("MODE_A")), .. Be(0), .. Be(H("MODE_B")), .. Be(1), .. Be(H("MODE_C")), .. Be(2)];
        // Description offsets count from the start of the PSCH chunk: 8 bytes of id and length, 4
        // for the count and 16 for the two hash and offset pairs give 28, and the enum follows at
        // 28 plus the struct's length.
        var psch = Chunk("PSCH", [.. Be(2), .. Be(H("CTestRoot")), .. Be(28), .. Be(H("eTestMode")), .. Be(28 + structDesc.Length), .. structDesc, .. enumDesc]);

        // The .ymt name alone is rejected in ToXml_RejectsUnknownData, so the chunk bytes are what
        // select PSO here.
        var xml = MetaConverter.ToXml("test.ymt", [.. psin, .. pmap, .. psch]);

        Assert.Contains("<CTestRoot>", xml);
        Assert.Contains("<fScale value=\"1.5\" />", xml);
        Assert.Contains("<eMode>MODE_B</eMode>", xml);
        Assert.Contains("<flags>MODE_A MODE_C 5</flags>", xml);

        // A 12-byte member record: the name hash, type, subtype, a big-endian 16-bit offset into
        // the instance, then a key that names the enum for eMode and is a packed word for flags.
        static byte[] Member(uint name, byte type, byte subType, ushort offset, uint key) =>
            [.. Be(name), type, subType, (byte)(offset >> 8), (byte)offset, .. Be(key)];
    }

    [Fact]
    public void ResourceMeta_ConvertsStructureEntriesFromAnRsc7()
    {
        // Pointers in sys are Base plus an offset into the array, so each structure below is
        // placed by its offset from the start of sys.
        const ulong Base = 0x5000_0000;
        var sys = new byte[0x120];
        var s = sys.AsSpan();
        // The pointers at 32, 40 and 48 reach the structure info at 0x70, the enum info at 0xD0
        // and the data block at 0x100; 72, 74 and 76 hold 1 each.
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], 1);
        BinaryPrimitives.WriteUInt64LittleEndian(s[32..], Base + 0x70);
        BinaryPrimitives.WriteUInt64LittleEndian(s[40..], Base + 0xD0);
        BinaryPrimitives.WriteUInt64LittleEndian(s[48..], Base + 0x100);
        BinaryPrimitives.WriteUInt16LittleEndian(s[72..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(s[74..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(s[76..], 1);
        // Structure info: 4 entries of 16 bytes at 0x90.
        BinaryPrimitives.WriteUInt32LittleEndian(s[0x70..], H("CTestRoot"));
        // The entries pointer, the 16-byte structure size and the entry count 4 must agree with
        // the loop below.
        BinaryPrimitives.WriteUInt64LittleEndian(s[0x80..], Base + 0x90);
        BinaryPrimitives.WriteInt32LittleEndian(s[0x88..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(s[0x8E..], 4);
        (string Name, int Offset, byte Type, uint Key)[] entries =
            [("fScale", 0, 0x21, 0), ("eMode", 4, 0x62, H("eTestMode")), ("flags", 8, 0x65, H("eTestMode")), ("label", 12, 0x4A, 0)];
        // Each 16-byte entry holds the name hash at 0, the member offset at 4, the type byte at 8
        // and the enum key at 12; types 0x21, 0x62, 0x65 and 0x4A are the ones expected as a
        // float, an enum, a bitset and a hashed name.
        for (var i = 0; i < entries.Length; i++)
        {
            var e = s[(0x90 + i * 16)..];
            BinaryPrimitives.WriteUInt32LittleEndian(e, H(entries[i].Name));
            BinaryPrimitives.WriteInt32LittleEndian(e[4..], entries[i].Offset);
            e[8] = entries[i].Type;
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], entries[i].Key);
        }
        // Enum info with three values at 0xE8.
        BinaryPrimitives.WriteUInt32LittleEndian(s[0xD0..], H("eTestMode"));
        BinaryPrimitives.WriteUInt64LittleEndian(s[0xD8..], Base + 0xE8);
        BinaryPrimitives.WriteInt32LittleEndian(s[0xE0..], 3);
        // Each value takes 8 bytes, a name hash and its integer, running from 0xE8 up to 0x100,
        // where the data block header begins.
        string[] values = ["MODE_A", "MODE_B", "MODE_C"];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(s[(0xE8 + i * 8)..], H(values[i]));
            BinaryPrimitives.WriteInt32LittleEndian(s[(0xEC + i * 8)..], i);
        }
        // One data block of 16 bytes at 0x110.
        BinaryPrimitives.WriteUInt32LittleEndian(s[0x100..], H("CTestRoot"));
        // The block header gives the 16-byte size and a pointer to the data at 0x110; the data
        // then fills sys up to its end at 0x120.
        BinaryPrimitives.WriteInt32LittleEndian(s[0x104..], 16);
        BinaryPrimitives.WriteUInt64LittleEndian(s[0x108..], Base + 0x110);
        BinaryPrimitives.WriteSingleLittleEndian(s[0x110..], -2.25f);
        // Enum value 2 resolves to MODE_C, bitset 0b011 to MODE_A MODE_B, and the prop_tree_01
        // hash to its registered name.
        BinaryPrimitives.WriteInt32LittleEndian(s[0x114..], 2);
        BinaryPrimitives.WriteUInt32LittleEndian(s[0x118..], 0b011);
        BinaryPrimitives.WriteUInt32LittleEndian(s[0x11C..], H("prop_tree_01"));
        // Resource version 2 with an empty graphics segment, so everything is read from the system
        // segment.
        var rsc = ResourceFile.BuildRsc7(2, sys, []);

        var xml = MetaConverter.ToXml("test.ymap", rsc);

        Assert.Equal(MetaFormat.ResourceMeta, MetaConverter.Detect("test.ymap", rsc));
        Assert.Contains("<CTestRoot>", xml);
        Assert.Contains("<fScale value=\"-2.25\" />", xml);
        Assert.Contains("<eMode>MODE_C</eMode>", xml);
        Assert.Contains("<flags>MODE_A MODE_B</flags>", xml);
        Assert.Contains("<label>prop_tree_01</label>", xml);
    }

    [Fact]
    public void Gxt2_ToTextListsEachLabel()
    {
        // The text sits at offset 16, after 4 bytes of magic, 4 of count and 8 for one hash and
        // offset pair; its newline is expected back escaped as \n so each label stays on one line.
        var text = "Hello\nworld\0"u8.ToArray();
        byte[] gxt2 = [.. "2TXG"u8, .. Le(1), .. Le(0xCAFE), .. Le(16), .. text];

        var result = Gxt2TextTable.ToText(gxt2, "global.gxt2");

        Assert.Contains("hash_0000CAFE = Hello\\nworld", result);
    }

    [Fact]
    public void Gta4Gxt_ReadsEveryTableAndRendersIni()
    {
        var gxt = Gta4Gxt(("MAIN", [(0x11u, "Main text")]), ("MISSION", [(0x22u, "First"), (0x33u, "Second")]));

        var sections = Gta4TextTable.Read(gxt);
        var text = Gta4TextTable.ToText(gxt, "american.gxt");

        // Tables come back in file order, and each entry prints as hash_ plus eight hex digits, "
        // = " and its text.
        Assert.Equal(["MAIN", "MISSION"], sections.Select(s => s.Name));
        Assert.Equal(new Gta4TextEntry(0x33, "Second"), sections[1].Entries[1]);
        // ReplaceLineEndings makes the check the same whatever line ending ToText uses on the
        // platform.
        Assert.Contains("[MISSION]\nhash_00000022 = First\nhash_00000033 = Second", text.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Gta4Gxt_KeyPointingPastTheTextThrows()
    {
        var gxt = Gta4Gxt(("MAIN", [(0x11u, "x")]));
        // The first TKEY offset sits at 4 + 8 + 12 + 8.
        BinaryPrimitives.WriteInt32LittleEndian(gxt.AsSpan(32), 1000);

        // The only key's TDAT holds "x" and its terminator in UTF-16, 4 bytes, so offset 1000 lies
        // far outside it.
        var ex = Assert.Throws<InvalidDataException>(() => Gta4TextTable.Read(gxt));
        Assert.Contains("outside its data", ex.Message);
    }

    [Fact]
    public void ToXml_RejectsUnknownData()
    {
        // Four bytes that match no format's signature; the .ymt name does not select a converter
        // by itself.
        var ex = Assert.Throws<NotSupportedException>(() => MetaConverter.ToXml("x.ymt", [0x00, 0x01, 0x02, 0xFF]));
        Assert.Contains("not a recognised metadata format", ex.Message);
    }

    [Fact]
    public void ClothingShopItems_ReadsAnimalLists()
    {
        var xml = "<MetaPedShopItemList><shopItemAnimalMp><Item><name>saddle_01</name><shopCategory>horse_saddles</shopCategory>" +
                  "<assets><Item><drawable>saddle_01_drawable</drawable></Item></assets></Item></shopItemAnimalMp></MetaPedShopItemList>";

        // Assert.Single fails unless exactly one item is read from the nested Item list.
        var item = Assert.Single(ClothingShopItems.Read("shop_items.ymt", Encoding.UTF8.GetBytes(xml)));

        // An item under shopItemAnimalMp is expected as an online animal item, and its category's
        // label is the raw shopCategory text.
        Assert.Equal((ShopItemPed.Animal, true), (item.Ped, item.Online));
        Assert.Equal("horse_saddles", ClothingShopItems.CategoryOf(item.Category).Label);
    }

    private static byte[] Be(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }
    private static byte[] Be(int v) => Be((uint)v);
    /// <summary>
    /// BitConverter uses machine byte order, so this matches the little-endian GXT and GXT2 layouts
    /// only on little-endian hosts.
    /// </summary>
    private static byte[] Le(int v) => BitConverter.GetBytes(v);

    /// <summary>
    /// The big-endian length counts the 8-byte id and length as well as the body.
    /// </summary>
    private static byte[] Chunk(string id, byte[] body) => [.. Encoding.ASCII.GetBytes(id), .. Be(8 + body.Length), .. body];

    /// <summary>A GTA IV .gxt: TABL, then per table its name (not for MAIN), TKEY and TDAT.</summary>
    private static byte[] Gta4Gxt(params (string Name, (uint Hash, string Text)[] Entries)[] tables)
    {
        var body = new List<byte>();
        var offsets = new List<int>();
        // start skips the 4-byte header, TABL's id and length, and 12 bytes per table entry
        // (8-byte name, 4-byte offset), so body positions become file offsets.
        var start = 4 + 8 + tables.Length * 12;
        foreach (var (name, entries) in tables)
        {
            // The offset is taken before the table's bytes are added; it points at the name for
            // non-MAIN tables and straight at TKEY for MAIN.
            offsets.Add(start + body.Count);
            if (name != "MAIN")
                body.AddRange(Name8(name));
            var dat = new List<byte>();
            var keys = new List<byte>();
            foreach (var (hash, text) in entries)
            {
                // A TKEY entry is the byte offset of the text in TDAT, then the hash; texts are
                // UTF-16 with a terminating zero, so "First" takes 12 bytes and "Second" starts at
                // 12.
                keys.AddRange([.. Le(dat.Count), .. BitConverter.GetBytes(hash)]);
                dat.AddRange(Encoding.Unicode.GetBytes(text + "\0"));
            }
            body.AddRange([.. "TKEY"u8, .. Le(keys.Count), .. keys, .. "TDAT"u8, .. Le(dat.Count), .. dat]);
        }
        var tabl = tables.SelectMany((t, i) => (byte[])[.. Name8(t.Name), .. Le(offsets[i])]).ToArray();
        // The four header bytes come first, so TABL starts at offset 4, which start above accounts
        // for.
        return [4, 0, 16, 0, .. "TABL"u8, .. Le(tabl.Length), .. tabl, .. body];

        // Pads to 8 bytes; a name longer than 8 characters gives a negative array size and throws.
        static byte[] Name8(string name) => [.. Encoding.ASCII.GetBytes(name), .. new byte[8 - name.Length]];
    }
}
