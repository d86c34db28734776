using System;
using System.Collections.Generic;
using System.IO;

namespace RPFView.Core.Archives
{
    /// <summary>Staged edits (kept in memory until <see cref="Save"/>) and their undo snapshots.</summary>
    public sealed partial class RpfArchive
    {
        /// <summary>Creates a directory, or returns the existing one of that name.</summary>
        /// <exception cref="IOException">A file of that name exists.</exception>
        public RpfDirectoryEntry CreateDirectory(RpfDirectoryEntry parent, string name)
        {
            CheckEditable();
            RpfFormat.ValidateEntryName(name);
            // A negative result is the complement of the place that keeps the children in order;
            // ~index turns it back into that place, as in the Insert call below.
            int index = parent.IndexOfChild(name);
            if (index >= 0)
            {
                // An existing directory is returned unchanged, so creating one twice is not an
                // error and ImportFolder can merge into a directory that is already there.
                return parent.ChildList[index] as RpfDirectoryEntry
                    ?? throw new IOException($"A file named '{name}' already exists in '{parent.FullPath}'.");
            }

            var directory = new RpfDirectoryEntry(this, name);
            Insert(parent, directory, ~index);
            return directory;
        }

        /// <summary>Adds a file with <paramref name="data"/>; an existing file of that name is replaced only when <paramref name="overwrite"/>.</summary>
        public RpfFileEntry AddFile(RpfDirectoryEntry parent, string name, byte[] data, bool overwrite)
        {
            CheckEditable();
            RpfFormat.ValidateEntryName(name);
            return Put(parent, name, PendingContent.FromBytes(data), overwrite);
        }

        /// <summary>Replaces a file's content; the entry returned is a new one when the content changes between binary and resource.</summary>
        public RpfFileEntry ReplaceFile(RpfFileEntry entry, byte[] data)
        {
            CheckEditable();
            return Replace(entry, PendingContent.FromBytes(data));
        }

        /// <summary>Adds the file at <paramref name="sourceFile"/> under its own name (large files stay on disk until saved).</summary>
        public RpfFileEntry ImportFile(RpfDirectoryEntry parent, string sourceFile, bool overwrite)
        {
            CheckEditable();
            string name = Path.GetFileName(sourceFile);
            RpfFormat.ValidateEntryName(name, nameof(sourceFile));
            return Put(parent, name, PendingContent.FromFile(sourceFile), overwrite);
        }

        /// <summary>Adds a folder from disk with everything in it, merging into a directory of the same name.</summary>
        public RpfDirectoryEntry ImportFolder(RpfDirectoryEntry parent, string sourceFolder, bool overwrite)
        {
            // The ending separator is trimmed so that folder.Name gives the folder's own name,
            // which becomes the directory's name.
            var folder = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceFolder)));
            if (!folder.Exists)
                throw new DirectoryNotFoundException($"'{sourceFolder}' does not exist.");

            // There is no CheckEditable call here because CreateDirectory runs it before anything
            // is staged. A file that fails part-way leaves the entries added before it staged;
            // nothing here takes them back.
            RpfDirectoryEntry directory = CreateDirectory(parent, folder.Name);
            // Files go first, then subfolders. The recursion merges each subfolder into a
            // directory of the same name.
            foreach (FileInfo file in folder.EnumerateFiles())
                ImportFile(directory, file.FullName, overwrite);
            foreach (DirectoryInfo sub in folder.EnumerateDirectories())
                ImportFolder(directory, sub.FullName, overwrite);
            return directory;
        }

        /// <summary>Renames an entry; its data keeps the original name that its NG key depends on.</summary>
        public void Rename(RpfEntry entry, string newName)
        {
            CheckEditable();
            RpfFormat.ValidateEntryName(newName, nameof(newName));
            RpfDirectoryEntry parent = ParentOf(entry);
            int index = parent.IndexOfChild(newName);
            // A match on the entry itself is allowed, so renaming an entry to the name it already
            // has goes through.
            if (index >= 0 && !ReferenceEquals(parent.ChildList[index], entry))
                throw new IOException($"'{newName}' already exists in '{parent.FullPath}'.");

            // The entry is removed while it still has its old name, because IndexIn looks it up by
            // name.
            parent.ChildList.RemoveAt(IndexIn(parent, entry));
            entry.SetName(newName);
            // The entry is no longer in the list, so IndexOfChild is negative here, and ~ gives
            // the sorted place for the new name.
            Insert(parent, entry, ~parent.IndexOfChild(newName));
        }

        /// <summary>Removes an entry (a directory with everything in it).</summary>
        public void Delete(RpfEntry entry)
        {
            CheckEditable();
            RpfDirectoryEntry parent = ParentOf(entry);
            parent.ChildList.RemoveAt(IndexIn(parent, entry));
            // Nested archives opened from this entry, or from anything below it, are forgotten
            // before it leaves the tree.
            DropNested(entry);
            // A null parent makes ParentOf reject any later edit through this detached entry.
            entry.SetParent(null!);
            Changed();
        }

        private RpfFileEntry Put(RpfDirectoryEntry parent, string name, PendingContent content, bool overwrite)
        {
            int index = parent.IndexOfChild(name);
            if (index >= 0)
            {
                // A folder is never replaced by a file, even when overwrite is set.
                if (parent.ChildList[index] is not RpfFileEntry existing)
                    throw new IOException($"'{name}' is a folder in '{parent.FullPath}'.");
                if (!overwrite)
                    throw new IOException($"'{name}' already exists in '{parent.FullPath}'.");
                return Replace(existing, content);
            }

            RpfFileEntry entry = NewFileEntry(name, content);
            Insert(parent, entry, ~index);
            return entry;
        }

        private RpfFileEntry Replace(RpfFileEntry entry, PendingContent content)
        {
            RpfDirectoryEntry parent = ParentOf(entry);
            // Nested archives opened from the old content are dropped before the content changes.
            DropNested(entry);
            // When both sides are binary or both are resource, the same entry object keeps its
            // place and only its staged content is swapped.
            if (entry is RpfResourceFileEntry == IsResourceContent(content))
            {
                entry.Pending = content;
                Changed();
                return entry;
            }

            // Binary and resource entries are different records, so the entry is exchanged for a new one.
            RpfFileEntry replacement = NewFileEntry(entry.Name, content);
            // The replacement takes the same index. The name is unchanged, so the sorted order
            // still holds without a new search.
            parent.ChildList[IndexIn(parent, entry)] = replacement;
            replacement.SetParent(parent);
            entry.SetParent(null!);
            Changed();
            return replacement;
        }

        private RpfFileEntry NewFileEntry(string name, PendingContent content) => IsResourceContent(content)
            ? new RpfResourceFileEntry(this, name, content)
            : new RpfBinaryFileEntry(this, name, content);

        /// <summary>Whether content becomes a resource entry in this archive's format.</summary>
        private bool IsResourceContent(PendingContent content) => IsGta4 ? content.IsGta4Resource : content.IsResource;

        private void Insert(RpfDirectoryEntry parent, RpfEntry entry, int index)
        {
            // The index must be the sorted place taken from the complement of IndexOfChild; any
            // other index breaks the order that later lookups rely on.
            parent.ChildList.Insert(index, entry);
            entry.SetParent(parent);
            Changed();
        }

        private void Changed()
        {
            _dirty = true;
            // Every staged change marks the archive dirty and rebuilds the entry list at once, and
            // snapshots read that list.
            RebuildEntries();
        }

        private void CheckEditable()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsReadOnly)
                throw new NotSupportedException($"'{Name}' is read-only.");
        }

        private RpfDirectoryEntry ParentOf(RpfEntry entry)
        {
            // This rejects entries of another archive, the root (which has no parent) and detached
            // entries.
            if (entry.Archive != this || entry.Parent is null || entry.IsDetached)
                throw new InvalidOperationException($"'{entry.Name}' is not an entry of '{Name}' that can be changed.");
            return entry.Parent;
        }

        private static int IndexIn(RpfDirectoryEntry parent, RpfEntry entry)
        {
            // The name lookup is tried first. The linear search by reference covers an entry that
            // the name lookup does not find as itself.
            int index = parent.IndexOfChild(entry.Name);
            return index >= 0 && ReferenceEquals(parent.ChildList[index], entry) ? index : parent.ChildList.IndexOf(entry);
        }

        /// <summary>Forgets the nested archives opened from <paramref name="removed"/> or anything below it (a snapshot can bring them back).</summary>
        private void DropNested(RpfEntry removed)
        {
            lock (_nestedLock)
            {
                var gone = new List<RpfBinaryFileEntry>();
                foreach (RpfBinaryFileEntry key in _nested.Keys)
                {
                    // This walks up from each nested archive's entry, so deleting a directory
                    // drops every nested archive below it.
                    for (RpfEntry? at = key; at is not null; at = at.Parent)
                    {
                        if (ReferenceEquals(at, removed))
                        {
                            gone.Add(key);
                            break;
                        }
                    }
                }
                // The keys are gathered first and removed afterwards, because a dictionary cannot
                // be changed while it is being enumerated.
                foreach (RpfBinaryFileEntry key in gone)
                    _nested.Remove(key);
            }
        }

        // --- undo ----------------------------------------------------------------------------------

        /// <summary>The tree of one archive as it was: every entry's parent, name, staged content and children.</summary>
        public sealed class EditSnapshot
        {
            internal EditSnapshot(RpfArchive archive, long generation, bool dirty, EntryState[] entries,
                KeyValuePair<RpfBinaryFileEntry, RpfArchive>[] nested)
            {
                Archive = archive;
                Generation = generation;
                Dirty = dirty;
                Entries = entries;
                Nested = nested;
            }

            public RpfArchive Archive { get; }

            internal long Generation { get; }
            internal bool Dirty { get; }
            internal EntryState[] Entries { get; }
            internal KeyValuePair<RpfBinaryFileEntry, RpfArchive>[] Nested { get; }
        }

        internal readonly record struct EntryState(RpfEntry Entry, RpfDirectoryEntry? Parent, string Name,
            PendingContent? Pending, RpfEntry[]? Children);

        public EditSnapshot CaptureEditSnapshot()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var states = new EntryState[_entries.Count];
            for (var i = 0; i < states.Length; i++)
            {
                RpfEntry entry = _entries[i];
                states[i] = new EntryState(entry, entry.Parent, entry.Name, (entry as RpfFileEntry)?.Pending,
                    (entry as RpfDirectoryEntry)?.ChildList.ToArray());
            }
            lock (_nestedLock)
                return new EditSnapshot(this, _generation, _dirty, states, [.. _nested]);
        }

        /// <summary>Whether the snapshot still applies: not after a save or reload, and not when an imported file changed.</summary>
        public bool CanRestoreEditSnapshot(EditSnapshot snapshot, ref string? reason)
        {
            if (!ReferenceEquals(snapshot.Archive, this) || _disposed)
            {
                reason = $"'{Name}' was closed";
                return false;
            }
            if (snapshot.Generation != _generation)
            {
                reason = $"'{Name}' was saved or reloaded since";
                return false;
            }
            foreach (EntryState state in snapshot.Entries)
            {
                try
                {
                    // When the source of an imported file has changed on disk,
                    // CheckSourceUnchanged reports it as an IOException, and its message becomes
                    // the reason.
                    state.Pending?.CheckSourceUnchanged();
                }
                catch (IOException e)
                {
                    reason = e.Message;
                    return false;
                }
            }
            return true;
        }

        public void RestoreEditSnapshot(EditSnapshot snapshot)
        {
            string? reason = null;
            if (!CanRestoreEditSnapshot(snapshot, ref reason))
                throw new InvalidOperationException($"The snapshot cannot be restored: {reason}.");

            foreach (EntryState state in snapshot.Entries)
            {
                // The root's Parent is null. The ! only silences the nullable check.
                state.Entry.SetParentInitial(state.Parent!);
                if (!string.Equals(state.Entry.Name, state.Name, StringComparison.Ordinal))
                    state.Entry.SetName(state.Name);
                if (state.Entry is RpfFileEntry file)
                    file.Pending = state.Pending!;
                if (state.Entry is RpfDirectoryEntry directory)
                {
                    // Child lists are replaced whole. Entries created after the capture are in no
                    // list any more, so they drop out of the tree.
                    directory.ChildList.Clear();
                    directory.ChildList.AddRange(state.Children!);
                }
            }
            lock (_nestedLock)
                _nested = new Dictionary<RpfBinaryFileEntry, RpfArchive>(snapshot.Nested, ReferenceEqualityComparer.Instance);
            _dirty = snapshot.Dirty;
            // This runs only after every parent, name and list is back, because paths derive from
            // all three.
            RebuildEntries();
            RpfEntry.InvalidatePaths();
        }
    }
}
