namespace RPFView.Core.Archives
{
    /// <summary>
    /// Oodle decompression. The game's oo2core_5_win64.dll is looked for beside the archive
    /// being read, or at LibraryPath.
    /// </summary>
    public static class Oodle
    {
        private const string libraryName = "oo2core_5_win64.dll";
        private const string decompressSymbol = "OodleLZ_Decompress";

        private static unsafe delegate* unmanaged[Cdecl]<byte*, nint, byte*, nint, int, int, int, nint, nint, nint, nint, nint, nint, int, nint> s_decompress;
        private static string s_loadedFrom;

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> s_folderLookup =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly object s_loadGate = new object();

        /// <summary>Where the library was loaded from, or null before the first Oodle decode.</summary>
        public static string LoadedFrom => s_loadedFrom;

        /// <summary>
        /// The oo2core_5 path set explicitly, or null to search beside each archive read.
        /// </summary>
        public static string LibraryPath { get; set; }

        /// <summary>
        /// The library to decode with: LibraryPath if set, otherwise <see cref="libraryName"/> in
        /// the archive's folder, falling back to walking up from it.
        /// </summary>
        public static string FindLibrary(string archivePath)
        {
            string explicitPath = LibraryPath;
            if (explicitPath != null)
            {
                // An explicit path is neither cached nor searched upward; if the file is absent,
                // this returns null rather than falling back.
                return System.IO.File.Exists(explicitPath) ? explicitPath : null;
            }
            // GetDirectoryName is null for a root path, which counts as not found.
            string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(archivePath));
            // Results are cached per folder, a miss included, so a library copied into that folder
            // afterwards is not seen; GetOrAdd may run the walk more than once under contention.
            return folder == null ? null : s_folderLookup.GetOrAdd(folder, start =>
            {
                for (System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = System.IO.Path.Combine(dir.FullName, libraryName);
                    if (System.IO.File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Decodes <paramref name="source"/> into all of <paramref name="destination"/> with the library found
        /// for <paramref name="archivePath"/>.
        /// </summary>
        /// <exception cref="System.IO.InvalidDataException">The library is not found, or the data does not decode to the expected length.</exception>
        internal static unsafe void Decompress(System.ReadOnlySpan<byte> source, System.Span<byte> destination, string archivePath)
        {
            EnsureLoaded(archivePath);
            nint decoded;
            fixed (byte* src = source)
            fixed (byte* dst = destination)
            {
                // Fuzz-safe decoding, no CRC check, no callbacks or decoder memory, both thread phases.
                decoded = s_decompress(src, source.Length, dst, destination.Length, 1, 0, 0, 0, 0, 0, 0, 0, 0, 3);
            }
            // The return value is the byte count produced, so a short decode is reported as bad
            // data instead of leaving stale bytes in the tail.
            if (decoded != destination.Length)
            {
                throw new System.IO.InvalidDataException(
                    "Oodle data in '" + System.IO.Path.GetFileName(archivePath) + "' did not decompress to " +
                    destination.Length + " bytes.");
            }
        }

        private static unsafe void EnsureLoaded(string archivePath)
        {
            // Once loaded, the first library found serves every archive for the rest of the
            // process; later archive paths and LibraryPath changes are not consulted.
            if (s_decompress != null)
            {
                return;
            }
            lock (s_loadGate)
            {
                if (s_decompress != null)
                {
                    return;
                }
                string path = FindLibrary(archivePath);
                if (path == null)
                {
                    throw new System.IO.InvalidDataException(
                        "The game's " + libraryName + " was not found next to '" +
                        System.IO.Path.GetFileName(archivePath) + "'; it is needed to decompress RDR2 files.");
                }
                // Load throws if the file is not a loadable library, and the handle is kept for
                // the process lifetime because the export is used from it.
                nint library = System.Runtime.InteropServices.NativeLibrary.Load(path);
                s_decompress = (delegate* unmanaged[Cdecl]<byte*, nint, byte*, nint, int, int, int, nint, nint, nint, nint, nint, nint, int, nint>)System.Runtime.InteropServices.NativeLibrary.GetExport(library, decompressSymbol);
                s_loadedFrom = path;
            }
        }
    }
}
