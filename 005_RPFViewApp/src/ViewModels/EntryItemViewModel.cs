/*
 * Wraps one ItemInfo as a read-only row for a file listing. The constructor computes the display
 * strings (glyph, type text, sizes and a details line) once, while the name, path and flags read
 * straight through to the info. Thumbnail and EditName are the only observable state, and setting
 * Thumbnail also raises a change for HasThumbnail. ToolTip rebuilds multi-line text on each read
 * from the precomputed strings.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

public sealed partial class EntryItemViewModel : ObservableObject
{
    public EntryItemViewModel(ItemInfo info)
    {
        Info = info;
        EditName = info.Name;
        // Archives get a fixed glyph and type text instead of the name-based FileTypes lookup.
        Glyph = info.IsArchive ? "\uE7B8" : FileTypes.GetGlyph(info.Name, info.IsDirectory);
        TypeText = info.IsArchive ? "RPF archive" : FileTypes.Describe(info.Name, info.IsDirectory);
        // A negative size means unknown and yields an empty string, which ToolTip then leaves out.
        SizeText = info.Size >= 0 ? FileTypes.FormatSize(info.Size) : string.Empty;
        StoredSizeText = info.StoredSize >= 0 ? FileTypes.FormatSize(info.StoredSize) : string.Empty;
        Details = BuildDetails(info);
    }

    public ItemInfo Info { get; }

    public string Name => Info.Name;

    public string VirtualPath => Info.VirtualPath;

    public string Glyph { get; }

    public string TypeText { get; }

    public string SizeText { get; }

    public string StoredSizeText { get; }

    public string Details { get; }

    public bool IsDirectory => Info.IsDirectory;

    public bool IsContainer => Info.IsContainer;

    public bool IsModified => Info.IsModified;

    public bool IsEncrypted => Info.IsEncrypted;

    public DateTime? Modified => Info.LastWriteTime;

    // Grouped listing: a directory, then an archive, then a file.
    public int SortGroup => Info.IsDirectory ? 0 : Info.IsArchive ? 1 : 2;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    public partial ImageSource? Thumbnail { get; set; }

    public bool HasThumbnail => Thumbnail is not null;

    internal bool ThumbnailRequested { get; set; }

    [ObservableProperty]
    public partial string EditName { get; set; }

    public string ToolTip
    {
        get
        {
            // The path is the first line, and each later part is preceded by its own line break,
            // so the text never ends with a newline.
            var text = new System.Text.StringBuilder(Info.VirtualPath);
            text.AppendLine().Append(TypeText);
            if (SizeText.Length > 0)
            {
                text.AppendLine().Append("Size: ").Append(SizeText);
            }

            if (StoredSizeText.Length > 0)
            {
                text.AppendLine().Append("Stored: ").Append(StoredSizeText);
            }

            if (Details.Length > 0)
            {
                text.AppendLine().Append(Details);
            }

            return text.ToString();
        }
    }

    public override string ToString()
    {
        return Name;
    }

    private static string BuildDetails(ItemInfo info)
    {
        var parts = new List<string>();
        if (info.IsModified)
        {
            parts.Add("● modified");
        }

        // The child count appears only for archive folders with a non-negative count, with group
        // separators, so 1234 becomes "1,234 item(s)" under an en-US culture.
        if (info.Kind is ItemKind.ArchiveFolder && info.ChildCount >= 0)
        {
            parts.Add($"{info.ChildCount:N0} item(s)");
        }

        if (info.IsResource)
        {
            parts.Add($"RSC7 v{info.ResourceVersion}");
        }
        else if (info.Kind is ItemKind.ArchiveFile && !info.IsArchive && info.IsCompressed)
        {
            // Because this follows the resource check, resources never get the "compressed" tag.
            parts.Add("compressed");
        }

        if (info.IsEncrypted)
        {
            parts.Add("encrypted");
        }

        if (info.LastWriteTime is { } when)
        {
            // "g" is the current culture's general short date and time pattern.
            parts.Add(when.ToString("g"));
        }

        // With modified and encrypted set this gives "● modified · encrypted". An empty list gives
        // an empty string, which ToolTip skips.
        return string.Join(" · ", parts);
    }
}
