/*
 * Update mechanism contract. It reports the install and any pending release, checks a source and
 * channel for a release, downloads it with integer progress callbacks, and schedules it to apply
 * after exit or discards it.
 */
namespace RPFView.App.Services;

public interface IUpdateBackend
{
    bool IsInstalled { get; }
    bool IsPortable { get; }
    string InstalledVersion { get; }
    string InstalledChannel { get; }
    UpdateRelease PendingRelease { get; }

    Task<UpdateRelease> CheckForUpdatesAsync(string source, string channel, CancellationToken ct);
    Task DownloadAsync(string source, string channel, UpdateRelease release, Action<int> progress, CancellationToken ct);
    void ApplyAfterExit(string source, string channel, UpdateRelease release, bool restart, IReadOnlyList<string> restartArgs = null);
    void DiscardDownload(UpdateRelease release);
}
