// Stand-in for the PostHog .NET client (the analytics service RPFView's UsageStatistics reports to). The real
// package cannot be had here, so this holds only the members UsageStatistics calls: it accepts events and drops
// them, and sends nothing anywhere.
using PostHog.Api;

namespace PostHog;

/// <summary>Settings of the client; the stand-in keeps them and uses none.</summary>
public sealed class PostHogOptions
{
    public string ProjectToken { get; set; } = "";
    public Uri HostUrl { get; set; } = new("https://localhost/");
    public bool IsServer { get; set; }
    public Dictionary<string, object> SuperProperties { get; set; } = new();
    public Func<CapturedEvent, CapturedEvent?>? BeforeSend { get; set; }
}

/// <summary>The client: queues nothing, so disposing it has nothing to flush.</summary>
public sealed class PostHogClient : IAsyncDisposable
{
    public PostHogClient(PostHogOptions options, object? featureFlagCache, IHttpClientFactory httpClientFactory)
    {
        Options = options;
    }

    public PostHogOptions Options { get; }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>The capture calls; each event is accepted and dropped.</summary>
public static class CaptureExtensions
{
    public static bool Capture(this PostHogClient client, string distinctId, string eventName,
        Dictionary<string, object?>? properties) => true;

    public static bool Capture(this PostHogClient client, string distinctId, string eventName,
        Dictionary<string, object?>? properties, Dictionary<string, object> setPerson,
        Dictionary<string, object> setPersonOnce) => true;
}
