using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.Core.Crypto;
using Clipboard = System.Windows.Clipboard;

namespace RPFView.App.ViewModels;

/// <summary>
/// Tools → Game folder &amp; keys (and the first start's setup): the game folder, found or chosen,
/// the state of the keys, their one-time set-up from the game, a key folder of one's own, and a
/// diagnostics report to paste into a problem report. A valid folder is kept as soon as it is chosen.
/// </summary>
public sealed partial class KeysDialogViewModel : ObservableObject
{
    private readonly KeyService _keys;
    private readonly SettingsService _settings;
    private readonly IDialogService _dialogs;
    private readonly bool _isFirstRun;
    private readonly GameEdition _game;
    private CancellationTokenSource? _cts;
    private GameFolderDetection? _detection;
    private KeySetupLog? _setupLog;
    private Exception? _lastError;
    private string? _lastOperation;
    private bool _finished;

    public KeysDialogViewModel(KeyService keys, SettingsService settings, IDialogService dialogs, bool isFirstRun)
    {
        _keys = keys;
        _settings = settings;
        _dialogs = dialogs;
        _isFirstRun = isFirstRun;
        _game = settings.Current.ActiveGame;
        _keys.PropertyChanged += OnKeysPropertyChanged;
        GameFolder = settings.Current.ActiveGameFolder ?? string.Empty;
        KeyDataFile = string.Empty;
    }

    /// <summary>Raised when the dialog should close.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>True once a different valid game folder was kept.</summary>
    public bool GameFolderChanged { get; private set; }

    public bool IsFirstRun => _isFirstRun;

    public string GameName => GameEditions.DisplayName(_game);

    /// <summary>The game's program file, which marks its folder.</summary>
    public string ExecutableName => GameFolderLocator.ExecutableOf(_game);

    /// <summary>Where the game's folder is, per launcher.</summary>
    public IReadOnlyList<string> FolderHelp => GameFolderHelp.For(_game);

    [ObservableProperty]
    public partial string GameFolder { get; set; }

    partial void OnGameFolderChanged(string value) => ValidateAndKeep(value);

    [ObservableProperty]
    public partial string? GameFolderMessage { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUpKeysCommand))]
    public partial bool IsGameFolderValid { get; private set; }

    /// <summary>The keys' state, as the status bar says it.</summary>
    public string KeyStatus => _keys.StatusText;

    /// <summary>GTA V's set-up reads the key data file the user has; the other games need only the game.</summary>
    public bool NeedsKeyData => GameEditions.IsGtaV(_game);

    /// <summary>The key data file for GTA V's set-up.</summary>
    [ObservableProperty]
    public partial string KeyDataFile { get; set; }

    /// <summary>The key folder set in the settings, which GTA V's keys are read from instead; null when none.</summary>
    public string? KeyFolderOverride => _settings.Current.KeyFolderOverride;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetUpKeysCommand), nameof(CancelSetUpCommand))]
    public partial bool IsBusy { get; private set; }

    /// <summary>What the last set-up reported, line by line.</summary>
    public ObservableCollection<string> ProgressLines { get; } = new();

    [ObservableProperty]
    public partial string? ErrorText { get; private set; }

    [ObservableProperty]
    public partial string? InfoText { get; private set; }

    [RelayCommand]
    private void BrowseGameFolder()
    {
        var picked = _dialogs.PickFolder($"Select the {GameName} folder (contains {ExecutableName})",
            Directory.Exists(GameFolder) ? GameFolder : null);
        if (picked is null) return;
        // A folder next to the right one (its parent, a launcher folder) is corrected to it.
        var resolved = GameFolderLocator.Resolve(picked, searchNearby: true, _game);
        GameFolder = resolved.Check.IsValid ? resolved.Check.Folder ?? picked : resolved.SuggestedFolder ?? picked;
        UsageStatistics.OnboardingStep(UsageStatistics.Onboarding.PathPickedManually, IsGameFolderValid);
    }

    [RelayCommand]
    private async Task DetectGameFolderAsync()
    {
        InfoText = $"Looking for {GameName}…";
        var options = new GameFolderDetectionOptions { Edition = _game };
        try
        {
            _detection = await Task.Run(() => GameFolderLocator.Detect(options)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Warn("Game folder detection failed.", ex);
            _detection = null;
        }
        InfoText = null;
        if (_detection?.FirstValid is { } found)
        {
            GameFolder = found.Folder;
            return;
        }
        GameFolderMessage = _detection?.FirstOtherEdition is not null
            ? $"{GameName} was not found automatically. " + GameFolderLocator.OtherEditionHint(_game)
            : $"{GameName} was not found automatically. Choose its folder.";
    }

    [RelayCommand]
    private void BrowseKeyData()
    {
        var files = _dialogs.OpenFiles("Choose the key data file", "Key data (*.dat)|*.dat|All files (*.*)|*.*", false);
        if (files is { Length: > 0 }) KeyDataFile = files[0];
    }

    [RelayCommand]
    private Task BrowseKeyFolderAsync()
    {
        var folder = _dialogs.PickFolder("Select a folder with GTA V key files",
            Directory.Exists(KeyFolderOverride) ? KeyFolderOverride : null);
        return folder is null ? Task.CompletedTask : SetKeyFolderAsync(folder);
    }

    [RelayCommand]
    private Task ClearKeyFolderAsync() => SetKeyFolderAsync(null);

    private async Task SetKeyFolderAsync(string? folder)
    {
        _settings.Current.KeyFolderOverride = folder;
        _settings.Save();
        OnPropertyChanged(nameof(KeyFolderOverride));
        await _keys.TryLoadAtStartupAsync(ValidFolder(), folder).ConfigureAwait(true);
    }

    private bool CanSetUpKeys() => IsGameFolderValid && !IsBusy;

    /// <summary>Sets the keys up from the game (and, for GTA V, the key data file) and keeps them in the cache.</summary>
    [RelayCommand(CanExecute = nameof(CanSetUpKeys))]
    private async Task SetUpKeysAsync()
    {
        if (ValidFolder() is not { } folder) return;
        IsBusy = true;
        ErrorText = null;
        ProgressLines.Clear();
        _lastError = null;
        _lastOperation = "key set-up";
        _setupLog = new KeySetupLog();
        _cts = new CancellationTokenSource();
        string method = NeedsKeyData && !string.IsNullOrWhiteSpace(KeyDataFile) ? "magic.dat" : "game";
        string result = "failed";
        try
        {
            byte[]? keyData = method == "magic.dat"
                ? await File.ReadAllBytesAsync(KeyDataFile.Trim(), _cts.Token).ConfigureAwait(true)
                : null;
            var progress = new Progress<string>(line => ProgressLines.Add(line));
            bool ready = await _keys.SetUpAsync(folder, keyData, progress, _setupLog, _cts.Token).ConfigureAwait(true);
            result = ready ? "ready" : "failed";
            UsageStatistics.OnboardingStep(UsageStatistics.Onboarding.KeysDerived, ready);
        }
        catch (OperationCanceledException)
        {
            result = "cancelled";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _lastError = ex;
            ErrorText = ex.Message;
            if (ex is not KeySetupException)
                AppLog.Warn("Key set-up failed.", ex);
            UsageStatistics.OnboardingStep(UsageStatistics.Onboarding.KeysDerived, false);
        }
        finally
        {
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
        }
        UsageStatistics.Capture("key setup finished", new Dictionary<string, object?>
        {
            ["method"] = method,
            ["result"] = result,
            ["launcher"] = GameFolderLocator.DetectLauncher(folder),
            ["failed_step"] = (_lastError as KeySetupException)?.Step.ToString(),
            ["error_kind"] = _lastError is KeySetupException kse ? kse.Kind.ToString() : _lastError is null ? null : UsageStatistics.ErrorType(_lastError),
            ["executables_tried"] = _setupLog.Executables.Count,
        });
    }

    private bool CanCancelSetUp() => IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancelSetUp))]
    private void CancelSetUp() => _cts?.Cancel();

    /// <summary>Puts the diagnostics report (it holds no keys) on the clipboard.</summary>
    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        var input = new KeySetupDiagnosticsInput
        {
            GameFolderInput = GameFolder,
            Detection = _detection,
            DetectionOptions = new GameFolderDetectionOptions { Edition = _game },
            SetupLog = _setupLog,
            LastOperation = _lastOperation,
            Error = _lastError,
            Keys = _keys,
            KeyFolderOverride = KeyFolderOverride,
            OperationLog = ProgressLines.ToList(),
        };
        InfoText = "Collecting the diagnostics…";
        try
        {
            string report = await Task.Run(() => KeySetupDiagnostics.Build(input)).ConfigureAwait(true);
            Clipboard.SetText(report);
            InfoText = "The diagnostics were copied to the clipboard. They hold no keys.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Warn("The key set-up diagnostics could not be copied.", ex);
            InfoText = "The diagnostics could not be copied: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Close()
    {
        Finish();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The window was closed by the user.</summary>
    public void OnClosed() => Finish();

    private void Finish()
    {
        if (_finished) return;
        _finished = true;
        _cts?.Cancel();
        _keys.PropertyChanged -= OnKeysPropertyChanged;
        // The first start's setup happens once, whether it ended with keys or not.
        if (_isFirstRun && !_settings.Current.FirstRunCompleted)
        {
            _settings.Current.FirstRunCompleted = true;
            _settings.Save();
        }
    }

    private string? ValidFolder()
    {
        var check = GameFolderLocator.Validate(GameFolder, _game);
        return check.IsValid ? check.Folder : null;
    }

    /// <summary>Validates the folder; a valid folder other than the saved one is kept, and its keys are loaded.</summary>
    private void ValidateAndKeep(string value)
    {
        var check = GameFolderLocator.Validate(value, _game);
        IsGameFolderValid = check.IsValid;
        GameFolderMessage = check.Message;
        if (!check.IsValid || VirtualPaths.AreEqual(check.Folder, _settings.Current.ActiveGameFolder))
            return;
        _settings.Current.ActiveGameFolder = check.Folder;
        _settings.Save();
        GameFolderChanged = true;
        _ = _keys.TryLoadAtStartupAsync(check.Folder, _settings.Current.KeyFolderOverride);
    }

    private void OnKeysPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(KeyService.StatusText))
            OnPropertyChanged(nameof(KeyStatus));
    }
}
