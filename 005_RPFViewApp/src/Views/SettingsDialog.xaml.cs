using System.Windows;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

public partial class SettingsDialog : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsDialog(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // A non-null message means a folder cannot be used: it is shown and the dialog stays open.
        if (_viewModel.Validate() is { } error)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }
}
