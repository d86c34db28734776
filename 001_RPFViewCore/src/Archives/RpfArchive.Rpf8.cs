using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;

namespace RPFView.Core.Archives
{
    /// <summary>The RDR2 (RPF8) table of contents and stored data; RDR2 archives are read-only.</summary>
    /// <remarks>
    /// The code fixes the 24-byte entries (three u64 words, decoded by <see cref="Rpf8EntryInfo"/>), hashed names,
    /// extension id 0xFE for directories and key id 0xFF for plain payloads. What it leaves open is read here in
    /// the plainest way that fits those and RPF7:
    /// <list type="bullet">
    /// <item>header, 16 bytes: magic, entry count, a word this reader does not need (there is no names table), and
    /// at offset 12 the table's encryption marker, 0 for a plain table; the table follows the header;</item>
    /// <item>entry 0 is the root directory; a directory's third word holds its first child's index (low half) and
    /// its child count (high half), and children follow their directory, as in RPF7;</item>
    /// <item>which extension each file extension id stands for is not known, so a file's name ends in <c>.ext_XX</c>
    /// (XX its id in hex) rather than in a guessed extension, and a nested archive is not known as one by its
    /// name (<see cref="OpenNested"/> still opens it);</item>
    /// <item>compressor 0 is stored, 1 raw deflate, 2 Oodle;</item>
    /// <item>a resource's 16-byte stored header is given out as an RSC8 header made from the entry's flags.</item>
    /// </list>
    /// The RDR2 cipher is in neither the code nor the key file, so an encrypted table or payload gives
    /// <see cref="RpfKeysRequiredException"/> (<see cref="RpfEncryption.Rdr2"/>), never a wrong tree.
    /// </remarks>
    public sealed partial class RpfArchive
    {
        private const uint Rpf8Magic = 0x52504638;
        private const int Rpf8EntrySize = 24;

        private void ParseRpf8()
        {
            Format = RpfArchiveFormat.Rpf8;
            Encryption = RpfEncryption.Rdr2;

            Span<byte> header = stackalloc byte[RpfFormat.HeaderSize];
            _source.ReadExactly(0, header);
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(4));
            if (BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12)) != 0)
                throw KeysRequired(Name);

            long tableLength = (long)count * Rpf8EntrySize;
            if (count == 0 || count > RpfFormat.MaxEntryCount || RpfFormat.HeaderSize + tableLength > _source.Length)
                throw new InvalidDataException($"'{Name}' has a damaged header ({count:N0} entries).");
            var table = new byte[tableLength];
            _source.ReadExactly(RpfFormat.HeaderSize, table);

            var entries = new RpfEntry[count];
            var infos = new Rpf8EntryInfo[count];
            for (var i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> record = table.AsSpan(i * Rpf8EntrySize, Rpf8EntrySize);
                var info = infos[i] = new Rpf8EntryInfo(BinaryPrimitives.ReadUInt64LittleEndian(record),
                    BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(8)), BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(16)));
                string name = HashNames.Rdr2Files.Resolve(info.Hash);
                if (info.IsDirectory)
                {
                    entries[i] = new RpfDirectoryEntry(this, i == 0 ? string.Empty : name, (int)Math.Min(info.PhysicalFlags, count))
                    {
                        IsRoot = i == 0,
                    };
                    continue;
                }

                name += $".ext_{info.ExtensionId:X2}";
                if (info.PayloadLength < 0 || info.Offset + info.OnDiskSize > _source.Length)
                    throw new InvalidDataException($"'{Name}' has a damaged entry for '{name}'.");
                entries[i] = info.IsResource
                    ? new RpfResourceFileEntry(this, name, (uint)info.OnDiskSize, info.VirtualFlags, info.PhysicalFlags, (uint)info.Offset) { Rpf8 = info }
                    : new RpfBinaryFileEntry(this, name, info.Compressor != 0 ? (uint)info.PayloadLength : 0, (uint)info.Size,
                        info.IsEncrypted ? 1u : 0u, (uint)info.Offset) { Rpf8 = info };
            }

            LinkTable(entries, i => (infos[i].VirtualFlags, infos[i].PhysicalFlags));
        }

        /// <summary>Copies an RPF8 entry: its payload decompressed, after an RSC8 header for a resource.</summary>
        private void CopyRpf8Entry(RpfFileEntry entry, Stream output, long size)
        {
            Rpf8EntryInfo info = entry.Rpf8;
            if (info.IsEncrypted)
                throw KeysRequired(entry.Name);

            if (entry is RpfResourceFileEntry)
            {
                Span<byte> head = stackalloc byte[16];
                head.Clear();
                BinaryPrimitives.WriteUInt32LittleEndian(head, ResourceFile.Rsc8Magic);
                head[4] = (byte)info.ResourceId;
                BinaryPrimitives.WriteUInt32LittleEndian(head.Slice(8), info.VirtualFlags);
                BinaryPrimitives.WriteUInt32LittleEndian(head.Slice(12), info.PhysicalFlags);
                output.Write(head);
                size -= 16;
            }

            switch (info.Compressor)
            {
                case 0:
                case 1:
                    using (Stream stored = new StoredDataStream(_source, info.PayloadOffset, info.PayloadLength, null))
                    using (Stream data = info.Compressor == 1 ? new DeflateStream(stored, CompressionMode.Decompress) : stored)
                        CopyExactly(data, output, size);
                    break;
                case 2:
                    var packed = new byte[info.PayloadLength];
                    _source.ReadExactly(info.PayloadOffset, packed);
                    var unpacked = new byte[size];
                    Oodle.Decompress(packed, unpacked, FilePath);
                    output.Write(unpacked);
                    break;
                default:
                    throw new InvalidDataException($"'{entry.Name}' is stored with compressor {info.Compressor}, which is not known.");
            }
        }

        /// <summary>The answer for RDR2-encrypted data: the keys are wanted, and even with them the cipher is not known.</summary>
        private RpfKeysRequiredException KeysRequired(string what) => new(RpfEncryption.Rdr2, _rdr2Keys is null
            ? $"'{what}' is encrypted; the Red Dead Redemption 2 keys are needed to read it."
            : $"'{what}' is encrypted with the Red Dead Redemption 2 cipher, which RPFView cannot decrypt.");
    }
}
