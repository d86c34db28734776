/*
 * Runs each rpfview-cli command in process against the shared CliGameFolder fixture and checks the
 * exit codes, printed text and written files. Most tests append the fixture's --game and --keys
 * options and write to an output folder named for the test under the fixture's root, so tests
 * sharing one fixture never write into each other's output. Printed paths are relative to the game
 * with backslashes, and written files mirror that path below the output folder. The last test
 * feeds bad command lines and checks each exit code and error message.
 */
using System.Buffers.Binary;
using System.Text.Json;
using RPFView.Cli;
using RPFView.Core.Hashing;
using RPFView.Textures;

namespace RPFView.Tests.Cli;

/// <summary>Every command of rpfview-cli, run in process on the game folder <see cref="CliGameFolder"/> builds.</summary>
public sealed class CliTests(CliGameFolder game) : IClassFixture<CliGameFolder>
{
    private CliGameFolder.Result Run(params string[] args) => game.Run(args);
    /// <summary>
    /// Puts --game and --keys for the fixture after the command's own arguments.
    /// </summary>
    private CliGameFolder.Result RunOnGame(params string[] args) => game.Run([.. args, .. game.G]);
    private string Out(string name) => Path.Combine(game.Root, "out-" + name);
    private static string Disk(params string[] parts) => Path.Combine(parts);

    private static CliGameFolder.Result Ok(CliGameFolder.Result result)
    {
        // The error text is the assertion message, so a failing command shows why it failed.
        Assert.True(result.Code == CliApp.ExitOk, result.Err);
        return result;
    }

    [Fact]
    public void Help_ListsTheCommands_AndNoArgumentsIsAUsageError()
    {
        var help = Ok(Run("help"));
        Assert.Contains("rpfview-cli names [export <file> | import <file>...]", help.Out);
        // No arguments at all gives the usage exit code.
        Assert.Equal(CliApp.ExitUsage, Run().Code);
    }

    [Fact]
    public void Version_ShowsTheProjectVersion()
    {
        var result = Ok(Run("--version"));
        // Exactly one line with a three-part version number.
        Assert.Matches(@"^rpfview-cli \d+\.\d+\.\d+\n$", result.Out);
    }

    [Fact]
    public void Find_ListsMatchingFiles_AlsoInNestedArchives()
    {
        // Several patterns match in one run; each line is the game path, a tab and the size in
        // bytes, and american.gxt2 is found inside the nested lang.rpf.
        var result = Ok(RunOnGame("find", "*.meta", "*.gxt2"));
        Assert.Equal(
            $"x64a.rpf\\common\\data\\ai\\weapons.meta\t{CliGameFolder.WeaponsMeta.Length}\n" +
            $"x64a.rpf\\data\\loadouts.meta\t{game.Loadouts.Length}\n" +
            $"x64a.rpf\\lang.rpf\\american.gxt2\t{game.Gxt2.Length}\n", result.Out);

        // --in narrows the search to the nested archive.
        var nested = Ok(RunOnGame("find", "*", "--in", "lang.rpf"));
        Assert.Equal($"x64a.rpf\\lang.rpf\\american.gxt2\t{game.Gxt2.Length}\n", nested.Out);
    }

    [Fact]
    public void Extract_WritesTheFileBelowItsGamePath()
    {
        var result = Ok(RunOnGame("extract", "american.gxt2", "--out", Out("extract")));
        // The extracted file lands at out\x64a.rpf\lang.rpf\american.gxt2, mirroring where it sits
        // in the game.
        Assert.Equal(game.Gxt2, File.ReadAllBytes(Disk(Out("extract"), "x64a.rpf", "lang.rpf", "american.gxt2")));
    }

    [Fact]
    public void ExtractWeaponMetas_TakesTheWeaponAndLoadoutMetadataOnly()
    {
        var result = Ok(RunOnGame("extract-weapon-metas", "--out", Out("weapons")));
        var files = Directory.GetFiles(Out("weapons"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Out("weapons"), f));
        // Only the weapon and loadout metas are written; test.rbf and the other files are skipped.
        Assert.Equal([Disk("x64a.rpf", "common", "data", "ai", "weapons.meta"), Disk("x64a.rpf", "data", "loadouts.meta")], files.Order());
    }

    [Fact]
    public void Convert_WritesXml_AddingXmlOnlyToBinaryMetadataNames()
    {
        // weapons.meta is already text and keeps its name, while the binary test.rbf gets .xml
        // appended.
        var result = Ok(RunOnGame("convert", "weapons.meta", "test.rbf", "--out", Out("convert")));
        Assert.Contains("WEAPON_PISTOL", File.ReadAllText(Disk(Out("convert"), "x64a.rpf", "common", "data", "ai", "weapons.meta")));
        Assert.Contains("<root", File.ReadAllText(Disk(Out("convert"), "x64a.rpf", "data", "test.rbf.xml")));
    }

    [Fact]
    public void Grep_PrintsPathLineAndText()
    {
        var result = Ok(RunOnGame("grep", "weapon_pistol", "-i"));
        Assert.Equal("x64a.rpf\\common\\data\\ai\\weapons.meta:2:<Name>WEAPON_PISTOL</Name>\n", result.Out);
    }

    [Fact]
    public void ExportTextures_DdsKeepsEveryMip_PngTakesOne_AndModelsGiveTheirOwn()
    {
        Ok(RunOnGame("export-textures", "test_prop.ytd", "box.ybn", "--out", Out("dds")));
        var dds = File.ReadAllBytes(Disk(Out("dds"), "x64a.rpf", "props", "test_prop.ytd", "test_diffuse.dds"));
        // Offset 28 of a DDS file holds the mip count, which stays 5 for the 64 x 64 texture.
        Assert.Equal(5u, BinaryPrimitives.ReadUInt32LittleEndian(dds.AsSpan(28)));
        // The collision yields one DDS, the texture it embeds.
        Assert.Single(Directory.GetFiles(Disk(Out("dds"), "x64a.rpf", "props", "box.ybn"), "*.dds"));

        var png = Ok(RunOnGame("export-textures", "*.ytd", "--format", "png", "--mip", "1", "--texture", "test_*", "--out", Out("png")));
        var image = File.ReadAllBytes(Disk(Out("png"), "x64a.rpf", "props", "test_prop.ytd", "test_diffuse.png"));
        // With --mip 1 the PNG takes the second level: offset 16 holds the big-endian width, 64
        // halved to 32.
        Assert.Equal(32u, BinaryPrimitives.ReadUInt32BigEndian(image.AsSpan(16)));

        // --list prints the path, texture name, size, format and mip count instead of writing
        // files.
        var list = RunOnGame("export-textures", "*.ytd", "--list");
        Assert.Equal("x64a.rpf\\props\\test_prop.ytd\ttest_diffuse\t64x64\tA8R8G8B8\t5\n", list.Out);
    }

    [Fact]
    public void ExportModel_FindsTexturesNextToTheModel_UnlessTextureSearchIsOff()
    {
        var result = Ok(RunOnGame("export-model", "test_prop.ydr", "--format", "obj", "--lod", "low", "--out", Out("obj")));
        string folder = Disk(Out("obj"), "x64a.rpf", "props", "test_prop");
        // A face line shows the mesh was written; the one PNG is test_diffuse, found in
        // test_prop.ytd beside the model.
        Assert.Contains("f ", File.ReadAllText(Path.Combine(folder, "test_prop.obj")));
        Assert.Single(Directory.GetFiles(folder, "*.png"));

        Ok(RunOnGame("export-model", "test_prop.ydr", "--no-texture-search", "--out", Out("glb")));
        // Without --format the model is written as .glb, which starts with the glTF tag.
        Assert.Equal("glTF"u8.ToArray(), File.ReadAllBytes(Disk(Out("glb"), "x64a.rpf", "props", "test_prop.glb"))[..4]);
        Ok(RunOnGame("export-model", "test_prop.ydr", "--format", "obj", "--no-texture-search", "--out", Out("bare")));
        Assert.Empty(Directory.GetFiles(Disk(Out("bare"), "x64a.rpf", "props", "test_prop"), "*.png"));
    }

    [Fact]
    public void TextDump_FindsALabelByItsHash_AsCsv()
    {
        // The label is found by its hash in the American table; the CSV output has a header line
        // and one row.
        var result = Ok(RunOnGame("text-dump", "--language", "american", "--label", "CLI_HELLO", "--csv"));
        var lines = result.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("hash,label,text,table,path", lines[0]);
        // The row holds the hash in hex, any label text, the text, an empty table column and the
        // path inside the nested archive.
        Assert.Matches($@"^0x{Jenkins.Hash("CLI_HELLO"):X8},[^,]*,Hello there,,x64a\.rpf\\lang\.rpf\\american\.gxt2$", Assert.Single(lines[1..]));
    }

    [Fact]
    public void Index_CountsArchivesAndTheArchivesInside()
    {
        var result = Ok(RunOnGame("index", "--no-cache"));
        // x64a.rpf counts as one archive and lang.rpf as one archive inside it.
        Assert.Contains("Archives: 1, with 1 archives inside them", result.Out);
        Assert.Contains("Archives that could not be read: 0", result.Out);
    }

    [Fact]
    public void Ls_ListsTheGameFolderAndANestedArchive()
    {
        var root = RunOnGame("ls");
        // GTA5.exe is 2 bytes; the size of x64a.rpf is read from disk rather than fixed in the
        // test.
        Assert.Equal("file\t2\tGTA5.exe\narchive\t" + new FileInfo(Path.Combine(game.Game, "x64a.rpf")).Length + "\tx64a.rpf\n", root.Out);
        var nested = Ok(RunOnGame("ls", "x64a.rpf/lang.rpf"));
        Assert.Equal($"file\t{game.Gxt2.Length}\tamerican.gxt2\n", nested.Out);
    }

    [Fact]
    public void Cat_WritesTheBytes_OrWithDecodeTheText()
    {
        // Without --decode the raw bytes go to the binary output stream, not to the text output.
        var raw = Ok(RunOnGame("cat", "x64a.rpf\\data\\loadouts.meta"));
        Assert.Equal(game.Loadouts, raw.Binary);
        // A full disk path into the archive also works, and --decode prints the RBF as text.
        var text = Ok(RunOnGame("cat", Path.Combine(game.Game, "x64a.rpf", "data", "test.rbf"), "--decode"));
        Assert.Contains("<root", text.Out);
    }

    [Fact]
    public void Info_DescribesATextureDictionary()
    {
        var result = Ok(RunOnGame("info", "x64a.rpf\\props\\test_prop.ytd", "--json"));
        var info = JsonDocument.Parse(result.Out).RootElement;
        Assert.True(info.GetProperty("resource").GetBoolean());
        Assert.Equal("x64a.rpf", info.GetProperty("archive").GetString());
        Assert.Equal("test_diffuse", info.GetProperty("textures")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void OptimizeYtd_HalvesTexturesAboveMax_IntoTheOutputFolder_AndTakesOnlyYtd()
    {
        string stream = Path.Combine(game.Root, "stream");
        Directory.CreateDirectory(stream);
        File.WriteAllBytes(Path.Combine(stream, "big.ytd"), game.Ytd);
        File.WriteAllBytes(Path.Combine(game.Root, "old.wtd"), game.Ytd);
        // A .wtd file is refused with the usage code, even when only listing.
        Assert.Equal(CliApp.ExitUsage, Run("optimize-ytd", Path.Combine(game.Root, "old.wtd"), "--list").Code);
        // --max 16 halves the 64 x 64 texture until it is no larger than 16: 64, then 32, then 16.
        var result = Ok(Run("optimize-ytd", stream, "--max", "16", "--out", Out("optimized")));
        var texture = TextureDictionary.FromRsc7(File.ReadAllBytes(Path.Combine(Out("optimized"), "big.ytd"))).Textures.Single();
        Assert.Equal((16, 16), (texture.Width, texture.Height));
    }

    [Fact]
    public void OptimizeYtd_ReportsAFileThatIsNotAResource_AndTheOthers()
    {
        string stream = Path.Combine(game.Root, "mixed");
        Directory.CreateDirectory(stream);
        File.WriteAllBytes(Path.Combine(stream, "big.ytd"), game.Ytd);
        // 64 zero bytes are not a resource, so this file fails while big.ytd is still optimized.
        File.WriteAllBytes(Path.Combine(stream, "notytd.ytd"), new byte[64]);
        var result = Run("optimize-ytd", stream, "--max", "16", "--out", Out("mixed"));
        // One failure makes the whole run end with ExitFailed; the optimized file is printed on
        // standard output and the summary on error output.
        Assert.Equal(CliApp.ExitFailed, result.Code);
        Assert.StartsWith("big.ytd\t", result.Out);
        Assert.Contains("Failed: notytd.ytd: ", result.Err);
        Assert.Contains("1 of 2 file(s) optimized", result.Err);
        Assert.Contains(" 1 failed.", result.Err);
    }

    [Fact]
    public void Hash_GivesHexUnsignedAndSigned()
    {
        var result = Run("hash", "adder");
        // The output holds the name and the hash in hex, unsigned and signed form: 0xB779A091 is
        // 3078201489, and as a signed 32-bit value 3078201489 - 4294967296 = -1216765807.
        Assert.Equal("adder\t0xB779A091\t3078201489\t-1216765807\n", result.Out);
    }

    [Fact]
    public void Unhash_ReadsTheNamesFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(game.HashNamesFile)!);
        // Appends the name to the names file that Run points the app at, so unhash can resolve
        // hash_ followed by its hex hash.
        File.AppendAllLines(game.HashNamesFile, ["cli_unhash_probe"]);
        var result = Ok(Run("unhash", $"hash_{Jenkins.Hash("cli_unhash_probe"):X8}"));
        Assert.Equal($"0x{Jenkins.Hash("cli_unhash_probe"):X8}\tcli_unhash_probe\n", result.Out);
    }

    [Fact]
    public void Names_ImportsIntoTheNamesFile_AndExports()
    {
        string list = Path.Combine(game.Root, "new-names.txt");
        File.WriteAllLines(list, ["cli_imported_name"]);
        // The imported name must land in the fixture's hash names file.
        var import = Ok(Run("names", "import", list, "--set", "meta"));
        Assert.Contains("cli_imported_name", File.ReadAllLines(game.HashNamesFile));

        string exported = Path.Combine(game.Root, "exported-names.txt");
        Ok(Run("names", "export", exported));
        Assert.Contains("cli_imported_name", File.ReadAllLines(exported));
        Ok(Run("names", "--json"));
        // --set gta4 is rejected with the usage code.
        Assert.Equal(CliApp.ExitUsage, Run("names", "--set", "gta4").Code);
    }

    [Theory]
    [InlineData(CliApp.ExitUsage, "frobnicate")]
    [InlineData(CliApp.ExitUsage, "extract", "*.meta", "{game-options}")]
    [InlineData(CliApp.ExitFailed, "extract", "*.meta", "--out", "{game}/out", "{game-options}", "must not be inside the game folder")]
    [InlineData(CliApp.ExitFailed, "cat", "x64a.rpf/nothing.txt", "{game-options}", "was not found")]
    [InlineData(CliApp.ExitUsage, "find", "*.meta", "--game-type", "gta6", "{game-options}")]
    [InlineData(CliApp.ExitFailed, "find", "*.meta", "--game-type", "rdr2", "{game-options}")]
    public void Errors_GiveTheirExitCodes(int code, params string[] args)
    {
        // An expected error message comes as the last argument and is recognised by its space,
        // since no other argument here contains one.
        string? message = args[^1].Contains(' ') ? args[^1] : null;
        // "{game-options}" becomes --game and --keys, and "{game}" becomes the game folder, so the
        // "--out {game}/out" case writes inside the game and is refused.
        var expanded = args.Take(message is null ? args.Length : args.Length - 1)
            .SelectMany(a => a == "{game-options}" ? game.G : [a.Replace("{game}", game.Game)]).ToArray();
        var result = Run(expanded);
        Assert.Equal(code, result.Code);
        if (message is not null)
            Assert.Contains(message, result.Err);
    }
}
