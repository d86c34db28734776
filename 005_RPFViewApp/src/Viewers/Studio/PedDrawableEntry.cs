using System.IO;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// One model of a player ped. In the YDD it is just an index (BASE <c>0,1,2…</c>, MPSUMMER <c>128,129,…</c>), so the
/// collection it comes from is kept as metadata for the list; the export content never depends on it.
/// </summary>
internal sealed record PedDrawableEntry(PedDrawableName Name, HostFile File)
{
    public string Slot => Name.Slot;

    /// <summary>Absolute <c>DRAWABLE_COMPONENT</c> index, the number in the file name.</summary>
    public int Index { get; init; } = Name.Index;

    /// <summary>
    /// When null, ShortLabel uses Name.ShortLabel. Index can be set apart from Name.Index, so
    /// CatalogIndexOf adds the offset: Index 130, Name.Index 2, fileIndex 5 gives 133.
    /// </summary>
    public PedCollection? Collection { get; init; }

    public int Alternate => Name.Alternate;

    public string Label => Name.Label;

    /// <summary>Short label for the list and the spinner, with the collection tag.</summary>
    public string ShortLabel => Collection is null ? Name.ShortLabel : $"{Name.Slot} {Index} · {Collection.PackLabel}";

    /// <summary>
    /// Index this model has <b>inside</b> its own file. Load a MPSUMMER part with base 35 and it sits at 0, not
    /// 163, so the "same body as base" check has to ask about this number. It works because the parts of a
    /// collection keep one order across every file.
    /// </summary>
    public int CatalogIndexOf(int fileIndex)
        => Index - Name.Index + fileIndex;
}
