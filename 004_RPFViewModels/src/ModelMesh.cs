using System.Numerics;

namespace RPFView.Models;

/// <summary>
/// A mesh ready to be uploaded to the GPU.
/// </summary>
public sealed class ModelMesh
{
    /// <summary>Node name as stored in the model.</summary>
    public string Name { get; init; } = "";

    /// <summary>Index of the material inside the drawable's shader group.</summary>
    public int MaterialIndex { get; init; } = -1;

    /// <summary>Vertex positions.</summary>
    public required Vector3[] Positions { get; init; }

    /// <summary>Vertex normals, if any.</summary>
    public Vector3[]? Normals { get; init; }

    /// <summary>First texture coordinates.</summary>
    public Vector2[]? TexCoords { get; init; }

    /// <summary>Vertex colours in RGBA little-endian byte order (0xAABBGGRR).</summary>
    public uint[]? Colors { get; init; }

    /// <summary>Triangle indices (three per triangle).</summary>
    public required int[] Indices { get; init; }

    /// <summary>Whether the mesh uses vertex skinning.</summary>
    public bool IsSkinned { get; init; }
}
