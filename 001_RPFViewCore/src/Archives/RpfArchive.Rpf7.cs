using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using RPFView.Core.Crypto;

namespace RPFView.Core.Archives
{
    /// <summary>The GTA V (RPF7) table of contents and stored data: the mirror of <see cref="RpfWriter"/>.</summary>
    public sealed partial class RpfArchive
    {
        private void ParseRpf7()
        {
            Span<byte> header = stackalloc byte[RpfFormat.HeaderSize];
            _source.ReadExactly(0, header);
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4));
            uint namesLength = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8));
            Format = RpfArchiveFormat.Rpf7;
            Encryption = (RpfEncryption)BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12));

            long tableLength = (long)count * RpfFormat.EntrySize;
            if (count == 0 || count > RpfFormat.MaxEntryCount || namesLength > RpfFormat.MaxNamesLength
                || RpfFormat.HeaderSize + tableLength + namesLength > _source.Length)
            {
                throw new InvalidDataException($"'{Name}' has a damaged header ({count:N0} entries, {namesLength:N0} bytes of names).");
            }

            // The table and the names are encrypted together, with the archive's name and length for NG.
            var toc = new byte[tableLength + namesLength];
            _source.ReadExactly(RpfFormat.HeaderSize, toc);
            BlockTransform? decryptor = Encryption switch
            {
                RpfEncryption.Aes => GtaCrypto.CreateAesDecryptor(_keys),
                RpfEncryption.Ng => GtaCrypto.CreateNgDecryptor(_keys, ParentEntry?.OriginalName ?? Path.GetFileName(_path), (uint)_source.Length),
                _ => null,
            };
            decryptor?.Invoke(toc);

            Span<byte> head = stackalloc byte[16];
            var nameCache = new Dictionary<uint, string>();
            var entries = new RpfEntry[count];
            var firstChild = new uint[count];
            var childCount = new uint[count];
            for (var i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> record = toc.AsSpan(i * RpfFormat.EntrySize, RpfFormat.EntrySize);
                if (BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(4)) == RpfFormat.DirectoryMarker)
                {
                    firstChild[i] = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(8));
                    uint children = childCount[i] = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(12));
                    if (children > count)
                        throw new InvalidDataException($"'{Name}' has a damaged directory record.");
                    entries[i] = new RpfDirectoryEntry(this, ReadName(BinaryPrimitives.ReadUInt32LittleEndian(record)), (int)children)
                    {
                        IsRoot = i == 0,
                    };
                }
                else if ((record[7] & 0x80) == 0)
                {
                    // Name (16 bits), compressed size (24), block (24); then the size and the encryption flag.
                    ulong packed = BinaryPrimitives.ReadUInt64LittleEndian(record);
                    entries[i] = new RpfBinaryFileEntry(this, ReadName((uint)(packed & 0xFFFF)),
                        (uint)((packed >> 16) & 0xFFFFFF),
                        BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(8)),
                        BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(12)),
                        (uint)((packed >> 40) & 0x7FFFFF) * RpfFormat.BlockSize);
                }
                else
                {
                    uint size = record[2] | ((uint)record[3] << 8) | ((uint)record[4] << 16);
                    uint offset = (record[5] | ((uint)record[6] << 8) | ((uint)(record[7] & 0x7F) << 16)) * RpfFormat.BlockSize;
                    if (size == RpfFormat.ResourceSizeMarker)
                    {
                        // The record saturates; the real size is spread over the stored resource header.
                        _source.ReadExactly(offset, head);
                        size = RpfFormat.ReadLargeResourceSize(head);
                    }
                    entries[i] = new RpfResourceFileEntry(this, ReadName(BinaryPrimitives.ReadUInt16LittleEndian(record)), size,
                        BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(8)),
                        BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(12)), offset);
                }
            }

            LinkTable(entries, i => (firstChild[i], childCount[i]));

            string ReadName(uint offset)
            {
                if (offset >= namesLength)
                    throw new InvalidDataException($"'{Name}' has a name outside its names table.");
                if (!nameCache.TryGetValue(offset, out string? name))
                {
                    ReadOnlySpan<byte> rest = toc.AsSpan((int)(tableLength + offset));
                    int end = rest.IndexOf((byte)0);
                    name = RpfFormat.NameEncoding.GetString(end < 0 ? rest : rest.Slice(0, end));
                    nameCache[offset] = name;
                }
                return name;
            }
        }

        /// <summary>Copies an RPF7 entry: binary decrypted and inflated; resource as its 16-byte header and decrypted payload.</summary>
        private void CopyRpf7Entry(RpfFileEntry entry, Stream output, long size)
        {
            (long offset, long length) = GetStoredRange(entry);
            if (entry is RpfResourceFileEntry resource)
            {
                // The stored header is kept unless a large size was spread over it; then it is written anew.
                Span<byte> head = stackalloc byte[16];
                _source.ReadExactly(offset, head);
                if (!Resources.ResourceFile.IsRsc7(head) || length >= RpfFormat.ResourceSizeMarker)
                    RpfFormat.WriteRsc7Header(head, resource.StoredSystemFlags, resource.StoredGraphicsFlags);
                output.Write(head);
                using var payload = new StoredDataStream(_source, offset + 16, length - 16, GetDecryptor(entry));
                CopyExactly(payload, output, size - 16);
                return;
            }

            var binary = (RpfBinaryFileEntry)entry;
            using Stream stored = new StoredDataStream(_source, offset, length, GetDecryptor(entry));
            using Stream data = binary.StoredCompressedSize != 0 ? new DeflateStream(stored, CompressionMode.Decompress) : stored;
            CopyExactly(data, output, size);
        }

        /// <summary>The stored bytes of an entry, absolute in <see cref="Source"/>; a resource's start at its 16-byte header.</summary>
        internal (long Offset, long Length) GetStoredRange(RpfFileEntry entry) => entry switch
        {
            RpfBinaryFileEntry binary => (binary.StoredOffset,
                binary.StoredCompressedSize != 0 ? binary.StoredCompressedSize : binary.StoredUncompressedSize),
            RpfResourceFileEntry resource => (resource.StoredOffset, resource.StoredResourceSize),
            _ => throw new ArgumentException("Not a stored file entry.", nameof(entry)),
        };

        /// <summary>
        /// The decryptor of an entry's stored bytes, null when they are plain. For a resource it applies from the byte
        /// after its 16-byte header. The cipher is the archive's (AES for AES archives, NG otherwise), keyed for NG by
        /// the entry's original name and its size.
        /// </summary>
        internal BlockTransform? GetDecryptor(RpfFileEntry entry)
        {
            uint length;
            switch (entry)
            {
                case RpfBinaryFileEntry binary when binary.EncryptionFlag != 0:
                    length = binary.StoredUncompressedSize;
                    break;
                case RpfResourceFileEntry resource when resource.IsEncrypted:
                    length = resource.StoredResourceSize;
                    break;
                default:
                    return null;
            }
            return Encryption == RpfEncryption.Aes
                ? GtaCrypto.CreateAesDecryptor(_keys)
                : GtaCrypto.CreateNgDecryptor(_keys, entry.OriginalName, length);
        }

        /// <summary>
        /// Whether a stored resource's payload is encrypted (GTA V scripts): a plain payload is a raw deflate stream,
        /// so a start that does not inflate is taken as encrypted.
        /// </summary>
        internal bool ProbeResourceEncryption(RpfResourceFileEntry entry)
        {
            if (Format != RpfArchiveFormat.Rpf7 || entry.Pending is not null || entry.StoredResourceSize <= 16)
                return false;

            var head = new byte[Math.Min(entry.StoredResourceSize - 16, 4096)];
            _source.ReadExactly(entry.StoredOffset + 16, head);
            try
            {
                using var inflate = new DeflateStream(new MemoryStream(head), CompressionMode.Decompress);
                var sink = new byte[16 * 1024];
                while (inflate.Read(sink) > 0)
                {
                }
                return false;
            }
            catch (InvalidDataException)
            {
                return true;
            }
        }

        /// <summary>
        /// The nested archive to write anew instead of copying its stored bytes: the cached one when it (or an archive
        /// in it) has edits, and a renamed one whose table is NG-encrypted under its old name.
        /// </summary>
        internal RpfArchive? GetNestedForRebuild(RpfBinaryFileEntry entry)
        {
            lock (_nestedLock)
            {
                if (_nested.TryGetValue(entry, out RpfArchive? nested) && nested.IsDirty)
                    return nested;
            }

            if (entry.Pending is null && entry.IsArchive && entry.StoredUncompressedSize >= 16
                && !string.Equals(entry.Name, entry.OriginalName, StringComparison.OrdinalIgnoreCase))
            {
                Span<byte> head = stackalloc byte[16];
                _source.ReadExactly(entry.StoredOffset, head);
                if (BinaryPrimitives.ReadUInt32LittleEndian(head) == RpfFormat.Magic
                    && BinaryPrimitives.ReadUInt32LittleEndian(head.Slice(12)) == (uint)RpfEncryption.Ng)
                {
                    return OpenNested(entry);
                }
            }
            return null;
        }
    }
}
