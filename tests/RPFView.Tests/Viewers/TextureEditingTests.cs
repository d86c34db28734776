/*
 * Tests TextureEditSession, which holds a dictionary's textures as entries. It applies rename,
 * remove, replace and add edits, rebuilds the dictionary with Build, and can accept or discard
 * pending changes. The TextureNameRules helpers for names and archive paths are checked too.
 * Textures are encoded in memory with TextureEncoder, and Build's output is read back with
 * TextureDictionary.FromRsc7.
 */
using RPFView.App.Viewers;
using RPFView.App.Viewers.TextureEditing;
using RPFView.Textures;

namespace RPFView.Tests.Viewers;

public class TextureEditingTests
{
    /// <summary>
    /// An 8x8 uncompressed texture in which every byte equals shade, so the first decoded byte
    /// shows which source texture was saved.
    /// </summary>
    private static GameTexture Texture(string name, byte shade) =>
        TextureEncoder.Encode(name, Enumerable.Repeat(shade, 8 * 8 * 4).ToArray(), 8, 8,
            new TextureEncodeOptions { Format = TextureFormat.A8R8G8B8, GenerateMipmaps = false });

    [Fact]
    public void EditedDictionarySavesTheRenamedAddedAndRemainingTextures()
    {
        var session = new TextureEditSession([Texture("diffuse", 10), Texture("normal", 20), Texture("spec", 30)], TextureAuthoringService.Instance);

        session.Rename(session.Entries[0], "diffuse_custom");
        session.Remove(session.Entries[2]);
        session.Replace(session.Entries[1], Texture("anything", 99));
        // MakeUniqueName gives normal_2 because normal already exists.
        session.Add(Texture("logo", 40), session.MakeUniqueName("normal"));

        Assert.Equal((1, 2, 1), session.Counts);
        var read = TextureDictionary.FromRsc7(session.Build());
        Assert.Equal(["diffuse_custom", "normal", "normal_2"], read.Textures.Select(t => t.Name).Order());
        // The replaced entry keeps the name normal but carries the new texture's bytes, so its
        // first decoded byte is 99 and the name anything is not used.
        Assert.Equal(99, TextureDecoder.DecodeToBgra(read.Find("normal")!, 0)[0]);

        // AcceptChanges makes the three current entries the baseline, so Discard undoes the later
        // Remove and the session is clean again.
        session.AcceptChanges();
        session.Remove(session.Entries[0]);
        session.Discard();
        Assert.False(session.IsDirty);
        Assert.Equal(3, session.Entries.Count);
    }

    [Fact]
    public void RenamedGta4TextureKeepsItsPaddedPitch()
    {
        var dxt = TextureEncoder.Encode("wall", new byte[64 * 64 * 4], 64, 64,
            new TextureEncodeOptions { Format = TextureFormat.DXT1, GenerateMipmaps = false });
        // A 64-wide DXT1 row of blocks needs 16 blocks of 8 bytes, which is 128 bytes, so a stride
        // of 512 is a padded pitch written into a GTA IV dictionary and read back.
        var padded = new GameTexture { Name = "wall", Width = 64, Height = 64, Format = TextureFormat.DXT1, Stride = 512, IsGta4 = true, Data = dxt.Data };
        var read = TextureDictionary.FromRsc7(TextureDictionaryWriter.BuildGta4([padded]));
        var session = new TextureEditSession(read.Textures, TextureAuthoringService.Instance) { IsGta4 = true };

        session.Rename(session.Entries[0], "wall_dirty");

        var saved = TextureDictionary.FromRsc7(session.Build()).Textures.Single();
        // After the rename, the stride must still be 512.
        Assert.Equal(("wall_dirty", 512), (saved.Name, saved.Stride));
    }

    [Fact]
    public void NamesClashIgnoringCaseAndBadNamesAreRefused()
    {
        var session = new TextureEditSession([Texture("jbib_diff_000", 1), Texture("jbib_normal_000", 2)], TextureAuthoringService.Instance);

        // ValidateName returns null for an acceptable name and a message otherwise. A clash that
        // ignores case does not count when the entry being checked already owns the name.
        Assert.NotNull(session.ValidateName("JBIB_DIFF_000", session.Entries[1]));
        Assert.Null(session.ValidateName("JBIB_DIFF_000", session.Entries[0]));
        // A leading space makes a name invalid.
        Assert.NotNull(session.ValidateName(" padded", null));
        Assert.Throws<ArgumentException>(() => session.Rename(session.Entries[1], "Jbib_Diff_000"));
        Assert.Equal("jbib_diff_000_2", session.MakeUniqueName("jbib_diff_000"));
        // The extension is dropped, and the space and the accented letter each become an
        // underscore.
        Assert.Equal("my_shirt_print", TextureNameRules.FromFileName("my shirt\u00e9print.png"));
    }

    [Fact]
    public void SaveMessagesNameTheOuterAndTheContainingArchive()
    {
        const string path = @"D:\Games\GTA V\mods\x64v.rpf\models\cdimages\streamedpeds_mp.rpf\mp_m_freemode_01\jbib_diff_003_a_uni.ytd";

        // OutermostArchiveName takes the first .rpf segment of the path and ContainingArchiveName
        // the last one; a path without an archive gives null.
        Assert.Equal("x64v.rpf", TextureNameRules.OutermostArchiveName(path));
        Assert.Equal("streamedpeds_mp.rpf", TextureNameRules.ContainingArchiveName(path));
        Assert.Null(TextureNameRules.OutermostArchiveName(@"D:\textures\loose.ytd"));
        Assert.True(TextureNameRules.IsDds("a.DDS"));
    }
}
