using System.Windows;
using System.Windows.Navigation;
using RPFView.App.Services;

namespace RPFView.App.Views;

/// <summary>Help → Credits &amp; sources: the projects RPFView builds on and their licences.</summary>
public partial class CreditsWindow : Window
{
    public CreditsWindow()
    {
        InitializeComponent();
        NoticesBox.Text = Credits.NoticesText;
    }

    private void OnLinkClick(object sender, RequestNavigateEventArgs e)
    {
        WebLinks.Open(e.Uri.AbsoluteUri);
        e.Handled = true;
    }
}
