using RPFView.Core.Archives;
using RPFView.Core.Crypto;
using RPFView.Textures;

namespace RPFView.Tests.Services;

/// <summary>Archives and texture dictionaries the service tests make.</summary>
internal static class ServiceTestData
{
    /// <summary>Saves an OPEN archive at <paramref name="path"/> holding each file (inner paths with '\').</summary>
    public static string MakeArchive(string path, params (string Inner, byte[] Data)[] files)
    {
        using var archive = RpfArchive.CreateNew(path, GtaKeys.Empty, overwrite: true);
        foreach (var (inner, data) in files)
        {
            var parts = inner.Split('\\');
            var folder = archive.Root;
            foreach (var part in parts[..^1])
                folder = folder.FindChild(part) as RpfDirectoryEntry ?? archive.CreateDirectory(folder, part);
            archive.AddFile(folder, parts[^1], data, overwrite: false);
        }
        archive.Save(false, null, default);
        return path;
    }

    /// <summary>A GTA V texture dictionary holding one 16x16 texture of that name.</summary>
    public static byte[] Ytd(string textureName) =>
        TextureDictionaryWriter.Build([TextureEncoder.Encode(textureName, new byte[16 * 16 * 4], 16, 16,
            new TextureEncodeOptions { Format = TextureFormat.DXT1 })], gen9: false);
}
