// TEMPORARY, so the app builds before the classes below arrive; each class goes when its issue brings the real one:
// the windows and dialogs with issue 11 (the main window and its dialogs), RenderWorker with issue 13 (the studios).
// None of them does anything: creating one throws.
using System.Windows;
using RPFView.App.Services;
using RPFView.App.ViewModels;

namespace RPFView.App.Views
{
    internal static class PendingWindow
    {
        internal static NotSupportedException Pending() => new("This window comes with issue 11.");
    }

    public sealed class SettingsDialog : Window
    {
        public SettingsDialog(SettingsViewModel viewModel) => throw PendingWindow.Pending();
    }

    public sealed class FeedbackDialog : Window
    {
        public FeedbackDialog(FeedbackDialogViewModel viewModel) => throw PendingWindow.Pending();
    }

    public sealed class CreditsWindow : Window
    {
        public CreditsWindow() => throw PendingWindow.Pending();
    }

    public sealed class FavoritesDialog : Window
    {
        public FavoritesDialog(FavoritesDialogViewModel viewModel) => throw PendingWindow.Pending();
    }

    public sealed class AddFavoriteDialog : Window
    {
        public AddFavoriteDialog(AddFavoriteDialogViewModel viewModel) => throw PendingWindow.Pending();
    }

    public sealed class HashToolWindow : Window
    {
        public HashToolWindow(HashToolViewModel viewModel) => throw PendingWindow.Pending();
    }

    public sealed class TextureOptimizerWindow : Window
    {
        public TextureOptimizerWindow(TextureOptimizerViewModel viewModel) => throw PendingWindow.Pending();
    }
}

namespace RPFView.App.Viewers.Studio
{
    public static class RenderWorker
    {
        /// <summary>No command line is a worker's until issue 13 brings the render workers.</summary>
        public static bool IsWorkerCommandLine(string[] args) => false;

        public static int Run(string[] args) => throw new NotSupportedException("Render workers come with issue 13.");
    }
}
