using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.Core.Hashing;

namespace RPFView.App.ViewModels;

/// <summary>
/// Edits the settings that can be changed inside the application.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly Func<Task>? _checkForUpdates;
    private readonly string? _originalGameFolder;
    private readonly string? _originalKeyFolder;
    /// <summary>
    /// Null when the settings never named a channel. ApplyTo writes it back unchanged unless the
    /// user picks a different channel, so an unset channel stays unset.
    /// </summary>
    private readonly UpdateChannel? _originalUpdateChannel;
    /// <summary>
    /// The channel actually in effect at open time. UpdateChannelChanged compares against this
    /// resolved value, not against the possibly null saved one.
    /// </summary>
    private readonly UpdateChannel _effectiveUpdateChannel;

    /// <summary>Shown while the Experimental channel is selected, explaining why diagnostics cannot be turned off.</summary>
    public const string DiagnosticsRequiredNote =
        "Experimental builds always send crash reports and usage statistics, " +
        "so problems are found before they reach stable. Switch to the Stable channel to choose " +
        "for yourself.";

    /// <summary>
    /// Creates the editor from the current settings.
    /// </summary>
    /// <param name="settings">The settings being edited.</param>
    /// <param name="dialogs">Shows the folder picker.</param>
    /// <param name="updates">Update service used for version info and the update button.</param>
    /// <param name="checkForUpdates">Callback wired to the <c>Check for Updates</c> button.</param>
    public SettingsViewModel(AppSettings settings, IDialogService dialogs, UpdateService? updates = null, Func<Task>? checkForUpdates = null)
    {
        _dialogs = dialogs;
        Updates = updates;
        _checkForUpdates = checkForUpdates;
        Edition = settings.ActiveGame;
        // Edition and the original folder must be set before GameFolder is assigned below, because
        // its change handler validates against both.
        _originalGameFolder = settings.ActiveGameFolder;
        _originalKeyFolder = settings.KeyFolderOverride;

        Theme = settings.Theme;
        GameFolder = settings.ActiveGameFolder ?? string.Empty;
        KeyFolderOverride = settings.KeyFolderOverride ?? string.Empty;
        CreateBackupOnSave = settings.CreateBackupOnSave;
        BuildIndexOnStartup = settings.BuildIndexOnStartup;
        ConfirmDelete = settings.ConfirmDelete;
        OfferModsCopy = settings.OfferModsCopy;
        TextureExportFormat = settings.TextureExportFormat;
        ModelExportFormat = settings.ModelExportFormat;
        ExportMetaAsXml = settings.ExportMetaAsXml;
        _originalUpdateChannel = settings.UpdateChannel;
        // Fallback order: the saved channel, then the update service's channel, then Stable.
        UpdateChannel = settings.UpdateChannel ?? updates?.Channel ?? UpdateChannel.Stable;
        _effectiveUpdateChannel = UpdateChannel;
        // These hold the user's own choice. Experimental forces only the checkbox display, so
        // switching back to Stable shows the earlier choice again.
        SendCrashReports = settings.SendCrashReports;
        SendUsageStatistics = settings.SendUsageStatistics;
        // Called explicitly so the message and the validity flag are set even if assigning
        // GameFolder raised no change.
        ValidateGameFolder();
    }

    /// <summary>The game the settings window edits.</summary>
    public GameEdition Edition { get; }

    /// <summary>Name of that game, for labels and buttons.</summary>
    public string GameName => GameEditions.DisplayName(Edition);

    /// <summary>Themes to choose from.</summary>
    public IReadOnlyList<AppTheme> Themes { get; } = Enum.GetValues<AppTheme>();

    /// <summary>Update channels the user can follow.</summary>
    public IReadOnlyList<UpdateChannel> UpdateChannels { get; } = Enum.GetValues<UpdateChannel>();

    /// <summary>Output formats for textures.</summary>
    public IReadOnlyList<TextureExportFormat> TextureFormats { get; } = Enum.GetValues<TextureExportFormat>();

    /// <summary>Output formats for models.</summary>
    public IReadOnlyList<ModelExportFormat> ModelFormats { get; } = Enum.GetValues<ModelExportFormat>();

    /// <summary>Selected theme.</summary>
    [ObservableProperty]
    public partial AppTheme Theme { get; set; }

    /// <summary>Selected game folder.</summary>
    [ObservableProperty]
    public partial string GameFolder { get; set; }

    partial void OnGameFolderChanged(string value) => ValidateGameFolder();

    /// <summary>Message below the game folder field.</summary>
    [ObservableProperty]
    public partial string GameFolderMessage { get; private set; }

    /// <summary>True when the game folder can be kept.</summary>
    [ObservableProperty]
    public partial bool IsGameFolderValid { get; private set; }

    /// <summary>Folder with key files that overrides the keys from the game files.</summary>
    [ObservableProperty]
    public partial string KeyFolderOverride { get; set; }

    /// <summary>Creates a backup when saving.</summary>
    [ObservableProperty]
    public partial bool CreateBackupOnSave { get; set; }

    /// <summary>Builds the name-hash index on startup.</summary>
    [ObservableProperty]
    public partial bool BuildIndexOnStartup { get; set; }

    /// <summary>Asks before deleting anything from an RPF.</summary>
    [ObservableProperty]
    public partial bool ConfirmDelete { get; set; }

    /// <summary>Asks before first saving an archive in the game folder about keeping a copy under mods.</summary>
    [ObservableProperty]
    public partial bool OfferModsCopy { get; set; }

    /// <summary>Selected texture export format.</summary>
    [ObservableProperty]
    public partial TextureExportFormat TextureExportFormat { get; set; }

    /// <summary>Selected model export format.</summary>
    [ObservableProperty]
    public partial ModelExportFormat ModelExportFormat { get; set; }

    /// <summary>Exports .meta as .meta.xml.</summary>
    [ObservableProperty]
    public partial bool ExportMetaAsXml { get; set; }

    /// <summary>Selected update channel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateChannelHint), nameof(DiagnosticsRequired), nameof(CrashReportsChecked), nameof(UsageStatisticsChecked))]
    public partial UpdateChannel UpdateChannel { get; set; }

    /// <summary>Short description of what the selected channel gives, shown under the channel list.</summary>
    public string UpdateChannelHint => UpdateChannel == UpdateChannel.Experimental
        ? "Experimental builds have every change as soon as it passed the tests, before it reaches stable. " +
          "They can have bugs, so they always send crash reports and usage statistics. " +
          "Switching back to Stable installs the newest stable version."
        : "Stable releases are tested before they are published. Recommended.";

    /// <summary>True when the selection differs from the channel in effect when the window was opened.</summary>
    public bool UpdateChannelChanged => UpdateChannel != _effectiveUpdateChannel;

    /// <summary>True when the Experimental channel is selected, which forces both diagnostics options on.</summary>
    public bool DiagnosticsRequired => UpdateChannel == UpdateChannel.Experimental;

    /// <summary>Allows sending unexpected-error reports.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CrashReportsChecked))]
    public partial bool SendCrashReports { get; set; }

    /// <summary>Allows sending anonymous usage statistics.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsageStatisticsChecked))]
    public partial bool SendUsageStatistics { get; set; }

    /// <summary>
    /// Checkbox state for crash reports: on when sending is enabled or when the Experimental
    /// channel forces it. Clicking the box stores the choice only while the channel allows
    /// opting out; on Experimental the click keeps the forced state.
    /// </summary>
    public bool CrashReportsChecked
    {
        // Shows checked while on Experimental whatever the stored choice is.
        get => SendCrashReports || DiagnosticsRequired;
        set
        {
            if (!DiagnosticsRequired)
                SendCrashReports = value;
            // Raised even when nothing was stored. Without it, a click on Experimental would leave
            // the box unchecked while the getter still returns true.
            OnPropertyChanged(nameof(CrashReportsChecked));
        }
    }

    /// <summary>Checkbox state for usage statistics; see <see cref="CrashReportsChecked"/>.</summary>
    public bool UsageStatisticsChecked
    {
        get => SendUsageStatistics || DiagnosticsRequired;
        set
        {
            if (!DiagnosticsRequired)
                SendUsageStatistics = value;
            OnPropertyChanged(nameof(UsageStatisticsChecked));
        }
    }

    /// <summary>Number of loaded names and the path of the name list.</summary>
    public string HashNamesInfo => $"{HashNames.Shared.Count:N0} names loaded · {AppPaths.HashNamesFile}";

    /// <summary>Path of settings.json for the small help text.</summary>
    public string SettingsFileInfo => AppPaths.SettingsFile;

    /// <summary>Update service for the version line and the check button, null when no service was supplied.</summary>
    public UpdateService? Updates { get; }

    /// <summary>Version line shown in the updates group: the update service state when one was supplied, otherwise the bare version.</summary>
    public string VersionText =>
        Updates is { } service
            ? $"RPFView {service.CurrentVersion}{(service.IsInstalled ? " (installed)" : " (not installed)")}"
            : "RPFView " + UpdateService.AssemblyVersion;

    /// <summary>Enabled only when the window was opened with a check-for-updates callback.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private Task CheckForUpdatesAsync() => _checkForUpdates?.Invoke() ?? Task.CompletedTask;
    /// <summary>
    /// Also disables the button when the window was opened without a callback.
    /// </summary>
    private bool CanCheckForUpdates() => _checkForUpdates is not null;

    private void ValidateGameFolder()
    {
        var check = GameFolderLocator.Validate(GameFolder, Edition);
        // A non-empty folder that fails validation but matches the saved one, for example on a
        // drive that is not connected, is accepted as it is rather than rejected.
        if (!check.IsValid && check.Status != GameFolderStatus.Empty && IsUnchanged(GameFolder, _originalGameFolder))
        {
            IsGameFolderValid = true;
            GameFolderMessage = "The saved folder is currently unavailable; it is kept as it is.";
            return;
        }

        // An empty folder counts as valid: it means no folder is set.
        IsGameFolderValid = check.IsValid || check.Status == GameFolderStatus.Empty;
        GameFolderMessage = check.Message;
    }

    private static bool IsUnchanged(string? edited, string? original)
    {
        // Strips whitespace, then surrounding quotes, so a pasted `  "C:\Games\X" ` compares as
        // C:\Games\X. An empty edit is never "unchanged", so clearing the field is always treated
        // as a real change.
        var candidate = edited?.Trim().Trim('"');
        return !string.IsNullOrEmpty(candidate) && !string.IsNullOrWhiteSpace(original) &&
               VirtualPaths.AreEqual(candidate, original.Trim());
    }

    [RelayCommand]
    private void OpenPrivacyPage() => WebLinks.Open(WebLinks.PrivacyEvents);

    [RelayCommand]
    private void BrowseGameFolder()
    {
        var folder = _dialogs.PickFolder($"Select the {GameName} folder (contains {GameFolderLocator.ExecutableOf(Edition)})",
            Directory.Exists(GameFolder) ? GameFolder : null);
        if (folder is not null) GameFolder = folder;
    }

    [RelayCommand]
    private async Task DetectGameFolderAsync()
    {
        var options = new GameFolderDetectionOptions { Edition = Edition };
        // The search runs off the UI thread. The result is applied after the await, and assigning
        // GameFolder revalidates it.
        var found = await Task.Run(() => GameFolderLocator.AutoDetect(options));
        // Only the message changes; the typed folder and its validity flag stay as they were.
        if (found is null) GameFolderMessage = GameName + " was not found automatically.";
        else GameFolder = found;
    }

    [RelayCommand]
    private void BrowseKeyFolder()
    {
        var folder = _dialogs.PickFolder("Select a folder with GTA V key files",
            Directory.Exists(KeyFolderOverride) ? KeyFolderOverride : null);
        if (folder is not null) KeyFolderOverride = folder;
    }

    [RelayCommand]
    private void ClearKeyFolder() => KeyFolderOverride = string.Empty;

    [RelayCommand]
    private static void OpenDataFolder()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LocalFolder);
            // The folder is created first so it exists on first use. The path is quoted so spaces
            // survive as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppPaths.LocalFolder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Warn("Data folder could not be opened.", ex);
        }
    }

    /// <summary>
    /// An explanation of why folder values are not acceptable; null when the values are fine.
    /// A saved value that was not changed stays acceptable even when it is currently unavailable.
    /// </summary>
    public string? Validate()
    {
        var game = GameFolderLocator.Validate(GameFolder, Edition);
        // Same rule as ValidateGameFolder: empty or valid passes, and an invalid value passes only
        // when it is the unchanged saved folder.
        if (game.Status is not (GameFolderStatus.Valid or GameFolderStatus.Empty) &&
            !IsUnchanged(GameFolder, _originalGameFolder))
            return game.Message;

        // A blank key folder means no override. A missing folder is rejected only when the user
        // changed it.
        if (!string.IsNullOrWhiteSpace(KeyFolderOverride) &&
            !Directory.Exists(KeyFolderOverride.Trim()) &&
            !IsUnchanged(KeyFolderOverride, _originalKeyFolder))
            return "The key folder does not exist.";

        return null;
    }

    /// <summary>
    /// Copies the edited values into <paramref name="settings"/>.
    /// </summary>
    public void ApplyTo(AppSettings settings)
    {
        settings.Theme = Theme;
        var folder = GameFolderLocator.Validate(GameFolder, Edition);
        // A valid folder is stored as the validator returns it. An unchanged but currently
        // unavailable folder keeps the exact saved string. Anything else, including empty, is
        // stored as null.
        settings.ActiveGameFolder = folder.IsValid ? folder.Folder
                                  : folder.Status != GameFolderStatus.Empty && IsUnchanged(GameFolder, _originalGameFolder)
                                      ? _originalGameFolder
                                      : null;
        // Blank becomes null so no override is stored.
        settings.KeyFolderOverride = string.IsNullOrWhiteSpace(KeyFolderOverride) ? null : KeyFolderOverride.Trim();
        settings.CreateBackupOnSave = CreateBackupOnSave;
        settings.BuildIndexOnStartup = BuildIndexOnStartup;
        settings.ConfirmDelete = ConfirmDelete;
        settings.OfferModsCopy = OfferModsCopy;
        settings.TextureExportFormat = TextureExportFormat;
        settings.ModelExportFormat = ModelExportFormat;
        settings.ExportMetaAsXml = ExportMetaAsXml;
        // Writes the original value back when the selection is unchanged, so a null saved channel
        // is not replaced by the resolved default.
        settings.UpdateChannel = UpdateChannelChanged ? UpdateChannel : _originalUpdateChannel;
        // Stores the user's choice, not the checkbox state, so the forced Experimental values are
        // never persisted as consent.
        settings.SendCrashReports = SendCrashReports;
        settings.SendUsageStatistics = SendUsageStatistics;
    }

    /// <summary>What the usage statistics contain, one entry per line.</summary>
    public static IReadOnlyList<string> UsageStatisticsContents { get; } =
    [
        "The RPFView version and update channel, whether it was installed or unzipped, the Windows version, the chosen game, and a random ID of this installation that is not linked to you.",
        "Which tools you open, such as archives, textures, Drawable Studio, Weapon Studio or the Thumbnail Generator.",
        "When you save, export or search: what kind of file and how many, never which files or what you searched for.",
        "The steps of the first start (finding the game, setting up the keys, opening the first archive) and whether they worked.",
        "When an error message is shown: where, and the type of error, never the message itself.",
        "Which settings you change, never your folders.",
    ];
}
