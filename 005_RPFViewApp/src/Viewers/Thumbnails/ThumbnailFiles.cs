using System;
using System.IO;
using System.Windows;

namespace RPFView.App.Viewers.Thumbnails;

/// <summary>
/// Small shared helpers used by the thumbnail export dialogs: validating an output folder and
/// letting the user pick one in a folder dialog.
/// </summary>
internal static class ThumbnailFiles
{
    /// <summary>Checks the output folder path; null when the folder is usable.</summary>
    public static string? FolderError(string text, string example)
    {
        // Trimming makes whitespace-only input count as empty.
        string path = text.Trim();
        if (path.Length == 0)
            return "Choose a folder for the images.";
        try
        {
            // Relative and drive-relative paths such as "C:images" fail here.
            if (!Path.IsPathFullyQualified(path))
                return "Enter a full folder path (e.g. " + example + ").";
            // The result is discarded. The call is made only so that a malformed path throws and
            // ends up in the catch below.
            Path.GetFullPath(path);
        }
        catch (Exception)
        {
            return "The folder path is not valid.";
        }
        return null;
    }

    /// <summary>Shows the Explorer folder picker, starting where the current path points.</summary>
    public static string? BrowseFolder(Window? owner, string current,
        string title = "Folder for the images")
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        current = current.Trim();
        try
        {
            // The dialog rejects an initial directory that does not exist, so walk up until one does.
            while (current.Length > 0 && !Directory.Exists(current))
                current = Path.GetDirectoryName(current) ?? "";
            // Empty means no existing ancestor was found, so the dialog opens at its own default.
            if (current.Length > 0)
                dialog.InitialDirectory = current;
        }
        catch (Exception)
        {
            // unusable path - OpenFolderDialog just will not pre-select it
        }

        bool? result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        return result == true ? dialog.FolderName : null;
    }
}
