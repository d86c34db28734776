namespace RPFView.App.Services;

/// <summary>What the Export dialog was confirmed with: the options and the folder to export to.</summary>
public sealed record ExportDialogResult(ExportOptions Options, string DestinationFolder);
