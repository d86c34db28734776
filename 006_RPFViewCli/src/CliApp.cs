using RPFView.App.Services;

namespace RPFView.Cli;

public enum CliGame { Gta5, Rdr2, Gta4 }

internal enum LocatedKind { Folder, File, Archive, ArchiveFolder, ArchiveFile }
