/*
 * Services a viewer calls on its host. The host lists files beside or below a path, loads models,
 * texture dictionaries and images, builds texture resolvers for a model path, and saves texture
 * dictionary bytes. The conflict-checking extension adds save overloads taking an expected content
 * stamp or save options, plus lookups for a path's content stamp, edit target and game/mods
 * archive pair. A separate single-method interface lets viewers react to theme changes.
 */
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers;

public interface IViewerHost
{
    Task<IReadOnlyList<HostFile>> ListSiblingsAsync(string virtualPath, CancellationToken ct = default);
    Task<IReadOnlyList<HostFile>> ListFilesBelowAsync(string folder, CancellationToken ct = default);
    Task<ModelFile> LoadModelAsync(string virtualPath, CancellationToken ct = default);
    Task<TextureDictionary> LoadTextureDictionaryAsync(string virtualPath, CancellationToken ct = default);
    TextureResolver CreateTextureResolver(string modelVirtualPath);
    Task<HostImage> LoadImageFileAsync(string filePath, CancellationToken ct = default);
    Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes, CancellationToken ct = default);
}

public interface IConflictCheckingViewerHost : IViewerHost
{
    /// <summary>
    /// Carries the content stamp the caller last read, alongside the base save that takes none.
    /// </summary>
    Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes, string? expectedContentStamp, CancellationToken ct = default);
    Task<string?> SaveTextureDictionaryAsync(string virtualPath, byte[] ytdBytes, HostSaveOptions options, CancellationToken ct = default);
    Task<string?> GetContentStampAsync(string virtualPath, CancellationToken ct = default);
    Task<string?> GetEditTargetAsync(string virtualPath, CancellationToken ct = default);
    /// <summary>
    /// A null result, distinct from a tuple, is possible through the nullable tuple.
    /// </summary>
    Task<(string Game, string Mods)?> GetArchivePairAsync(string virtualPath, CancellationToken ct = default);
}

internal interface IThemeAwareViewer
{
    void OnThemeChanged();
}
