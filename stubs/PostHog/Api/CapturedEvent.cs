// Part of the PostHog stand-in (see PostHog.cs): the event shape that PostHogOptions.BeforeSend receives.
namespace PostHog.Api;

/// <summary>An event before it is sent: its properties, which BeforeSend may rewrite.</summary>
public sealed class CapturedEvent
{
    public Dictionary<string, object?> Properties { get; } = new();
}
