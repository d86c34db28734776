namespace RPFView.Meta;

/// <summary>The encoding of a metadata file, as found by <see cref="MetaConverter.Detect"/>.</summary>
public enum MetaFormat
{
    /// <summary>Not metadata, or a resource of another kind.</summary>
    Unknown,
    /// <summary>Plain text (XML, YAML or similar); converted by re-encoding it as UTF-8.</summary>
    Text,
    /// <summary>A packed rage::Meta resource (<c>RSC7</c> version 2 or <c>RSC8</c> id 3).</summary>
    ResourceMeta,
    /// <summary>A PSO file (<c>PSIN</c> chunk first).</summary>
    Pso,
    /// <summary>An RBF binary XML document.</summary>
    Rbf,
    /// <summary>
    /// An RDR2 collision resource that carries inertia data. Its layout is not known yet, so
    /// <see cref="MetaConverter.Detect"/> never returns this.
    /// </summary>
    CollisionInertia,
}
