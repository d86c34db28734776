using System.Windows;
using System.Windows.Controls;
using RPFView.App.Services;

namespace RPFView.App.Views;

/// <summary>
/// A message with a row of buttons; tells which button was clicked.
/// </summary>
public partial class MessageDialog : Window
{
    private int _result = -1;

    private MessageDialog()
    {
        InitializeComponent();
        // Esc closes without a button: -1.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) Close();
        };
    }

    /// <summary>
    /// Shows the message and returns the index of the clicked button, or -1 when the dialog was
    /// closed without one. With no buttons given there is one, "OK".
    /// </summary>
    public static int Show(Window? owner, string title, string message, MessageKind kind, params string[] buttons)
    {
        if (buttons is not { Length: > 0 })
        {
            buttons = ["OK"];
        }

        var dialog = new MessageDialog { Title = title };
        // Only a loaded owner is attached; otherwise the dialog centres on the screen.
        if (owner != null && owner.IsLoaded) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.HeaderText.Text = title;
        dialog.MessageText.Text = message;
        // The glyph and its colour are bound to the kind.
        dialog.DataContext = kind;

        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            var button = new Button
            {
                Content = buttons[i],
                Style = (Style)dialog.FindResource(i == 0 ? "PrimaryButton" : "ActionButton"),
                Margin = new Thickness(8, 0, 0, 0),
                // The first button is the one Enter presses.
                IsDefault = i == 0,
            };
            button.Click += (_, _) =>
            {
                dialog._result = index;
                dialog.DialogResult = true;
            };
            dialog.ButtonPanel.Children.Add(button);
        }

        dialog.ShowDialog();
        return dialog._result;
    }
}
