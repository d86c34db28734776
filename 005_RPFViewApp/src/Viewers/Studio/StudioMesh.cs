using RPFView.Models;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// One piece of the preview scene kept separate from its editable texture. The material override swaps
/// between this stored texture and <see cref="StudioTextureSlot.TextureMaterial"/>.
/// </summary>
internal sealed class StudioMesh
{
    /// <summary>
    /// Required, so every scene piece has geometry.
    /// </summary>
    public required BuiltMesh Mesh { get; init; }
    public ModelMaterial? Material { get; init; }
    public System.Windows.Media.Media3D.GeometryModel3D? Model { get; init; }
    public TextureAlphaMode Alpha { get; init; }
    /// <summary>
    /// Settable after construction so the slot and its material can be attached once the texture
    /// rows exist.
    /// </summary>
    public StudioTextureSlot? Slot { get; set; }
    public System.Windows.Media.Media3D.Material? TextureMaterial { get; set; }
}
