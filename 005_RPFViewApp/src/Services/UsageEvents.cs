/*
 * Holds a fixed, readable catalogue of anonymous usage events: each UsageEvent pairs an event name
 * with a sentence saying when it is sent and short text lines describing its own properties, while
 * CommonProperties describes the fields that come with every event. The property lines are
 * descriptive text rather than keys, so one line can cover several fields, as "$os, $os_version"
 * does. Both lists are built once, when the static class is first used, and are exposed read-only.
 * IsKnown answers whether a name appears in All by looking it up in a private set built from those
 * same names, so adding an event to All is enough to make it known.
 */
namespace RPFView.App.Services;

/// <summary>One anonymous usage event: a name, when it is sent, and a few
/// short readable properties.</summary>
public sealed record UsageEvent(string Name, string When, IReadOnlyList<string> Properties);

/// <summary>The complete list of the anonymous usage events.</summary>
public static class UsageEvents
{
    /// <summary>Whether a name is a known usage event.</summary>
    public static bool IsKnown(string eventName) => Names.Contains(eventName);

    /// <summary>The properties every usage event carries too.</summary>
    public static IReadOnlyList<string> CommonProperties { get; } =
    [
        "$app_version: the RPFView version",
        "channel: stable or experimental",
        "environment: the channel, or development for builds from source",
        "install_type: installer, portable or development",
        "$os, $os_version: Windows and its version number",
        "$session_id: a random ID of this run of RPFView",
        "game: the chosen game (gta-v-legacy, gta-v-enhanced, rdr2 or gta-iv), once one is chosen",
    ];

    /// <summary>All usage events.</summary>
    public static IReadOnlyList<UsageEvent> All { get; } =
    [
        new(
            "app installed",
            "The first start of a new installation, or the first start with usage statistics on after it",
            [
                "install_type: installer or portable",
                "late_opt_in: true when usage statistics were turned on after the first start",
            ]),
        new(
            "app started",
            "The main window opens",
            ["first_run: true until the first-run setup was completed or dismissed"]),
        new(
            "app updated",
            "The first start after the version changed (an update or a channel switch)",
            ["previous_version: the version before"]),
        new(
            "app closed",
            "RPFView closes",
            ["duration_minutes: how long it ran, in whole minutes"]),

        new(
            "onboarding step",
            "A step of the first start: finding the game, choosing its folder, setting up the keys, opening the first archive",
            [
                "step: game_detected, path_picked_manually, keys_derived or first_archive_opened",
                "success: true or false",
            ]),
        new(
            "game chosen",
            "A game is chosen in the game picker",
            [
                "previous_game: the game before, or none",
                "source: startup or switch",
                "folder_found: whether its folder was found",
            ]),
        new(
            "game picker closed",
            "The game picker is closed without choosing a game",
            ["source: startup"]),
        new(
            "key setup finished",
            "The game folder & keys setup ends",
            [
                "method: how the keys were set up (game, key folder, magic.dat, …)",
                "result: ready, failed, cancelled, …",
                "launcher: steam, epic, rockstar or unknown",
                "failed_step, error_kind: categories of a failure",
                "executables_tried, aes_key_found, game_version, exe_size_mb: what the setup found in the game's program file",
            ]),

        new("archive opened", "An archive is opened (once per archive and run)", ["location: mods, game or other"]),
        new("archive created", "A new archive is created", []),
        new(
            "archive edited",
            "Files in an archive are added, replaced, renamed or deleted",
            ["action: import, replace, rename, delete or new folder", "items: how many"]),
        new(
            "archive saved",
            "An archive is saved",
            ["location: mods, game or other", "backup: whether a .bak copy is kept"]),
        new(
            "file previewed",
            "A file type is previewed for the first time in a run",
            ["file_type: the extension (.ytd, …) or other", "kind: texture, model, text, …"]),
        new(
            "preview failed",
            "A preview cannot be shown (once per file type and reason in a run)",
            ["file_type, kind: as above", "reason: a category or the error type"]),
        new(
            "files exported",
            "Files are exported (also by dragging them out)",
            [
                "mode: raw, converted or drag",
                "files, failed, converted: counts",
                "cancelled: true or false",
                "texture_format, model_format, meta_to_xml: the chosen formats",
            ]),
        new(
            "search performed",
            "A search in the game files finishes",
            ["results: how many"]),
        new(
            "search index rebuilt",
            "The search index is rebuilt by hand",
            ["keys_loaded: true or false"]),
        new("texture dictionary saved", "Edited textures are saved", []),

        new(
            "drawable studio opened",
            "Drawable Studio opens",
            ["source: where it was opened from", "models: how many"]),
        new(
            "studio texture saved",
            "Drawable Studio saves a texture",
            ["target: new dictionary or replace existing"]),
        new(
            "studio model exported",
            "Drawable Studio exports a model",
            ["format: glb or obj", "custom_textures: true or false"]),
        new("weapon studio opened", "Weapon Studio opens", []),
        new("weapon image saved", "Weapon Studio saves an image", ["format: the image format"]),
        new("thumbnail generator opened", "The Thumbnail Generator opens", ["page: clothing or weapons"]),
        new(
            "thumbnails generated",
            "The Thumbnail Generator finishes",
            [
                "page: clothing or weapons",
                "images, failed: counts",
                "cancelled: true or false",
                "format: the image format",
                "size: the image size in pixels",
            ]),
        new("hash tool opened", "Tools → Hashes & names opens", []),
        new(
            "texture optimizer opened",
            "Tools → Optimize textures opens",
            ["source: selection (files were chosen) or empty"]),
        new(
            "textures optimized",
            "Optimize textures finishes",
            [
                "files, failed: counts",
                "max_size: the largest texture side in pixels",
                "mode: replace or copies",
                "in_archives: whether files inside archives were changed",
            ]),
        new(
            "names imported",
            "Names are imported into the name list",
            ["set: which list", "added: how many"]),
        new("names exported", "The name list is exported", ["set: which list"]),
        new(
            "name dictionary built",
            "The name dictionary is built",
            ["added: how many names", "cancelled: true or false"]),

        new(
            "settings changed",
            "Settings are saved with changes",
            [
                "changed: the names of the changed options",
                "theme, confirm_delete, update_channel, …: the new value of each changed switch or choice",
                "game_folder_set, key_folder_set: whether a folder is set, never the folder",
            ]),
        new(
            "update failed",
            "An update check or download fails (once per stage and error in a run)",
            ["stage: check or download", "error: the error type", "manual: whether it was started by hand"]),
        new(
            "rate prompt shown",
            "The one-time prompt to rate RPFView or join the Discord appears (after 5 saves or exports)",
            ["successes: how many saves and exports succeeded"]),
        new(
            "rate prompt clicked",
            "A link of the rate prompt is clicked",
            ["target: gta5mods or discord"]),
        new("rate prompt dismissed", "The rate prompt is closed", []),
        new(
            "error shown",
            "An error message is shown (once per place and error in a run)",
            ["area: where (save, export, texture_viewer, …)", "error_type: the error type, or category: a fixed category"]),
    ];

    /// <summary>
    /// The set is built once from the names in All, so a lookup does not scan the list. This field
    /// must stay below All: static field initializers run in the order they are written, and if it
    /// were moved above, Select would run while All is still null and the type would fail to
    /// initialize. The comparison is ordinal, which makes it exact and case-sensitive, so "app
    /// started" is known but "App started" or "app started " is not. If two events shared a name,
    /// the set would keep just one copy and raise no error.
    /// </summary>
    private static readonly HashSet<string> Names = All.Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
}
