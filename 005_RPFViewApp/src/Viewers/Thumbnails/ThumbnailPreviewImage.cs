using System.Windows.Media.Imaging;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>One drawn preview tile: the picture (null when there is nothing to draw), a short
/// note under it, and whether the run will leave the image out.</summary>
internal sealed record ThumbnailPreviewImage(BitmapSource? Image, string? Note, bool Skipped);
