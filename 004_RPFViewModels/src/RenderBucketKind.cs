namespace RPFView.Models;

/// <summary>
/// The render buckets <see cref="ModelMaterial.RenderBucket"/> holds. Byte constants rather than an enum,
/// so they compare with the stored byte as they are.
/// </summary>
public static class RenderBucketKind
{
    /// <summary>Opaque geometry.</summary>
    public const byte Opaque = 0;

    /// <summary>Alpha-blended geometry (glass, alpha shaders).</summary>
    public const byte Alpha = 1;
}
