/*
 * Declares the immutable shapes used to describe browsing: one record per listed item, one per
 * location listing (with its archive state), plus import results, progress reports and two
 * exceptions for oversized files and missing virtual paths. ItemInfo derives its folder and
 * container flags from Kind and IsArchive, and LocationInfo holds its items as a read-only list.
 */
using System.IO;
using RPFView.Core.Archives;

namespace RPFView.App.Services;

/// <summary>
/// Deriving from IOException lets handlers that catch IOException also receive this; Size and Limit
/// keep the raw numbers that the message formats with N0 grouping, such as 1,048,576.
/// </summary>
public sealed class FileTooLargeException : IOException
{
    public FileTooLargeException(string path, long size, long limit)
        : base($"'{path}' is too large ({size:N0} bytes; the limit is {limit:N0} bytes).")
    {
        Size = size;
        Limit = limit;
    }

    public long Size { get; }
    public long Limit { get; }
}

// One row of the browser: a drive entry or an entry inside an archive.
// Sizes and child count stay -1 while unknown.
public sealed record ItemInfo
{
    public required string Name { get; init; }
    public required string VirtualPath { get; init; }
    public required ItemKind Kind { get; init; }
    public bool IsArchive { get; init; }
    public long Size { get; init; } = -1;
    public long StoredSize { get; init; } = -1;
    public bool IsResource { get; init; }
    public int ResourceVersion { get; init; }
    public bool IsCompressed { get; init; }
    public bool IsEncrypted { get; init; }
    public bool IsModified { get; init; }
    public DateTime? LastWriteTime { get; init; }
    public int ChildCount { get; init; } = -1;

    public bool IsDirectory => Kind is ItemKind.DiskFolder or ItemKind.ArchiveFolder;

    /// <summary>
    /// An archive file entry with IsArchive set counts as a container even though IsDirectory is
    /// false for it.
    /// </summary>
    public bool IsContainer => IsDirectory || IsArchive;

    /// <summary>
    /// This depends only on Kind, so an archive nested inside another archive still counts as
    /// in-archive.
    /// </summary>
    public bool IsInArchive => Kind is ItemKind.ArchiveFolder or ItemKind.ArchiveFile;
}

public sealed record LocationInfo
{
    public required string VirtualPath { get; init; }
    public required LocationKind Kind { get; init; }
    public required IReadOnlyList<ItemInfo> Items { get; init; }
    public string? SelectName { get; init; }
    public string? ArchiveFilePath { get; init; }
    public string? ArchivePath { get; init; }
    public RpfEncryption ArchiveEncryption { get; init; }
    public bool IsDirty { get; init; }
    public bool IsReadOnly { get; init; }

    /// <summary>
    /// Only the ArchiveFolder kind makes a location an archive.
    /// </summary>
    public bool IsArchive => Kind == LocationKind.ArchiveFolder;
}

public sealed class VirtualPathNotFoundException : Exception
{
    public VirtualPathNotFoundException(string path)
        : base($"'{path}' was not found.")
    {
        Path = path;
    }

    public string Path { get; }
}

public sealed record ImportResult(int Imported, IReadOnlyList<string> Skipped, IReadOnlyList<string> Errors);

public readonly record struct OperationProgress(double Fraction, string Status);
