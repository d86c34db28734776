namespace RPFView.Textures;

/// <summary>
/// Mip chain shrinkage behaviour.
/// </summary>
public enum TextureShrinkMethod
{
    /// <summary>
    /// No shrinkage at all.
    /// </summary>
    None = 0,

    /// <summary>
    /// Drop the n biggest mip maps in the texture resource - optional shrinkage.
    /// </summary>
    DropMips = 1,

    /// <summary>
    /// Rewrite the texture at reduced resolution and discard the mip chain.
    /// </summary>
    Resample = 2,
}
