using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using RPFView.Models.Internal;
using RPFView.Textures;

namespace RPFView.Models;

/// <summary>
/// A model drawable (one .ydr, one entry of a .ydd dictionary or one LOD set of a .yft),
/// readable on its own without opening the archive it belongs to.
/// </summary>
public sealed class ModelDrawable
{
    /// <summary>Drawable name.</summary>
    public required string Name { get; init; }

    /// <summary>Levels of detail.</summary>
    public List<ModelLod> Lods { get; } = new();

    /// <summary>Bone hierarchy (empty when static).</summary>
    public List<ModelBone> Bones { get; } = new();

    /// <summary>Materials referenced by the meshes.</summary>
    public List<ModelMaterial> Materials { get; } = new();

    /// <summary>
    /// Textures embedded in the same resource, if any.
    /// </summary>
    public TextureDictionary? EmbeddedTextures { get; init; }

    /// <summary>Total triangle count of the given LOD.</summary>
    public int TotalTriangles(int lodIndex)
        => (uint)lodIndex < Lods.Count ? Lods[lodIndex].Meshes.Sum(m => m.Indices.Length / 3) : 0;

    /// <summary>Boundary minimum (local).</summary>
    public Vector3 BoundsMin { get; init; }

    /// <summary>Boundary maximum (local).</summary>
    public Vector3 BoundsMax { get; init; }

    /// <summary>Bounding sphere centre.</summary>
    public Vector3 BoundingCenter { get; init; }

    /// <summary>Bounding sphere radius.</summary>
    public float BoundingRadius { get; init; }

    /// <summary>
    /// Absolute (model space) bone transforms.
    /// </summary>
    public Matrix4x4[] GetBoneTransforms() => SkeletonReader.ComputeAbsolute(Bones);
}
