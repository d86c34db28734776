namespace RPFView.App.ViewModels;

/// <summary>One segment of a path trail.</summary>
public sealed record BreadcrumbItem(string Name, string Path, string? Glyph, bool IsLast = false);
