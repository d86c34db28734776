using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Meta;
using RPFView.Meta.Gta4;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Services;

/// <summary>
/// Turns an archive entry into a <see cref="PreviewContent"/>: a texture dictionary for the texture
/// pane, a model for the 3D view, converted XML for RSC metadata, sanitized text for text files, a
/// hex dump for anything else.
/// </summary>
/// <remarks>
/// Everything here is synchronous and CPU-bound — call it off the UI thread (see <see cref="LoadAsync"/>).
/// Reads are capped (<see cref="MaxTextureBytes"/> / <see cref="MaxModelBytes"/> / <see cref="MaxTextBytes"/>)
/// so the preview surface never tries to swallow a multi-hundred-megabyte data archive. A read failure
/// becomes an error notice, a parsing failure a hex view; acting on the result is an explicit export away.
/// </remarks>
public sealed class PreviewService
{
    /// <summary>Largest texture-dictionary file the preview will read.</summary>
    public const long MaxTextureBytes = 256L * 1024 * 1024;

    /// <summary>Largest model file the preview will read.</summary>
    public const long MaxModelBytes = 256L * 1024 * 1024;

    /// <summary>Largest RSC metadata file the preview will read and convert.</summary>
    public const long MaxMetaBytes = 64L * 1024 * 1024;

    /// <summary>Largest plain-text file the preview will read.</summary>
    public const long MaxTextBytes = 32L * 1024 * 1024;

    /// <summary>Largest anything-else file the preview will read (for the hex dump).</summary>
    public const long MaxBinaryBytes = 64L * 1024 * 1024;

    /// <summary>How much of a too-large file the hex dump shows.</summary>
    public const int MaxHexBytes = 16 * 1024 * 1024;

    private readonly Func<string, long, byte[]> _readFile;
    private readonly TextureResolverService? _textures;

    private const string ConversionFailed = "conversion failed";

    /// <summary>Creates the service over the archive session's read-only reader.</summary>
    public PreviewService(ArchiveSessionManager sessions, TextureResolverService? textures)
        : this(sessions.ReadFile, textures)
    {
    }

    /// <summary>Creates the service with an explicit read delegate (for tests).</summary>
    public PreviewService(Func<string, long, byte[]> readFile, TextureResolverService? textures)
    {
        _readFile = readFile;
        _textures = textures;
    }

    /// <summary>Loads the preview for <paramref name="item"/> on a background thread.</summary>
    public Task<PreviewContent> LoadAsync(ItemInfo item, CancellationToken ct)
        => Task.Run(() => Load(item, ct), ct);

    /// <summary>Loads the preview for <paramref name="item"/> (synchronous; call on a worker thread).</summary>
    public PreviewContent Load(ItemInfo item, CancellationToken ct)
    {
        var name = item.Name;
        if (item.IsDirectory)
        {
            // A negative child count means it is unknown, and the folder is then labelled without
            // a number.
            var children = item.ChildCount >= 0 ? $"{item.ChildCount:N0} item(s)" : "Folder";
            return new MessagePreviewContent(name, children + "\nDouble-click to open.", Warning: false, Glyph: "\uE8B7");
        }

        if (item.IsArchive)
        {
            // A negative size means it is unknown, and the size part is then left off the message.
            var size = item.Size >= 0 ? " · " + FileTypes.FormatSize(item.Size) : string.Empty;
            return new MessagePreviewContent(name,
                $"RPF archive{size}\nDouble-click to browse its contents.",
                Warning: false,
                Glyph: "\uE7B8");
        }

        var kind = FileTypes.Classify(name);
        // Unclassified files get the 64 MB binary cap. A text file is capped at 32 MB, so a 40 MB
        // text file is refused here rather than shown as hex.
        var limit = kind switch
        {
            PreviewKind.TextureDictionary => MaxTextureBytes,
            PreviewKind.Model => MaxModelBytes,
            PreviewKind.Meta => MaxMetaBytes,
            PreviewKind.Text => MaxTextBytes,
            _ => MaxBinaryBytes,
        };
        // The size check uses the size the entry claims, so an oversized file is refused before
        // any bytes are read; the same limit is also passed to the reader as its cap.
        if (item.Size > limit)
        {
            return TooLarge(item, limit);
        }

        byte[] data;
        try
        {
            data = _readFile(item.VirtualPath, limit);
        }
        catch (FileTooLargeException)
        {
            // The reader protects against a larger-than-claimed read; the precheck above normally
            // handles this, but keep the distinction precise if they disagree.
            return TooLarge(item, limit);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            AppLog.Info($"Preview read failed for '{item.VirtualPath}': {ex.Message}");
            return new MessagePreviewContent(
                name,
                $"The file could not be read.\n{ex.Message}",
                Warning: true,
                Glyph: "\uE783")
            {
                FailureReason = ErrorTypes.Of(ex)
            };
        }

        // Cancellation is checked after the read and before parsing, since a read can take long
        // and a superseded selection should not pay for a parse.
        ct.ThrowIfCancellationRequested();
        var preview = Build(name, item.VirtualPath, data, kind, ct);
        // Texture and model previews already carry their path; all others get the entry's path
        // stamped here.
        if (preview.VirtualPath != null)
        {
            return preview;
        }

        // Text and hex previews are built without their source path.
        return preview with { VirtualPath = item.VirtualPath };
    }

    /// <summary>
    /// Builds a preview from already-read bytes. <paramref name="kind"/> decides the dispatch;
    /// resources no reader handles yet and files that fail to parse become a hex view with a notice.
    /// </summary>
    public PreviewContent Build(string name, string virtualPath, byte[] data, PreviewKind kind, CancellationToken ct)
    {
        // RSC8 resources without a reader here; a collision file with inertia data still converts.
        if ((kind is not (PreviewKind.Meta or PreviewKind.Model) || FileTypes.IsCollision(name)) &&
            ResourceFile.IsRsc8(data) && MetaConverter.Detect(name, data) != MetaFormat.CollisionInertia)
        {
            return Hex(name, data) with
            {
                Notice = "Red Dead Redemption 2 collisions, animations and other resources cannot be shown yet. " +
                    "This is the file's data; Export saves the file.",
            };
        }

        // RSC5 resources other than models and metadata.
        if (kind is not PreviewKind.Meta and not PreviewKind.Model &&
            ResourceFile.IsRsc5(data))
        {
            return Hex(name, data) with
            {
                Notice = "GTA IV animations, navigation meshes and other resources cannot be shown yet. " +
                    "This is the file's data; Export saves the file.",
            };
        }

        // This runs before the kind switch, so .wpl and .gxt files always go through the GTA IV
        // text readers whatever they were classified as.
        var gta4 = BuildGta4Text(name, data);
        if (gta4 != null)
        {
            return gta4;
        }

        switch (kind)
        {
            case PreviewKind.TextureDictionary:
            {
                try
                {
                    var dictionary = TextureDictionary.FromRsc7(data);
                    // The dictionary is registered only after it parses, so a failed read never
                    // leaves a half-built dictionary registered under this path.
                    _textures?.RegisterOpenedDictionary(virtualPath, dictionary);
                    return new TexturePreviewContent(name, dictionary)
                    {
                        VirtualPath = virtualPath,
                        ContentStamp = ContentStamp.Compute(data),
                    };
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    return Hex(name, data) with
                    {
                        Notice = "Texture dictionary could not be read: " + Describe(ex),
                        FailureReason = ErrorTypes.Of(ex),
                    };
                }
            }

            case PreviewKind.Model:
            {
                try
                {
                    var model = ModelReader.FromRsc7(data, name);
                    // This lets a cancelled load stop between the model parse and building the
                    // texture resolver.
                    ct.ThrowIfCancellationRequested();
                    var resolver = _textures?.CreateResolver(virtualPath);
                    return new ModelPreviewContent(name, model, resolver) { VirtualPath = virtualPath };
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                {
                    return Hex(name, data) with
                    {
                        Notice = "Model could not be read: " + Describe(ex),
                        FailureReason = ErrorTypes.Of(ex),
                    };
                }
            }
        }

        // Metadata: a known metadata name or a detected signature goes through the converter; when
        // no XML comes out, the reason is kept for the notice on the text or hex view.
        string? metaError = null;
        var detected = SafeDetect(name, data);
        // Detected XML is already text and skips conversion. A failed detection counts as Unknown,
        // so only a name match can send such a file to the converter.
        if (SafeIsMetaFile(name) || detected is not (MetaFormat.Unknown or MetaFormat.Text))
        {
            try
            {
                // Success without XML counts as a failure, so the view never gets a null document.
                if (MetaConverter.TryToXml(name, data, out var xml, out var error) && xml != null)
                {
                    string? reportName;
                    try
                    {
                        reportName = MetaConverter.GetXmlFileName(name);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // E.g. unrecognised name that detected as RSC7 — still show the XML.
                        reportName = FileTypes.IsTextExtension(name) ? name : name + ".xml";
                    }
                    return new TextPreviewContent(name, xml, "XML", reportName);
                }

                // The converter may fail without a message, and the notice still needs a reason.
                metaError = error ?? "unknown error";
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                metaError = Describe(ex);
            }

            // An undetected file without a binary metadata extension that is not text was only a
            // name match; it is shown without a conversion error.
            if (detected == MetaFormat.Unknown && !FileTypes.IsBinaryMetaExtension(name) &&
                !FileTypes.LooksLikeText(data))
            {
                metaError = null;
            }
        }

        ct.ThrowIfCancellationRequested();

        // Meta and binary reads can reach 64 MB, so anything over the 32 MB text limit goes to hex
        // even if it looks like text.
        if (data.Length <= MaxTextBytes && FileTypes.LooksLikeText(data))
        {
            var preview = new TextPreviewContent(name, DecodeText(data), FileTypes.GetSyntax(name), name);
            if (metaError != null)
            {
                return preview with
                {
                    Notice = $"Metadata conversion failed ({metaError}); showing the raw text.",
                    FailureReason = ConversionFailed,
                };
            }

            return preview;
        }

        var hex = Hex(name, data);
        if (metaError != null)
        {
            return hex with
            {
                Notice = $"Metadata could not be converted to XML: {metaError}",
                FailureReason = ConversionFailed,
            };
        }

        return hex;
    }

    private static PreviewContent? BuildGta4Text(string name, byte[] data)
    {
        var extension = FileTypes.GetExtension(name);
        if (extension != ".wpl" && extension != ".gxt")
        {
            return null;
        }

        try
        {
            // Placement hashes with no known name map to null, and the text writer is left to
            // render them.
            var text = extension == ".wpl"
                ? Gta4Placements.ToText(
                    data,
                    name,
                    hash => HashNames.Gta4Files.TryGetName(hash, out var found) ? found : null)
                : Gta4TextTable.ToText(data, name);
            return new TextPreviewContent(name, text, FileTypes.GetSyntax(name), name + ".txt");
        }
        catch (InvalidDataException ex)
        {
            return Hex(name, data) with
            {
                Notice = $"The file could not be read: {ex.Message}",
                FailureReason = ErrorTypes.Of(ex),
            };
        }
    }

    private static bool SafeIsMetaFile(string name)
    {
        try
        {
            return MetaConverter.IsMetaFile(name);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Non-ASCII or otherwise oddly-cased names some extension helpers choke on: fall back to
            // the conservative candidate extensions and let the signature probe decide.
            return FileTypes.IsMetaCandidate(name);
        }
    }

    /// <summary>
    /// A detection failure becomes Unknown, so the preview falls back to the name and content
    /// checks instead of failing.
    /// </summary>
    private static MetaFormat SafeDetect(string name, byte[] data)
    {
        try
        {
            return MetaConverter.Detect(name, data);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return MetaFormat.Unknown;
        }
    }

    private static HexPreviewContent Hex(string name, byte[] data)
    {
        // Bytes are copied only when truncating. For example, a 40 MB file shows its first 16 MB
        // with a notice giving both sizes.
        if (data.Length <= MaxHexBytes)
        {
            return new HexPreviewContent(name, data);
        }

        return new HexPreviewContent(name, data.AsSpan(0, MaxHexBytes).ToArray())
        {
            Notice = $"Showing the first {FileTypes.FormatSize(MaxHexBytes)} of {FileTypes.FormatSize(data.Length)}.",
        };
    }

    private static MessagePreviewContent TooLarge(ItemInfo item, long limit)
        => new(
            item.Name,
            $"This file is too large to preview ({FileTypes.FormatSize(item.Size)}; limit {FileTypes.FormatSize(limit)}).\n" +
            "Use Export to save it to disk.",
            Warning: false,
            Glyph: "\uE946");

    /// <summary>
    /// A reader that is not built in gets a fixed explanation; everything else shows the
    /// exception's own message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        NotImplementedException => "this format reader is not available in this build",
        NotSupportedException => ex.Message,
        _ => ex.Message,
    };

    /// <summary>
    /// Decodes a text blob: honours a UTF-8/UTF-16 BOM, otherwise assumes UTF-8 (falling back to the
    /// lossy UTF-8 decode, which never throws).
    /// </summary>
    public static string DecodeText(byte[] data)
    {
        // BOMs are tested longest first. The BOM bytes are stripped so they do not appear as a
        // leading character.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        }

        return Encoding.UTF8.GetString(data);
    }
}
