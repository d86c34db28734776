using System.IO;

namespace RPFView.App.Services;

/// <summary>
/// One-time copy of data from the old roaming and local folders into the new data folder.
/// The old files are left in place but are no longer read once a settings file exists
/// in the new location.
/// </summary>
public static class LegacyDataMigration
{
    /// <returns>the number of files copied.</returns>
    public static int Run(string dataFolder, string oldRoamingFolder, string oldLocalFolder)
    {
        try
        {
            // Any existing settings file skips the whole migration, name list and keys included.
            if (File.Exists(Path.Combine(dataFolder, "settings.json")))
                return 0; // already configured; migration was done or the user set things up

            var copied = 0;
            copied += CopyFile(Path.Combine(oldRoamingFolder, "settings.json"),
                               Path.Combine(dataFolder, "settings.json"));

            var hash = Path.Combine(oldLocalFolder, "hashnames.txt");
            copied += CopyFile(hash, Path.Combine(dataFolder, "hashnames.txt"));

            var keysFolder = Path.Combine(oldLocalFolder, "keys");
            if (Directory.Exists(keysFolder))
            {
                // Only files directly in the keys folder are copied; subfolders are ignored.
                foreach (var file in Directory.GetFiles(keysFolder))
                    copied += CopyFile(file, Path.Combine(dataFolder, "keys", Path.GetFileName(file)));
            }

            return copied;
        }
        catch (Exception)
        {
            return 0; // unreadable or unwritable old data is not worth blocking start-up
        }
    }

    private static int CopyFile(string source, string destination)
    {
        try
        {
            // An existing destination is never overwritten, and a missing source counts as nothing
            // copied.
            if (!File.Exists(source) || File.Exists(destination))
                return 0;
            // Creates the keys subfolder on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
