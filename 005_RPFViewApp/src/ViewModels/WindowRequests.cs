/*
 * Immutable records that carry data only; with nullable checks off, the optional keys default to
 * null.
 */
#nullable disable
using RPFView.App.Services;
using RPFView.App.Viewers.Thumbnails;
using RPFView.Core.Crypto;

namespace RPFView.App.ViewModels;

public sealed record DrawableStudioRequest(
    IReadOnlyList<string> Models,
    bool AddToOpenStudio);

public sealed record AllClothingStudioRequest(
    string GameFolder,
    GtaKeys Keys);

public sealed record WeaponStudioRequest(
    string GameFolder,
    GtaKeys Keys,
    Gta4Key Gta4Key = null);

/// <summary>
/// The texture index is passed as a factory, so a receiver builds it only when it calls the
/// delegate.
/// </summary>
public sealed record ThumbnailGeneratorRequest(
    ThumbnailPage Page,
    string GameFolder,
    GtaKeys Keys,
    string Folder,
    Gta4Key Gta4Key = null,
    Rdr2Keys Rdr2Keys = null,
    Func<Rdr2TextureIndex> Rdr2TextureIndex = null);
