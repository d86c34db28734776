using RPFView.Models;

namespace RPFView.App.Services;

/// <summary>
/// Turns the settings into the PostHog collection shape: only the keys actually
/// *changed* between two snapshots, preference-shaped — meaningful values as-is
/// (enums lowercased), free-text paths reduced to set/unset. Because this emits
/// changes only, resetting a setting back to its default shows up as that key
/// changing in this same payload.
/// </summary>
public static class SettingsStatistics
{
    /// <summary>
    /// Both Snapshot and Changes use these names, so the set/unset check always matches the
    /// snapshot keys.
    /// </summary>
    private const string GameFolder = "game_folder", KeyFolder = "key_folder";

    /// <summary>A settings object → the stable snapshot we evaluate diffs against. Every enum below is non-flags, so `ToString().ToLowerInvariant()` gives the intended value.</summary>
    public static Dictionary<string, object?> Snapshot(AppSettings settings) => new()
    {
        ["theme"] = Name(settings.Theme),
        [GameFolder] = settings.ActiveGameFolder?.ToUpperInvariant(),
        [KeyFolder] = settings.KeyFolderOverride?.ToUpperInvariant(),
        ["create_backup_on_save"] = settings.CreateBackupOnSave,
        ["build_index_on_startup"] = settings.BuildIndexOnStartup,
        ["confirm_delete"] = settings.ConfirmDelete,
        ["offer_mods_copy"] = settings.OfferModsCopy,
        ["texture_export_format"] = Name(settings.TextureExportFormat),
        ["model_export_format"] = Name(settings.ModelExportFormat),
        ["export_meta_as_xml"] = settings.ExportMetaAsXml,
        ["update_channel"] = settings.UpdateChannel is { } channel ? Name(channel) : "installed",
        ["send_crash_reports"] = settings.SendCrashReports,
    };

    /// <summary>What to send on settings close: only the keys that differ between the snapshot taken when the dialog opened and now. Folder paths are reduced to whether they're set (private identifying info); every other non-null value goes as-is. Null when nothing changed.</summary>
    public static Dictionary<string, object?>? Changes(IReadOnlyDictionary<string, object?> before, IReadOnlyDictionary<string, object?> after)
    {
        // Object.Equals compares boxed values, so a bool or string with the same content counts as
        // unchanged. Folder paths were uppercased in Snapshot, so a change in letter case alone is
        // not reported. A key missing from before is compared against null.
        var changed = after.Keys.Where(k => !Equals(before.GetValueOrDefault(k), after[k])).ToList();
        if (changed.Count == 0) return null;
        // The list holds raw key names, including the folder keys, even where a null value is
        // dropped below.
        var props = new Dictionary<string, object?> { ["changed"] = changed };
        foreach (var k in changed)
        {
            // Swapping one folder for another still sends only true, so the path itself never
            // leaves.
            if (k == GameFolder || k == KeyFolder) props[k + "_set"] = after[k] != null;
            else if (after[k] is { } v) props[k] = v;
        }
        return props;
    }

    private static string Name<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();
}
