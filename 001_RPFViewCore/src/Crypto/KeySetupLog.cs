namespace RPFView.Core.Crypto;

/// <summary>What a key setup did, step by step, for the diagnostic report.</summary>
public sealed class KeySetupLog
{
    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private readonly List<ExecutableInfo> _executables = new();

    /// <summary>The executables the setup looked at.</summary>
    public IReadOnlyList<ExecutableInfo> Executables
    {
        get { lock (_gate) return _executables.ToArray(); }
    }

    /// <summary>Records how a step went.</summary>
    public void Step(KeySetupStep step, KeySetupOutcome outcome, string detail)
    {
        lock (_gate)
            _lines.Add($"{KeySetupSteps.Name(step)}: {outcome}" + (string.IsNullOrEmpty(detail) ? "" : " - " + detail));
    }

    /// <summary>Records an executable that was read.</summary>
    public void Add(ExecutableInfo executable)
    {
        lock (_gate)
            _executables.Add(executable);
    }

    /// <summary>Records the verification of one archive.</summary>
    public void Add(ArchiveVerification verification)
    {
        lock (_gate)
            _lines.Add("  " + verification);
    }

    /// <summary>The recorded lines, in order.</summary>
    public IEnumerable<string> Format()
    {
        lock (_gate)
            return _lines.ToArray();
    }
}
