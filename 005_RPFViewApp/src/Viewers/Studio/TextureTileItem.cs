/*
 * Holds one tile in the texture picker and loads its thumbnail lazily. The first read of Thumbnail
 * asks the owner through the request callback, and the owner later returns the image or an error
 * through Complete. The state moves from unloaded to loading on that read, then to loaded or
 * failed on Complete. ResetThumbnail sets it back to unloaded, so the next read sends a new
 * request.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RPFView.App.Viewers.Studio;

internal sealed class TextureTileItem : ObservableObject
{
    private readonly Action<TextureTileItem>? _request;
    private ImageSource? _thumbnail;
    private int _state; // 0 unloaded, 1 loading, 2 loaded, 3 failed
    private string? _error;
    private bool _isCurrent;
    private string _title;
    private string _subtitle;
    private string _textureName;
    private TextureTileKind _kind;

    public TextureTileItem(TextureTileKind kind, string title, string subtitle, string dictionaryPath, string textureName, Action<TextureTileItem>? request, PedVariationEntry? variation = null)
    {
        _kind = kind;
        _title = title;
        _subtitle = subtitle;
        DictionaryPath = dictionaryPath;
        _textureName = textureName;
        _request = request;
        Variation = variation;
    }

    /// <summary>A tile can become a group tile when its kit names several textures.</summary>
    public TextureTileKind Kind { get => _kind; set { if (SetProperty(ref _kind, value)) OnPropertyChanged(nameof(IsGroup)); } }
    /// <summary>
    /// A group tile is a dictionary tile that names more than one texture. TextureCount raises no
    /// notice, so IsGroup is refreshed on Kind changes and on Complete.
    /// </summary>
    public bool IsGroup => _kind == TextureTileKind.Dictionary && TextureCount > 1;
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Subtitle { get => _subtitle; set => SetProperty(ref _subtitle, value); }
    public string? DictionaryPath { get; }
    public string? TextureName { get => _textureName; set => SetProperty(ref _textureName, value); }
    public int TextureCount { get; set; }
    public PedVariationEntry? Variation { get; }
    /// <summary>
    /// Lower-cased title plus the dictionary file name, used for matching search text.
    /// </summary>
    public string SearchText => (_title + " " + StudioPaths.GetFileName(DictionaryPath)).ToLowerInvariant();

    public ImageSource? Thumbnail
    {
        get
        {
            // The request fires once per load cycle; reads while loading just return the current
            // null. A tile with no callback never requests a thumbnail.
            if (_state == 0 && _request != null)
            {
                _state = 1;
                _request(this);
            }

            return _thumbnail;
        }
    }

    public bool IsPending => _state <= 1;
    public bool ThumbnailFailed => _state == 3;
    public string? Error { get => _error; private set => SetProperty(ref _error, value); }
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

    public void Complete(ImageSource? thumbnail, string? error)
    {
        _thumbnail = thumbnail;
        // A null thumbnail marks the tile as failed, even when error is null.
        _state = thumbnail == null ? 3 : 2;
        Error = error;
        OnPropertyChanged(nameof(Thumbnail));
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(ThumbnailFailed));
        OnPropertyChanged(nameof(IsGroup));
    }

    public void ResetThumbnail()
    {
        _state = 0;
        _thumbnail = null;
        // Raising Thumbnail's notice makes bound views read it again, which sends the new request.
        OnPropertyChanged(nameof(Thumbnail));
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(ThumbnailFailed));
    }
}
