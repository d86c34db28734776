namespace RPFView.App.ViewModels;

/// <summary>The Segoe Fluent Icons glyphs of the breadcrumb segments that get one.</summary>
public static class BreadcrumbIcons
{
    public const string GameRoot = "\uE7FC";
    public const string Archive = "\uE7B8";
    public const string Drive = "\uEDA2";
}
