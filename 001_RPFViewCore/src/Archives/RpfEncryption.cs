namespace RPFView.Core.Archives;

/// <summary>Encryption markers recorded in an archive header.</summary>
public enum RpfEncryption : uint
{
    None = 0x00000000,

    /// <summary>
    /// This value is what CreateEmptyArchive writes into a new archive.
    /// </summary>
    Open = 0x4E45504F,

    Aes = 0x0FFFFFF9,

    Ng = 0x0FEFFFFF,

    Rdr2 = 0x32524452,

    Gta4 = 0x34415447,
}
