using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace RPFView.Core.Archives
{
    /// <summary>Represents one visible item in an RPF file hierarchy.</summary>
    public abstract class RpfEntry
    {
        /// <summary>
        /// Bumped on every rename or reparent, invalidating every cached path across all archives.
        /// </summary>
        private static long s_pathVersion;

        private string _name;
        private RpfDirectoryEntry _parent;
        private PathCache _pathCache;

        private protected RpfEntry(RpfArchive archive, string name)
        {
            Archive = archive;
            _name = name;
        }

        /// <summary>Gets the entry name without its parent path.</summary>
        public string Name => _name;

        /// <summary>Gets the archive that owns this entry.</summary>
        public RpfArchive Archive { get; }

        /// <summary>Gets the directory containing this entry.</summary>
        public RpfDirectoryEntry Parent => _parent;

        /// <summary>Gets the path relative to the archive root.</summary>
        public string Path
        {
            get
            {
                // The version is read before the path is built. If a rename happens in between,
                // the stored cache is already stale rather than wrongly marked as fresh.
                long version = Volatile.Read(ref s_pathVersion);
                var cache = _pathCache;

                // Unsynchronized: concurrent readers racing on one cache slot only ever assign
                // equal strings, where the version keeps them fresh.
                if (cache != null && cache.Version == version)
                    return cache.Value;

                // The root has an empty path. A parentless non-root entry is just its name.
                // Children of the root omit a leading separator, so "a\b" has no prefix.
                var path = _parent == null
                    ? (IsRoot ? string.Empty : _name)
                    : (_parent.IsRoot ? _name : $"{_parent.Path}\\{_name}");
                // Replaces the whole record in one reference write, so a reader never sees a value
                // paired with the wrong version.
                _pathCache = new PathCache(path, version);
                return path;
            }
        }

        /// <summary>Gets the archive's full path followed by this entry's path.</summary>
        public string FullPath
        {
            get
            {
                string path = Path, archive = Archive.FullPath;
                // An empty relative path means the root, which maps to the archive's own path with
                // no trailing separator.
                return path.Length == 0 ? archive : $"{archive}\\{path}";
            }
        }

        /// <summary>Gets the lower-case file extension including the dot, or an empty string.</summary>
        public string Extension => System.IO.Path.GetExtension(Name).ToLowerInvariant();

        internal bool IsRoot { get; init; }

        /// <summary>Gets whether this entry was removed from the archive and must not be resurrected.</summary>
        internal bool IsDetached { get; set; }

        internal void SetName(string name)
        {
            _name = name;
            // Any rename invalidates every entry's cached path, because descendant paths embed
            // this name.
            Interlocked.Increment(ref s_pathVersion);
        }

        internal void SetParent(RpfDirectoryEntry parent)
        {
            _parent = parent;
            // Reparenting changes this entry's path and its whole subtree's, so all caches are
            // invalidated rather than tracking descendants.
            Interlocked.Increment(ref s_pathVersion);
        }

        // Sets the parent without invalidating cached paths.
        internal void SetParentInitial(RpfDirectoryEntry parent) => _parent = parent;

        /// <summary>
        /// Used when paths change through some route other than SetName or SetParent.
        /// </summary>
        internal static void InvalidatePaths() => Interlocked.Increment(ref s_pathVersion);

        /// <summary>A computed path and the version it is valid for.</summary>
        private sealed record PathCache(string Value, long Version);

        /// <inheritdoc/>
        public override string ToString() => FullPath;
    }

    /// <summary>Represents a directory inside an RPF hierarchy.</summary>
    /// <remarks>
    /// Children are kept sorted by name so lookups can binary-search them.
    /// </remarks>
    public class RpfDirectoryEntry : RpfEntry
    {
        internal readonly List<RpfEntry> ChildList;
        private readonly ReadOnlyCollection<RpfEntry> _childrenView;

        /// <inheritdoc/>
        internal RpfDirectoryEntry(RpfArchive archive, string name, int capacity = 0) : base(archive, name)
        {
            // ChildList stays mutable internally. Callers only see the read-only wrapper, which
            // reflects later inserts.
            ChildList = new List<RpfEntry>(capacity);
            _childrenView = ChildList.AsReadOnly();
        }

        /// <summary>Gets the direct children sorted by name using RAGE's case-insensitive order.</summary>
        public IReadOnlyList<RpfEntry> Children => _childrenView;

        /// <summary>Gets directory children.</summary>
        public IEnumerable<RpfDirectoryEntry> Directories => Children.OfType<RpfDirectoryEntry>();

        /// <summary>Gets file children.</summary>
        public IEnumerable<RpfFileEntry> Files => Children.OfType<RpfFileEntry>();

        /// <summary>Searches direct children by name without modifying the archive.</summary>
        /// <param name="name">The case-insensitive child name to find.</param>
        /// <returns>The matching child, or <see langword="null"/> when no direct child has that name.</returns>
        public RpfEntry FindChild(string name)
        {
            // Null or empty never matches, and this also keeps the comparer from receiving a null
            // search key.
            if (string.IsNullOrEmpty(name))
                return null;

            int index = IndexOfChild(name);
            return index < 0 ? null : ChildList[index];
        }

        /// <summary>
        /// Binary-searches the sorted children for a name.
        /// </summary>
        /// <returns>The child's index, or the bitwise complement of the index it belongs at.</returns>
        internal int IndexOfChild(string name)
        {
            // ChildList must stay sorted by RpfNameComparer, or this search misses entries that
            // exist.
            int low = 0, high = ChildList.Count - 1;
            while (low <= high)
            {
                int middle = low + ((high - low) >> 1);
                int order = RpfNameComparer.Instance.Compare(ChildList[middle].Name, name);
                if (order == 0)
                    return middle;
                if (order < 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            }
            // A miss returns ~insertionIndex, which is always negative. For example, inserting
            // before index 0 yields -1, and ~result recovers the slot.
            return ~low;
        }
    }

    /// <summary>Represents a file entry inside an RPF archive.</summary>
    public abstract class RpfFileEntry : RpfEntry
    {
        private protected RpfFileEntry(RpfArchive archive, string name, string originalName)
            : base(archive, name)
        {
            OriginalName = originalName;
        }

        /// <summary>Gets the allocated size of the stored file payload in the archive.</summary>
        public abstract long StoredSize { get; }

        /// <summary>Gets the expanded file payload size as exposed by the parsed entry.</summary>
        public abstract long Size { get; }

        /// <summary>Gets whether the stored payload is encrypted.</summary>
        public abstract bool IsEncrypted { get; }

        /// <summary>
        /// Gets the byte offset of the payload within the archive, or zero for a modified entry
        /// whose payload has not been written anywhere yet.
        /// </summary>
        public uint FileOffset => Pending is null ? StoredOffset : 0;

        /// <summary>Gets whether the entry's payload was replaced with one that lives in memory.</summary>
        public bool IsModified => Pending is not null;

        internal string OriginalName { get; }
        internal uint StoredOffset { get; init; }

        /// <summary>
        /// The <c>RPF8</c> directory record, when the entry comes from an <c>RPF8</c> archive.
        /// </summary>
        internal Rpf8EntryInfo Rpf8 { get; init; }

        /// <summary>
        /// The GTA IV directory record carrying the per-entry compression and encryption metadata.
        /// </summary>
        internal Gta4EntryInfo Gta4 { get; init; }

        /// <summary>Gets or sets the unsaved replacement payload, taking precedence over the archive's bytes.</summary>
        internal PendingContent Pending { get; set; }
    }

    /// <summary>Represents a compressed or plain binary file stream inside an RPF.</summary>
    public class RpfBinaryFileEntry : RpfFileEntry
    {
        internal RpfBinaryFileEntry(RpfArchive archive, string name,
            uint compressedSize, uint uncompressedSize, uint encryptionFlag, uint offset)
            : base(archive, name, name)
        {
            StoredCompressedSize = compressedSize;
            StoredUncompressedSize = uncompressedSize;
            EncryptionFlag = encryptionFlag;
            StoredOffset = offset;
        }

        internal RpfBinaryFileEntry(RpfArchive archive, string name, PendingContent content)
            : base(archive, name, name)
        {
            Pending = content;
        }

        /// <summary>Gets the expanded file size in bytes.</summary>
        public uint UncompressedSize => Pending is { } p ? (uint)Math.Min(p.Length, uint.MaxValue)
            : StoredUncompressedSize;
        internal uint StoredCompressedSize { get; }
        internal uint StoredUncompressedSize { get; }

        /// <summary>
        /// Gets whether the stored payload is compressed.
        /// </summary>
        public bool IsCompressed => Pending is null && StoredCompressedSize != 0;

        /// <summary>Gets the stored compressed payload size in bytes.</summary>
        public override long StoredSize => Pending is { } p ? p.Length
            : StoredCompressedSize != 0 ? StoredCompressedSize : StoredUncompressedSize;

        /// <summary>Gets the expanded payload size in bytes.</summary>
        public override long Size => Pending is { } p ? p.Length : StoredUncompressedSize;

        /// <summary>Gets whether the stored payload is encrypted (AES in AES archives, NG otherwise).</summary>
        public override bool IsEncrypted => Pending is null && EncryptionFlag != 0;

        internal uint EncryptionFlag { get; }

        /// <summary>Gets whether this file looks like a nested RPF archive.</summary>
        public bool IsArchive => Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Represents a GTA game resource stream inside an RPF.</summary>
    public class RpfResourceFileEntry : RpfFileEntry
    {
        internal RpfResourceFileEntry(RpfArchive archive, string name,
            uint storedSize, uint systemFlags, uint graphicsFlags, uint offset)
            : base(archive, name, name)
        {
            StoredResourceSize = storedSize;
            StoredSystemFlags = systemFlags;
            StoredGraphicsFlags = graphicsFlags;
            StoredOffset = offset;
        }

        internal RpfResourceFileEntry(RpfArchive archive, string name, PendingContent content)
            : base(archive, name, name)
        {
            Pending = content;
        }

        /// <summary>Gets the stored resource footprint in bytes.</summary>
        public override long StoredSize => Pending is { } p ? p.Length : StoredResourceSize;
        internal uint StoredResourceSize { get; }
        internal uint StoredSystemFlags { get; }
        internal uint StoredGraphicsFlags { get; }

        /// <summary>Gets the packed system resource flags.</summary>
        public uint SystemFlags => Pending is { } p ? p.SystemFlags : StoredSystemFlags;

        /// <summary>Gets the packed graphics resource flags.</summary>
        public uint GraphicsFlags => Pending is { } p ? p.GraphicsFlags : StoredGraphicsFlags;

        /// <summary>Gets the resource version.</summary>
        public int Version
        {
            get
            {
                // RPF8 metadata takes precedence. A pending GTA IV resource overrides the parsed
                // GTA IV record, which is only used while nothing is pending.
                if (Rpf8 is { } rpf8)
                    return rpf8.ResourceId;

                if (Pending is { IsGta4Resource: true } pending)
                    return (int)pending.Gta4ResourceType;

                if (Gta4 is { } gta4 && Pending is null)
                    return (int)gta4.ResourceType;

                return RPFView.Core.Resources.ResourceFlags.GetVersion(SystemFlags, GraphicsFlags);
            }
        }

        /// <summary>Gets the stored system segment size in bytes.</summary>
        public int SystemSize
        {
            get
            {
                if (Rpf8 is { } rpf8)
                    return (int)rpf8.VirtualSize;
                if (Pending is { IsGta4Resource: true } pending)
                    return (int)Gta4Resource.SystemSize(pending.Gta4ResourceFlags);
                if (Gta4 is { } gta4 && Pending is null)
                    return (int)gta4.SystemSize;
                return RPFView.Core.Resources.ResourceFlags.GetSize(SystemFlags);
            }
        }

        /// <summary>Gets the stored graphics segment size in bytes.</summary>
        public int GraphicsSize
        {
            get
            {
                if (Rpf8 is { } rpf8)
                    return (int)rpf8.PhysicalSize;
                if (Pending is { IsGta4Resource: true } pending)
                    return (int)Gta4Resource.GraphicsSize(pending.Gta4ResourceFlags);
                if (Gta4 is { } gta4 && Pending is null)
                    return (int)gta4.GraphicsSize;
                return RPFView.Core.Resources.ResourceFlags.GetSize(GraphicsFlags);
            }
        }

        /// <summary>Gets the combined allocated size of both resource regions in bytes.</summary>
        public override long Size => Rpf8 is { } rpf8 ? RpfFormat.EntrySize + rpf8.Size : StoredSize;

        /// <summary>
        /// Gets whether the stored payload starts with the game's encrypted resource header.
        /// The probe result is cached.
        /// </summary>
        public override bool IsEncrypted
        {
            get
            {
                if (Rpf8 is { } rpf8)
                    return rpf8.IsEncrypted;
                // GTA IV and pending entries are never reported as encrypted. Only stored .ysc
                // entries in other archives are probed.
                if (Gta4 is not null || Archive.IsGta4)
                    return false;
                if (Pending is not null || !OriginalName.EndsWith(".ysc", StringComparison.OrdinalIgnoreCase))
                    return false;

                int state = Volatile.Read(ref _encryptionState);
                if (state == 0)
                {
                    // Concurrent first readers may each probe. They write the same result, so the
                    // race only costs a repeated probe.
                    state = Archive.ProbeResourceEncryption(this) ? 2 : 1;
                    Volatile.Write(ref _encryptionState, state);
                }
                return state == 2;
            }
        }

        /// <summary>
        /// Zero is the default, so a fresh entry starts unprobed.
        /// </summary>
        private int _encryptionState; // 0 unknown, 1 no, 2 yes
    }
}
