using RPFView.Core.Archives;
using RPFView.Core.Crypto;

namespace RPFView.Core.Hashing;

/// <summary>
/// Fills <see cref="HashNames.Gta4Files"/> with the names a GTA IV install holds, so that the hashes of RPF3
/// archives, placements and dictionaries resolve to names.
/// </summary>
public static class Gta4FileNames
{
    /// <summary>
    /// Adds the file names of the install and the names stored in its IMG3 and RPF2 archives, each with and without
    /// its extension. Archives that cannot be read (encrypted without the key, damaged) are left out.
    /// </summary>
    /// <returns>The number of names added.</returns>
    public static int LoadFromGame(string gameFolder, CancellationToken ct)
    {
        Gta4Key? key = null;
        string executable = Path.Combine(gameFolder, "GTAIV.exe");
        if (File.Exists(executable))
            key = Gta4Key.FindInExecutable(executable, ct);

        var added = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (string file in Directory.EnumerateFiles(gameFolder, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            added += Add(Path.GetFileName(file));
            if (!RpfFormat.IsArchiveFileName(file))
                continue;
            try
            {
                using var archive = RpfArchive.Open(file, GtaKeys.Empty, null, key);
                if (archive.Format is not (RpfArchiveFormat.Rpf2 or RpfArchiveFormat.Img3))
                    continue;
                foreach (RpfEntry entry in archive.Entries)
                    added += Add(entry.Name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or RpfKeysRequiredException)
            {
                // The archive's names stay unknown.
            }
        }
        return added;
    }

    private static int Add(string name)
    {
        int added = HashNames.Gta4Files.Add(name) ? 1 : 0;
        string stem = Path.GetFileNameWithoutExtension(name);
        return stem != name && HashNames.Gta4Files.Add(stem) ? added + 1 : added;
    }
}
