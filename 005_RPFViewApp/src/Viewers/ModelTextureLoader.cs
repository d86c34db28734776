using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers;

/// <summary>
/// A resolved viewer texture: which source produced it and the WPF material
/// (<c>null</c> when the texture was not found or could not be decoded, with the
/// reason in <see cref="Detail"/>).
/// </summary>
internal sealed record ModelTextureResult(
    TextureSource Source,
    Material? Material,
    string Detail)
{
    /// <summary>Whether a material is available.</summary>
    public bool IsLoaded => Material is not null;
}

/// <summary>
/// Resolves and loads the textures referenced by a loaded model for the 3D
/// viewer.
///
/// Names are looked up first in the dictionaries embedded in the model
/// drawables (<see cref="ModelDrawable.EmbeddedTextures"/>), then — via a
/// <see cref="TextureResolver"/> — in sibling archives (for example the
/// <c>vehshare.rpf</c> of a vehicle bundle). Results are cached per drawable
/// index, so models referencing textures of the same name can use different
/// textures.
/// </summary>
/// <remarks>
/// One texture name can refer to different textures from different archives,
/// so a result is bound to the drawable index the lookup came from, while
/// embedded textures remain visible to sibling drawables that omit their
/// dictionaries. Loads run on the thread pool.
/// </remarks>
internal sealed class ModelTextureLoader
{
    /// <summary>
    /// Maximum width/height a viewer texture is uploaded at. Larger textures
    /// use the largest mip that fits, or are downscaled before upload.
    /// </summary>
    public const int MaxTextureSize = 1024;
    private readonly IReadOnlyList<TextureDictionary?> _embedded;
    private readonly TextureResolver? _resolver;
    private readonly CancellationToken _ct;
    private readonly object _resolverLock = new();
    private readonly Dictionary<string, GameTexture?> _resolverCache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(int Drawable, string Name, TextureAlphaMode Alpha), Task<ModelTextureResult>> _results = new();
    private readonly Dictionary<(GameTexture Texture, TextureAlphaMode Alpha), Task<Material>> _materials =
        new(MaterialKeyComparer.Instance);
    private readonly object _materialLock = new();
    private readonly Dictionary<string, string> _palettes = new();

    /// <summary>Cutout alpha test threshold (ref-alpha).</summary>
    public const byte CutoutThreshold = 128;

    public ModelTextureLoader(ModelFile model, TextureResolver? resolver, CancellationToken ct)
    {
        // Null drawables keep a null slot so that indices match drawable indices.
        _embedded = model.Drawables.Select(d => d?.EmbeddedTextures).ToArray();
        _resolver = resolver;
        _ct = ct;

        // Vehicle paint palettes: a material channel's diffuse texture name may
        // carry the palette suffix (see VehicleTint). Remember which palette to
        // tint that texture with.
        foreach (var material in model.Drawables.Where(d => d is not null).SelectMany(d => d!.Materials))
        {
            var palette = VehicleTint.PaletteOf(material);
            // TryAdd means the first material naming a texture decides its palette.
            if (palette is not null) _palettes.TryAdd(NormalizeName(material.DiffuseTexture), palette);
        }
    }

    /// <summary>Resolves, decodes and materializes a texture for the drawable that uses it.</summary>
    public Task<ModelTextureResult> GetAsync(int drawableIndex, string name,
        TextureAlphaMode alpha = TextureAlphaMode.Opaque)
    {
        // The name is normalized, so " Body.DDS" and "body" share one task for the same drawable
        // and alpha mode.
        var key = (drawableIndex, NormalizeName(name), alpha);
        if (!_results.TryGetValue(key, out var task))
        {
            // If the token is already cancelled, this task is cancelled and stays cached under the
            // key.
            task = Task.Run(() => LoadAsync(drawableIndex, name, alpha), _ct);
            _results[key] = task;
        }
        return task;
    }

    /// <summary>
    /// The alpha treatment for a material from its render bucket
    /// (<see cref="ModelMaterial.RenderBucket"/>):
    /// <list type="bullet">
    /// <item>buckets 1, 2, 6 and 7 keep translucent alpha
    /// (<c>Blend</c>);</item>
    /// <item>bucket 3 gets the binary ref-alpha test
    /// (<see cref="CutoutThreshold"/>);</item>
    /// <item>all other buckets, and materials without one, are
    /// <c>Opaque</c>.</item>
    /// </list>
    /// </summary>
    public static TextureAlphaMode AlphaModeFor(ModelMaterial? material) =>
        material?.RenderBucket is 1 or 2 or 6 or 7
            ? TextureAlphaMode.Blend
            : material?.RenderBucket == 3
                ? TextureAlphaMode.Cutout
                : TextureAlphaMode.Opaque;

    /// <summary>Applies <paramref name="mode"/> to a BGRA buffer in place.</summary>
    public static void ApplyAlphaMode(byte[] bgra, TextureAlphaMode mode)
    {
        switch (mode)
        {
            case TextureAlphaMode.Opaque:
                // Byte 3 of each 4-byte BGRA pixel is alpha.
                for (var i = 3; i < bgra.Length; i += 4) bgra[i] = 255;
                break;
            case TextureAlphaMode.Cutout:
                for (var i = 3; i < bgra.Length; i += 4)
                    bgra[i] = bgra[i] >= CutoutThreshold ? (byte)255 : (byte)0;
                break;
            case TextureAlphaMode.Blend:
                break; // consume alpha as stored
        }
    }

    /// <summary>
    /// Finds a texture by name; returns the texture and the source it came from.
    /// </summary>
    public GameTexture? Find(int drawableIndex, string name, out TextureSource source)
    {
        source = TextureSource.Missing;
        if (string.IsNullOrWhiteSpace(name)) return null;

        // The drawable's own dictionary wins over a sibling's texture of the same name. Siblings
        // are then scanned from the lowest index up.
        if (drawableIndex >= 0 && drawableIndex < _embedded.Count)
        {
            var own = FindIn(_embedded[drawableIndex], name);
            if (own is not null) { source = TextureSource.Embedded; return own; }
        }
        for (var i = 0; i < _embedded.Count; i++)
        {
            if (i == drawableIndex) continue;
            // Embedded textures are immutable after load, and several drawables commonly
            // cross-reference the same dictionary. Reuse the exact texture instance so
            // _materials deduplicates those drawables into one material/image upload.
            var shared = FindIn(_embedded[i], name);
            if (shared is not null) { source = TextureSource.Embedded; return shared; }
        }
        if (_resolver is null) return null;

        lock (_resolverLock)
        {
            // Null results are cached too, so a missing name calls the resolver only once. The key
            // is the raw name (case-insensitive), not the normalized one, so "a.dds" and "a" are
            // separate entries.
            if (!_resolverCache.TryGetValue(name, out var found))
            {
                try
                {
                    // Resolver exceptions are swallowed and cached as not found.
                    found = _resolver(name);
                    // References may carry a file extension.
                    if (found is null && Path.HasExtension(name))
                        found = _resolver(Path.GetFileNameWithoutExtension(name));
                }
                catch (Exception) { found = null; }
                _resolverCache[name] = found;
            }
            if (found is not null) source = TextureSource.Resolver;
            return found;
        }
    }

    private static string NormalizeName(string name)
    {
        var n = name.Trim();
        // Only one trailing ".dds" is stripped, in any case, before lowercasing: "Wheel.DDS"
        // becomes "wheel". Other extensions are kept.
        if (n.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        return n.ToLowerInvariant();
    }

    internal static GameTexture? FindIn(TextureDictionary? dictionary, string name)
    {
        if (dictionary is null) return null;
        try
        {
            var exact = dictionary.Find(name);
            if (exact is not null) return exact;
        }
        catch (Exception) { /* fall through to a normalized scan */ }
        try
        {
            var normalized = NormalizeName(name);
            // The fallback scan also matches names that differ only in case, surrounding
            // whitespace or a .dds suffix.
            return dictionary.Textures.FirstOrDefault(t =>
                t?.Name is { } textureName && NormalizeName(textureName) == normalized);
        }
        catch (Exception) { return null; }
    }

    private async Task<ModelTextureResult> LoadAsync(
        int drawableIndex, string name, TextureAlphaMode alpha)
    {
        _ct.ThrowIfCancellationRequested();
        var texture = Find(drawableIndex, name, out var source);
        if (texture is null)
            return new ModelTextureResult(TextureSource.Missing, null, "not found");
        // Missing covers both an unknown name and a bodiless reference, and Detail tells them
        // apart.
        if (!texture.HasData)
            return new ModelTextureResult(TextureSource.Missing, null, "reference only (no pixel data)");

        // A material whose diffuse name carries a vehicle-palette tag renders the
        // tagged control map tinted with that palette (see CreateTintedMaterial).
        var palette = _palettes.TryGetValue(NormalizeName(name), out var paletteName)
            ? Find(drawableIndex, paletteName, out _)
            : null;
        // A palette without pixel data counts as absent, so the untinted path is used.
        palette = palette is { HasData: true } ? palette : null;

        Task<Material> materialTask;
        lock (_materialLock)
        {
            // Keyed by texture instance and alpha mode only. Whichever request first creates the
            // task decides whether it is tinted, and every later request for the pair shares that
            // material.
            if (!_materials.TryGetValue((texture, alpha), out materialTask!))
            {
                materialTask = Task.Run(() => palette is null
                    ? CreateMaterial(texture, alpha)
                    : CreateTintedMaterial(texture, palette, alpha), _ct);
                _materials[(texture, alpha)] = materialTask;
            }
        }
        try
        {
            var material = await materialTask.ConfigureAwait(false);
            return new ModelTextureResult(
                source, material, $"{texture.Width}×{texture.Height} {TextureImaging.FormatName(texture)}");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Decode failures become a Failed result instead of a faulted task. Cancellation still
            // propagates as an exception.
            return new ModelTextureResult(TextureSource.Failed, null, ViewerUtil.Describe(ex));
        }
    }

    private Material CreateMaterial(GameTexture texture, TextureAlphaMode alpha)
    {
        _ct.ThrowIfCancellationRequested();
        return CreateTextureMaterial(texture, alpha);
    }

    /// <summary>
    /// Tints <paramref name="control"/> (the control map of a paint channel)
    /// with <paramref name="palette"/>. When no tinted image is produced, the
    /// untinted control map is used.
    /// </summary>
    private Material CreateTintedMaterial(GameTexture control, GameTexture palette, TextureAlphaMode alpha)
    {
        _ct.ThrowIfCancellationRequested();
        var level = TextureImaging.PickMipAtMost(control, MaxTextureSize);
        var d = TextureImaging.Decode(control, level);
        var p = TextureImaging.Decode(palette);
        var tinted = VehicleTint.Apply(d.Bgra, p.Bgra, p.Width, p.Height);
        // The untinted decode buffer may be shared and is copied. The tinted buffer is fresh from
        // Apply.
        return tinted is null
            ? CreateImageMaterial(d.Bgra, d.Width, d.Height, alpha, copy: true)
            : CreateImageMaterial(tinted, d.Width, d.Height, alpha, copy: false);
    }

    /// <summary>
    /// Decodes <paramref name="texture"/> at the largest mip no bigger than
    /// <see cref="MaxTextureSize"/> and creates a frozen diffuse material from it.
    /// </summary>
    public static Material CreateTextureMaterial(GameTexture texture, TextureAlphaMode alpha)
    {
        ArgumentNullException.ThrowIfNull(texture);

        var level = TextureImaging.PickMipAtMost(texture, MaxTextureSize);
        var decoded = TextureImaging.Decode(texture, level);
        return CreateImageMaterial(decoded.Bgra, decoded.Width, decoded.Height, alpha);
    }

    /// <summary>
    /// Creates, and freezes, a diffuse material from a BGRA image. Downscales to
    /// <see cref="MaxTextureSize"/> before upload.
    /// </summary>
    /// <param name="copy">
    /// Whether <paramref name="bgra"/> must be copied before alpha handling
    /// modifies it. Pass <c>false</c> when the buffer is fresh and unshared.
    /// </param>
    public static Material CreateImageMaterial(
        byte[] bgra, int width, int height, TextureAlphaMode alpha, bool copy = true)
    {
        ArgumentNullException.ThrowIfNull(bgra);

        // Opaque handling must not clobber a shared decoded pixel buffer;
        // consume alpha on a copy.
        byte[] pixels = alpha == TextureAlphaMode.Blend || !copy ? bgra : (byte[])bgra.Clone();
        // Opaque is applied before downscaling and Cutout after, so the 0/255 test runs on the
        // pixels that are actually uploaded.
        if (alpha == TextureAlphaMode.Opaque) ApplyAlphaMode(pixels, alpha);
        var (down, downW, downH) = TextureImaging.Downscale(pixels, width, height, MaxTextureSize);
        // Cutout handling mutates in place; the downscale result may alias the
        // caller's buffer when no resize happened, so copy before alpha-testing.
        if (alpha == TextureAlphaMode.Cutout)
        {
            if (ReferenceEquals(down, bgra) && copy) down = (byte[])down.Clone();
            ApplyAlphaMode(down, alpha);
        }
        Material material = new DiffuseMaterial(CreateTilingBrush(down, downW, downH));
        // Frozen so a material built on the thread pool can be used on the UI thread.
        material.Freeze();
        return material;
    }

    /// <summary>
    /// An image brush that repeats the texture beyond one UV tile. Vehicle
    /// meshes commonly use UVs outside [0,1]; WPF's default
    /// <c>TileMode.None</c> leaves those triangle-stretched single-pixel
    /// edges instead of continuing the texture.
    /// </summary>
    public static ImageBrush CreateTilingBrush(byte[] bgra, int width, int height)
    {
        // An absolute 0..1 viewport with Tile repeats the image once per UV unit. For example, U =
        // 2.5 samples the middle of the third repeat.
        var brush = new ImageBrush(ViewerUtil.CreateBgraBitmap(bgra, width, height))
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new System.Windows.Rect(0, 0, 1, 1),
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
        };
        RenderOptions.SetCachingHint(brush, CachingHint.Cache);
        // Frozen for cross-thread use, like the material that wraps it.
        brush.Freeze();
        return brush;
    }

    private sealed class MaterialKeyComparer : IEqualityComparer<(GameTexture Texture, TextureAlphaMode Alpha)>
    {
        public static readonly MaterialKeyComparer Instance = new();

        public bool Equals((GameTexture Texture, TextureAlphaMode Alpha) x,
            (GameTexture Texture, TextureAlphaMode Alpha) y) =>
            ReferenceEquals(x.Texture, y.Texture) && x.Alpha == y.Alpha;

        /// <summary>
        /// RuntimeHelpers.GetHashCode is the identity hash, which matches ReferenceEquals in
        /// Equals. Two textures with identical contents from different archives stay separate
        /// entries.
        /// </summary>
        public int GetHashCode((GameTexture Texture, TextureAlphaMode Alpha) key) =>
            HashCode.Combine(RuntimeHelpers.GetHashCode(key.Texture), key.Alpha);
    }
}
