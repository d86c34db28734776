namespace RPFView.App.ViewModels;

using RPFView.App.Services;

/// <summary>A single guide tip.</summary>
public sealed record GuideTip(string Title, string Slug)
{
    /// <summary>The URL the tip links to, derived from the shared
    /// <see cref="WebLinks"/> helper.</summary>
    public string Url => WebLinks.Guide(Slug);
}
