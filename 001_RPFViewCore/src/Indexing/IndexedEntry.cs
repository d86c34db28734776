namespace RPFView.Core.Indexing;

/// <summary>An archive, by virtual path, together with the error it failed with.</summary>
public sealed record GameIndexFailure(string VirtualPath, Exception Error);

/// <summary>
/// One entry of an archive: the archive file holding it, its virtual path, name and size,
/// and whether it is a resource or a directory.
/// </summary>
public sealed record IndexedEntry(string? ArchiveFilePath, string VirtualPath, string Name, long Size,
                                  bool IsResource, bool IsDirectory);
