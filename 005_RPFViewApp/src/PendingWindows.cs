// TEMPORARY, so the app builds before the classes below arrive; each class goes when its issue brings the real one:
// the windows and dialogs with issue 11 (the main window and its dialogs).
// None of them does anything: creating one throws.
using System.Windows;
using RPFView.App.Services;
using RPFView.App.ViewModels;

namespace RPFView.App.Views
{
    public sealed class MainWindow : Window
    {
        public MainWindow(MainViewModel viewModel, SettingsService settings, string[] args) => throw Pending();

        public Task<GameEdition?> PickGameAsync(GameEdition? current, string? legacyFolder, bool canCancel) => throw Pending();

        internal static NotSupportedException Pending() => new("This window comes with issue 11.");
    }

    public static class MessageDialog
    {
        public static int Show(Window? owner, string title, string message, MessageKind kind, params string[] buttons) => throw MainWindow.Pending();
    }

    public partial class KeysDialog
    {
        private void InitializeComponent() => throw MainWindow.Pending();
    }

    public sealed class SettingsDialog : Window
    {
        public SettingsDialog(SettingsViewModel viewModel) => throw MainWindow.Pending();
    }

    public sealed class FeedbackDialog : Window
    {
        public FeedbackDialog(FeedbackDialogViewModel viewModel) => throw MainWindow.Pending();
    }

    public sealed class CreditsWindow : Window
    {
        public CreditsWindow() => throw MainWindow.Pending();
    }

    public sealed class FavoritesDialog : Window
    {
        public FavoritesDialog(FavoritesDialogViewModel viewModel) => throw MainWindow.Pending();
    }

    public sealed class AddFavoriteDialog : Window
    {
        public AddFavoriteDialog(AddFavoriteDialogViewModel viewModel) => throw MainWindow.Pending();
    }

    public sealed class HashToolWindow : Window
    {
        public HashToolWindow(HashToolViewModel viewModel) => throw MainWindow.Pending();
    }

    public sealed class TextureOptimizerWindow : Window
    {
        public TextureOptimizerWindow(TextureOptimizerViewModel viewModel) => throw MainWindow.Pending();
    }
}
