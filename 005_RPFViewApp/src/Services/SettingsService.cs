using System.IO;
using System.Text.Json;

namespace RPFView.App.Services;

/// <summary>
/// Loads and saves the app's settings file. File problems are logged rather than thrown.
/// </summary>
public sealed class SettingsService
{
    /// <summary>
    /// A single lock serializes Load and Save, so Current is never swapped in the middle of a save.
    /// </summary>
    private readonly object _gate = new();

    public SettingsService(string filePath)
    {
        FilePath = filePath;
        Current = new AppSettings();
    }

    public string FilePath { get; }

    public AppSettings Current { get; private set; }

    /// <summary>
    /// Raised after a successful save.
    /// </summary>
    public event EventHandler? Saved;

    /// <summary>
    /// True when the last <see cref="Load"/> found a settings file on disk (false means
    /// the defaults are a first run).
    /// </summary>
    public bool FileExisted { get; private set; }

    public AppSettings Load()
    {
        lock (_gate)
        {
            AppSettings? loaded = null;
            try
            {
                // This is set before parsing, so an unreadable file still reports that it existed.
                FileExisted = File.Exists(FilePath);
                if (FileExisted)
                {
                    loaded = JsonSerializer.Deserialize(
                        File.ReadAllText(FilePath),
                        AppSettingsJsonContext.Default.AppSettings);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                AppLog.Warn($"Settings file '{FilePath}' could not be read; using defaults.", ex);
                // The unreadable file is copied aside before defaults take over, because the next
                // Save overwrites it.
                TryPreserveCorrupt();
            }

            // The JSON literal null deserializes to null and also falls back to defaults.
            Current = loaded ?? new AppSettings();
            // Both loaded and default settings pass through Normalize.
            Current.Normalize();
            return Current;
        }
    }

    public bool Save()
    {
        lock (_gate)
        {
            try
            {
                string? directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Writing to a temporary file and then moving it leaves the previous file intact
                // if the write fails part-way.
                string tempPath = FilePath + ".tmp";
                File.WriteAllText(
                    tempPath,
                    JsonSerializer.Serialize(Current, AppSettingsJsonContext.Default.AppSettings));
                File.Move(tempPath, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // File problems stay warnings; anything else below is a bug and reports.
                AppLog.Warn($"Settings could not be saved to '{FilePath}'.", ex);
                return false;
            }
            catch (Exception ex)
            {
                AppLog.Error($"Settings could not be saved to '{FilePath}'.", ex);
                AppLog.ReportError?.Invoke(ex, "settings save");
                return false;
            }
        }

        // This is raised outside the lock and only after a successful save, so handlers don't
        // block other loads or saves.
        Saved?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void TryPreserveCorrupt()
    {
        try
        {
            File.Copy(FilePath, FilePath + ".bad", overwrite: true);
        }
        catch
        {
            // Best effort - the corrupt original is ours to overwrite anyway.
        }
    }
}
