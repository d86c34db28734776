namespace RPFView.App.Viewers.Thumbnails;

/// <summary>Which Thumbnails preview pane a view shows — the Clothing textures or the Weapons tints.</summary>
public enum ThumbnailPage
{
    /// <summary>
    /// Zero member, so an uninitialised ThumbnailPage field means Clothing.
    /// </summary>
    Clothing,
    Weapons
}
