using System.Runtime.CompilerServices;

namespace RPFView.Tests.Services;

/// <summary>
/// Points RPFView's data folder (AppPaths.LocalFolder, which off Windows follows $XDG_DATA_HOME) at a
/// temporary folder before any test runs, so the logs, crash files and names the tests write never
/// reach the user's own data folder.
/// </summary>
internal static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        string folder = Directory.CreateTempSubdirectory("rpfview-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);
    }
}
