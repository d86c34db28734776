using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RPFView.Core.Crypto;
using RPFView.Core.Resources;

namespace RPFView.Core.Archives
{
    /// <summary>An open RPF archive: its entry tree, reading, editing and saving.</summary>
    /// <remarks>
    /// The container format is chosen by the header magic in <see cref="Parse"/>. Each format lives in a file of its
    /// own: <c>RpfArchive.Rpf7.cs</c>, <c>RpfArchive.Rpf8.cs</c> and <c>RpfArchive.Gta4.cs</c>.
    /// </remarks>
    public sealed partial class RpfArchive : IDisposable
    {
        private readonly string _path;
        private readonly GtaKeys _keys;
        private readonly Rdr2Keys? _rdr2Keys;
        private readonly Gta4Key? _gta4Key;
        private readonly RpfDataSource _source;
        private RpfDirectoryEntry _root = null!;
        private IReadOnlyList<RpfEntry> _entries = Array.Empty<RpfEntry>();

        // Nested archives opened from this one, by the entry that holds them. Every nested archive ever opened
        // is also kept in _opened so that Dispose reaches those an undo or replace has dropped from the map.
        private readonly object _nestedLock = new();
        private Dictionary<RpfBinaryFileEntry, RpfArchive> _nested = new(ReferenceEqualityComparer.Instance);
        private readonly List<RpfArchive> _opened = new();

        private bool _dirty;
        private long _generation;
        private bool _disposed;

        private RpfArchive(RpfDataSource source, string path, RpfArchive? parent, RpfBinaryFileEntry? parentEntry,
            GtaKeys keys, Rdr2Keys? rdr2Keys, Gta4Key? gta4Key)
        {
            _source = source;
            _path = path;
            Parent = parent;
            ParentEntry = parentEntry;
            _keys = keys;
            _rdr2Keys = rdr2Keys;
            _gta4Key = gta4Key;
            Parse();
        }

        /// <summary>Opens the archive file at <paramref name="path"/>.</summary>
        /// <exception cref="RpfKeysRequiredException">The archive is encrypted and the needed keys are absent.</exception>
        /// <exception cref="InvalidDataException">The file is not a readable archive.</exception>
        public static RpfArchive Open(string path, GtaKeys keys, Rdr2Keys? rdr2Keys = null, Gta4Key? gta4Key = null)
        {
            var source = new FileDataSource(path);
            try
            {
                return new RpfArchive(source, path, null, null, keys, rdr2Keys, gta4Key);
            }
            catch
            {
                source.Dispose();
                throw;
            }
        }

        /// <summary>Writes a new empty RPF7 archive at <paramref name="path"/> and opens it.</summary>
        public static RpfArchive CreateNew(string path, GtaKeys keys, bool overwrite)
        {
            using (var file = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
                file.Write(RpfWriter.CreateEmptyArchive());
            return Open(path, keys);
        }

        /// <summary>Opens the archive stored in <paramref name="entry"/>; the same instance each time, owned by this archive.</summary>
        public RpfArchive OpenNested(RpfBinaryFileEntry entry)
        {
            lock (_nestedLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_nested.TryGetValue(entry, out RpfArchive? nested))
                    return nested;

                RpfDataSource source = entry.Pending?.CreateSource() ?? CreateNestedSource(entry);
                try
                {
                    nested = new RpfArchive(source, entry.Name, this, entry, _keys, _rdr2Keys, _gta4Key);
                }
                catch
                {
                    source.Dispose();
                    throw;
                }

                _nested[entry] = nested;
                _opened.Add(nested);
                return nested;
            }
        }

        /// <summary>The file name, or the entry name for a nested archive.</summary>
        public string Name => ParentEntry?.Name ?? Path.GetFileName(_path);

        /// <summary>The path as opened; for a nested archive the parent's path and the entry's path.</summary>
        public string FullPath => Parent is null ? _path : $"{Parent.FullPath}\\{ParentEntry!.Path}";

        /// <summary>The archive file on disk that holds this archive.</summary>
        public string FilePath => Parent?.FilePath ?? _path;

        public RpfArchive? Parent { get; }

        public RpfBinaryFileEntry? ParentEntry { get; }

        /// <summary>The encryption marker of the header (<see cref="RpfEncryption.Rdr2"/>/<see cref="RpfEncryption.Gta4"/> for those formats).</summary>
        public RpfEncryption Encryption { get; private set; }

        public RpfArchiveFormat Format { get; private set; }

        /// <summary>Whether this is a GTA IV archive (RPF2, RPF3 or IMG3).</summary>
        public bool IsGta4 => Format is RpfArchiveFormat.Rpf2 or RpfArchiveFormat.Rpf3 or RpfArchiveFormat.Img3;

        /// <summary>RDR2 archives are never editable; GTA IV archives only when they are files on disk.</summary>
        public bool IsReadOnly => Format == RpfArchiveFormat.Rpf8 || (IsGta4 && Parent is not null);

        /// <summary>Whether this archive or any nested archive opened from it has staged edits.</summary>
        public bool IsDirty
        {
            get
            {
                if (_dirty)
                    return true;
                lock (_nestedLock)
                {
                    foreach (RpfArchive nested in _nested.Values)
                    {
                        if (nested.IsDirty)
                            return true;
                    }
                }
                return false;
            }
        }

        public RpfDirectoryEntry Root => _root;

        /// <summary>Every entry of the current tree, root first, in breadth-first table order.</summary>
        public IReadOnlyList<RpfEntry> Entries => _entries;

        /// <summary>
        /// Finds an entry by its '\'-separated path, walking into nested archives; <paramref name="owner"/> is the
        /// archive that directly holds it (null when nothing is found). An empty path gives the root.
        /// </summary>
        public RpfEntry? FindEntry(string innerPath, out RpfArchive? owner)
        {
            owner = this;
            RpfEntry current = _root;
            foreach (string part in innerPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current is RpfBinaryFileEntry { IsArchive: true } nested)
                {
                    owner = owner.OpenNested(nested);
                    current = owner.Root;
                }

                if ((current as RpfDirectoryEntry)?.FindChild(part) is not { } child)
                {
                    owner = null;
                    return null;
                }
                current = child;
            }
            return current;
        }

        // --- reading -----------------------------------------------------------------------------

        /// <summary>
        /// The entry's content: a binary file decrypted and inflated; a resource as a whole resource file.
        /// </summary>
        public byte[] ExtractFile(RpfFileEntry entry)
        {
            if (entry.Pending is { } pending)
                return pending.ToArray();

            long size = entry.Size;
            if (size > Array.MaxLength)
                throw new InvalidOperationException($"'{entry.Name}' is too large to load into memory; extract it to a file instead.");

            var data = new byte[size];
            using (var output = new MemoryStream(data))
                CopyEntry(entry, output, size);
            return data;
        }

        /// <summary>The entry's resource segments (RSC7, RSC8 or RSC5).</summary>
        public ResourceFile ExtractResource(RpfResourceFileEntry entry)
        {
            byte[] data = ExtractFile(entry);
            if (ResourceFile.IsRsc8(data))
                return ResourceFile.FromRsc8(data);
            if (ResourceFile.IsRsc5(data))
                return ResourceFile.FromRsc5(data, entry.Name);
            return ResourceFile.FromRsc7(data);
        }

        /// <summary>Writes the entry's content (as <see cref="ExtractFile"/> gives it) to a file, streamed.</summary>
        public void ExtractToFile(RpfFileEntry entry, string destinationPath)
        {
            using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            if (entry.Pending is { } pending)
            {
                using Stream content = pending.OpenRead();
                content.CopyTo(output);
            }
            else
            {
                CopyEntry(entry, output, entry.Size);
            }
        }

        /// <summary>Copies the stored content of <paramref name="entry"/> (exactly <paramref name="size"/> bytes).</summary>
        private void CopyEntry(RpfFileEntry entry, Stream output, long size)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Format == RpfArchiveFormat.Rpf7)
            {
                CopyRpf7Entry(entry, output, size);
                return;
            }

            if (Format == RpfArchiveFormat.Rpf8)
                CopyRpf8Entry(entry, output, size);
            else
                CopyGta4Entry(entry, output, size);
        }

        /// <summary>Copies exactly <paramref name="count"/> bytes; a source that ends early is damaged data.</summary>
        private static void CopyExactly(Stream input, Stream output, long count)
        {
            var buffer = new byte[(int)Math.Clamp(count, 1, 1024 * 1024)];
            while (count > 0)
            {
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0)
                    throw new InvalidDataException($"The stored data ends {count:N0} bytes early.");
                output.Write(buffer, 0, read);
                count -= read;
            }
        }

        // --- disk state ----------------------------------------------------------------------------

        /// <summary>Whether the archive file was changed by someone else since it was opened or saved.</summary>
        public bool HasChangedOnDisk() => Parent is null && _source is FileDataSource file && file.DescribeChange() is not null;

        /// <summary>Drops every staged edit and reads the archive again from its source.</summary>
        public void DiscardChanges()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            (_source as FileDataSource)?.Open();
            Reload();
        }

        /// <summary>
        /// Writes the archive with its edits to a temporary file beside it, then replaces the file (keeping the
        /// old one as .bak when asked) and reads it again.
        /// </summary>
        /// <exception cref="RpfArchiveChangedException">Another program changed the file since it was opened.</exception>
        public void Save(bool createBackup, IProgress<double>? progress, CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsReadOnly)
                throw new NotSupportedException($"'{Name}' is read-only.");
            if (Parent is not null || _source is not FileDataSource file)
                throw new InvalidOperationException($"'{Name}' is inside another archive; save the archive file that holds it.");

            ThrowIfChanged(file);
            string temp = $"{_path}.{Guid.NewGuid().ToString("N")[..8]}.tmp";
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    if (IsGta4)
                        WriteGta4(output, progress, ct);
                    else
                        new RpfWriter(output, progress, ct).WriteTopLevel(this);
                    output.Flush(flushToDisk: true);
                }

                ThrowIfChanged(file);
                file.Close();
                try
                {
                    File.Replace(temp, _path, createBackup ? _path + ".bak" : null);
                }
                catch
                {
                    file.Reopen();
                    throw;
                }
            }
            finally
            {
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            file.Open();
            Reload();
        }

        private void ThrowIfChanged(FileDataSource file)
        {
            if (file.DescribeChange() is { } change)
                throw new RpfArchiveChangedException($"'{_path}' was not saved: {change} since it was opened.");
        }

        /// <summary>Re-reads the tree after a save or discard: old entries are detached, nested archives closed.</summary>
        private void Reload()
        {
            foreach (RpfEntry entry in _entries)
                entry.IsDetached = true;
            lock (_nestedLock)
            {
                foreach (RpfArchive nested in _opened)
                    nested.Dispose();
                _opened.Clear();
                _nested = new(ReferenceEqualityComparer.Instance);
            }
            _dirty = false;
            _generation++;
            Parse();
        }

        public void Dispose()
        {
            lock (_nestedLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                foreach (RpfArchive nested in _opened)
                    nested.Dispose();
                _opened.Clear();
                _nested.Clear();
            }
            _source.Dispose();
        }

        // --- format dispatch ---------------------------------------------------------------------

        internal RpfDataSource Source => _source;

        /// <summary>Reads the header magic and builds the tree in the matching format.</summary>
        private void Parse()
        {
            if (_source.Length < 16)
                throw new InvalidDataException($"'{Name}' is too short to be an archive.");

            Span<byte> head = stackalloc byte[4];
            _source.ReadExactly(0, head);
            uint magic = BinaryPrimitives.ReadUInt32LittleEndian(head);

            if (magic == RpfFormat.Magic)
                ParseRpf7();
            else if (magic == Rpf8Magic)
                ParseRpf8();
            else if (!TryParseGta4(magic))
                throw new InvalidDataException($"'{Name}' is not an RPF archive (unknown header 0x{magic:X8}).");

            RebuildEntries();
        }

        /// <summary>Rebuilds <see cref="Entries"/> from the tree: root first, then each directory's children in turn.</summary>
        private void RebuildEntries()
        {
            var list = new List<RpfEntry> { _root };
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] is RpfDirectoryEntry directory)
                    list.AddRange(directory.ChildList);
            }
            _entries = list.AsReadOnly();
        }

        /// <summary>Adds a child while building a tree from a table (no path invalidation, no sorting).</summary>
        private static void LinkInitial(RpfDirectoryEntry parent, RpfEntry child)
        {
            child.SetParentInitial(parent);
            parent.ChildList.Add(child);
        }

        /// <summary>
        /// Links each directory of a parsed table to its children, which follow it in the table (breadth-first, which
        /// also rules out cycles), sorts them, and makes entry 0 the root.
        /// </summary>
        private void LinkTable(RpfEntry[] entries, Func<int, (long First, long Count)> children)
        {
            if (entries[0] is not RpfDirectoryEntry root)
                throw new InvalidDataException($"'{Name}' does not start with a root directory.");

            for (var i = 0; i < entries.Length; i++)
            {
                if (entries[i] is not RpfDirectoryEntry directory)
                    continue;
                (long first, long count) = children(i);
                if (count == 0)
                    continue;
                long end = first + count;
                if (first <= i || end > entries.Length)
                    throw new InvalidDataException($"'{Name}' has a damaged directory record for '{directory.Name}'.");
                for (long child = first; child < end; child++)
                {
                    if (entries[child].Parent is not null)
                        throw new InvalidDataException($"'{Name}' lists '{entries[child].Name}' in two directories.");
                    LinkInitial(directory, entries[child]);
                }
            }

            SortChildren(root);
            _root = root;
        }

        /// <summary>Sorts each directory's children by name where the table did not, so that lookups can bisect.</summary>
        private static void SortChildren(RpfDirectoryEntry root)
        {
            var pending = new Stack<RpfDirectoryEntry>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                List<RpfEntry> children = pending.Pop().ChildList;
                for (var i = 1; i < children.Count; i++)
                {
                    if (RpfNameComparer.Instance.Compare(children[i - 1].Name, children[i].Name) > 0)
                    {
                        children.Sort(static (a, b) => RpfNameComparer.Instance.Compare(a.Name, b.Name));
                        break;
                    }
                }
                foreach (RpfEntry child in children)
                {
                    if (child is RpfDirectoryEntry directory)
                        pending.Push(directory);
                }
            }
        }

        /// <summary>The bytes of a nested archive: a slice of this source when stored plain, else its extracted content.</summary>
        private RpfDataSource CreateNestedSource(RpfBinaryFileEntry entry)
        {
            if (Format == RpfArchiveFormat.Rpf7 && entry.StoredCompressedSize == 0 && entry.EncryptionFlag == 0)
                return new SubDataSource(_source, entry.StoredOffset, entry.StoredUncompressedSize);
            return new MemoryDataSource(ExtractFile(entry));
        }
    }
}
