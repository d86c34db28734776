/*
 * Assembles a plain-text report about key setup from whatever parts of the input are present: app
 * and OS details, the entered game folder and its validation, executable details, detected
 * installs, key cache state, the last operation's log and any exception chain. Build switches the
 * current culture to invariant while BuildCore runs, then restores it. BuildCore appends each
 * section through two local helpers and then replaces the user profile path with a token. Several
 * absent inputs print "(none)" placeholders, while an absent detection result makes the report run
 * a fresh detection. Cancellation is checked before each executable and around detection.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using RPFView.Core.Crypto;

namespace RPFView.App.Services;

/// <summary>
/// Everything a check reads. Every part is optional so a report can be requested at any stage.
/// </summary>
public sealed class KeySetupDiagnosticsInput
{
    public string? GameFolderInput { get; init; }

    /// <summary>
    /// When null, BuildCore calls GameFolderLocator.Detect with DetectionOptions instead.
    /// </summary>
    public GameFolderDetection? Detection { get; init; }

    /// <summary>
    /// Read only when Detection is null.
    /// </summary>
    public GameFolderDetectionOptions? DetectionOptions { get; init; }

    /// <summary>Executable information recorded during the last setup, if any.</summary>
    public KeySetupLog? SetupLog { get; init; }

    public string? LastOperation { get; init; }

    /// <summary>
    /// BuildCore prints up to eight levels of its inner-exception chain, but only this outermost
    /// exception's stack trace.
    /// </summary>
    public Exception? Error { get; init; }

    public KeyService? Keys { get; init; }

    /// <summary>The explicit key folder, when one is in use.</summary>
    public string? KeyFolderOverride { get; init; }

    /// <summary>
    /// Defaults to empty so BuildCore can test Count without a null check.
    /// </summary>
    public IReadOnlyList<string> OperationLog { get; init; } = [];
}

/// <summary>
/// Builds the plain-text key setup diagnostic report. It has to help when the first
/// report of a problem is a pasted message, so it states what was read and why
/// without anyone re-running anything.
/// </summary>
public static class KeySetupDiagnostics
{
    public static string Build(KeySetupDiagnosticsInput input, CancellationToken ct = default)
    {
        // The previous culture is restored in the finally block, even when BuildCore throws,
        // including on cancellation.
        ArgumentNullException.ThrowIfNull(input);

        var previous = CultureInfo.CurrentCulture;
        // Interpolated numbers such as the N0 sizes pick up the current culture's separators, so
        // invariant culture keeps the report the same on every machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            return BuildCore(input, ct);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    private static string BuildCore(KeySetupDiagnosticsInput input, CancellationToken ct)
    {
        var report = new StringBuilder();

        var assembly = typeof(KeySetupDiagnostics).Assembly;
        // Prefers the informational version, then the assembly version, and falls back to "?" when
        // neither is present.
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "?";

        Line("RPFView key setup diagnostics (contains no keys)");
        // Local time with its UTC offset, so a pasted report shows which time zone the later
        // timestamps belong to.
        Line($"Generated:  {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        Line("RPFView:     " + version);
        Line($"OS:         {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), {Environment.OSVersion.VersionString}");
        Line($"Runtime:    {RuntimeInformation.FrameworkDescription}, {(Environment.Is64BitProcess ? "64" : "32")}-bit process");
        Line("Data:       " + AppPaths.LocalFolder);

        Section("Game folder");
        Line("Entered:    " + Show(input.GameFolderInput));
        var resolved = GameFolderLocator.Resolve(input.GameFolderInput);
        Line($"Validation: {resolved.Check.Status} – {resolved.Message}");
        if (resolved.SuggestedFolder is not null)
            Line("Suggested:  " + resolved.SuggestedFolder);

        var folder = resolved.Check.Folder;
        // Markers are listed only when the resolved folder exists; otherwise the section ends
        // after the validation line.
        if (folder is not null && Directory.Exists(folder))
        {
            foreach (var marker in new[] { "GTA5.exe", "GTA5_Enhanced.exe", "PlayGTAV.exe", "common.rpf", "x64a.rpf", @"update\update.rpf" })
                Line($"  {marker,-20} {DescribeFile(Path.Combine(folder, marker))}");
        }

        Section("Executables");
        var paths = new List<string>();
        // The resolved folder's GTA5.exe comes first, and executables from the setup log are
        // appended after it, skipping paths that match ignoring case.
        if (folder is not null) paths.Add(Path.Combine(folder, "GTA5.exe"));
        if (input.SetupLog is not null)
        {
            foreach (var exe in input.SetupLog.Executables)
                if (!paths.Contains(exe.Path, StringComparer.OrdinalIgnoreCase)) paths.Add(exe.Path);
        }

        if (paths.Count == 0)
            Line("(none)");
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            var info = ExecutableInfo.Describe(path);
            Line(info.Path ?? "");
            // A null size means the file could not be described, so the error text or "not found"
            // is printed and the remaining fields are skipped.
            if (info.Size is null)
            {
                Line("  " + (info.Error ?? "not found"));
                continue;
            }
            Line($"  Size:          {info.Size:N0} bytes");
            Line("  File version:  " + (info.FileVersion ?? "(none)"));
            Line("  Product:       " + (info.ProductVersion ?? "(none)"));
            Line($"  Last write:    {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            // The ellipsis is appended even when the hash could not be read.
            Line("  SHA-256:       " + (ExecutableInfo.ShortSha256(path, ct) ?? "(could not be read)") + "…");
        }

        Section("Detected installs");
        ct.ThrowIfCancellationRequested();
        GameFolderDetection detection;
        // A detection failure other than running out of memory becomes an empty candidate list
        // with one note, so the remaining sections are still written.
        try { detection = input.Detection ?? GameFolderLocator.Detect(input.DetectionOptions); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            detection = new GameFolderDetection(Array.Empty<GameFolderCandidate>(), [$"Detection failed: {ex.Message}"]);
        }
        ct.ThrowIfCancellationRequested();

        if (detection.Candidates.Count == 0)
            Line("(no candidates)");
        foreach (var candidate in detection.Candidates)
        {
            Line("- " + candidate.Folder);
            Line("    source: " + candidate.Source);
            Line($"    status: {candidate.Check.Status} – {candidate.Check.Message}");
            // A candidate that validates but has none of the three archives gets an extra note.
            if (candidate.IsValid && !candidate.HasArchives)
                Line("    note:   no common.rpf, x64a.rpf or update\\update.rpf (incomplete install?)");
        }
        foreach (var note in detection.Notes)
            Line("  note: " + note);

        Section("Keys");
        // The property pattern binds keys only when Keys is non-null; the key folder line below is
        // written either way.
        if (input.Keys is { } keys)
        {
            Line($"State:      {keys.State} – {keys.StatusText}");
            Line("Cache:      " + keys.CacheFolder);
            foreach (var note in keys.DescribeCache())
                Line("  " + note);
        }
        Line("Key folder: " + Show(input.KeyFolderOverride));

        Section("Last operation" + (input.LastOperation is null ? "" : ": " + input.LastOperation));
        if (input.SetupLog is not null)
            foreach (var text in input.SetupLog.Format())
                Line(text);
        if (input.OperationLog.Count > 0)
        {
            Line("Progress shown:");
            foreach (var text in input.OperationLog)
                Line("  " + text);
        }
        // The placeholder appears only when neither the setup log nor the progress log has
        // content.
        if (input.SetupLog is null && input.OperationLog.Count == 0)
            Line("(no key operation has run)");

        Section("Error");
        if (input.Error is null)
            Line("(none)");
        else
        {
            if (input.Error is KeySetupException ke)
                Line("Failed step: " + KeySetupSteps.Name(ke.Step));
            var depth = 0;
            // Each level indents two more spaces, so the third exception in the chain (depth 2)
            // gets four spaces; HResult prints as eight uppercase hex digits.
            for (Exception? e = input.Error; e is not null && depth < 8; e = e.InnerException, depth++)
                Line($"{new string(' ', depth * 2)}{e.GetType().FullName} (HResult 0x{e.HResult:X8}): {e.Message}");
            var stack = input.Error.StackTrace;
            if (stack is not null)
            {
                Line("Stack:");
                Line(stack);
            }
        }

        // Anonymizing the finished text also covers paths inside messages and stack traces.
        return Anonymize(report.ToString());

        void Line(string text = "") => report.AppendLine(text);

        void Section(string title)
        {
            Line();
            Line("== " + title + " ==");
        }
    }

    /// <summary>
    /// Whitespace-only input is shown as "(none)" too.
    /// </summary>
    private static string Show(string? s) => string.IsNullOrWhiteSpace(s) ? "(none)" : s;

    private static string DescribeFile(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists ? $"{file.Length:N0} bytes, {file.LastWriteTime:yyyy-MM-dd HH:mm}" : "missing";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Replaces the user profile folder with a token so the report can be shared.
    /// </summary>
    private static string Anonymize(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A profile path shorter than four characters, such as a bare drive root, leaves the text
        // unchanged; otherwise every occurrence is replaced ignoring case.
        return !string.IsNullOrEmpty(profile) && profile.Length >= 4
            ? text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
            : text;
    }
}
