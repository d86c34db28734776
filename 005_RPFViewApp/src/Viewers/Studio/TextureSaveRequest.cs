using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Everything needed to replace a texture or encode an import. Held as a value so the same request can
/// produce either the single-texture and dictionary write.
/// </summary>
internal sealed record TextureSaveRequest(
    TextureSaveTarget Target,
    string DictionaryPath, // The .ytd for the save or embed dialog. Empty for standalone.
    string TextureName, // Final texture name as it appears in the dictionary.
    TextureFormat? Format, // Null is auto-chosen from alpha by TextureEncodeOptions.
    bool KeepSourceFormat,
    bool GenerateMipmaps,
    int? ResizeWidth,
    int? ResizeHeight);
