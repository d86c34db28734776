using System.Threading;
using RPFView.Models.Internal;

namespace RPFView.Models;

/// <summary>Model export entry point.</summary>
public static class ModelExporter
{
    /// <summary>
    /// Writes a drawable LOD as OBJ (<paramref name="lodIndex"/>: 0, the highest detail).
    /// </summary>
    public static void ExportObj(ModelDrawable drawable, int lodIndex, string objPath,
        TextureResolver textures, CancellationToken ct = default)
        => ObjWriter.Write(drawable, lodIndex, objPath, textures, ct);
    /// <summary>
    /// Writes a drawable LOD as GLB (<paramref name="lodIndex"/>: 0, the highest detail).
    /// </summary>
    public static void ExportGlb(ModelDrawable drawable, int lodIndex, string glbPath,
        TextureResolver textures, CancellationToken ct = default)
        => GlbWriter.Write(drawable, lodIndex, glbPath, textures, ct);
}
