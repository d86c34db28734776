using System.Windows;
using System.Windows.Media.Imaging;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Small previews for the texture list. Decodes the smallest level that still covers the thumbnail size
/// and scales down further, so the cost is independent of the texture's full size.
/// </summary>
internal static class StudioThumbnails
{
    /// <summary>
    /// Builds a preview of one texture without the viewer.
    /// </summary>
    public static BitmapSource FromTexture(GameTexture texture, int size, TextureAlphaMode alpha)
    {
        // The smallest level that is at least as large as the thumbnail.
        int level = TextureImaging.PickMipAtLeast(texture, size);
        DecodedImage decoded = TextureImaging.Decode(texture, level, false);
        return FromPixels(decoded.Bgra, decoded.Width, decoded.Height, size, alpha);
    }

    public static BitmapSource FromPixels(byte[] bgra, int width, int height, int size, TextureAlphaMode alpha)
    {
        byte[] pixels = bgra;
        // Opaque is applied before downscaling, on a copy, so the caller's buffer is never
        // changed.
        if (alpha == TextureAlphaMode.Opaque)
        {
            pixels = (byte[])bgra.Clone();
            ModelTextureLoader.ApplyAlphaMode(pixels, alpha);
        }

        (byte[] resized, int w, int h) = TextureImaging.Downscale(pixels, width, height, size);

        // Cutout rides on zero coverage texels. The mode is applied after the down-filter, so the
        // thumbnail shows the same hard edges as the model.
        if (alpha == TextureAlphaMode.Cutout)
        {
            // Downscale can hand back the input buffer. Cloning it keeps the cutout pass off the
            // caller's pixels.
            if (ReferenceEquals(resized, bgra))
            {
                resized = (byte[])resized.Clone();
            }

            ModelTextureLoader.ApplyAlphaMode(resized, alpha);
        }
        else if (ReferenceEquals(resized, bgra))
        {
            // Without scaling the caller's bytes come back unchanged. The bitmap copies them on the way
            // in, but cloning keeps the full-resolution buffer unreferenced by the preview.
            resized = (byte[])resized.Clone();
        }

        // Blend reaches here with alpha left exactly as it was decoded.
        return ViewerUtil.CreateBgraBitmap(resized, w, h);
    }
}
