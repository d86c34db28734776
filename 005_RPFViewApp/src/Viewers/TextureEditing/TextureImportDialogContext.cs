using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>What the import options dialog is being asked to change.</summary>
internal sealed record TextureImportDialogContext(
    string Title,
    string Subtitle,
    TextureImportOptions Initial,
    IReadOnlyList<GameTexture> Replaced,
    int NameConflicts,
    bool HasImages,
    bool HasDds,
    string AcceptText)
{
    public bool Gta4 { get; init; }

    /// <summary>Changes the remembered defaults rather than one specific import.</summary>
    public bool EditsDefaults { get; init; }

    /// <summary>
    /// Defaults are edited with no textures to replace and no name conflicts. Both image and DDS
    /// inputs are counted as present.
    /// </summary>
    public static TextureImportDialogContext ForDefaults(TextureImportOptions initial) => new(
        "Import options",
        "Used when you replace or add textures from image or DDS files.",
        initial,
        Array.Empty<GameTexture>(),
        NameConflicts: 0,
        HasImages: true,
        HasDds: true,
        AcceptText: "Save")
    {
        EditsDefaults = true,
    };
}
