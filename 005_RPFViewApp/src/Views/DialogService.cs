/*
 * Serves the app's dialog requests with WPF windows and Win32 file and folder pickers. Modal
 * dialogs are parented to the window picked by Owner and count as accepted only when ShowDialog
 * returns true; the result then comes from the picker or the view model that was passed in. The
 * hash tool and texture optimizer windows are not modal. Each is kept in a field while it is open,
 * so a repeated request brings back the same window, and its Closed handler clears the field.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using RPFView.App.Services;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

/// <summary>
/// The real <see cref="IDialogService"/>: maps the logic layer's requests onto the existing
/// WPF dialogs and file-picker dialogs.
/// </summary>
public sealed class DialogService : IDialogService
{
    // The singleton utility windows aren't modal, so the dialog service keeps track of
    // them itself: showing one again raises the existing window instead of opening a
    // second, and the closing window's job is left to its own Closed handler.

    /// <summary>
    /// The window dialogs should be owned by: the active window, else the main window,
    /// else none while the main window isn't loaded yet.
    /// </summary>
    private static System.Windows.Window Owner =>
        System.Windows.Application.Current is { } app
            ? app.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive && w.IsLoaded)
              ?? (app.MainWindow is { IsLoaded: true } main ? main : null)
            : null;

    /// <summary>
    /// Open hash tool window, or null before it is first shown and after it closes; only
    /// ShowHashTool sets and clears it.
    /// </summary>
    private HashToolWindow _hashTool;
    /// <summary>
    /// Open texture optimizer window, tracked like the hash tool and cleared by its own Closed
    /// handler.
    /// </summary>
    private TextureOptimizerWindow _textureOptimizer;

    public int ShowMessage(string title, string message, MessageKind kind, params string[] buttons) =>
        MessageDialog.Show(Owner, title, message, kind, buttons);

    /// <summary>
    /// confirmText is passed as the first button, so a result of 0 means it was chosen; any other
    /// result gives false.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText, string cancelText,
        MessageKind kind = MessageKind.Question) =>
        ShowMessage(title, message, kind, confirmText, cancelText) == 0;

    public void ShowError(string title, string message) => ShowMessage(title, message, MessageKind.Error, "OK");

    /// <summary>
    /// PickFolders returns null on cancel, and the null-conditional passes that through; otherwise
    /// the first folder name is returned.
    /// </summary>
    public string PickFolder(string title, string initialDirectory = null) =>
        PickFolders(title, false, initialDirectory)?.FirstOrDefault();

    public string PromptText(string title, string message, string initialText,
        Func<string, string> validate = null) =>
        InputDialog.Show(Owner, title, message, initialText, validate);

    public string[] OpenFiles(string title, string filter, bool multiselect, string initialDirectory = null)
    {
        // CheckFileExists makes the picker itself refuse names of files that don't exist.
        OpenFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            Multiselect = multiselect,
            CheckFileExists = true,
        };
        // A missing or unusable start folder is not set, so the dialog keeps its default location.
        if (ValidDirectory(initialDirectory) is { } directory)
        {
            dialog.InitialDirectory = directory;
        }

        // ShowDialog returns a nullable bool, and both false and null mean cancel, which yields
        // null rather than an empty array.
        return dialog.ShowDialog(Owner) != true ? null : dialog.FileNames;
    }

    public string SaveFile(string title, string filter, string defaultFileName, string initialDirectory = null)
    {
        // The suggested name goes through VirtualPaths.ToSafeFileName first. OverwritePrompt asks
        // before an existing file is replaced, and AddExtension adds the filter's extension when
        // none is typed.
        SaveFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            FileName = VirtualPaths.ToSafeFileName(defaultFileName),
            OverwritePrompt = true,
            AddExtension = true,
        };
        if (ValidDirectory(initialDirectory) is { } directory)
        {
            dialog.InitialDirectory = directory;
        }

        return dialog.ShowDialog(Owner) != true ? null : dialog.FileName;
    }

    public string[] PickFolders(string title, bool multiselect, string initialDirectory = null)
    {
        OpenFolderDialog dialog = new()
        {
            Title = title,
            Multiselect = multiselect,
        };
        if (ValidDirectory(initialDirectory) is { } directory)
        {
            dialog.InitialDirectory = directory;
        }

        // With multiselect off, the user can pick only one folder; a cancel returns null.
        return dialog.ShowDialog(Owner) != true ? null : dialog.FolderNames;
    }

    /// <summary>
    /// Whether the <paramref name="path"/> names an existing folder, as an argument to a
    /// dialog's initial directory: everything else — remembered or session paths that have
    /// since been deleted or moved — falls back to the dialog's own start.
    /// </summary>
    private static string ValidDirectory(string path)
    {
        try
        {
            // Null or whitespace paths are rejected before the file system is checked, and any
            // exception also gives null. For example, a remembered folder that has since been
            // deleted yields null.
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) ? path : null;
        }
        catch
        {
            return null;
        }
    }

    public ExportDialogResult ShowExportOptions(ExportOptionsViewModel viewModel)
    {
        ExportOptionsDialog dialog = new(viewModel) { Owner = Owner };
        // The result is read from the view model only after the dialog closes with true, which
        // ExportOptionsDialog sets once validation passes.
        return dialog.ShowDialog() != true ? null : viewModel.ToResult();
    }

    public void ShowKeysDialog(KeysDialogViewModel viewModel)
    {
        // Owner is read once, so the same value decides both the parent and whether to centre on
        // screen.
        System.Windows.Window owner = Owner;
        KeysDialog dialog = new(viewModel);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
    }

    public bool ShowSettings(SettingsViewModel viewModel) =>
        new SettingsDialog(viewModel) { Owner = Owner }.ShowDialog() == true;

    /// <summary>
    /// A true dialog result alone isn't enough; the view model's Sent flag must also be set.
    /// </summary>
    public bool ShowFeedback(FeedbackDialogViewModel viewModel) =>
        new FeedbackDialog(viewModel) { Owner = Owner }.ShowDialog() == true && viewModel.Sent;

    public Task<GameEdition?> PickGameAsync(GameEdition? current = null, string legacyFolder = null, bool canCancel = true)
    {
        // The game picker runs on the main window itself, so without a MainWindow this throws
        // instead of returning a task.
        if (System.Windows.Application.Current?.MainWindow is not MainWindow window)
        {
            throw new InvalidOperationException("The game picker needs the main window.");
        }

        return window.PickGameAsync(current, legacyFolder, canCancel);
    }

    public void ShowCredits() => new CreditsWindow { Owner = Owner }.ShowDialog();

    public bool OrganizeFavorites(FavoritesDialogViewModel viewModel) =>
        new FavoritesDialog(viewModel) { Owner = Owner }.ShowDialog() == true;

    public bool AddFavorite(AddFavoriteDialogViewModel viewModel) =>
        new AddFavoriteDialog(viewModel) { Owner = Owner }.ShowDialog() == true;

    public void ShowHashTool(HashToolViewModel viewModel)
    {
        // A loaded window is reused: it is restored if minimized and then activated, and the
        // viewModel passed in is not used.
        if (_hashTool is { IsLoaded: true })
        {
            if (_hashTool.WindowState == System.Windows.WindowState.Minimized)
            {
                _hashTool.WindowState = System.Windows.WindowState.Normal;
            }

            _hashTool.Activate();
            return;
        }

        // Only a loaded main window becomes the owner; unlike the Owner property, the active
        // window is not considered.
        System.Windows.Window owner = System.Windows.Application.Current?.MainWindow;
        _hashTool = new HashToolWindow(viewModel)
        {
            Owner = owner is { IsLoaded: true } ? owner : null,
        };
        if (_hashTool.Owner is null)
        {
            _hashTool.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        // Clearing the field on close lets the next call build a fresh window.
        _hashTool.Closed += (_, _) => _hashTool = null;
        // Show returns at once, so other windows stay usable while the tool is open.
        _hashTool.Show();
    }

    public void ShowTextureOptimizer(TextureOptimizerViewModel viewModel)
    {
        // Same reuse as the hash tool: restore, activate, and ignore the new viewModel.
        if (_textureOptimizer is { IsLoaded: true })
        {
            if (_textureOptimizer.WindowState == System.Windows.WindowState.Minimized)
            {
                _textureOptimizer.WindowState = System.Windows.WindowState.Normal;
            }

            _textureOptimizer.Activate();
            return;
        }

        System.Windows.Window owner = System.Windows.Application.Current?.MainWindow;
        _textureOptimizer = new TextureOptimizerWindow(viewModel)
        {
            Owner = owner is { IsLoaded: true } ? owner : null,
        };
        if (_textureOptimizer.Owner is null)
        {
            _textureOptimizer.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        // The field is cleared on close, so the next request creates a new window.
        _textureOptimizer.Closed += (_, _) => _textureOptimizer = null;
        _textureOptimizer.Show();
    }
}
