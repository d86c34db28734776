#nullable disable
using RPFView.Textures;

namespace RPFView.Models.Internal;

/// <summary>
/// Turns a model's texture names into encoded PNG files for export. The resolver callback is what normally
/// supplies the textures; the drawable's own embedded dictionary is the fallback. Results are cached
/// by name so a material shared by many meshes is only resolved (and its body-coloured replacement built) once
/// per export.
/// </summary>
internal sealed class ExportTextureSource
{
    private readonly ModelDrawable _drawable;
    private readonly TextureResolver _resolver;
    private readonly CancellationToken _ct;
    private readonly Dictionary<string, byte[]> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _palettes = new(StringComparer.OrdinalIgnoreCase);

    public ExportTextureSource(
        ModelDrawable drawable,
        TextureResolver resolver,
        CancellationToken ct = default)
    {
        _drawable = drawable;
        _resolver = resolver;
        _ct = ct;
        // Only the first palette named for a diffuse texture is kept when several materials share
        // it.
        foreach (ModelMaterial material in drawable.Materials)
        {
            string palette = VehicleTint.PaletteOf(material);
            if (palette != null)
            {
                _palettes.TryAdd(material.DiffuseTexture, palette);
            }
        }
    }

    /// <summary>Texture names that could not be resolved or encoded.</summary>
    public List<string> Problems { get; } = [];

    /// <summary>PNG bytes for a texture name, or null when it cannot be resolved.</summary>
    public byte[] GetPng(string textureName)
    {
        if (string.IsNullOrWhiteSpace(textureName))
        {
            return null;
        }

        if (_cache.TryGetValue(textureName, out byte[] cached))
        {
            return cached;
        }

        // Cancellation is checked around each resolve so a long export stops between textures.
        _ct.ThrowIfCancellationRequested();
        byte[] png = null;
        GameTexture control = Resolve(textureName);
        _ct.ThrowIfCancellationRequested();
        if (control == null)
        {
            Problems.Add($"Texture '{textureName}' not found.");
        }
        else
        {
            try
            {
                // A vehicle-paint material's control map only drives what the shader repaints at run time; the
                // texture that actually bears the body colour is the palette it names, so that colour is baked in.
                png = TintedPng(textureName, control) ?? TextureExporter.ToPng(control);
                // An empty encoding is treated as a failure, so it gets cached as null.
                if (png is { Length: 0 })
                {
                    png = null;
                }
            }
            catch (Exception e)
            {
                Problems.Add($"Texture '{textureName}' could not be encoded: {e.Message}");
            }

            _ct.ThrowIfCancellationRequested();
        }

        // Failures are cached as null too, so a missing texture is reported only once per export.
        _cache[textureName] = png;
        return png;
    }

    /// <summary>
    /// The body-coloured replacement for a control map, when its palette texture can be found.
    /// </summary>
    private byte[] TintedPng(string textureName, GameTexture control)
    {
        if (!_palettes.TryGetValue(textureName, out string palette)
            || Resolve(palette) is not { } source)
        {
            return null;
        }

        ReadOnlySpan<byte> controlBytes = TextureDecoder.DecodeToBgra(control);
        ReadOnlySpan<byte> sourceBytes = TextureDecoder.DecodeToBgra(source);
        // A null result falls back to the plain control-map PNG in GetPng.
        byte[] tinted = VehicleTint.Apply(controlBytes, sourceBytes, source.Width, source.Height, VehicleTint.DefaultRow);
        return tinted is null ? null : PngWriter.EncodeBgra(tinted, control.Width, control.Height);
    }

    private GameTexture Resolve(string name)
    {
        GameTexture texture = ResolveExact(name);
        // A name whose two halves match, ignoring case, such as "abcabc", is retried as its first
        // half after an exact lookup fails.
        if (texture is null
            && name.Length >= 2
            && name.Length % 2 == 0
            && name.AsSpan(0, name.Length / 2).Equals(
                name.AsSpan(name.Length / 2),
                StringComparison.OrdinalIgnoreCase))
        {
            texture = ResolveExact(name[..(name.Length / 2)]);
        }

        return texture;
    }

    private GameTexture ResolveExact(string name)
    {
        GameTexture texture = null;
        if (_resolver != null)
        {
            try
            {
                texture = _resolver(name);
            }
            catch (OperationCanceledException) when (_ct.IsCancellationRequested)
            {
                throw; // The user's cancel must not be swallowed as "texture not found".
            }
            catch (Exception)
            {
                // Resolver errors other than the user's cancellation count as not found, so the
                // embedded fallback still gets a chance.
                texture = null;
            }
        }

        // The embedded dictionary is consulted whenever the resolver gives nothing or a texture
        // without data.
        if (texture is not { HasData: true } && _drawable.EmbeddedTextures is { } embedded)
        {
            try
            {
                GameTexture fallback = embedded.Find(name);
                if (fallback is { HasData: true })
                {
                    texture = fallback;
                }
            }
            catch (Exception)
            {
            }
        }

        return texture is { HasData: true } ? texture : null;
    }
}
