using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using RPFView.Core.Hashing;

namespace RPFView.Core.Archives
{
    /// <summary>
    /// Writes a GTA IV archive with its edits in its own format (the layout read in <c>RpfArchive.Gta4.cs</c>):
    /// the data first, each file at a 2048-byte boundary, then the header and table, encrypted again if they were.
    /// Stored files are copied as they are; new files are zlib-compressed in RPF2/RPF3 when that makes them smaller,
    /// and a new RSC5 resource keeps the type and flags of its header.
    /// </summary>
    public sealed partial class RpfArchive
    {
        /// <summary>Where a file was written and what the table says of it.</summary>
        private readonly record struct Gta4Written(long Offset, long Stored, long Size, bool Compressed, uint Type, uint Flags);

        /// <summary>Writes the whole GTA IV archive with its edits, in its own format.</summary>
        private void WriteGta4(Stream output, IProgress<double>? progress, CancellationToken ct)
        {
            // An IMG archive holds no folders, and its root has neither a record nor a name.
            bool img = Format == RpfArchiveFormat.Img3;

            // Table order: the root, then each directory's children as one run (RpfWriter.Layout does the same).
            var table = new List<RpfEntry> { _root };
            var firstChild = new Dictionary<RpfEntry, int>(ReferenceEqualityComparer.Instance);
            // The table grows while it is walked. For a root with folder A and file b: [root, A,
            // b, A's children…], so firstChild[root] = 1 and firstChild[A] = 3.
            for (var i = 0; i < table.Count; i++)
            {
                if (table[i] is not RpfDirectoryEntry directory)
                    continue;
                // Index 0 is the root. Any other directory cannot be stored in IMG.
                if (img && i > 0)
                    throw new NotSupportedException($"'{Name}' is an IMG archive, which holds no folders ('{directory.Path}').");
                firstChild[directory] = table.Count;
                table.AddRange(directory.ChildList);
            }

            // RPF2 names, each stored once.
            var names = new MemoryStream();
            var nameOffsets = new Dictionary<string, uint>(StringComparer.Ordinal);
            // RPF3 stores a name hash in each record instead of a name table, so the names stay
            // empty there.
            if (Format != RpfArchiveFormat.Rpf3)
            {
                foreach (RpfEntry entry in table)
                {
                    // Entries with the same name share one offset into the name table.
                    if ((img && entry == _root) || nameOffsets.ContainsKey(entry.Name))
                        continue;
                    nameOffsets[entry.Name] = (uint)names.Length;
                    names.Write(RpfFormat.NameEncoding.GetBytes(entry.Name));
                    names.WriteByte(0);
                }
            }

            // In IMG, the root has no record.
            int count = img ? table.Count - 1 : table.Count;
            long tocStart = img ? Img3HeaderSize : Gta4BlockSize;
            // Each record is 16 bytes, followed by the names. For example, 10 records and 100
            // bytes of names give 260 bytes, padded to 272 when encrypted.
            long tocSize = count * 16L + names.Length;
            // An encrypted RPF table is padded to whole blocks so that all of it is encrypted.
            if (!img && _gta4EncryptedWord != 0)
                tocSize = (tocSize + 15) & ~15L;
            // The header stores the table size as a 32-bit word.
            if (tocSize > uint.MaxValue)
                throw new InvalidDataException($"'{Name}' has too many entries for a GTA IV archive.");

            // total starts at 1 so that an archive with no files does not divide by zero.
            long total = 1, done = 0;
            foreach (RpfEntry entry in table)
                total += (entry as RpfFileEntry)?.StoredSize ?? 0;

            var files = new Dictionary<RpfEntry, Gta4Written>(ReferenceEqualityComparer.Instance);
            // The data starts at the first 2048-byte boundary past the table. The header and table
            // are written last, once every offset is known.
            output.Position = Gta4Align(tocStart + tocSize);
            foreach (RpfEntry entry in table)
            {
                if (entry is not RpfFileEntry file)
                    continue;
                ct.ThrowIfCancellationRequested();
                output.Position = Gta4Align(output.Position);
                // Files in an IMG archive are never compressed.
                files[file] = WriteGta4File(output, file, compress: !img);
                done += file.StoredSize;
                progress?.Report((double)done / total);
            }
            // The stream is cut here, so the archive ends on a block boundary and none of an
            // older, longer file remains.
            long end = Gta4Align(output.Position);

            var toc = new byte[tocSize];
            for (var i = img ? 1 : 0; i < table.Count; i++)
            {
                RpfEntry entry = table[i];
                Span<byte> record = toc.AsSpan((img ? i - 1 : i) * 16, 16);
                if (img)
                {
                    Gta4Written w = files[entry];
                    long blocks = (w.Stored + Gta4BlockSize - 1) / Gta4BlockSize;
                    if (blocks > ushort.MaxValue)
                        throw new InvalidDataException($"'{entry.Name}' is too large for an IMG archive.");
                    // A Type other than 0 marks a resource. Its first word holds the flags; for
                    // any other file it holds the size.
                    BinaryPrimitives.WriteUInt32LittleEndian(record, w.Type != 0 ? w.Flags : (uint)w.Size);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(4), w.Type);
                    // Offsets are 2048-aligned, so the block number is exact.
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), (uint)(w.Offset / Gta4BlockSize));
                    BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(12), (ushort)blocks);
                    BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(14), (ushort)(blocks * Gta4BlockSize - w.Stored));
                    continue;
                }

                BinaryPrimitives.WriteUInt32LittleEndian(record,
                    Format == RpfArchiveFormat.Rpf3 ? Gta4NameHash(entry.Name) : nameOffsets[entry.Name]);
                if (entry is RpfDirectoryEntry directory)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), Gta4DirectoryFlag | (uint)firstChild[directory]);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(12), (uint)directory.ChildList.Count);
                }
                else if (files[entry] is { Type: not 0 } resource)
                {
                    // The offset and the type share one word. The type must fit in the low byte,
                    // which a 2048-aligned offset leaves clear, and the offset must stay within
                    // 0x7FFFFF00.
                    if (resource.Type > 0xFF || resource.Offset > 0x7FFFFF00)
                        throw new InvalidDataException($"'{entry.Name}' cannot be stored as a resource of a GTA IV archive.");
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(4), (uint)resource.Size);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), (uint)resource.Offset | resource.Type);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(12), resource.Flags);
                }
                else
                {
                    Gta4Written w = files[entry];
                    if (w.Offset > uint.MaxValue)
                        throw new InvalidDataException($"'{Name}' is too large for a GTA IV archive.");
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(4), (uint)w.Size);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), (uint)w.Offset);
                    // The compressed flag is ORed into the word that holds the stored size.
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(12), (uint)w.Stored | (w.Compressed ? Gta4CompressedFlag : 0));
                }
            }
            names.ToArray().CopyTo(toc, count * 16);

            var header = new byte[img ? Img3HeaderSize : Gta4BlockSize];
            if (img)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(header, Img3Magic);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 3);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)count);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)tocSize);
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(16), 16);
                BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(18), (ushort)_gta4HeaderWord);
            }
            else
            {
                BinaryPrimitives.WriteUInt32LittleEndian(header, Format == RpfArchiveFormat.Rpf3 ? Rpf3Magic : Rpf2Magic);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)tocSize);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)count);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), _gta4HeaderWord);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), _gta4EncryptedWord);
            }
            if (_gta4EncryptedWord != 0)
            {
                // In IMG, the first 16 bytes of the header are encrypted as well; an RPF header
                // stays plain.
                if (img)
                    Gta4KeyOrThrow().Encrypt(header.AsSpan(0, 16));
                Gta4KeyOrThrow().Encrypt(toc);
            }

            // The header and table fill the space that was skipped before the data was written.
            output.Position = 0;
            output.Write(header);
            output.Position = tocStart;
            output.Write(toc);
            output.SetLength(end);
            output.Position = end;
            progress?.Report(1);
        }

        /// <summary>Writes one file at the stream's position: a stored one as it is, a new one compressed where it helps.</summary>
        private Gta4Written WriteGta4File(Stream output, RpfFileEntry file, bool compress)
        {
            long offset = output.Position;
            // A file with nothing staged is copied byte for byte, and its table values,
            // compression and resource fields are kept as they were read.
            if (file.Pending is not { } pending)
            {
                Gta4EntryInfo info = file.Gta4;
                using (var stored = new StoredDataStream(_source, info.Offset, info.StoredLength, null))
                    CopyExactly(stored, output, info.StoredLength);
                return new Gta4Written(offset, info.StoredLength, info.Size, info.IsCompressed, info.ResourceType, info.ResourceFlags);
            }

            // A GTA IV resource is written as it is, never compressed, with the type and flags
            // taken from its own header.
            if (pending.IsGta4Resource)
            {
                using (Stream content = pending.OpenRead())
                    CopyExactly(content, output, pending.Length);
                return new Gta4Written(offset, pending.Length, pending.Length, false, pending.Gta4ResourceType, pending.Gta4ResourceFlags);
            }

            if (compress)
            {
                using (Stream content = pending.OpenRead())
                using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
                    content.CopyTo(zlib);
                // This is measured after the zlib stream is disposed, which flushes its last
                // block. A 1000-byte file that compresses to 1000 bytes or more is stored raw.
                long stored = output.Position - offset;
                if (stored < pending.Length)
                    return new Gta4Written(offset, stored, pending.Length, true, 0, 0);
                output.Position = offset;
                // Truncating drops the compressed bytes already written, so the raw copy starts
                // clean at offset.
                output.SetLength(offset);
            }

            using (Stream content = pending.OpenRead())
                CopyExactly(content, output, pending.Length);
            return new Gta4Written(offset, pending.Length, pending.Length, false, 0, 0);
        }

        /// <summary>
        /// This rounds up to the next multiple of 2048: 2049 becomes 4096, and 2048 stays 2048. The
        /// mask works only for a power-of-two block size.
        /// </summary>
        private static long Gta4Align(long value) => (value + Gta4BlockSize - 1) & ~(long)(Gta4BlockSize - 1);

        /// <summary>The RPF3 name word: the hash a <c>hash_XXXXXXXX</c> name stands for, else the name's hash.</summary>
        private static uint Gta4NameHash(string name)
            => name.Length == 13 && name.StartsWith("hash_", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(name.AsSpan(5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hash)
                ? hash
                : Jenkins.Hash(name);
    }
}
