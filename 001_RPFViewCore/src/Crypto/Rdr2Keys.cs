namespace RPFView.Core.Crypto;

/// <summary>The key material of RDR2's RPF8 archives.</summary>
/// <remarks>
/// The layout of rdr2_pc_keys.dat is not in the repository, and nothing reads inside it: the RPF8 cipher
/// that would use it is not known either (see RpfArchive.Rpf8.cs). So the file is kept as the opaque key
/// material it holds: <see cref="Load"/> reads it whole and <see cref="Save"/> writes it back unchanged.
/// </remarks>
public sealed class Rdr2Keys
{
    /// <summary>File name of the keys inside a key folder.</summary>
    public const string FileName = "rdr2_pc_keys.dat";

    private readonly byte[] _data;

    internal Rdr2Keys(byte[] data) => _data = data;

    /// <summary>Loads the keys from <paramref name="folder"/>; null when the folder has no key file.</summary>
    public static Rdr2Keys? Load(string folder)
    {
        string path = Path.Combine(folder, FileName);
        return File.Exists(path) ? new Rdr2Keys(File.ReadAllBytes(path)) : null;
    }

    /// <summary>Writes the keys to <paramref name="folder"/> (created when missing), as <see cref="Load"/> reads them.</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, FileName), _data);
    }
}
