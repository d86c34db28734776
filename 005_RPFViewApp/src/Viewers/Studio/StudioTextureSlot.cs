using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// One row in the texture list and, when replaced, one override. Observable so the row and the details
/// panel both update in place when a replacement is applied.
/// </summary>
internal sealed class StudioTextureSlot(StudioSceneItem owner, string name, string shaders, TextureAlphaMode alpha)
    : ObservableObject
{
    public StudioSceneItem Owner { get; } = owner;
    public string Name { get; } = name;
    public string Shaders { get; } = shaders;
    public TextureAlphaMode Alpha { get; } = alpha;
    /// <summary>
    /// Every mode other than Blend and Cutout reads "opaque".
    /// </summary>
    public string AlphaLabel => Alpha switch
    {
        TextureAlphaMode.Blend => "alpha blend",
        TextureAlphaMode.Cutout => "alpha test",
        _ => "opaque"
    };

    /// <summary>
    /// Parsed once from the name when the slot is created.
    /// </summary>
    public PedTextureName Ped { get; } = PedNaming.ParseTexture(name);
    private ImageSource? _thumbnail;
    private TextureOverride? _override;
    private bool _isMissing;
    private string? _detail;
    /// <summary>
    /// Source and OriginalSource both start as "Loading…" until the texture is resolved.
    /// </summary>
    private string _source = "Loading…";

    /// <summary>
    /// These Original properties raise no change notification. Set them before binding, or the row
    /// will not refresh.
    /// </summary>
    public GameTexture? OriginalTexture { get; set; }
    public string? OriginalDictionaryPath { get; set; }
    public bool OriginalIsEmbedded { get; set; }
    public ImageSource? OriginalThumbnail { get; set; }
    public string OriginalSource { get; set; } = "Loading…";
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value);
    }

    public string? Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public TextureOverride? Override
    {
        get => _override;
        set
        {
            // IsOverridden is derived from the override, so it is raised only when the override
            // actually changes.
            if (SetProperty(ref _override, value))
            {
                OnPropertyChanged(nameof(IsOverridden));
            }
        }
    }

    public bool IsOverridden => _override is not null;

    public bool IsMissing
    {
        get => _isMissing;
        set => SetProperty(ref _isMissing, value);
    }
}
