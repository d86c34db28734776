using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using RPFView.Core.Crypto;
using RPFView.Core.Hashing;

namespace RPFView.Core.Archives
{
    /// <summary>
    /// GTA IV archives. RPF2 and RPF3 hold a folder tree (RPF3 stores name hashes instead of names), IMG3 a flat
    /// list of files. Their tables of contents may be encrypted with the <see cref="Gta4Key"/>; stored data is
    /// never encrypted, only RPF2/RPF3 files may be zlib-compressed, and RSC5 resources are stored whole.
    /// </summary>
    /// <remarks>
    /// RPF2/RPF3: a 2048-byte header area (magic, table size, entry count, a word kept as read, the encrypted flag),
    /// then at 2048 the table: 16-byte entries, followed by the names in RPF2. A directory entry is name, a word
    /// kept at zero, first child index with the high bit set, child count; a file entry is name, size, offset (for a
    /// resource the low byte holds its type), stored size with 0x40000000 when compressed (for a resource its flags,
    /// which have both high bits set). Data is aligned to 2048 bytes.
    /// IMG3: a 20-byte header (magic, version 3, item count, table size, item size 16, a 16-bit word kept as read),
    /// then 16-byte items (size or resource flags, resource type or 0, offset in 2048-byte blocks, used blocks,
    /// padding bytes of the last block), then each item's name, zero-terminated. Encrypted, the first 16 bytes of
    /// the header are one block and the table (from byte 20) is a run of blocks of its own.
    /// </remarks>
    public sealed partial class RpfArchive
    {
        private const uint Rpf2Magic = 0x32465052; // "RPF2"
        private const uint Rpf3Magic = 0x33465052; // "RPF3"
        private const uint Img3Magic = 0xA94E2A52;
        private const uint Img2Magic = 0x32524556; // "VER2", GTA San Andreas: not a GTA IV archive
        private const int Gta4BlockSize = 2048;
        private const int Img3HeaderSize = 20;
        private const uint Gta4DirectoryFlag = 0x80000000;
        private const uint Gta4CompressedFlag = 0x40000000;
        private const uint Gta4ResourceMarker = 0xC0000000;

        // Header words written back as read: the RPF word at 12 (the IMG3 word at 18) and the RPF encrypted flag.
        private uint _gta4HeaderWord;
        private uint _gta4EncryptedWord;

        /// <summary>Reads a GTA IV table when the header is one; false for any other header.</summary>
        private bool TryParseGta4(uint magic)
        {
            if (magic is Rpf2Magic or Rpf3Magic)
            {
                ParseGta4Rpf(magic == Rpf3Magic);
            }
            else if (magic == Img3Magic)
            {
                ParseImg3(encrypted: false);
            }
            else if (magic != Img2Magic && Name.EndsWith(".img", StringComparison.OrdinalIgnoreCase))
            {
                // An encrypted IMG3 shows no magic until its first block is decrypted.
                Span<byte> head = stackalloc byte[16];
                _source.ReadExactly(0, head);
                Gta4KeyOrThrow().Decrypt(head);
                if (BinaryPrimitives.ReadUInt32LittleEndian(head) != Img3Magic)
                    return false;
                ParseImg3(encrypted: true);
            }
            else
            {
                return false;
            }
            return true;
        }

        private Gta4Key Gta4KeyOrThrow() => _gta4Key
            ?? throw new RpfKeysRequiredException(RpfEncryption.Gta4, $"'{Name}' is an encrypted GTA IV archive and the GTA IV key is not set up.");

        private void ParseGta4Rpf(bool hashedNames)
        {
            Span<byte> header = stackalloc byte[20];
            _source.ReadExactly(0, header);
            uint tocSize = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4));
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(8));
            if (count == 0 || count > RpfFormat.MaxEntryCount || tocSize < count * 16L || Gta4BlockSize + (long)tocSize > _source.Length)
                throw new InvalidDataException($"'{Name}' has a damaged header ({count:N0} entries, {tocSize:N0} bytes of table).");

            var toc = new byte[tocSize];
            _source.ReadExactly(Gta4BlockSize, toc);
            uint encrypted = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(16));
            if (encrypted != 0)
                Gta4KeyOrThrow().Decrypt(toc);
            _gta4HeaderWord = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12));
            _gta4EncryptedWord = encrypted;
            Format = hashedNames ? RpfArchiveFormat.Rpf3 : RpfArchiveFormat.Rpf2;
            Encryption = encrypted != 0 ? RpfEncryption.Gta4 : RpfEncryption.None;

            long namesStart = count * 16L;
            var entries = new RpfEntry[count];
            var firstChild = new uint[count];
            var childCount = new uint[count];
            for (var i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> record = toc.AsSpan(i * 16, 16);
                uint nameWord = BinaryPrimitives.ReadUInt32LittleEndian(record);
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(4));
                uint offset = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(8));
                uint last = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(12));
                // A zero hash is that of the empty name, which the root has.
                string name = !hashedNames ? ReadName(nameWord) : nameWord == 0 ? string.Empty : HashNames.Gta4Files.Resolve(nameWord);
                if ((offset & Gta4DirectoryFlag) != 0)
                {
                    firstChild[i] = offset & ~Gta4DirectoryFlag;
                    childCount[i] = last & 0x0FFFFFFF;
                    if (childCount[i] > count)
                        throw new InvalidDataException($"'{Name}' has a damaged directory entry.");
                    entries[i] = new RpfDirectoryEntry(this, name, (int)childCount[i]) { IsRoot = i == 0 };
                }
                else if ((last & Gta4ResourceMarker) == Gta4ResourceMarker)
                {
                    entries[i] = NewGta4File(name, new Gta4EntryInfo(offset & 0x7FFFFF00, size, size, false, false, offset & 0xFF, last));
                }
                else
                {
                    bool compressed = (last & Gta4CompressedFlag) != 0;
                    entries[i] = NewGta4File(name, new Gta4EntryInfo(offset, last & ~Gta4CompressedFlag, size, compressed, false, 0, 0));
                }
            }

            LinkTable(entries, i => (firstChild[i], childCount[i]));

            string ReadName(uint nameOffset)
            {
                if (namesStart + nameOffset >= tocSize)
                    throw new InvalidDataException($"'{Name}' has a name outside its names table.");
                ReadOnlySpan<byte> rest = toc.AsSpan((int)(namesStart + nameOffset));
                int end = rest.IndexOf((byte)0);
                return RpfFormat.NameEncoding.GetString(end < 0 ? rest : rest.Slice(0, end));
            }
        }

        private void ParseImg3(bool encrypted)
        {
            var header = new byte[Img3HeaderSize];
            _source.ReadExactly(0, header);
            if (encrypted)
                Gta4KeyOrThrow().Decrypt(header.AsSpan(0, 16));
            uint version = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            uint tableSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
            if (version != 3 || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(16)) != 16 || count > RpfFormat.MaxEntryCount
                || tableSize < count * 16L || Img3HeaderSize + (long)tableSize > _source.Length)
            {
                throw new InvalidDataException($"'{Name}' has a damaged IMG3 header ({count:N0} items, {tableSize:N0} bytes of table).");
            }

            var table = new byte[tableSize];
            _source.ReadExactly(Img3HeaderSize, table);
            if (encrypted)
                Gta4KeyOrThrow().Decrypt(table);
            _gta4HeaderWord = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(18));
            _gta4EncryptedWord = encrypted ? 1u : 0u;
            Format = RpfArchiveFormat.Img3;
            Encryption = encrypted ? RpfEncryption.Gta4 : RpfEncryption.None;

            var root = new RpfDirectoryEntry(this, string.Empty, (int)count) { IsRoot = true };
            var names = table.AsSpan((int)(count * 16));
            for (var i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> item = table.AsSpan(i * 16, 16);
                uint sizeOrFlags = BinaryPrimitives.ReadUInt32LittleEndian(item);
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(4));
                long offset = (long)BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(8)) * Gta4BlockSize;
                long used = (long)BinaryPrimitives.ReadUInt16LittleEndian(item.Slice(12)) * Gta4BlockSize;
                int end = names.IndexOf((byte)0);
                if (end < 0)
                    throw new InvalidDataException($"'{Name}' has fewer names than items.");
                string name = RpfFormat.NameEncoding.GetString(names.Slice(0, end));
                names = names.Slice(end + 1);

                // A resource item holds its flags where a file holds its size; its size is what its blocks hold.
                long stored = type != 0 ? used - BinaryPrimitives.ReadUInt16LittleEndian(item.Slice(14)) : sizeOrFlags;
                LinkInitial(root, NewGta4File(name, type != 0
                    ? new Gta4EntryInfo(offset, stored, stored, false, false, type, sizeOrFlags)
                    : new Gta4EntryInfo(offset, stored, stored, false, false, 0, 0)));
            }

            SortChildren(root);
            _root = root;
        }

        /// <summary>A stored GTA IV file: a resource entry for an RSC5, else a binary entry.</summary>
        private RpfFileEntry NewGta4File(string name, Gta4EntryInfo info) => info.IsResource
            ? new RpfResourceFileEntry(this, name, (uint)info.StoredLength, info.ResourceFlags, 0, (uint)info.Offset) { Gta4 = info }
            : new RpfBinaryFileEntry(this, name, info.IsCompressed ? (uint)info.StoredLength : 0, (uint)info.Size, 0, (uint)info.Offset) { Gta4 = info };

        /// <summary>Copies a stored GTA IV entry, inflated where it is compressed.</summary>
        private void CopyGta4Entry(RpfFileEntry entry, Stream output, long size)
        {
            Gta4EntryInfo info = entry.Gta4;
            using Stream stored = new StoredDataStream(_source, info.Offset, info.StoredLength, null);
            using Stream data = info.IsCompressed ? new ZLibStream(stored, CompressionMode.Decompress) : stored;
            CopyExactly(data, output, size);
        }
    }
}
