using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RPFView.Core.Archives;

internal sealed partial class RpfWriter
{
    /// <summary>
    /// Writes one RPF7 archive (header, table, names, then each file's data on 512-byte blocks) from the
    /// current position, nested archives included; returns the bytes written from the archive's start.
    /// </summary>
    private long WriteArchive(RpfArchive archive)
    {
        long archiveStart = this._out.Position;
        (List<RpfEntry> entries, int[] startOf) = Layout(archive.Root);
        (byte[] names, uint[] nameOffsets) = BuildNames(entries, archive);

        // The header and table are written last; their space is reserved first, up to the first block.
        var table = new byte[entries.Count * RpfFormat.EntrySize];
        long tableEnd = RpfFormat.HeaderSize + table.Length + names.Length;
        this.WriteZeros(RpfFormat.Align(tableEnd));

        for (var i = 0; i < entries.Count; i++)
        {
            Span<byte> record = table.AsSpan(i * RpfFormat.EntrySize, RpfFormat.EntrySize);
            switch (entries[i])
            {
                case RpfDirectoryEntry directory:
                    BinaryPrimitives.WriteUInt32LittleEndian(record, nameOffsets[i]);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(4), RpfFormat.DirectoryMarker);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), (uint)startOf[i]);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(12), (uint)directory.ChildList.Count);
                    break;
                case RpfBinaryFileEntry binary:
                    this.WriteBinary(archive, binary, archiveStart, nameOffsets[i], record);
                    break;
                case RpfResourceFileEntry resource:
                    this.WriteResource(archive, resource, archiveStart, nameOffsets[i], record);
                    break;
            }
        }

        long end = this._out.Position;
        this._out.Position = archiveStart;
        Span<byte> header = stackalloc byte[RpfFormat.HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, RpfFormat.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(4), (uint)entries.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(8), (uint)names.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(12), (uint)RpfEncryption.Open);
        this._out.Write(header);
        this._out.Write(table);
        this._out.Write(names);
        this._out.Position = end;
        return end - archiveStart;
    }
}
