/*
 * Shows a keys dialog view model as the window's data context and handles two ways of closing. A
 * close requested by the view model shuts the window without calling back, while a user close
 * calls the view model's OnClosed. The subscription is removed after closing.
 */
#nullable disable
using System.ComponentModel;
using System.Windows;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

public partial class KeysDialog : Window
{
    private readonly KeysDialogViewModel _viewModel;
    private bool _closingFromViewModel;

    public KeysDialog(KeysDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object sender, System.EventArgs e)
    {
        // Set before Close so OnClosing skips calling OnClosed for a close the view model itself
        // requested.
        _closingFromViewModel = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!_closingFromViewModel)
        {
            // User closed the window directly.
            _viewModel.OnClosed();
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        _viewModel.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }
}
