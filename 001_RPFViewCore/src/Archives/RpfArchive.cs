using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RPFView.Core.Crypto;
using RPFView.Core.Resources;

namespace RPFView.Core.Archives
{
    /// <summary>An open RPF archive: its entry tree, reading, editing and saving.</summary>
    public sealed class RpfArchive : IDisposable
    {
        // Compile surface only; the Core work replaces every body.
        private RpfArchive() => throw new NotImplementedException();

        public static RpfArchive Open(string path, GtaKeys keys, Rdr2Keys? rdr2Keys = null, Gta4Key? gta4Key = null) => throw new NotImplementedException();
        public static RpfArchive CreateNew(string path, GtaKeys keys, bool overwrite) => throw new NotImplementedException();
        public RpfArchive OpenNested(RpfBinaryFileEntry entry) => throw new NotImplementedException();
        public string Name => throw new NotImplementedException();
        public string FullPath => throw new NotImplementedException();
        public string FilePath => throw new NotImplementedException();
        public RpfArchive? Parent => throw new NotImplementedException();
        public RpfBinaryFileEntry? ParentEntry => throw new NotImplementedException();
        public RpfEncryption Encryption => throw new NotImplementedException();
        public bool IsGta4 => throw new NotImplementedException();
        public bool IsReadOnly => throw new NotImplementedException();
        public bool IsDirty => throw new NotImplementedException();
        public RpfDirectoryEntry Root => throw new NotImplementedException();
        public IReadOnlyList<RpfEntry> Entries => throw new NotImplementedException();
        public RpfEntry? FindEntry(string innerPath, out RpfArchive? owner) => throw new NotImplementedException();
        public byte[] ExtractFile(RpfFileEntry entry) => throw new NotImplementedException();
        public ResourceFile ExtractResource(RpfResourceFileEntry entry) => throw new NotImplementedException();
        public void ExtractToFile(RpfFileEntry entry, string destinationPath) => throw new NotImplementedException();
        public bool HasChangedOnDisk() => throw new NotImplementedException();
        public void DiscardChanges() => throw new NotImplementedException();
        public void Save(bool createBackup, IProgress<double>? progress, CancellationToken ct) => throw new NotImplementedException();
        public RpfDirectoryEntry CreateDirectory(RpfDirectoryEntry parent, string name) => throw new NotImplementedException();
        public RpfFileEntry AddFile(RpfDirectoryEntry parent, string name, byte[] data, bool overwrite) => throw new NotImplementedException();
        public RpfFileEntry ReplaceFile(RpfFileEntry entry, byte[] data) => throw new NotImplementedException();
        public RpfFileEntry ImportFile(RpfDirectoryEntry parent, string sourceFile, bool overwrite) => throw new NotImplementedException();
        public RpfDirectoryEntry ImportFolder(RpfDirectoryEntry parent, string sourceFolder, bool overwrite) => throw new NotImplementedException();
        public void Rename(RpfEntry entry, string newName) => throw new NotImplementedException();
        public void Delete(RpfEntry entry) => throw new NotImplementedException();

        public sealed class EditSnapshot
        {
            public RpfArchive Archive => throw new NotImplementedException();
        }

        public EditSnapshot CaptureEditSnapshot() => throw new NotImplementedException();
        public bool CanRestoreEditSnapshot(EditSnapshot snapshot, ref string? reason) => throw new NotImplementedException();
        public void RestoreEditSnapshot(EditSnapshot snapshot) => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();

        internal RpfDataSource Source => throw new NotImplementedException();
        internal bool ProbeResourceEncryption(RpfResourceFileEntry entry) => throw new NotImplementedException();
        internal RpfArchive? GetNestedForRebuild(RpfBinaryFileEntry entry) => throw new NotImplementedException();
        internal (long Offset, long Length) GetStoredRange(RpfFileEntry entry) => throw new NotImplementedException();
        internal BlockTransform? GetDecryptor(RpfFileEntry entry) => throw new NotImplementedException();
    }
}
