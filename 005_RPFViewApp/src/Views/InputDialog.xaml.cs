#nullable disable
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace RPFView.App.Views;

/// <summary>
/// Small single-line text prompt. Optionally validates the entered text; the OK button stays
/// disabled until the value validates (and can't be committed with text that doesn't).
/// </summary>
public partial class InputDialog : Window
{
    private Func<string, string> _validate;

    private InputDialog() => InitializeComponent();

    /// <param name="validate">Maps the entered text to an error message, or <c>null</c> when it's acceptable.</param>
    public static string Show(Window owner, string title, string prompt, string initialText, Func<string, string> validate)
    {
        var dialog = new InputDialog { Title = title, _validate = validate };
        // Only a loaded owner is attached; otherwise the dialog centres on the screen instead of
        // on the owner.
        if (owner != null && owner.IsLoaded) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.HeaderText.Text = title;
        dialog.PromptText.Text = prompt;
        // Setting Text raises OnTextChanged, so the initial value is validated and OK is enabled
        // only if it passes.
        dialog.InputBox.Text = initialText;
        dialog.Loaded += (_, _) =>
        {
            dialog.InputBox.Focus();
            // Pre-select just the name part (up to the last '.') so renaming can keep the extension.
            var nameOnly = Path.GetFileNameWithoutExtension(initialText);
            // For "report.txt" this selects "report" (6 chars); for ".gitignore" the name part is
            // empty, so the whole text is selected.
            dialog.InputBox.Select(0, string.IsNullOrEmpty(nameOnly) ? initialText?.Length ?? 0 : nameOnly.Length);
        };
        // Validation sees the untrimmed text, but the caller gets it trimmed; cancel returns null.
        return dialog.ShowDialog() == true ? dialog.InputBox.Text.Trim() : null;
    }

    private string Validate()
    {
        var error = _validate?.Invoke(InputBox.Text);
        // Whitespace-only text is rejected even when the validator accepts it; a validator error
        // takes precedence.
        if (error == null && string.IsNullOrWhiteSpace(InputBox.Text)) error = "Enter a value.";
        return error;
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // The handler can run before ErrorText and OkButton, declared after InputBox, are
        // assigned.
        if (OkButton == null || ErrorText == null) return;
        var error = Validate();
        ErrorText.Text = error ?? string.Empty;
        ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        OkButton.IsEnabled = error == null;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Re-checks so the text is never committed unless it validates at that moment.
        if (Validate() == null) DialogResult = true;
    }
}
