using RPFView.Core.Resources;

namespace RPFView.Textures;

// The data layer under the optimizer: what a texture is described by, summarised and planned.

/// <summary>The shape of a texture as it exists in a texture dictionary — the fields optimisation decides on.</summary>
/// <param name="DataSize">The decoded size of the top mip level.</param>
public sealed record TextureShape(
    string Name,
    string FormatName,
    TextureFormat Format,
    int Width,
    int Height,
    int Depth,
    int MipLevels,
    bool IsGen9,
    bool HasAllData,
    long DataSize)
{
    /// <summary>Describes a loaded texture.</summary>
    public static TextureShape Of(GameTexture texture)
    {
        // The shape holds only sizes and flags, never pixel data, so it can be kept for every
        // texture of a large dictionary.
        ArgumentNullException.ThrowIfNull(texture);

        var expected = texture.ExpectedDataSize;
        // A texture counts as complete only when its data is present, not truncated and at least
        // as long as the full mip chain; a short buffer would make dropping mips read past the
        // end.
        var hasData = texture.HasData && !texture.IsDataTruncated && texture.Data.Length >= expected;

        return new TextureShape(
            texture.Name,
            texture.FormatName,
            texture.Format,
            texture.Width,
            texture.Height,
            Math.Max(1, texture.Depth),
            Math.Max(1, texture.MipLevels),
            texture.IsGen9,
            hasData,
            expected);
    }
}

/// <summary>
/// A texture dictionary reduced to what optimisation needs: how big its file is, whether it can be written at all, and
/// the shape of every texture inside.
/// </summary>
/// <remarks>
/// Holding the shapes rather than the pixel data is what keeps inspection and the size estimates cheap — the decoded
/// top mip of every texture in a large dictionary would be several megabytes.
/// </remarks>
public sealed class TextureDictionarySummary
{
    /// <summary>The size of the file as it was read.</summary>
    public required long PhysicalSize { get; init; }

    /// <summary>Whether the dictionary is Grand Theft Auto V Enhanced.</summary>
    public required bool IsGen9 { get; init; }

    /// <summary>The shapes of the textures it holds, in order.</summary>
    public required IReadOnlyList<TextureShape> Textures { get; init; }

    /// <summary>Why the file cannot be written back, or null when it can.</summary>
    public string? WriteProblem { get; init; }
}

/// <summary>A texture dictionary with a size limit applied to its textures.</summary>
public sealed class TextureDictionaryOptimization
{
    /// <summary>The number of textures in the dictionary.</summary>
    public required int TextureCount { get; init; }

    /// <summary>The size of the file as it was read.</summary>
    public required long PhysicalSize { get; init; }

    /// <summary>The size of the file the optimised dictionary would take up.</summary>
    public required long OptimizedPhysicalSize { get; init; }

    /// <summary>What was done (or not done) to each texture that is larger than the limit, in order.</summary>
    public required IReadOnlyList<TextureShrink> Textures { get; init; }

    /// <summary>Whether the dictionary is Grand Theft Auto V Enhanced.</summary>
    public bool IsGen9 { get; init; }

    /// <summary>
    /// Why the dictionary cannot be rebuilt, or null when it can. When set, <see cref="Data"/> is null.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>The rebuilt file.</summary>
    public byte[]? Data { get; init; }

    /// <summary>Whether any texture was actually given a smaller size.</summary>
    public bool HasChanges => Problem is null && Textures.Any(t => t.Method != TextureShrinkMethod.None);
}
