using System.Collections.Generic;

namespace RPFView.Models;

/// <summary>
/// A level of detail of a drawable.
/// </summary>
public sealed class ModelLod
{
    /// <summary>Level name (High, Medium, Low, VeryLow, or Collision for bounds).</summary>
    public required string Name { get; init; }

    /// <summary>Distance at which this level is used, as stored in the model.</summary>
    public float Distance { get; init; }

    /// <summary>Meshes of this level of detail.</summary>
    public List<ModelMesh> Meshes { get; } = new();
}
