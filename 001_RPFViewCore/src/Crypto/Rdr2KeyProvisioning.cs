namespace RPFView.Core.Crypto;

/// <summary>Sets up the RDR2 keys of a game install and keeps them in the key cache.</summary>
/// <remarks>
/// The keys are read from the memory of the running game, which takes the Windows API and the knowledge of
/// where each game version keeps them. No game version's key data is in the repository (it is game data and
/// is not made up here), so every version is unknown: set-up ends in a <see cref="KeySetupException"/> at
/// <see cref="KeySetupStep.UnknownGameVersion"/>, and only keys already in the cache can be loaded.
/// </remarks>
public static class Rdr2KeyProvisioning
{
    private const string ExecutableName = "RDR2.exe";

    /// <summary>
    /// The cached keys of the game in <paramref name="gameFolder"/>; null when none are cached for its executable.
    /// Nothing in the code fixes where in the cache they go; since they cannot be checked against the game's
    /// archives, they are kept per executable (see <see cref="CacheFolderOf"/>), so one game version's keys are
    /// never taken for another's.
    /// </summary>
    public static Rdr2Keys? LoadCachedKeys(string gameFolder, string cacheFolder)
    {
        if (CacheFolderOf(Path.Combine(gameFolder, ExecutableName), cacheFolder) is not { } folder)
            return null;
        try
        {
            return Rdr2Keys.Load(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the keys from the running game and saves them to the cache. <paramref name="otherExecutables"/> is
    /// asked for executables to use when the game folder has none.
    /// </summary>
    /// <exception cref="KeySetupException">A step cannot be done; <see cref="KeySetupException.Step"/> tells which.</exception>
    public static Task<Rdr2Keys> SetUpAsync(string gameFolder, string cacheFolder,
        IProgress<string>? progress, Func<IEnumerable<string>?> otherExecutables, CancellationToken ct)
        => Task.Run(() => SetUp(gameFolder, progress, otherExecutables, ct), ct);

    private static Rdr2Keys SetUp(string gameFolder, IProgress<string>? progress,
        Func<IEnumerable<string>?> otherExecutables, CancellationToken ct)
    {
        // Another process's memory is read with the Windows API, so nothing past this works elsewhere.
        if (!OperatingSystem.IsWindows())
        {
            throw new KeySetupException(KeySetupStep.ReadGameMemory, KeySetupErrorKind.Other,
                "The RDR2 keys are read from the running game, which works on Windows only.");
        }

        progress?.Report("Recognising the game version…");
        string executable = new[] { Path.Combine(gameFolder, ExecutableName) }
            .Concat(otherExecutables() ?? [])
            .FirstOrDefault(File.Exists)
            ?? throw new KeySetupException(KeySetupStep.ReadExecutable, KeySetupErrorKind.NotFound,
                $"{ExecutableName} was not found in '{gameFolder}'.");
        ct.ThrowIfCancellationRequested();

        // Starting the game (GameMustRun), reading its memory (ReadGameMemory) and saving to the cache follow a
        // known version; no version's key data is in the repository, so each one ends here.
        ExecutableInfo info = ExecutableInfo.Describe(executable);
        throw new KeySetupException(KeySetupStep.UnknownGameVersion, KeySetupErrorKind.Other,
            $"The keys of this game version ({info.Summary}) cannot be set up: its key data is not known.");
    }

    /// <summary>The cache folder of the keys of <paramref name="executable"/>, named after its content; null when it cannot be read.</summary>
    internal static string? CacheFolderOf(string executable, string cacheFolder)
        => ExecutableInfo.ShortSha256(executable) is { } fingerprint ? Path.Combine(cacheFolder, "rdr2-" + fingerprint) : null;
}
