namespace RPFView.Textures;

/// <summary>
/// Captures a single texture shrink entry, including the method
/// used to downsize the texture.
/// </summary>
public sealed record TextureShrink(
    string Name,
    string FormatName,
    int Width,
    int Height,
    int NewWidth,
    int NewHeight,
    TextureShrinkMethod Method,
    string? Problem = null );
