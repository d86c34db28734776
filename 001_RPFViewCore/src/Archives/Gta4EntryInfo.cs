namespace RPFView.Core.Archives
{
    /// <summary>
    /// The GTA IV-specific directory metadata for one entry.
    /// </summary>
    /// <param name="offset">The byte offset from the start of the RPF.</param>
    /// <param name="storedLength">The number of bytes stored.</param>
    /// <param name="size">The original file size in bytes.</param>
    /// <param name="isCompressed">Whether the stored bytes are compressed.</param>
    /// <param name="isEncrypted">Whether the stored bytes are encrypted.</param>
    /// <param name="resourceType">The resource class code.</param>
    /// <param name="resourceFlags">The packed resource flags.</param>
    internal sealed class Gta4EntryInfo(
        long offset,
        long storedLength,
        long size,
        bool isCompressed,
        bool isEncrypted,
        uint resourceType,
        uint resourceFlags)
    {
        /// <summary>Gets the byte offset from the start of the RPF.</summary>
        public long Offset { get; } = offset;

        /// <summary>Gets the number of stored bytes.</summary>
        public long StoredLength { get; } = storedLength;

        /// <summary>Gets the original file size in bytes.</summary>
        public long Size { get; } = size;

        /// <summary>Gets whether the stored bytes are compressed.</summary>
        public bool IsCompressed { get; } = isCompressed;

        /// <summary>Gets whether the stored bytes are encrypted.</summary>
        public bool IsEncrypted { get; } = isEncrypted;

        /// <summary>Gets the resource class code.</summary>
        public uint ResourceType { get; } = resourceType;

        /// <summary>Gets the packed resource flags.</summary>
        public uint ResourceFlags { get; } = resourceFlags;

        /// <summary>Gets whether the payload is an <c>RSC5</c> resource.</summary>
        public bool IsResource => ResourceFlags != 0;

        /// <summary>Gets the byte size of the resource's system segment.</summary>
        public long SystemSize => Gta4Resource.SystemSize(ResourceFlags);

        /// <summary>Gets the byte size of the resource's graphics segment.</summary>
        public long GraphicsSize => Gta4Resource.GraphicsSize(ResourceFlags);
    }
}
