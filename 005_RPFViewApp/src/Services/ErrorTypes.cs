namespace RPFView.App.Services;

/// <summary>Short names of errors for messages and statistics.</summary>
public static class ErrorTypes
{
    /// <summary>The exception's type name, unwrapping aggregates.</summary>
    public static string Of(Exception ex) =>
        (ex is AggregateException && ex.InnerException is { } inner ? inner : ex).GetType().Name;
}
