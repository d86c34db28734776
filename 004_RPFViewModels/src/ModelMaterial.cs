using System.Collections.Generic;

namespace RPFView.Models;

/// <summary>A material used by the meshes. Textures are identified by name only -
/// resolving them to an actual file is done later, when they are searched for.</summary>
public sealed class ModelMaterial
{
    /// <summary>Index inside the drawable's shader group.</summary>
    public int Index { get; init; }

    /// <summary>Jenkins hash of the shader name.</summary>
    public uint ShaderHash { get; init; }

    /// <summary>Shader name, if present in the affiliated name table.</summary>
    public string ShaderName { get; init; } = "";

    /// <summary>Diffuse texture name, if any.</summary>
    public string? DiffuseTexture { get; init; }

    /// <summary>Normal texture name, if any.</summary>
    public string? NormalTexture { get; init; }

    /// <summary>Specular texture name, if any.</summary>
    public string? SpecularTexture { get; init; }

    /// <summary>
    /// RDR2 render-bucket byte. 0 when the model came from another engine.
    /// </summary>
    public byte RenderBucket { get; init; }

    /// <summary>
    /// Any texture referenced by this material's bindings, keyed by binding name.
    /// </summary>
    public IReadOnlyDictionary<string, string> TextureParameters { get; init; }
        = new Dictionary<string, string>();
}
