namespace RPFView.Core.Crypto;

/// <summary>The key material of RDR2's RPF8 archives.</summary>
public sealed class Rdr2Keys
{
    /// <summary>File name of the keys inside a key folder.</summary>
    public const string FileName = "rdr2_pc_keys.dat";

    /// <summary>Loads the keys from <paramref name="folder"/>; null when the folder has no key file.</summary>
    public static Rdr2Keys? Load(string folder)
    {
        // Written by the RDR2 archive work.
        throw new NotImplementedException();
    }
}
