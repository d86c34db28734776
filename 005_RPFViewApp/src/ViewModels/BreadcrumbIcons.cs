using RPFView.App.Services;

namespace RPFView.App.ViewModels;

/// <summary>The Segoe Fluent Icons glyphs of the breadcrumb segments that get one.</summary>
public static class BreadcrumbIcons
{
    public const string GameRoot = FileTypes.GlyphGame;
    public const string Archive = FileTypes.GlyphArchive;
    public const string Drive = FileTypes.GlyphDrive;
}
