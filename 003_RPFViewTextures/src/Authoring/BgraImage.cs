namespace RPFView.Textures.Authoring;

/// <summary>
/// A mip level's pixels as tightly packed BGRA bytes, the format
/// <see cref="PixelEncoder.Encode"/> accepts directly.
/// </summary>
internal readonly record struct BgraImage(byte[] Pixels, int Width, int Height);
