using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace RPFView.Core.Archives;

/// <summary>
/// Rewrites a whole RPF7 archive tree into a stream.
///
/// <para>
/// Files are copied one at a time through a 1 MiB buffer, so large files (e.g. a 500 MB video)
/// never pass through memory. New files are tried with a deflate pass and stored uncompressed
/// when that does not make them smaller.
/// </para>
/// </summary>
internal sealed partial class RpfWriter
{
    private const int CopyBufferSize = 1024 * 1024;

    private readonly Stream _out;
    private readonly IProgress<double>? _progress;
    private readonly CancellationToken _ct;
    private readonly byte[] _buffer = new byte[CopyBufferSize];
    private long _doneWork;
    private double _lastReported = -1;

    // Progress is reported per stored byte relative to the sum over the whole archive tree, so
    // that a nested image does not restart the bar at 0.
    private long _totalWork = 1;

    public RpfWriter(Stream output, IProgress<double>? progress, CancellationToken ct)
    {
        this._out = output;
        this._progress = progress;
        this._ct = ct;
    }

    /// <summary>
    /// A valid, empty RPF7 archive: the header, a root directory record without children and an
    /// empty names table, padded to 512 bytes.
    /// </summary>
    public static byte[] CreateEmptyArchive()
    {
        var archive = new byte[RpfFormat.BlockSize];
        // Magic of an RPF7 header.
        BinaryPrimitives.WriteUInt32LittleEndian(archive, RpfFormat.Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(archive.AsSpan(4), 1); // entries
        BinaryPrimitives.WriteUInt32LittleEndian(archive.AsSpan(8), 16); // names length
        // The archive is marked as unencrypted (Open), so the table that follows is read in plain
        // form.
        BinaryPrimitives.WriteUInt32LittleEndian(archive.AsSpan(12), (uint)RpfEncryption.Open);
        // The root is the single entry, a directory record at offset 16 whose name offset is 0.
        BinaryPrimitives.WriteUInt32LittleEndian(archive.AsSpan(20), RpfFormat.DirectoryMarker); // directory marker
        BinaryPrimitives.WriteUInt32LittleEndian(archive.AsSpan(24), 0); // first child index
        BinaryPrimitives.WriteUInt32LittleEndian(archive.AsSpan(28), 0); // child count
        return archive;
    }

    /// <summary>Writes <paramref name="archive"/> from its first byte to the end of the stream.</summary>
    public void WriteTopLevel(RpfArchive archive)
    {
        // The minimum of 1 keeps the progress ratio defined when the archive holds no data.
        this._totalWork = Math.Max(1, EstimateWork(archive));
        // Writing always starts at the beginning of the stream, so the stream must be seekable and
        // any earlier content is overwritten.
        this._out.Position = 0;
        WriteArchive(archive);

        // Drop whatever remained of a longer previous content.
        this._out.SetLength(this._out.Position);
        this.Report(force: true);
    }

    private static long EstimateWork(RpfArchive archive)
    {
        long work = 0;
        foreach (RpfEntry entry in archive.Entries)
        {
            if (entry is not RpfFileEntry file)
            {
                continue;
            }

            // A nested archive counts as the sum of its own files, matching the per-byte AddWork
            // calls made while it is rewritten.
            if (file is RpfBinaryFileEntry binary && archive.GetNestedForRebuild(binary) is { } nested)
            {
                work += EstimateWork(nested);
            }
            else
            {
                // Empty files still count as one unit so that they show up in the total.
                work += Math.Max(file.StoredSize, 1);
            }
        }
        return work;
    }

    /// <summary>
    /// Orders the archive breadth-first: the root, then the children of each directory in turn.
    /// Each directory's contents therefore occupy one contiguous run of the table.
    /// </summary>
    private static (List<RpfEntry> Entries, int[] StartOf) Layout(RpfDirectoryEntry root)
    {
        var entries = new List<RpfEntry> { root };
        var childStart = new List<int> { 0 };
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i] is not RpfDirectoryEntry directory)
            {
                continue;
            }

            // A directory's children are appended as one block, so its first child index is the
            // table length at this point.
            childStart[i] = entries.Count;
            List<RpfEntry> children = directory.ChildList;

            // Children must be in name order; sort them only when they are not already.
            for (var first = 1; first < children.Count; first++)
            {
                if (RpfNameComparer.Instance.Compare(children[first - 1].Name, children[first].Name) > 0)
                {
                    children.Sort(static (a, b) => RpfNameComparer.Instance.Compare(a.Name, b.Name));
                    break;
                }
            }

            entries.AddRange(children);
            for (var child = 0; child < children.Count; child++)
            {
                childStart.Add(0);
            }
        }

        return (entries, childStart.ToArray());
    }

    private static (byte[] Table, uint[] Offsets) BuildNames(List<RpfEntry> entries, RpfArchive archive)
    {
        var nameOffset = new uint[entries.Count];
        // Names are shared by exact text, so two entries called "a" in different directories point
        // at one string.
        var byName = new Dictionary<string, uint>(StringComparer.Ordinal) { [""] = 0 };
        using var names = new MemoryStream();
        names.WriteByte(0); // offset 0 is reserved for the root entry
        for (var e = 1; e < entries.Count; e++)
        {
            string name = entries[e].Name;
            if (!byName.TryGetValue(name, out uint offset))
            {
                // Each distinct name is stored once; later entries with the same name reuse it.
                offset = (uint)names.Length;
                byte[] encoded = RpfFormat.NameEncoding.GetBytes(name);
                names.Write(encoded);
                names.WriteByte(0);
                byName[name] = offset;
                // Checking inside the loop stops early instead of encoding every name of an
                // oversized archive.
                if (names.Length > RpfFormat.MaxNamesLength)
                {
                    throw new InvalidOperationException($"The names table of '{archive.Name}' exceeds 64 KiB; "
                        + "the archive has too many distinct entry names. Split it into several archives.");
                }
            }

            nameOffset[e] = offset;
        }

        // The table is padded to a 16-byte multiple, which the records count in; the padding alone
        // can push it over the limit, hence the second check.
        while (names.Length % 16 != 0)
        {
            names.WriteByte(0);
        }

        if (names.Length > RpfFormat.MaxNamesLength)
        {
            throw new InvalidOperationException($"The names table of '{archive.Name}' exceeds 64 KiB; "
                + "the archive has too many distinct entry names. Split it into several archives.");
        }

        return (names.ToArray(), nameOffset);
    }

    // --- files --------------------------------------------------------------

    /// <summary>Writes one file entry's data and fills in its table record.</summary>
    private void WriteBinary(RpfArchive archive, RpfBinaryFileEntry entry, long archiveStart, uint nameOffset, Span<byte> record)
    {
        this.PadToBlock(archiveStart);
        // The limit 8388606 is one block lower than the resource limit, keeping the 24-bit block
        // field below the value of the resource marker bit.
        uint blockOffset = this.GetBlockOffset(archiveStart, RpfFormat.MaxBinaryOffset, entry, archive);

        uint storedCompressed;
        uint storedSize;

        if (archive.GetNestedForRebuild(entry) is { } nested)
        {
            long size = this.WriteArchive(nested);
            if (size > uint.MaxValue)
            {
                throw new InvalidOperationException($"Nested archive '{entry.Name}' is larger than 4 GiB.");
            }

            // Compressed size 0 marks data stored uncompressed.
            storedCompressed = 0;
            storedSize = (uint)size;
        }
        else if (entry.Pending is { } pending)
        {
            pending.CheckSourceUnchanged();
            storedSize = (uint)pending.Length;

            // Archive images and files under 32 bytes are stored without compression.
            storedCompressed = RpfFormat.IsRpfName(entry.Name) || pending.Length < 32
                ? 0
                : this.TryWriteCompressed(pending);
            // A result of 0 means compression did not pay off and the output was rolled back, so
            // the raw bytes are written in its place.
            if (storedCompressed == 0)
            {
                using Stream content = pending.OpenRead();
                this.Copy(content, pending.Length);
            }
        }
        else
        {
            (long offset, long length) = archive.GetStoredRange(entry);
            // Existing data is copied exactly as stored (compressed or not) and keeps its recorded
            // sizes; the decryptor is passed along because the new record says encryption 0.
            using var data = new StoredDataStream(archive.Source, offset, length, archive.GetDecryptor(entry));
            this.Copy(data, length);
            storedCompressed = entry.StoredCompressedSize;
            storedSize = entry.StoredUncompressedSize;
        }

        // Packed layout: name offset in bits 0-15, compressed size in bits 16-39, block offset in
        // bits 40-63.
        ulong packed = nameOffset
            | ((ulong)storedCompressed << 16)
            | ((ulong)blockOffset << 40);
        BinaryPrimitives.WriteUInt64LittleEndian(record, packed);
        BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), storedSize);
        BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(12), 0); // encryption
    }

    /// <summary>
    /// Deflates the file and writes the result if it is strictly smaller than the content;
    /// otherwise rolls the output back and returns 0. The compressed size must also fit in the
    /// 24-bit field.
    /// </summary>
    private uint TryWriteCompressed(PendingContent pending)
    {
        long basePosition = this._out.Position;
        // The output must be at least one byte smaller than the input and fit in 24 bits, with
        // 0xFFFFFF kept free. A 100-byte file, for example, may compress to at most 99 bytes.
        long limit = Math.Min(pending.Length - 1, (1L << 24) - 2);
        var counted = new LimitedWriteStream(this._out, limit);

        long compressedWork = this._doneWork;
        using Stream content = pending.OpenRead();
        // Disposing the DeflateStream flushes its last block through the limiter before Exceeded
        // is read.
        using (var deflate = new DeflateStream(counted, CompressionLevel.Optimal, leaveOpen: true))
        {
            int read;
            while (!counted.Exceeded && (read = content.Read(this._buffer, 0, this._buffer.Length)) > 0)
            {
                this._ct.ThrowIfCancellationRequested();
                deflate.Write(this._buffer, 0, read);
                this.AddWork(read);
            }
        }

        if (counted.Exceeded)
        {
            // The rollback moves the position back; the bytes already written stay behind and are
            // overwritten by the plain copy that follows.
            this._out.Position = basePosition;
            // Work counted during the failed attempt is taken back, because the plain copy counts
            // the same bytes again.
            this._doneWork = compressedWork;
            return 0;
        }

        return (uint)counted.Written;
    }

    // --- resources ----------------------------------------------------------

    /// <summary>
    /// Resources are copied as they are. The 24-bit size field saturates at 0xFFFFFF; larger
    /// sizes are written into the resource header instead.
    /// </summary>
    private void WriteResource(RpfArchive archive, RpfResourceFileEntry entry, long archiveStart, uint nameOffset, Span<byte> record)
    {
        this.PadToBlock(archiveStart);
        uint blockOffset = this.GetBlockOffset(archiveStart, RpfFormat.MaxResourceOffset, entry, archive);

        long size;
        uint systemFlags;
        uint graphicsFlags;
        Span<byte> head = stackalloc byte[16];
        if (entry.Pending is { } pending)
        {
            pending.CheckSourceUnchanged();
            size = pending.Length;
            CheckResourceSize(size, entry);
            systemFlags = pending.SystemFlags;
            graphicsFlags = pending.GraphicsFlags;
            using Stream content = pending.OpenRead();
            content.ReadExactly(head);
            // When the record cannot hold the size (0xFFFFFF and above), the real size goes into
            // the copied 16-byte header instead.
            if (size >= RpfFormat.ResourceSizeMarker)
            {
                RpfFormat.WriteLargeResourceSize(head, (uint)size);
            }

            this._out.Write(head);
            this.AddWork(head.Length);
            this.Copy(content, size - head.Length);
        }
        else
        {
            (long offset, long length) = archive.GetStoredRange(entry);
            size = length;
            CheckResourceSize(size, entry);
            systemFlags = entry.StoredSystemFlags;
            graphicsFlags = entry.StoredGraphicsFlags;

            archive.Source.ReadExactly(offset, head);
            if (size >= RpfFormat.ResourceSizeMarker)
            {
                RpfFormat.WriteLargeResourceSize(head, (uint)size);
            }

            this._out.Write(head);
            this.AddWork(head.Length);
            using var data = new StoredDataStream(archive.Source, offset + head.Length, length - head.Length,
                archive.GetDecryptor(entry));
            this.Copy(data, length - head.Length);
        }

        // The size saturates at 0xFFFFFF here; readers then take it from the resource header
        // written above.
        uint small = (uint)Math.Min(size, RpfFormat.ResourceSizeMarker);
        BinaryPrimitives.WriteUInt16LittleEndian(record, (ushort)nameOffset);
        record[2] = (byte)small;
        record[3] = (byte)(small >> 8);
        record[4] = (byte)(small >> 16);
        record[5] = (byte)blockOffset;
        record[6] = (byte)(blockOffset >> 8);
        // High bit set: resource entry.
        record[7] = (byte)((blockOffset >> 16) | 0x80);
        BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(8), systemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(12), graphicsFlags);
    }

    private static void CheckResourceSize(long size, RpfResourceFileEntry entry)
    {
        // Anything shorter cannot hold the 16-byte header that is rewritten and copied separately.
        if (size < 16)
        {
            throw new InvalidDataException($"Resource '{entry.FullPath}' is truncated.");
        }

        if (size > uint.MaxValue)
        {
            throw new InvalidOperationException($"Resource '{entry.Name}' is larger than 4 GiB.");
        }
    }

    private uint GetBlockOffset(long archiveStart, uint max, RpfFileEntry entry, RpfArchive archive)
    {
        // Offsets count 512-byte blocks from the start of the archive that contains the entry, not
        // from the start of the output stream.
        long blocks = (this._out.Position - archiveStart) / RpfFormat.BlockSize;
        if (blocks > max)
        {
            throw new InvalidOperationException(
                $"'{archive.Name}' is too large: the data of '{entry.Name}' would start beyond the 4 GiB addressable by RPF7 entries.");
        }

        return (uint)blocks;
    }

    // --- low level output ---------------------------------------------------

    /// <summary>Reads exactly <paramref name="expected"/> bytes from the input into the output.</summary>
    private long Copy(Stream input, long expected)
    {
        long copied = 0;
        while (copied < expected)
        {
            this._ct.ThrowIfCancellationRequested();
            int read = input.Read(this._buffer, 0, (int)Math.Min(this._buffer.Length, expected - copied));
            if (read <= 0)
            {
                break;
            }

            this._out.Write(this._buffer, 0, read);
            copied += read;
            this.AddWork(read);
        }

        // A source that ends early is an error; a short entry must never be written into the
        // archive.
        if (copied != expected)
        {
            throw new InvalidDataException($"Unexpected end of data while copying ({copied:N0} of {expected:N0} bytes).");
        }

        return copied;
    }

    /// <summary>
    /// Pads to the next block boundary measured from the start of the archive data — a no-op
    /// when the position is already aligned.
    /// </summary>
    private void PadToBlock(long archiveStart)
    {
        long length = this._out.Position - archiveStart;
        long pad = RpfFormat.Align(length) - length;
        this.WriteZeros(pad);
    }

    private void WriteZeros(long count)
    {
        if (count <= 0)
        {
            return;
        }

        // Only the part of the buffer that will be written is cleared, since the zeroed bytes are
        // reused for every pass.
        Array.Clear(this._buffer, 0, (int)Math.Min(this._buffer.Length, count));
        while (count > 0)
        {
            int write = (int)Math.Min(this._buffer.Length, count);
            this._out.Write(this._buffer, 0, write);
            count -= write;
        }
    }

    private void AddWork(long amount)
    {
        this._doneWork += amount;
        this.Report(force: false);
    }

    private void Report(bool force)
    {
        if (this._progress is null)
        {
            return;
        }

        // Ongoing progress stops at 0.99, so only the forced final report ever shows completion.
        double value = force ? 1.0 : Math.Min(0.99, (double)this._doneWork / this._totalWork);
        // Reports are sent only after a rise of at least half a percent, to keep the number of
        // callbacks down.
        if (force || value - this._lastReported >= 0.005)
        {
            this._lastReported = value;
            this._progress.Report(value);
        }
    }

    // --- write-only wrapper -------------------------------------------------

    /// <summary>
    /// A write-only stream that forwards writes to an inner stream until more than <c>limit</c>
    /// bytes would be written; from then on it sets <see cref="Exceeded"/> and drops all writes.
    /// </summary>
    private sealed class LimitedWriteStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _limit;

        public LimitedWriteStream(Stream inner, long limit)
        {
            this._inner = inner;
            this._limit = limit;
        }

        public long Written { get; private set; }

        public bool Exceeded { get; private set; }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => this.Written;

        public override long Position
        {
            get => this.Written;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            this.Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (this.Exceeded)
            {
                return;
            }

            // One write that would cross the limit is dropped entirely rather than split, so
            // Written never goes past the limit.
            if (this.Written + buffer.Length > this._limit)
            {
                this.Exceeded = true;
                return;
            }

            this._inner.Write(buffer);
            this.Written += buffer.Length;
        }

        public override void Flush() => this._inner.Flush();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
