/*
 * Checks that textures and texture dictionaries come back intact through the encoder, the three
 * dictionary writers (legacy, gen9 and GTA IV layouts), DDS and PNG export, and the optimizer, and
 * that bad input is refused. Each test makes its own pixels with Gradient and encodes them through
 * Encode or TextureEncoder directly. The PNG test reads the written file back by hand through
 * Unfilter, which takes the PNG's IHDR and first IDAT chunk at fixed offsets.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.Tests.Textures;

public class TextureDictionaryTests
{
    /// <summary>A BGRA gradient whose alpha varies, so it needs an alpha-carrying format.</summary>
    private static byte[] Gradient(int width, int height)
    {
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var p = (y * width + x) * 4;
                // Integer division keeps each channel in 0..254; for x = 32 of a 64-wide image,
                // blue is 32 * 255 / 64 = 127 and alpha is 255 - 127 = 128.
                bgra[p] = (byte)(x * 255 / width);
                bgra[p + 1] = (byte)(y * 255 / height);
                bgra[p + 2] = 128;
                bgra[p + 3] = (byte)(255 - x * 255 / width);
            }
        return bgra;
    }

    private static GameTexture Encode(string name, int size, TextureFormat format) =>
        TextureEncoder.Encode(name, Gradient(size, size), size, size, new TextureEncodeOptions { Format = format });

    [Theory]
    [InlineData("legacy")]
    [InlineData("gen9")]
    [InlineData("gta4")]
    public void Dictionary_WritesAndReadsBack(string layout)
    {
        var source = Encode("vehicle_paint", 64, TextureFormat.DXT5);
        var other = Encode("vehicle_glass", 16, TextureFormat.DXT1);
        var file = layout switch
        {
            "gta4" => TextureDictionaryWriter.BuildGta4([source, other]),
            _ => TextureDictionaryWriter.Build([source, other], gen9: layout == "gen9"),
        };

        var dictionary = TextureDictionary.FromRsc7(file);

        Assert.Equal(2, dictionary.Count);
        // A legacy layout must report neither flag, so each layout is told apart by the pair.
        Assert.Equal((layout == "gen9", layout == "gta4"), (dictionary.IsGen9, dictionary.IsGta4));
        // The search path carries a folder and an extension, yet must still find the texture named
        // "vehicle_paint".
        var read = dictionary.Find(@"textures\vehicle_paint.dds");
        Assert.NotNull(read);
        // Five levels run 64, 32, 16, 8, 4.
        Assert.Equal((64, 64, 5, TextureFormat.DXT5), (read.Width, read.Height, read.MipLevels, read.Format));
        // Only the first ExpectedDataSize bytes are compared, so bytes past the surfaces' expected
        // size play no part.
        Assert.Equal(source.Data.AsSpan(0, (int)source.ExpectedDataSize), read.Data.AsSpan(0, (int)source.ExpectedDataSize));
    }

    [Fact]
    public void Encode_KeepsThePixelsWithinBlockCompressionError()
    {
        var bgra = Gradient(32, 32);

        var decoded = TextureDecoder.DecodeToBgra(TextureEncoder.Encode("t", bgra, 32, 32, new TextureEncodeOptions { Format = TextureFormat.BC7 }));

        Assert.Equal(bgra.Length, decoded.Length);
        // BC7 is lossy, so every channel of every pixel only has to stay within 12 of the source.
        Assert.True(bgra.Zip(decoded).Max(p => Math.Abs(p.First - p.Second)) <= 12);
        // The usage comes from the name, whether or not it keeps its extension.
        Assert.Equal(TextureUsage.Normal, Encode("rock_n.dds", 16, TextureFormat.DXT1).Metadata?.Usage);
    }

    [Fact]
    public void Dds_ExportsAndImportsTheSameSurfaces()
    {
        var texture = Encode("decal", 32, TextureFormat.DXT1);

        var imported = TextureExporter.FromDds(TextureExporter.ToDds(texture), "decal");

        Assert.Equal((32, 32, texture.MipLevels, TextureFormat.DXT1), (imported.Width, imported.Height, imported.MipLevels, imported.Format));
        // The raw surface bytes must match exactly, so the DDS path copies them rather than
        // re-encoding.
        Assert.Equal(texture.Data, imported.Data);
    }

    [Fact]
    public void Png_HoldsTheDecodedPixelsAsRgba()
    {
        var texture = TextureEncoder.Encode("flat", Gradient(8, 4), 8, 4,
            new TextureEncodeOptions { Format = TextureFormat.A8R8G8B8, GenerateMipmaps = false });

        var png = TextureExporter.ToPng(texture);

        // The width and height sit big-endian at bytes 16 and 20: the 8-byte PNG signature, then
        // IHDR's 4-byte length and 4-byte type.
        Assert.Equal((8, 4), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        var rgba = Unfilter(png, 8, 4);
        var bgra = TextureDecoder.DecodeToBgra(texture);
        for (var i = 0; i < bgra.Length; i += 4)
            Assert.Equal([bgra[i + 2], bgra[i + 1], bgra[i], bgra[i + 3]], rgba[i..(i + 4)]);
    }

    [Fact]
    public void Optimizer_ShrinksTexturesToTheLimit()
    {
        var ytd = TextureDictionaryWriter.Build([Encode("big", 256, TextureFormat.DXT1), Encode("small", 32, TextureFormat.DXT5)]);

        var result = TextureOptimizer.Optimize(ytd, 64);

        // Only "big" may shrink; the 32-pixel texture is already within the 64 limit.
        var shrink = Assert.Single(result.Textures, t => t.Method != TextureShrinkMethod.None);
        Assert.Equal(("big", TextureShrinkMethod.DropMips, 64, 64), (shrink.Name, shrink.Method, shrink.NewWidth, shrink.NewHeight));
        Assert.True(result.OptimizedPhysicalSize < result.PhysicalSize);
        // Analyze must predict the same size that Optimize actually produces.
        Assert.Equal(result.OptimizedPhysicalSize, TextureOptimizer.Analyze(ytd, 64).OptimizedPhysicalSize);
        var big = TextureDictionary.FromRsc7(result.Data!).Find("big")!;
        Assert.Equal((64, 64, 5), (big.Width, big.Height, big.MipLevels));
    }

    [Fact]
    public void Dictionary_RejectsAnUnsupportedResourceVersion()
    {
        var rsc = ResourceFile.BuildRsc7(2, new byte[64], []);

        var ex = Assert.Throws<NotSupportedException>(() => TextureDictionary.FromRsc7(rsc));
        // The error message has to name the version it refused.
        Assert.Contains("version 2", ex.Message);
    }

    [Fact]
    public void Dds_RejectsOtherFiles()
    {
        var ex = Assert.Throws<FormatException>(() => TextureExporter.FromDds(new byte[200], "x"));
        Assert.Equal("Not a DDS file.", ex.Message);
    }

    /// <summary>Inflates the IDAT chunk and undoes the per-row PNG filters.</summary>
    private static byte[] Unfilter(byte[] png, int width, int height)
    {
        // IHDR's chunk takes 25 bytes after the signature (length, type, 13 data bytes, CRC), so
        // IDAT's length is at 33 and its data at 41.
        var idatLength = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33));
        using var zlib = new ZLibStream(new MemoryStream(png, 41, idatLength), CompressionMode.Decompress);
        var raw = new MemoryStream();
        zlib.CopyTo(raw);
        var data = raw.ToArray();
        int stride = width * 4;
        var image = new byte[stride * height];
        for (var y = 0; y < height; y++)
        {
            // Each row starts with one filter-type byte, so row y begins at y * (stride + 1).
            var filter = data[y * (stride + 1)];
            for (var x = 0; x < stride; x++)
            {
                // a, b and c are the same channel of the left, upper and upper-left pixels, 4
                // bytes apart per pixel, and 0 outside the image.
                int a = x >= 4 ? image[y * stride + x - 4] : 0, b = y > 0 ? image[(y - 1) * stride + x] : 0;
                int c = x >= 4 && y > 0 ? image[(y - 1) * stride + x - 4] : 0;
                // Paeth picks the neighbour nearest p, ties going to a, then b; with a = 10, b =
                // 20, c = 15, p is 15 and pc = 0, so c wins.
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                var predictor = filter switch
                {
                    0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2,
                    _ => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                };
                // The byte cast makes the sum wrap modulo 256, as PNG filters require.
                image[y * stride + x] = (byte)(data[y * (stride + 1) + 1 + x] + predictor);
            }
        }
        return image;
    }
}
