using System;
using RPFView.App.Services;

namespace RPFView.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A render worker process skips the application startup entirely.
        if (Viewers.Studio.RenderWorker.IsWorkerCommandLine(args))
        {
            // Returns the worker's exit code without creating the App.
            return Viewers.Studio.RenderWorker.Run(args);
        }

        // Velopack MUST run first - before XAML, the dispatcher, anything that loads
        // receipts or updater code. It handles the first-run, install and update hooks
        // and exits the process when it is invoked as one. Skipped when RPFView does not
        // run from a Velopack install.
        if (VelopackStartup.IsVelopackLayout(AppContext.BaseDirectory))
        {
            try
            {
                // A failure here only costs updates for this session, so startup continues.
                Velopack.VelopackApp.Build().SetArgs(args).SetLogger(VelopackStartup.Logger).Run();
            }
            catch (Exception ex)
            {
                AppLog.Error("Velopack startup failed; updates are unavailable in this session.", ex);
            }
        }

        // Runs before the App exists, so OnStartup reads settings after migration.
        AppPaths.MigrateLegacyData();
        var app = new App();
        app.InitializeComponent();
        try
        {
            // Any other exception from Run propagates to the caller.
            return app.Run();
        }
        catch (Exception ex) when (App.IsRenderThreadFailure(ex) && app.Dispatcher.HasShutdownStarted)
        {
            // The render thread failed while the application was already shutting down;
            // there is nothing left to save.
            AppLog.Warn("Drawing failed while RPFView closed.", ex);
            return 0;
        }
    }
}
