/*
 * Code-behind for the export options dialog: it binds the view model and closes with success only
 * after Validate reports no error.
 */
using System.Windows.Controls;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

public partial class ExportOptionsDialog
{
    private readonly ExportOptionsViewModel _viewModel;

    public ExportOptionsDialog(ExportOptionsViewModel viewModel)
    {
        this.InitializeComponent();
        _viewModel = viewModel;
        this.DataContext = viewModel;
    }

    private void OnExport(object sender, System.Windows.RoutedEventArgs e)
    {
        // An error message appears in ErrorText and keeps the dialog open.
        if (_viewModel.Validate() is { } error)
        {
            ErrorText.Text = error;
            return;
        }

        this.DialogResult = true;
    }
}
