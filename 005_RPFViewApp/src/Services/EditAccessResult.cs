namespace RPFView.App.Services;

/// <summary>
/// Where an edit may go: the archive itself, or its copy in the mods folder when
/// <paramref name="Redirected"/> (<paramref name="CopyCreated"/> when that copy was made just now).
/// </summary>
public sealed record EditAccessResult(string ArchiveFilePath, bool Redirected, bool CopyCreated);
