using System.Numerics;

namespace RPFView.Models;

/// <summary>
/// A bone of the model's skeleton, with its local transform.
/// </summary>
public sealed class ModelBone
{
    /// <summary>Bone name.</summary>
    public required string Name { get; init; }

    /// <summary>Flattened hierarchy index.</summary>
    public int Index { get; init; }

    /// <summary>Bone tag.</summary>
    public ushort Tag { get; init; }

    /// <summary>Parent bone index, or -1 for the root.</summary>
    public int ParentIndex { get; init; } = -1;

    /// <summary>Local rotation.</summary>
    public Quaternion Rotation { get; init; } = Quaternion.Identity;

    /// <summary>Local translation.</summary>
    public Vector3 Translation { get; init; }

    /// <summary>Local scale.</summary>
    public Vector3 Scale { get; init; } = Vector3.One;
}
