using System.IO;

namespace RPFView.App.Services;

/// <summary>
/// Where RPFView keeps its own files: settings, logs, the key cache and the name lists. Only paths
/// are computed here; nothing is created until a file is written.
/// </summary>
public static class AppPaths
{
    /// <summary>The data folder, %LOCALAPPDATA%\RPFView (on Linux $XDG_DATA_HOME/RPFView).</summary>
    public static string LocalFolder { get; } = Path.Combine(SpecialFolder(Environment.SpecialFolder.LocalApplicationData), "RPFView");

    /// <summary>The roaming folder older versions kept their files in.</summary>
    public static string RoamingFolder { get; } = Path.Combine(SpecialFolder(Environment.SpecialFolder.ApplicationData), "RPFView");

    /// <summary>Scratch files (drag and drop exports).</summary>
    public static string TempFolder { get; } = Path.Combine(Path.GetTempPath(), "RPFView");

    public static string SettingsFile => Path.Combine(LocalFolder, "settings.json");

    public static string HashNamesFile => Path.Combine(LocalFolder, "hashnames.txt");

    public static string Rdr2NamesFile => Path.Combine(LocalFolder, "rdr2names.txt");

    public static string KeyCacheFolder => Path.Combine(LocalFolder, "keys");

    public static string Rdr2TextureIndexFile => Path.Combine(LocalFolder, "rdr2-textures.idx");

    /// <summary>Copies settings, names and keys of older versions into <see cref="LocalFolder"/> once.</summary>
    /// <returns>the number of files copied.</returns>
    public static int MigrateLegacyData()
    {
        // The code names no old local folder besides the roaming one, so the names and keys are
        // looked for there as well.
        return LegacyDataMigration.Run(LocalFolder, RoamingFolder, RoamingFolder);
    }

    /// <summary>
    /// A special folder, or the temporary folder when the system has none (on Linux without HOME the
    /// local data folder is empty).
    /// </summary>
    private static string SpecialFolder(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
        return string.IsNullOrEmpty(path) ? Path.GetTempPath() : path;
    }
}
