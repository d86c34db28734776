namespace RPFView.Meta.Gta4;

/// <summary>A GTA IV text-table entry: a key hash and its text.</summary>
public readonly record struct Gta4TextEntry(uint KeyHash, string Text);
