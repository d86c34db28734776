using System.IO;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// One texture variation of a player ped: an exportable <c>.ytd</c> plus its name parts. The file is normally a
/// dictionary holding the base seven and the changed ones, so its own index is of no use for naming.
/// </summary>
internal sealed record PedVariationEntry(PedTextureName Name, HostFile File)
{
    /// <summary>
    /// All name parts come from Name; the file's own dictionary index is never used.
    /// </summary>
    public char Letter => Name.Letter;

    public string Race => Name.Race;

    public string TextureName => Name.Name;
}
