using System.Windows;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

/// <summary>The name and folder of a new favorite; the view model gives the values to keep.</summary>
public partial class AddFavoriteDialog : Window
{
    public AddFavoriteDialog(AddFavoriteDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
