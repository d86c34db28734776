using System.Reflection;

namespace RPFView.App.Services;

/// <summary>
/// Where RPFView gets its updates from: a GitHub repository, or a folder on a
/// shared network drive. RPFView will not guess or talk to anywhere that
/// nobody chose.
/// </summary>
/// <remarks>
/// Deliberately a plain value with no UI or transport knowledge, so it can be
/// tested without starting the app.
/// </remarks>
public sealed partial record UpdateSource(
    string? Location,
    UpdateSourceOrigin Origin,
    string? Problem = null)
{
    /// <summary>
    /// Put the URL here to point a build at somewhere else. It takes
    /// precedence over any URL baked into the build.
    /// </summary>
    public const string EnvironmentVariable = "RPFVIEW_UPDATE_URL";

    /// <summary>
    /// The build-time default. The workflow bakes the release repository in
    /// with <c>-p:UpdateUrl=https://github.com/&lt;owner&gt;/&lt;repo&gt;</c>,
    /// which lands here as an assembly metadata attribute. Unset in local
    /// builds, which is what keeps checks off by default.
    /// </summary>
    public const string MetadataKey = "UpdateUrl";

    /// <summary>No source: updates are off, or the configured one is unusable.</summary>
    public static UpdateSource None { get; } =
        new(Location: null, UpdateSourceOrigin.None);

    /// <summary>
    /// The trimmed <see cref="MetadataKey"/> value baked into the assembly, or
    /// null when it is missing or blank.
    /// </summary>
    public static string? BuildDefault { get; } =
        typeof(UpdateSource).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, MetadataKey, StringComparison.Ordinal))
            ?.Value is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;

    /// <summary>
    /// Both conditions are needed. A resolved location that carries a Problem is still unusable,
    /// and so is None.
    /// </summary>
    public bool IsUsable => Location is not null && Problem is null;

    /// <summary>
    /// Where the value came from, for the lines that end up in the log and the
    /// About box, so a bad update location is traceable rather than invisible.
    /// </summary>
    public string OriginText => Origin switch
    {
        UpdateSourceOrigin.Environment => "from the RPFVIEW_UPDATE_URL environment variable",
        UpdateSourceOrigin.Build => "built in",
        _ => "not configured",
    };

    /// <summary>
    /// Resolves the configured source. Environment always wins over the build
    /// default; blank is treated as unset, not as an explicit off, so an empty
    /// variable cannot accidentally clear a build that has an update server.
    /// </summary>
    public static UpdateSource Resolve(string? environmentValue, string? buildDefault)
    {
        // Checked first so a non-blank variable overrides the build default. Whitespace-only
        // counts as unset and falls through, so an empty variable cannot switch off a build that
        // has a location.
        if (string.IsNullOrWhiteSpace(environmentValue) == false)
        {
            // The value goes to Normalize untrimmed. Its Problem, if any, is kept with the
            // Environment origin, so the log still shows which setting was bad.
            return Normalize(environmentValue!, UpdateSourceOrigin.Environment);
        }
        if (string.IsNullOrWhiteSpace(buildDefault) == false)
        {
            return Normalize(buildDefault!, UpdateSourceOrigin.Build);
        }
        // With neither value set, update checks stay off and OriginText reports "not configured".
        return None;
    }

    /// <summary>
    /// The environment is read again on every call, but BuildDefault is computed only once per
    /// process.
    /// </summary>
    public static UpdateSource ResolveCurrent(AppSettings settings) =>
        Resolve(Environment.GetEnvironmentVariable(EnvironmentVariable), BuildDefault);
}
