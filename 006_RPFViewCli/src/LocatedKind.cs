using RPFView.App.Services;

namespace RPFView.Cli;

internal enum LocatedKind { Folder, File, Archive, ArchiveFolder, ArchiveFile }
