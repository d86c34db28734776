/*
 * Builds a WPF dialog from SaveTextureDialogOptions where the user picks where an edited texture
 * goes (replace the viewed variation, replace the default texture, or create a new variation), the
 * encoding format, an optional resize and mipmaps. The constructor fills the texts, hides or
 * disables targets the caller did not supply, picks a default target and builds the format list.
 * It then calls ConfigureResize and Update once, and OnOptionChanged repeats that pair on later
 * option events. ReferenceSize feeds both the resize check box and TargetSize, and Target resolves
 * path, texture name and save kind. OnSave packs the current state into a TextureSaveRequest and
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Microsoft.Win32;
using RPFView.Textures;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// "Save edited texture to a file" dialog: shows the current size, the new
/// size (power-of-two sizes recommended), the texture format, a mipmap
/// option and the target according to the options the caller allows.
/// </summary>
internal partial class SaveTextureDialog : Window, IComponentConnector
{
    /// <summary>
    /// Never null once the constructor has passed its argument check.
    /// </summary>
    private readonly SaveTextureDialogOptions _options;
    /// <summary>
    /// Stays false until the constructor finishes, because setting IsChecked and SelectedIndex
    /// there can raise the option events before the format list and resize box are set up.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The reference size the resize box was last set up for; only a change of it resets the box,
    /// so a user's own tick survives unrelated option changes.
    /// </summary>
    private (int Width, int Height, bool OfVariation)? _resizeReference;
    /// <summary>
    /// Separates "never configured" from "configured with no reference", since a null
    /// _resizeReference alone would match a null reference and skip the first setup.
    /// </summary>
    private bool _resizeConfigured;

    public SaveTextureDialog(SaveTextureDialogOptions options)
    {
        InitializeComponent();
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ViewerTheme.EnsureBrushes(this);

        SummaryText.Text =
            $"{options.TextureName}  ←  {options.SourceTitle} · " +
            $"{StudioImaging.Size(options.SourceWidth, options.SourceHeight)}";

        // The size note is appended only when both variation dimensions are known, and the format
        // name only when it is non-null.
        if (options.ReplaceVariationPath is { } variationPath)
        {
            ReplaceVariationText.Text =
                $"Replace variation “{options.ReplaceVariationLetter}”: " +
                $"{StudioPaths.GetFileName(variationPath)}";
            ReplaceVariationNote.Text =
                "The variation you were viewing when you applied this texture. " +
                "The game shows it wherever this variation is used.";
            if (options.ReplaceVariationWidth is { } variationWidth &&
                options.ReplaceVariationHeight is { } variationHeight)
            {
                ReplaceVariationNote.Text +=
                    $" Its texture is {StudioImaging.Size(variationWidth, variationHeight)}" +
                    $"{(options.ReplaceVariationFormatName is null ? "" : " " + options.ReplaceVariationFormatName)}.";
            }
        }
        else
        {
            ReplaceVariationOption.Visibility = Visibility.Collapsed;
            ReplaceVariationNote.Visibility = Visibility.Collapsed;
        }

        if (options.ReplacePath is not null)
        {
            // When a viewed variation is also offered, this option names the original letter
            // instead, so the two replace choices are not mistaken for the same file.
            ReplaceText.Text = options.ReplaceVariationPath is not null &&
                               options.OriginalVariationLetter is { } originalLetter
                ? $"Replace variation “{originalLetter}” (the drawable's default texture): " +
                  $"{StudioPaths.GetFileName(options.ReplacePath)}"
                : $"Replace the texture in {StudioPaths.GetFileName(options.ReplacePath)}";
            ReplaceNote.Text = options.ReplaceVariationPath is not null
                ? $"This overwrites variation “{options.OriginalVariationLetter}”, not the variation “{options.ReplaceVariationLetter}” you were viewing."
                : options.PedLabel is not null
                    ? "The game shows it wherever this variation is used. Other textures in the dictionary are kept."
                    : "Other textures in the dictionary are kept.";
        }
        else
        {
            // The option stays visible but disabled, with the caller's reason as its note.
            ReplaceText.Text = "Replace the existing texture";
            ReplaceNote.Text = options.ReplaceUnavailableReason;
            ReplaceOption.IsEnabled = false;
        }

        if (options.NewVariationPath is { } newPath)
        {
            NewText.Text = $"Create a new variation “{options.NewVariationLetter}”: " +
                           $"{StudioPaths.GetFileName(newPath)}";
            // The variation index is a letter: "a" is 0, "b" is 1 …
            int index = options.NewVariationLetter is { } letter
                ? char.ToLowerInvariant(letter) - 'a'
                : 0;
            // Example: letter 'C' lowers to 'c', and 'c' - 'a' gives index 2; with no letter the
            // index shown is 0.
            NewNoteText.Text =
                $"The game only uses a new texture variation when the ped's metadata (.ymt) lists it: " +
                $"{options.PedLabel} needs a texture entry with index {index} " +
                $"(“{options.NewVariationLetter}”) whose race matches the file name. " +
                "RPFView does not edit .ymt files; the existing variations stay unchanged.";
        }
        else
        {
            NewOption.Visibility = Visibility.Collapsed;
            NewNote.Visibility = Visibility.Collapsed;
        }

        // Default target priority: the viewed variation, then the existing texture, then a new
        // variation.
        if (options.ReplaceVariationPath is not null)
        {
            ReplaceVariationOption.IsChecked = true;
        }
        else if (options.ReplacePath is not null)
        {
            ReplaceOption.IsChecked = true;
        }
        else
        {
            NewOption.IsChecked = true;
        }

        // The format list: the source's format first (the save is then as
        // close to a plain re-save as possible), then the standard choices.
        var formats = new List<FormatChoice>();
        // Added only when the source format is known; being first, it becomes the default
        // selection.
        if (options.SourceFormat is { } sourceFormat)
        {
            formats.Add(new FormatChoice(
                "Same format as the source (" + (options.SourceFormatName ?? sourceFormat.ToString()) +
                "); kept as is unless resized",
                sourceFormat,
                KeepSource: true));
        }
        // A null Format means automatic and is resolved in Update through AutoFormat from the
        // source's alpha.
        formats.Add(new FormatChoice(
            "Automatic: DXT1 when opaque, DXT5 with transparency (recommended)", null, false));
        formats.Add(new FormatChoice(
            "DXT1 / BC1: no alpha, smallest", TextureFormat.DXT1, false));
        formats.Add(new FormatChoice(
            "DXT5 / BC3: with alpha", TextureFormat.DXT5, false));
        formats.Add(new FormatChoice(
            "BC7: best quality, larger", TextureFormat.BC7, false));

        FormatCombo.ItemsSource = formats;
        FormatCombo.SelectedIndex = 0;

        // Runs before _ready is set so the first Update already sees the resize box in its final
        // state.
        ConfigureResize();
        _ready = true;
        Update();
    }

    /// <summary>Gets what the dialog resulted in; valid when the dialog returned true.</summary>
    public TextureSaveRequest Request { get; private set; } = null!;

    private void OnOptionChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
            return;

        ConfigureResize();
        Update();
    }

    /// <summary>
    /// The viewed variation's size is used only while that option is checked and both its
    /// dimensions are positive; otherwise the original size is used, and null means neither is
    /// known. OfVariation only chooses the wording in ConfigureResize.
    /// </summary>
    private (int Width, int Height, bool OfVariation)? ReferenceSize()
    {
        if (ReplaceVariationOption.IsChecked == true &&
            _options.ReplaceVariationWidth is { } variationWidth &&
            _options.ReplaceVariationHeight is { } variationHeight &&
            variationWidth > 0 && variationHeight > 0)
        {
            return (variationWidth, variationHeight, true);
        }

        if (_options.OriginalWidth is { } width && _options.OriginalHeight is { } height &&
            width > 0 && height > 0)
        {
            return (width, height, false);
        }

        return null;
    }

    private void ConfigureResize()
    {
        var reference = ReferenceSize();
        // Nullable tuple equality compares all three parts, so switching between the variation
        // size and the original size counts as a change.
        if (_resizeConfigured && reference == _resizeReference)
            return;

        _resizeConfigured = true;
        _resizeReference = reference;

        // With no reference the box is unticked as well as hidden, so TargetSize falls back to the
        // source size.
        if (reference is not (var originalW, var originalH, var ofVariation))
        {
            ResizeCheck.IsChecked = false;
            ResizeCheck.Visibility = Visibility.Collapsed;
            return;
        }

        ResizeCheck.Visibility = Visibility.Visible;
        // "differs" is true whenever the sizes differ, in either direction; "helps" is true only
        // when the source is larger in some dimension. Source 2048×2048 with reference 1024×1024
        // is ticked; source 512×512 with reference 1024×1024 is enabled but unticked; equal sizes
        // disable the box.
        bool differs = originalW != _options.SourceWidth || originalH != _options.SourceHeight;
        bool helps = _options.SourceWidth > originalW || _options.SourceHeight > originalH;
        string referenceName = ofVariation
            ? $"variation “{_options.ReplaceVariationLetter}”'s size"
            : "the original size";
        // Resizing up adds no detail; recommend it only for shrinking.
        ResizeCheck.IsChecked = differs && helps;
        ResizeCheck.IsEnabled = differs;
        // The label names the target size only when a resize would change something; otherwise it
        // just states that the sizes already match.
        ResizeCheck.Content = differs
            ? $"Resize to {referenceName} ({StudioImaging.Size(originalW, originalH)})"
            : ofVariation
                ? $"Same size as variation “{_options.ReplaceVariationLetter}” ({StudioImaging.Size(originalW, originalH)})"
                : $"Same size as the original ({StudioImaging.Size(originalW, originalH)})";
    }

    private (int Width, int Height) TargetSize()
    {
        // ReferenceSize is read again so the current target option decides which size a ticked box
        // resizes to.
        if (ResizeCheck.IsChecked == true && ReferenceSize() is { } reference)
        {
            return (reference.Width, reference.Height);
        }

        return (_options.SourceWidth, _options.SourceHeight);
    }

    private void Update()
    {
        var choice = FormatCombo.SelectedItem as FormatChoice;
        var (width, height) = TargetSize();
        bool resizing = width != _options.SourceWidth || height != _options.SourceHeight;

        // No selection or the automatic entry both end in AutoFormat. Keeping the source format
        // while resizing falls back to AutoFormat when CanReencode rejects the source format,
        // since the resized pixels must be encoded again.
        TextureFormat format = choice?.Format ?? StudioTextureWriter.AutoFormat(_options.SourceHasAlpha);
        if (choice is { KeepSource: true } && resizing && !StudioTextureWriter.CanReencode(format))
        {
            format = StudioTextureWriter.AutoFormat(_options.SourceHasAlpha);
        }

        string? availabilityNote = null;
        // At most one warning is shown; the second case applies only to the automatic entry, where
        // the format follows the source's missing alpha.
        if (_options.UsesAlpha && format == TextureFormat.DXT1)
        {
            availabilityNote =
                "This material uses the alpha channel (e.g. hair strands); DXT1 drops it, so transparent parts become solid.";
        }
        else if (choice?.Format is null && _options.UsesAlpha && !_options.SourceHasAlpha)
        {
            availabilityNote =
                "This material uses the alpha channel, but the source has no transparency: everything will be solid.";
        }
        FormatWarning.Text = availabilityNote ?? "";
        FormatWarning.Visibility = availabilityNote is null ? Visibility.Collapsed : Visibility.Visible;

        // Size hints: power of two, block-compression granularity, upscaling
        // and re-encode notes.
        var sizeHints = new List<string>();
        // Example: 1000×1000 gets only the power-of-two hint, since 1000 is a multiple of 4;
        // 1022×1022 gets both hints.
        if (!StudioImaging.IsPowerOfTwo(width) || !StudioImaging.IsPowerOfTwo(height))
        {
            sizeHints.Add(StudioImaging.Size(width, height) +
                          " is not a power-of-two size; the game expects sizes such as 512, 1024 or 2048.");
        }
        if (width % 4 != 0 || height % 4 != 0)
        {
            sizeHints.Add("Block-compressed formats need sizes that are multiples of 4.");
        }
        if (resizing)
        {
            // The upscaling hint needs only one dimension to grow, so 2048×512 from 1024×1024
            // triggers it.
            if (width > _options.SourceWidth || height > _options.SourceHeight)
            {
                sizeHints.Add("Upscaling adds no detail; the game accepts a different size for each variation.");
            }
        }
        if (choice is { KeepSource: true } && resizing)
        {
            sizeHints.Add("Resizing decodes the source and encodes it again (lossy).");
        }
        SizeNote.Text = string.Join(" ", sizeHints);
        SizeNote.Visibility = sizeHints.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // A null path shows an empty file name here and disables Save below.
        var (targetPath, targetName, _) = Target();
        // The estimate uses the resolved format, including the automatic and re-encode fallbacks
        // above.
        long size = StudioTextureWriter.EstimateSize(format, width, height, MipmapsCheck.IsChecked == true);
        string reencoded = choice is { KeepSource: true } && resizing ? ", re-encoded" : "";
        ResultText.Text =
            $"→ {StudioPaths.GetFileName(targetPath ?? "")}: {StudioImaging.Size(width, height)} {format}" +
            $"{(MipmapsCheck.IsChecked == true ? " with mipmaps" : "")}{reencoded}, about {ViewerUtil.FormatBytes(size)}";

        SaveButton.IsEnabled = targetPath is not null;
    }

    private (string? Path, string Name, TextureSaveTarget Target) Target()
    {
        // The viewed-variation target is taken only when it is checked and its path exists; the
        // texture name falls back to the file stem.
        if (ReplaceVariationOption.IsChecked == true && _options.ReplaceVariationPath is { } variationPath)
        {
            string name = _options.ReplaceVariationTextureName ?? StudioPaths.GetStem(variationPath);
            return (variationPath, name, TextureSaveTarget.ReplaceExisting);
        }

        // This can return a null path when no new-variation path was supplied, which keeps Save
        // disabled.
        if (NewOption.IsChecked == true)
        {
            return (_options.NewVariationPath,
                _options.NewVariationTextureName ?? _options.TextureName,
                TextureSaveTarget.NewDictionary);
        }

        if (ReplaceOption.IsChecked == true)
        {
            return (_options.ReplacePath,
                _options.TextureName,
                TextureSaveTarget.ReplaceExisting);
        }

        // No checked option matched, so no path is available.
        return (null, _options.TextureName, TextureSaveTarget.ReplaceExisting);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var choice = FormatCombo.SelectedItem as FormatChoice;
        var (targetWidth, targetHeight) = TargetSize();
        bool resizing = targetWidth != _options.SourceWidth || targetHeight != _options.SourceHeight;
        var (path, name, target) = Target();
        // Repeats the Save button's rule in case the handler runs without a path.
        if (path is null)
            return;

        // Format is null both for keep-source and for automatic; KeepSourceFormat tells the two
        // apart. The resize fields stay null when the target size equals the source size.
        Request = new TextureSaveRequest(
            Target: target,
            DictionaryPath: path,
            TextureName: name,
            Format: choice is { KeepSource: true } ? null : choice?.Format,
            KeepSourceFormat: choice?.KeepSource == true,
            GenerateMipmaps: MipmapsCheck.IsChecked == true,
            ResizeWidth: resizing ? targetWidth : null,
            ResizeHeight: resizing ? targetHeight : null);
        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true, after which Request is valid.
        DialogResult = true;
    }

    /// <summary>A choice in the format combo box.</summary>
    private sealed record FormatChoice(string Label, TextureFormat? Format, bool KeepSource)
    {
        /// <summary>
        /// The combo box shows this label for each entry.
        /// </summary>
        public override string ToString() => Label;
    }
}
