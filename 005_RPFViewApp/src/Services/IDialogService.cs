/*
 * Modal UI operations that view models call instead of opening windows themselves. They cover
 * messages, confirmations, text prompts, file and folder pickers, and the app's own dialogs, each
 * driven by its view model. Nullable annotations are off, so the string and array returns carry no
 * null markers.
 */
#nullable disable
using RPFView.App.ViewModels;

namespace RPFView.App.Services;

public interface IDialogService
{
    /// <summary>
    /// Buttons are passed as a params array of labels, so callers can offer any number of choices.
    /// </summary>
    int ShowMessage(string title, string message, MessageKind kind, params string[] buttons);
    /// <summary>True when the user chose <paramref name="confirmText"/>.</summary>
    bool Confirm(string title, string message, string confirmText, string cancelText, MessageKind kind = MessageKind.Question);
    void ShowError(string title, string message);
    /// <summary>One folder, or null when cancelled.</summary>
    string PickFolder(string title, string initialDirectory = null);
    string PromptText(string title, string message, string initialText, Func<string, string> validate = null);
    string[] OpenFiles(string title, string filter, bool multiselect, string initialDirectory = null);
    string SaveFile(string title, string filter, string defaultFileName, string initialDirectory = null);
    string[] PickFolders(string title, bool multiselect, string initialDirectory = null);
    ExportDialogResult ShowExportOptions(ExportOptionsViewModel viewModel);
    void ShowKeysDialog(KeysDialogViewModel viewModel);
    bool ShowSettings(SettingsViewModel viewModel);
    bool ShowFeedback(FeedbackDialogViewModel viewModel);
    /// <summary>
    /// The returned GameEdition is nullable, and canCancel defaults to true.
    /// </summary>
    Task<GameEdition?> PickGameAsync(GameEdition? current = null, string legacyFolder = null, bool canCancel = true);
    void ShowCredits();
    void ShowHashTool(HashToolViewModel viewModel);
    void ShowTextureOptimizer(TextureOptimizerViewModel viewModel);
    bool OrganizeFavorites(FavoritesDialogViewModel viewModel);
    bool AddFavorite(AddFavoriteDialogViewModel viewModel);
}
