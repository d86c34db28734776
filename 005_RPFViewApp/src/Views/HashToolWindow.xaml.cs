using System.Windows;
using RPFView.App.ViewModels;

namespace RPFView.App.Views;

/// <summary>Tools → Hash tool: hashes names, and looks hashes up in the name lists.</summary>
public partial class HashToolWindow : Window
{
    private readonly HashToolViewModel _viewModel;

    public HashToolWindow(HashToolViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void OnCopyHashes(object sender, RoutedEventArgs e) => Copy(_viewModel.HashRowsText);

    private void OnCopyNames(object sender, RoutedEventArgs e) => Copy(_viewModel.NameRowsText);

    private static void Copy(string text)
    {
        // A failure (the clipboard held by another program) is left to the user to copy again.
        if (!string.IsNullOrEmpty(text))
        {
            Viewers.ViewerUtil.CopyTextToClipboard(text);
        }
    }
}
