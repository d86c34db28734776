namespace RPFView.Core.Archives
{
    /// <summary>
    /// The <c>RPF8</c>-specific directory metadata for one entry.
    /// </summary>
    /// <param name="word0">The first directory word.</param>
    /// <param name="word1">The second directory word.</param>
    /// <param name="word2">The third directory word.</param>
    internal sealed class Rpf8EntryInfo(ulong word0, ulong word1, ulong word2)
    {
        /// <summary>Gets the name hash.</summary>
        public uint Hash => (uint)word0;

        /// <summary>Gets the encryption configuration bits.</summary>
        public byte EncryptionConfig => (byte)(word0 >> 32);

        /// <summary>Gets the key used for the payload.</summary>
        public byte KeyId => (byte)(word0 >> 40);

        /// <summary>Gets the file extension ID.</summary>
        public byte ExtensionId => (byte)(word0 >> 48);

        /// <summary>Gets whether the entry is a resource.</summary>
        public bool IsResource => (word0 & (1UL << 56)) != 0;

        /// <summary>Gets whether a signature follows the payload.</summary>
        public bool IsSigned => (word0 & (1UL << 57)) != 0;

        /// <summary>Gets the stored size in bytes.</summary>
        public long OnDiskSize => (long)((word1 & 0xFFFFFFF) << 4);

        /// <summary>Gets the stored payload offset in bytes.</summary>
        public long Offset => (long)(((word1 >> 28) & 0x7FFFFFFF) << 4);

        /// <summary>Gets the compressor index.</summary>
        public int Compressor => (int)((word1 >> 59) & 0x1F);

        /// <summary>Gets the low flags that determine the virtual segment size.</summary>
        public uint VirtualFlags => (uint)word2;

        /// <summary>Gets the high flags that determine the physical segment size.</summary>
        public uint PhysicalFlags => (uint)(word2 >> 32);

        /// <summary>Gets the virtual segment size in bytes.</summary>
        public long VirtualSize => VirtualFlags & 0xFFFFFFF0u;

        /// <summary>Gets the physical segment size in bytes.</summary>
        public long PhysicalSize => PhysicalFlags & 0xFFFFFFF0u;

        /// <summary>Gets the resource version formed from both size-encoding fields.</summary>
        public int ResourceId => ((int)VirtualFlags & 0xF) << 4 | (int)PhysicalFlags & 0xF;

        /// <summary>Gets whether the payload is encrypted.</summary>
        public bool IsEncrypted => KeyId != 0xFF;

        /// <summary>Gets whether the extension ID marks a directory.</summary>
        public bool IsDirectory => ExtensionId == 0xFE;

        /// <summary>Gets the original payload size in bytes.</summary>
        public long Size => IsResource ? VirtualSize + PhysicalSize : (long)word2;

        /// <summary>Gets the payload offset after any resource header.</summary>
        public long PayloadOffset => Offset + (IsResource ? RpfFormat.EntrySize : 0);

        /// <summary>Gets the stored payload length without the signature and resource header.</summary>
        public long PayloadLength => OnDiskSize - (IsSigned ? 256 : 0) - (IsResource ? RpfFormat.EntrySize : 0);
    }
}
