/*
 * Builds site page URLs tagged with ref=app, and opens links with the system's default handler,
 * logging a warning and returning false instead of throwing when a link cannot open.
 */
namespace RPFView.App.Services;

public static class WebLinks
{
    public const string Website = "https://viewer-site.example";
    public const string Discord = "https://discord.gg/invite-code";

    public static string? Gta5Mods { get; } = null;

    public static string Page(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (!path.StartsWith('/')) path = "/" + path;
        // The fragment is split off first so the query lands before it: "privacy#app-events"
        // becomes Website + "/privacy?ref=app#app-events".
        var hash = path.IndexOf('#');
        var fragment = hash >= 0 ? path[hash..] : "";
        path = hash >= 0 ? path[..hash] : path;
        // Uses "&" instead of "?" when the path already carries a query string.
        return Website + path + (path.Contains('?') ? "&" : "?") + "ref=app" + fragment;
    }

    public static string Changelog => Page("/changelog");
    public static string PrivacyEvents => Page("/privacy#app-events");
    public static string Guide(string slug) => Page("/guides/" + slug);

    public static bool Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the OS; Start can return null, hence the
            // conditional Dispose.
            var psi = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Warn($"The link {url} could not be opened.", ex);
            return false;
        }
    }
}
