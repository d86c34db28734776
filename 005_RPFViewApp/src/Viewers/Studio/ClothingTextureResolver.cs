using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Decides where a drawable's textures come from: first a dictionary in the catalog named after
/// the texture, then a variation of the drawable from the full clothing catalog, and last the
/// host's own resolver.
/// </summary>
internal static class ClothingTextureResolver
{
    /// <summary>
    /// <paramref name="resolved"/> receives the texture name and the virtual path of each dictionary
    /// that supplied it.
    /// </summary>
    public static TextureResolver Create(IViewerHost host, StudioDictionaryCache dictionaries, string modelPath,
        PedFolderCatalog catalog, PedFolderCatalog? allClothing, CancellationToken ct, Action<string, string>? resolved = null)
    {
        // The host resolver is optional. If creating it throws, lookups fall through to null
        // instead of failing the whole load.
        TextureResolver? hostResolver = null;
        try { hostResolver = host.CreateTextureResolver(modelPath); }
        catch (Exception) { }
        // Looked up once per resolver, not once per texture name.
        PedDrawableEntry? drawable = allClothing?.FindDrawable(modelPath);
        return name =>
        {
            HostFile? file = catalog.FindDictionaryNamedAfter(name)
                ?? (drawable != null ? allClothing?.FindVariationOf(drawable, name)?.File : null);
            if (file != null)
            {
                TextureDictionary? dictionary = dictionaries.GetBlocking(file.VirtualPath, ct);
                GameTexture? found = ModelTextureLoader.FindIn(dictionary, name)
                    ?? (dictionary != null && dictionary.Count == 1 ? dictionary.Textures[0] : null);
                if (found != null)
                {
                    resolved?.Invoke(name, file.VirtualPath);
                    return found;
                }
            }
            // Also reached when a catalog dictionary yields nothing. resolved is only invoked for
            // catalog hits.
            return SafeResolve(hostResolver, name);
        };
    }

    private static GameTexture? SafeResolve(TextureResolver? resolver, string name)
    {
        // Any exception from the host resolver counts as not found.
        try { return resolver?.Invoke(name); }
        catch (Exception) { return null; }
    }
}
