namespace RPFView.Meta.Gta4;

/// <summary>One table of a GTA IV text file: its name and its entries in file order.</summary>
public sealed record Gta4TextSection(string Name, IReadOnlyList<Gta4TextEntry> Entries);
