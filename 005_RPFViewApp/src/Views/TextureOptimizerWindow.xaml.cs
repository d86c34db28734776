using System.ComponentModel;
using System.Windows;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

/// <summary>Tools → Optimize textures: shrinks the textures of .ytd files above a size limit.</summary>
public partial class TextureOptimizerWindow : Window
{
    private readonly TextureOptimizerViewModel _viewModel;

    public TextureOptimizerWindow(TextureOptimizerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // While it works, closing asks first and stops the work.
        if (!e.Cancel && !_viewModel.ConfirmClose())
        {
            e.Cancel = true;
        }
    }
}
