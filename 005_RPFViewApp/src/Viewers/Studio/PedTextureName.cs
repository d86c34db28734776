using System;
using System.Globalization;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// A ped texture name - for example "head_diff_000_a_whi" or "p_head_diff_002_b".
/// </summary>
internal sealed record PedTextureName(string Slot, int Index, char Letter, string Race)
{
    public string Name => Format(Slot, Index, Letter, Race);

    /// <summary>True when the texture has no race or the universal one.</summary>
    public bool IsUniversal => Race.Length == 0 || Race.Equals("uni", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Universal textures show only the variation letter.
    /// </summary>
    public string Title => IsUniversal ? Letter.ToString() : $"{Letter} · {Race}";

    /// <summary>The zero-based variation: 'a' is 0, 'b' is 1 and so on.</summary>
    public int VariationNumber => Letter - 'a';

    /// <summary>
    /// Lowercased so that Name and VariationNumber, which counts from 'a', stay consistent.
    /// </summary>
    public PedTextureName WithLetter(char letter) => this with { Letter = char.ToLowerInvariant(letter) };

    /// <summary>
    /// For example ("HEAD", 0, 'A', "WHI") gives "head_diff_000_a_whi"; a null or empty race drops
    /// the trailing "_race".
    /// </summary>
    public static string Format(string slot, int index, char letter, string race = "") =>
        string.Create(CultureInfo.InvariantCulture, $"{slot.ToLowerInvariant()}_diff_{index:D3}_{char.ToLowerInvariant(letter)}{(string.IsNullOrEmpty(race) ? "" : "_" + race.ToLowerInvariant())}");
}
