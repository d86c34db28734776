namespace RPFView.Core.Crypto;

/// <summary>A key-setup failure, with the step that failed and why.</summary>
public sealed class KeySetupException : Exception
{
    public KeySetupException(KeySetupStep step, KeySetupErrorKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Step = step;
        Kind = kind;
    }

    /// <summary>The step that failed.</summary>
    public KeySetupStep Step { get; }

    /// <summary>Why it failed.</summary>
    public KeySetupErrorKind Kind { get; }
}
