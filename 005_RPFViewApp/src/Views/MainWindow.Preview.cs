using RPFView.App.Services;
using RPFView.App.Viewers;

namespace RPFView.App.Views;

/// <summary>
/// The preview pane's viewers: one of each, made when first needed and kept, shown by the kind of
/// content the preview holds.
/// </summary>
public partial class MainWindow
{
    private TextureViewer? _textureViewer;
    private ModelViewer? _modelViewer;
    private TextViewer? _textViewer;
    private HexViewer? _hexViewer;

    private void ShowInViewer(PreviewContent? content)
    {
        switch (content)
        {
            case TexturePreviewContent texture:
                // Saving goes through the host; the preview asks before unsaved edits are lost.
                _textureViewer ??= new TextureViewer { Host = _viewModel.Preview.Host };
                _textureViewer.ShowDictionary(texture.Dictionary, texture.Title, texture.VirtualPath, texture.ContentStamp);
                Present(_textureViewer);
                break;
            case ModelPreviewContent model:
                _modelViewer ??= new ModelViewer();
                _modelViewer.ShowModel(model.Model, model.Resolver, model.Title);
                Present(_modelViewer);
                break;
            case TextPreviewContent text:
                _textViewer ??= new TextViewer();
                _textViewer.ShowText(text.Text, text.Syntax, text.Title, text.SuggestedFileName);
                Present(_textViewer);
                break;
            case HexPreviewContent hex:
                _hexViewer ??= new HexViewer();
                _hexViewer.ShowData(hex.Data, hex.Title);
                Present(_hexViewer);
                break;
            default:
                // A message, or nothing: the message panel (or an empty pane) shows it.
                Present(null);
                break;
        }

        _viewModel.Preview.EditsSource = content is TexturePreviewContent ? _textureViewer : null;
    }

    /// <summary>Puts <paramref name="viewer"/> in the pane; the others let go of what they showed.</summary>
    private void Present(System.Windows.Controls.UserControl? viewer)
    {
        if (!ReferenceEquals(viewer, _textureViewer)) _textureViewer?.Clear();
        if (!ReferenceEquals(viewer, _modelViewer)) _modelViewer?.Clear();
        if (!ReferenceEquals(viewer, _textViewer)) _textViewer?.Clear();
        if (!ReferenceEquals(viewer, _hexViewer)) _hexViewer?.Clear();
        PreviewHost.Content = viewer;
    }
}
