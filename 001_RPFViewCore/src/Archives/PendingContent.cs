using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using RPFView.Core.Resources;

namespace RPFView.Core.Archives;

/// <summary>
/// New content that must be stored in an archive: a non-empty file read from disk.
///
/// <para>
/// A file is held in memory only while it is small enough to cheaply compress and hash multiple
/// times; a large file (say, a 500 MB video) stays on disk and is copied through while the
/// archive is written, so that adding one never needs that much memory. The file is checked
/// against the size and modification time that were observed here when it is copied; reading it
/// again after that interval is refused rather than silently storing a different array.
/// </para>
/// </summary>
internal sealed class PendingContent
{
    /// <summary>Files this small are kept in memory.</summary>
    public const long BufferThreshold = 64L * 1024 * 1024;

    private readonly byte[]? _data;
    private readonly string? _sourcePath;
    private readonly DateTime _sourceStamp;

    private PendingContent(byte[]? data, string? sourcePath, long length, DateTime stamp, ReadOnlySpan<byte> head)
    {
        this._data = data;
        this._sourcePath = sourcePath;
        this._sourceStamp = stamp;
        this.Length = length;
        // The first 16 bytes are enough for both resource headers: the magic, then three 32-bit
        // fields at offsets 4, 8 and 12.
        if (ResourceFile.IsRsc7(head))
        {
            this.IsResource = true;
            this.Version = (int)BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
            this.SystemFlags = BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
            this.GraphicsFlags = BinaryPrimitives.ReadUInt32LittleEndian(head[12..]);
        }
        else if (Gta4Resource.IsRsc5(head) && (BinaryPrimitives.ReadUInt32LittleEndian(head[8..]) & Gta4Resource.RequiredFlags) == Gta4Resource.RequiredFlags)
        {
            // GTA IV resource: keep its type and flags.
            this.IsGta4Resource = true;
            this.Gta4ResourceType = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
            this.Gta4ResourceFlags = BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
        }
    }

    /// <summary>Uncompressed size of the content.</summary>
    public long Length { get; }

    /// <summary>
    /// Whether the file is an RSC7 resource; it is then stored as a resource entry in RPF7
    /// archives rather than as an ordinary (compressed) one.
    /// </summary>
    public bool IsResource { get; }

    public int Version { get; }

    public uint SystemFlags { get; }

    public uint GraphicsFlags { get; }

    /// <summary>Whether the file is a GTA IV resource (rsc5 with the bundled flags).</summary>
    public bool IsGta4Resource { get; }

    public uint Gta4ResourceType { get; }

    public uint Gta4ResourceFlags { get; }

    public static PendingContent FromBytes(byte[] data, bool copy = true)
    {
        byte[] retained = copy ? (byte[])data.Clone() : data;
        // A file shorter than 16 bytes yields a shorter head, and the resource checks are expected
        // to reject it.
        return new PendingContent(retained, null, retained.Length, default, retained.AsSpan(0, Math.Min(16, retained.Length)));
    }

    public static PendingContent FromFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException($"'{path}' does not exist.", path);
        }

        // Files up to the threshold are read whole and handed over without a second copy, since
        // ReadAllBytes already returns a fresh array.
        if (info.Length <= BufferThreshold)
        {
            return FromBytes(File.ReadAllBytes(path), copy: false);
        }

        // Only files above the threshold reach this check, since the RPF size fields are 32-bit.
        if (info.Length > uint.MaxValue)
        {
            throw new IOException($"'{path}' is larger than 4 GiB and cannot be stored in an RPF archive.");
        }

        Span<byte> head = stackalloc byte[16];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // This file is larger than 64 MiB, so reading exactly 16 header bytes cannot hit the end.
        stream.ReadExactly(head);

        // The full path and write time are recorded so that later reads can detect a changed file.
        return new PendingContent(null, info.FullName, info.Length, info.LastWriteTimeUtc, head);
    }

    /// <summary>Opens the content for reading; each call is an independent pass over it.</summary>
    public Stream OpenRead()
    {
        if (this._data is not null)
        {
            // Each reader gets its own read-only stream over the shared array, so passes cannot
            // disturb each other.
            return new MemoryStream(this._data, writable: false);
        }

        // Every disk-backed read is checked first, because the length recorded here is what ends
        // up in the archive table.
        this.CheckSourceUnchanged();
        return new FileStream(this._sourcePath!, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan);
    }

    /// <summary>Reads the whole content into a new array.</summary>
    public byte[] ToArray()
    {
        if (this._data is not null)
        {
            // A copy is returned so that callers cannot change the content that will be written.
            return (byte[])this._data.Clone();
        }

        if (this.Length > Array.MaxLength)
        {
            throw new InvalidOperationException("The file is too large to load into memory; use ExtractTo instead.");
        }

        using Stream stream = this.OpenRead();
        var bytes = new byte[this.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>The in-memory copy, when the file is below <see cref="BufferThreshold"/>.</summary>
    public byte[]? Buffer => this._data;

    /// <summary>A data source over the content, for the part of the archive it becomes.</summary>
    public RpfDataSource CreateSource()
    {
        if (this._data is not null)
        {
            return new MemoryDataSource(this._data);
        }

        this.CheckSourceUnchanged();
        return new FileDataSource(this._sourcePath!);
    }

    /// <summary>
    /// Throws when the file has changed since it was read; call only when the content might still
    /// be copied (re-reading it at that point would store a different array while the directory
    /// header keeps describing the old one).
    /// </summary>
    public void CheckSourceUnchanged()
    {
        if (this._sourcePath is null)
        {
            return;
        }

        var info = new FileInfo(this._sourcePath);
        // A change in size or in write time counts as a change; the file's bytes are not compared.
        if (!info.Exists || info.Length != this.Length || info.LastWriteTimeUtc != this._sourceStamp)
        {
            throw new IOException($"The imported file '{this._sourcePath}' was changed or removed after it was added to the archive.");
        }
    }
}
