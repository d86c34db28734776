namespace RPFView.Core.Crypto;

/// <summary>
/// How one key-setup step went.
/// </summary>
public enum KeySetupOutcome
{
    /// <summary>The step completed.</summary>
    Ok,

    /// <summary>The step ran and did not complete.</summary>
    Failed,

    /// <summary>The step did not run.</summary>
    Skipped,

    /// <summary>The step completed but something related is worth reporting.</summary>
    Info,
}
