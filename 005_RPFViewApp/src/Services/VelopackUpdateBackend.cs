using Velopack;
using Velopack.Locators;

namespace RPFView.App.Services;

/// <summary>The real update mechanism for builds installed with
/// Velopack.</summary>
public sealed class VelopackUpdateBackend : IUpdateBackend
{
    private readonly object _gate = new();
    private UpdateManager? _manager;
    private (string Source, string Channel)? _managerKey;

    private static IVelopackLocator? Locator =>
        VelopackLocator.IsCurrentSet ? VelopackLocator.Current : null;

    public bool IsInstalled =>
        // Needs the Update.exe of a real install too.
        Locator?.CurrentlyInstalledVersion is not null && Locator.UpdateExePath is { } update && File.Exists(update);

    /// <summary>Portable installs are launched from wherever the user put the extracted files; they behave like regular installs otherwise.</summary>
    public bool IsPortable => IsInstalled && Locator!.IsPortable;

    public string? InstalledVersion =>
        IsInstalled ? Locator!.CurrentlyInstalledVersion!.ToString() : null;

    public string? InstalledChannel =>
        IsInstalled ? Locator!.Channel : null;

    public UpdateRelease? PendingRelease
    {
        get
        {
            if (!IsInstalled)
                return null;

            var locator = Locator!;
            var pending = locator.GetLatestLocalFullPackage();
            // Only a staged package newer than the installed version counts as pending. An equal
            // or older one is ignored.
            return pending is not null && pending.Version > locator.CurrentlyInstalledVersion
                ? new UpdateRelease(pending.Version.ToString(), Notes(pending), pending)
                : null;
        }
    }

    public async Task<UpdateRelease?> CheckForUpdatesAsync(string source, string channel, CancellationToken ct)
    {
        var info = await Manager(source, channel).CheckForUpdatesAsync().ConfigureAwait(false);
        // The token is checked only after the check has returned, so a cancelled check still runs
        // to completion first.
        ct.ThrowIfCancellationRequested();
        if (info is null)
            return null;

        var target = info.TargetFullRelease;
        return new UpdateRelease(target.Version.ToString(), Notes(target), info);
    }

    public Task DownloadAsync(string source, string channel, UpdateRelease release,
        Action<int> progress, CancellationToken ct) =>
        release.Handle is UpdateInfo info
            ? Manager(source, channel).DownloadUpdatesAsync(info, progress, ct)
            : throw new InvalidOperationException("The release was not found by an update check.");

    public void ApplyAfterExit(string source, string channel, UpdateRelease release, bool restart,
        IReadOnlyList<string>? restartArgs = null)
    {
        var asset = release.Handle switch
        {
            UpdateInfo info => info.TargetFullRelease,
            VelopackAsset pending => pending,
            _ => null
        };

        // When the release needs a .NET runtime this machine lacks, let
        // Velopack show its own dialogs instead of applying silently.
        bool silent = asset is null || !NeedsMissingRuntime(asset);
        if (!silent)
            AppLog.Info($"Update {asset!.Version} needs a .NET runtime that is not installed; applying it with Velopack's dialogs.");

        Manager(source, channel).WaitExitThenApplyUpdates(asset, silent, restart,
            restartArgs?.ToArray());
    }

    /// <summary>Removes a staged package that no install will apply, so the
    /// next update check downloads a replacement instead of finding this
    /// one again and again.</summary>
    public void DiscardDownload(UpdateRelease release)
    {
        var asset = release.Handle switch
        {
            UpdateInfo info => info.TargetFullRelease,
            VelopackAsset pending => pending,
            _ => null
        };
        if (asset is not { FileName.Length: > 0 } || Locator?.PackagesDir is not { } packages)
            return;

        // GetFileName strips any directory part, so deletion stays inside the packages directory.
        var path = Path.Combine(packages, Path.GetFileName(asset.FileName));
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>True when the staged full package needs a .NET runtime
    /// this machine lacks, read from the package's own dependency
    /// list.</summary>
    private static bool NeedsMissingRuntime(VelopackAsset asset)
    {
        try
        {
            if (Locator?.PackagesDir is not { } packages || string.IsNullOrEmpty(asset.FileName))
                return false;

            var path = Path.Combine(packages, asset.FileName);
            if (!File.Exists(path))
                return false;

            var manifest = RuntimeDependencies.ReadFromPackage(path);
            // A package without a readable dependency manifest is treated as needing nothing.
            return manifest is not null && RuntimeDependencies.AnyDotnetMissing(manifest, null);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not read the runtime dependencies of the update package.", ex);
            // If the package cannot be read, the update falls back to a silent apply.
            return false;
        }
    }

    private UpdateManager Manager(string source, string channel)
    {
        lock (_gate)
        {
            // The manager is reused only for an identical source and channel (ordinal match). Any
            // change builds a new one with fresh options.
            if (_manager is not null
                && _managerKey is { } key
                && key.Source == source
                && key.Channel == channel)
                return _manager;

            if (Locator is null)
                throw new InvalidOperationException(
                    "Velopack is not initialized (RPFView was not installed by its installer).");

            // Switching away from the installed channel permits version
            // "downgrades": the selected channel's latest may be older, and
            // that being intended is the point of the switch.
            bool channelSwitch = !string.Equals(channel, Locator.Channel, StringComparison.OrdinalIgnoreCase);
            _manager = new UpdateManager(source, new UpdateOptions
            {
                // Follow the channel the user picked for this feed source
                ExplicitChannel = channel,
                AllowVersionDowngrade = channelSwitch
            });
            _managerKey = (source, channel);
            return _manager;
        }
    }

    private static string? Notes(VelopackAsset asset) =>
        string.IsNullOrWhiteSpace(asset.NotesMarkdown) ? null : asset.NotesMarkdown.Trim();
}
