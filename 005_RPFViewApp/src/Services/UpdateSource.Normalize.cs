namespace RPFView.App.Services;

public sealed partial record UpdateSource
{
    /// <summary>
    /// A configured value as a source: a GitHub repository (<c>https://github.com/&lt;owner&gt;/&lt;repo&gt;</c>,
    /// whose release downloads are the feed) or an existing folder, local or on a network share. Anything
    /// else keeps its text but carries the Problem that makes it unusable.
    /// </summary>
    private static UpdateSource Normalize(string value, UpdateSourceOrigin origin)
    {
        // Surrounding whitespace and quotes, as pasted into an environment variable, are not part of it.
        string text = value.Trim().Trim('"').Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) && !uri.IsFile)
        {
            string[] parts = uri.AbsolutePath.Trim('/').Split('/');
            if (uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
                && parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
            {
                string repository = parts[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? parts[1][..^4] : parts[1];
                return new UpdateSource($"https://github.com/{parts[0]}/{repository}/releases/latest/download", origin);
            }
            return new UpdateSource(text, origin,
                $"'{text}' is not a GitHub repository address (https://github.com/<owner>/<repo>).");
        }

        string folder = uri is { IsFile: true } ? uri.LocalPath : text;
        try
        {
            if (Path.IsPathFullyQualified(folder) && Directory.Exists(folder))
                return new UpdateSource(Path.GetFullPath(folder), origin);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Not a usable path: reported below.
        }
        return new UpdateSource(text, origin,
            $"'{text}' is neither a GitHub repository address nor an existing folder.");
    }
}
