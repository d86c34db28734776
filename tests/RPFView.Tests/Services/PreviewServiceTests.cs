/*
 * Checks how PreviewService turns file bytes into a preview and how TextureResolverService finds
 * textures for a model. Build maps bytes plus a preview kind to texture, text or hex content,
 * falling back to hex with a notice when a texture dictionary cannot be parsed. Load checks the
 * item's size and turns read errors into warning messages. The shared _preview reads through a
 * callback that always throws IOException, so every file Load reads fails.
 */
using System.Text;
using RPFView.App.Services;
using RPFView.Core.Crypto;
using RPFView.Core.Indexing;
using RPFView.Models;

namespace RPFView.Tests.Services;

public sealed class PreviewServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-preview-").FullName;
    private readonly PreviewService _preview = new((_, _) => throw new IOException("not read"), null);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>An RBF file: a root element with one integer attribute.</summary>
    private static byte[] Rbf()
    {
        var rbf = new MemoryStream();
        var w = new BinaryWriter(rbf);
        w.Write("RBF0"u8);
        w.Write((byte)0); w.Write((byte)0x00); w.Write((short)4); w.Write("root"u8); w.Write((short)0); w.Write((short)0); w.Write((short)1);
        // The attribute id carries the integer 7 that the XML assertion looks for.
        w.Write((byte)1); w.Write((byte)0x10); w.Write((short)2); w.Write("id"u8); w.Write(7);
        w.Write((byte)0xFF); w.Write((byte)0xFF);
        return rbf.ToArray();
    }

    [Fact]
    public void Build_TurnsMetadataTextAndTexturesIntoTheirPreviews()
    {
        var texture = Assert.IsType<TexturePreviewContent>(_preview.Build("car.ytd", @"x.rpf\car.ytd", ServiceTestData.Ytd("paint"), PreviewKind.TextureDictionary, default));
        Assert.NotNull(texture.Dictionary.Find("paint"));
        Assert.Equal(@"x.rpf\car.ytd", texture.VirtualPath);

        // Bytes in RBF form become XML text even though the kind passed is Binary.
        var meta = Assert.IsType<TextPreviewContent>(_preview.Build("data.rbf", "data.rbf", Rbf(), PreviewKind.Binary, default));
        Assert.Equal("XML", meta.Syntax);
        Assert.Contains("<root id=\"7\"", meta.Text);

        // The UTF-8 byte order mark is dropped, so the text is exactly hello.
        var text = Assert.IsType<TextPreviewContent>(_preview.Build("readme.txt", "readme.txt", [0xEF, 0xBB, 0xBF, .. "hello"u8], PreviewKind.Text, default));
        Assert.Equal("hello", text.Text);

        // Four bytes of no recognised format fall back to the hex view.
        Assert.IsType<HexPreviewContent>(_preview.Build("blob.bin", "blob.bin", [0, 1, 2, 3], PreviewKind.Binary, default));
    }

    [Fact]
    public void Build_ShowsAnUnreadableDictionaryAsDataWithTheReason()
    {
        // Bytes that start with RSC7 but are no valid resource yield a hex preview whose notice
        // and FailureReason explain the failure, instead of an exception.
        var hex = Assert.IsType<HexPreviewContent>(_preview.Build("bad.ytd", "bad.ytd", Encoding.ASCII.GetBytes("RSC7 but not really"), PreviewKind.TextureDictionary, default));

        Assert.StartsWith("Texture dictionary could not be read", hex.Notice);
        Assert.NotNull(hex.FailureReason);
    }

    [Fact]
    public void Load_RefusesTooLargeFilesAndReportsReadErrors()
    {
        // Its Size is one byte over MaxTextureBytes, so Load answers with a too-large message
        // rather than a read error.
        var large = new ItemInfo { Name = "big.ytd", VirtualPath = "big.ytd", Kind = ItemKind.DiskFile, Size = PreviewService.MaxTextureBytes + 1 };
        var unreadable = new ItemInfo { Name = "a.txt", VirtualPath = "a.txt", Kind = ItemKind.DiskFile, Size = 3 };

        Assert.StartsWith("This file is too large", Assert.IsType<MessagePreviewContent>(_preview.Load(large, default)).Message);
        var failed = Assert.IsType<MessagePreviewContent>(_preview.Load(unreadable, default));
        Assert.True(failed.Warning);
        // FailureReason holds the type name of the exception the reader threw.
        Assert.Equal(nameof(IOException), failed.FailureReason);
    }

    [Fact]
    public async Task TextureResolver_LooksNextToTheModelInOpenedDictionariesAndThroughTheIndex()
    {
        string archive = ServiceTestData.MakeArchive(Path.Combine(_dir, "props.rpf"), (@"props\prop_x.ytd", ServiceTestData.Ytd("body")));
        using var sessions = new ArchiveSessionManager(() => GtaKeys.Empty, null);
        var index = new GameIndexService(new TaskManager(null));
        var textures = new TextureResolverService(sessions, index, () => _dir, 8, null, null);
        var preview = new PreviewService(sessions, textures);

        // prop_x_hi.ydr pairs with prop_x.ytd beside it.
        TextureResolver resolver = textures.CreateResolver(archive + @"\props\prop_x_hi.ydr");
        Assert.Equal("body", resolver("body")?.Name);
        // No dictionary holds paint yet, so the lookup gives null.
        Assert.Null(resolver("paint"));
        // A dictionary opened in the preview is searched from then on.
        preview.Build("car.ytd", archive + @"\cars\car.ytd", ServiceTestData.Ytd("paint"), PreviewKind.TextureDictionary, default);
        Assert.Equal("paint", resolver("paint")?.Name);

        // A model elsewhere finds its dictionary by name through the search index.
        TextureResolver elsewhere = textures.CreateResolver(Path.Combine(_dir, "loose", "prop_x.ydr"));
        // The index is filled only now, so the loose model, which has no dictionary beside it,
        // finds prop_x.ytd inside props.rpf through the index alone.
        index.Use(await GameIndex.BuildAsync(_dir, GtaKeys.Empty));
        Assert.Equal("body", elsewhere("body")?.Name);
    }
}
