using System.Windows;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

public partial class FeedbackDialog : Window
{
    private readonly FeedbackDialogViewModel _viewModel;

    public FeedbackDialog(FeedbackDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
    }

    /// <summary>Sent: the dialog closes with a result.</summary>
    private void OnCloseRequested(object? sender, System.EventArgs e) => DialogResult = true;

    protected override void OnClosed(System.EventArgs e)
    {
        // A send still on its way is cancelled rather than waited for.
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.OnClosed();
        base.OnClosed(e);
    }
}
