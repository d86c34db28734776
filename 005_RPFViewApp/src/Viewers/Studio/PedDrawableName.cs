using System;
using System.Globalization;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// A GTA V peds.ymt drawable/prop name - for example "head_000_r",
/// "hair_001_u_1" or "p_head_002".
/// </summary>
internal sealed record PedDrawableName(string Slot, int Index, bool IsUniversal, int Alternate)
{
    /// <summary>True for props, which have no r/u/m kind.</summary>
    public bool IsProp => Slot.StartsWith(PedNaming.PropPrefix, StringComparison.Ordinal);

    /// <summary>True for the GTA IV "_m_" drawables.</summary>
    public bool IsKindM { get; init; }

    /// <summary>
    /// Props never get a letter, and "m" is checked before IsUniversal, so an "_m_" drawable
    /// (parsed with IsUniversal false) still prints "m".
    /// </summary>
    public string KindLetter => IsProp ? "" : IsKindM ? "m" : IsUniversal ? "u" : "r";

    public string ShortLabel => string.Create(CultureInfo.InvariantCulture, $"{Slot} {Index:D3}{(IsProp ? "" : " (" + KindLetter + ")")}");

    public string Label => string.Create(CultureInfo.InvariantCulture, $"{ShortLabel}{(Alternate > 0 ? $" alt {Alternate}" : "")}");

    /// <summary>
    /// For example ("hair", 1, universal) gives "hair_001_u" and the prop ("p_head", 2) gives
    /// "p_head_002"; D3 pads to at least three digits.
    /// </summary>
    public string BaseStem => string.Create(CultureInfo.InvariantCulture, $"{Slot}_{Index:D3}{(IsProp ? "" : "_" + KindLetter)}");

    /// <summary>The full stem without the file extension.</summary>
    public string Stem => string.Create(CultureInfo.InvariantCulture, $"{BaseStem}{(Alternate > 0 ? $"_{Alternate}" : "")}");
}
