/*
 * Backs an export options dialog: the constructor seeds the texture, model and meta choices from
 * saved settings and starts in the last export folder. Browse replaces that folder through the
 * dialog service. Validate should run before ToResult, because ToResult calls Path.GetFullPath and
 * throws for any path Validate rejects.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;

namespace RPFView.App.ViewModels;

public sealed partial class ExportOptionsViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;

    public IReadOnlyList<TextureExportFormat> TextureFormats { get; } =
        Enum.GetValues<TextureExportFormat>();

    public IReadOnlyList<ModelExportFormat> ModelFormats { get; } =
        Enum.GetValues<ModelExportFormat>();

    public ExportOptionsViewModel(IDialogService dialogs, AppSettings settings,
        string summary, bool hasTextures, bool hasModels, bool hasMeta)
    {
        _dialogs = dialogs;
        Summary = summary;
        HasTextures = hasTextures;
        HasModels = hasModels;
        HasMeta = hasMeta;
        TextureFormat = settings.TextureExportFormat;
        ModelFormat = settings.ModelExportFormat;
        MetaToXml = settings.ExportMetaAsXml;

        string? last = settings.LastExportFolder;
        // Falls back to Documents when no folder was saved or the saved one no longer exists.
        DestinationFolder = last is not null && Directory.Exists(last)
            ? last
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public string Summary { get; }
    public bool HasTextures { get; }
    public bool HasModels { get; }
    public bool HasMeta { get; }

    /// <summary>
    /// The toolkit generates public notifying properties from these four fields.
    /// </summary>
    [ObservableProperty]
    private TextureExportFormat textureFormat;

    [ObservableProperty]
    private ModelExportFormat modelFormat;

    [ObservableProperty]
    private bool metaToXml;

    [ObservableProperty]
    private string destinationFolder;

    [RelayCommand]
    private void Browse()
    {
        // The current folder is the picker's starting location only if it exists, otherwise null
        // is passed.
        string? picked = _dialogs.PickFolder("Export to folder",
            Directory.Exists(DestinationFolder) ? DestinationFolder : null);
        if (picked is not null)
        {
            DestinationFolder = picked;
        }
    }

    /// <summary>Returns an error message when the destination is unusable, else null.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(DestinationFolder))
        {
            return "Choose a destination folder.";
        }
        try
        {
            // Called only to see whether it throws; a well-formed but missing folder still passes.
            Path.GetFullPath(DestinationFolder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or
            System.IO.PathTooLongException)
        {
            return "The destination folder path is not valid.";
        }
        return null;
    }

    public ExportDialogResult ToResult()
    {
        // The path is made absolute, so a relative entry such as "out" resolves against the
        // process's current directory.
        return new ExportDialogResult(
            new ExportOptions(true, TextureFormat, ModelFormat, MetaToXml),
            Path.GetFullPath(DestinationFolder));
    }
}
