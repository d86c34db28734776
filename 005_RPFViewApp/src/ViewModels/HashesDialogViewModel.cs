using RPFView.App.Services;

namespace RPFView.App.ViewModels;

/// <summary>
/// A single result row of the hash calculator: a label plus its hash in unsigned, signed and
/// hex form.
/// </summary>
public sealed record HashRow(string Text, string Hash, uint Unsigned, int Signed);

/// <summary>One resolved lookup, ready for the grid: what was asked, the name found, and where.</summary>
public sealed record NameRow(string Input, string Hash, string? Name, string Source)
{
    /// <summary>True when the lookup found a name.</summary>
    public bool IsKnown => Name != null;
}

/// <summary>One selectable entry of the set combo box.</summary>
public sealed record NameSetChoice(NameSet Set, string Label);
