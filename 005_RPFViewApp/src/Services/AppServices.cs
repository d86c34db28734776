namespace RPFView.App.Services;

/// <summary>
/// The composition root: creates every service the app uses, once, on the UI thread, and hands
/// them to the view models.
/// </summary>
public sealed class AppServices : IDisposable
{
    private readonly Action<AppTheme> _applyTheme;

    /// <param name="applyTheme">Switches the running app to a theme (App.ApplyTheme).</param>
    /// <param name="ui">The UI thread's context, where the services raise their events.</param>
    public AppServices(SettingsService settings, IDialogService dialogs, Action<AppTheme> applyTheme, SynchronizationContext ui)
    {
        Settings = settings;
        Dialogs = dialogs;
        _applyTheme = applyTheme;
        Tasks = new TaskManager(ui);
        Keys = new KeyService(settings, AppPaths.KeyCacheFolder, ui);
        Sessions = new ArchiveSessionManager(() => Keys.EffectiveKeys, () => Keys.Rdr2Keys, ui)
        {
            Gta4KeyProvider = () => Keys.Gta4Key,
        };
        Index = new GameIndexService(Tasks);
        EditAccess = new ArchiveEditAccess(settings, Tasks, dialogs.ShowMessage);
        // Textures of a game archive are looked up in its mods copy once edits went there.
        Textures = new TextureResolverService(Sessions, Index, () => EditAccess.GameFolder, 48, null, EditAccess.GetExistingRedirect);
        ViewerHost = new ViewerHostService(Sessions, Textures, EditAccess, dialogs, ui);
        Preview = new PreviewService(Sessions, Textures);
        Export = new ExportService(Sessions, Textures);
        Names = new NameDictionaryService(Sessions, Index, AppPaths.HashNamesFile);
        Updates = new UpdateService(settings, new VelopackUpdateBackend(), ui);
        Feedback = new FeedbackService();
    }

    public SettingsService Settings { get; }
    public IDialogService Dialogs { get; }
    public TaskManager Tasks { get; }
    public KeyService Keys { get; }
    public ArchiveSessionManager Sessions { get; }
    public GameIndexService Index { get; }
    public ArchiveEditAccess EditAccess { get; }
    public TextureResolverService Textures { get; }
    public ViewerHostService ViewerHost { get; }
    public PreviewService Preview { get; }
    public ExportService Export { get; }
    public NameDictionaryService Names { get; }
    public UpdateService Updates { get; }
    public FeedbackService Feedback { get; }

    /// <summary>Switches the running app to <paramref name="theme"/>.</summary>
    public void ApplyTheme(AppTheme theme) => _applyTheme(theme);

    public void Dispose()
    {
        Updates.Dispose();
        Sessions.Dispose();
    }
}
