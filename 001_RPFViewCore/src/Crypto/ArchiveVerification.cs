namespace RPFView.Core.Crypto;

/// <summary>The outcome of verifying one archive's key by decrypting a chunk of its data.</summary>
public sealed record ArchiveVerification(string RelativePath, long? Size, string Encryption, string? Problem)
{
    /// <summary>True when no problem was recorded for this archive.</summary>
    public bool Ok => Problem == null;

    /// <summary>True when the archive's data is encrypted and the key decrypts it.</summary>
    public bool Decrypted => Ok && Encryption is "NG" or "AES";

    /// <summary>
    /// The size and its comma are left out when Size is null, and an archive with no recorded
    /// problem reads "ok".
    /// </summary>
    public override string ToString()
        => RelativePath + " (" + (Size is { } size ? ExecutableInfo.FormatSize(size) + ", " : "") + Encryption + "): " + (Problem ?? "ok");
}
