/*
 * Turns typed names into Jenkins hashes and turns pasted hashes back into known names, each side
 * kept as a list of rows. The generated change handler of each input property rebuilds that side's
 * rows, so edits show at once. The two text properties join the current rows into tab-separated
 * lines. Export and import commands use the dialog service to move names of the selected set to
 * and from files. After an import, the name count and the lookup rows are refreshed, so newly
 * added names appear without editing the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.Core.Hashing;

namespace RPFView.App.ViewModels;

/// <summary>
/// The hash tool: turn names into the 32-bit hashes R* games use, and hashes
/// back into the names RPFView knows.
/// </summary>
public sealed partial class HashToolViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;

    public HashToolViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs;
        // SetChoices is assigned by its initializer before this body runs, so index 0 exists, and
        // NamesInfo has a set to read from the start.
        SelectedSet = SetChoices[0];
    }

    /* --- Hashing ------------------------------------------------------ */

    [ObservableProperty] private string _hashInput = string.Empty; // one name per line

    /// <summary>
    /// One row per entered name: <c>{Text, Hash, Unsigned, Signed}</c>. Recomputed
    /// whenever the input changes.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<HashRow> HashRows { get; private set; } = [];

    partial void OnHashInputChanged(string value)
    {
        // Lines splits on '\n' and trims each line, which also removes the '\r' of CRLF text and
        // drops blank lines. Duplicates are kept, one row each, in input order.
        HashRows = Lines(value)
            .Select(text =>
            {
                var h = Jenkins.Hash(text);
                // The unchecked cast keeps the same 32 bits. A hash with the top bit set, such as
                // 0x80000000, shows as 2147483648 unsigned and -2147483648 signed.
                return new HashRow(text, $"0x{h:X8}", h, unchecked((int)h));
            })
            .ToList();
    }

    /// <summary>Tab-separated lines, ready to paste in a spreadsheet.</summary>
    public string HashRowsText => string.Join(Environment.NewLine, HashRows.Select(r => $"{r.Text}\t{r.Hash}\t{r.Unsigned}\t{r.Signed}"));

    /* --- Names -------------------------------------------------------- */

    public IReadOnlyList<NameSetChoice> SetChoices { get; } =
    [
        new(NameSet.Names, "Names (metadata, labels, file names)"),
        new(NameSet.Rdr2Files, "Red Dead Redemption 2 file names"),
    ];

    /// <summary>
    /// Changing the set also raises NamesInfo, because its count and file name come from the
    /// selected set.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NamesInfo))]
    private NameSetChoice _selectedSet;

    public string NamesInfo => $"{HashLookup.Count(SelectedSet.Set):N0} names · {HashLookup.FileOf(SelectedSet.Set)}";

    [ObservableProperty] private string _nameInput = string.Empty; // hashes, separated by spaces, tabs, lines, commas or semicolons

    /// <summary>One row per pasted hash: the name RPFView knows for it, if any.</summary>
    [ObservableProperty] public partial IReadOnlyList<NameRow> NameRows { get; private set; } = [];

    [ObservableProperty] public partial string? NameSummary { get; private set; }

    partial void OnNameInputChanged(string value) => RefreshNames();

    private void RefreshNames()
    {
        // The separators include '\r' and '\n', so multi-line pastes split too. RemoveEmptyEntries
        // drops the empty pieces that runs like ", " would leave.
        NameRows = NameInput.Split(HashSeparators, StringSplitOptions.RemoveEmptyEntries).Select(input =>
        {
            // Input that does not parse still gets a row, marked with a dash. The summary counts
            // real hashes by that same dash, so the two strings must match.
            if (!HashLookup.TryParseHash(input, out var hash))
                return new NameRow(input, "—", null, "Not a hash");

            // A null source means no known name, and the row shows "Unknown".
            var (text, source) = HashLookup.Find(hash);
            return new NameRow(input, $"0x{hash:X8}", text,
                source is { } s ? SourceLabel(s) : "Unknown");
        }).ToList();

        var hashes = NameRows.Count(r => r.Hash != "—");
        // Empty input gives a null summary. For three entries where two parse and one name is
        // found, the text reads "1 of 2 hashes have a known name."
        NameSummary = NameRows.Count == 0 ? null
            : hashes == 0 ? "None of these is a hash. Hashes look like 0xB779A091, hash_B779A091 or -1216504417."
            : $"{NameRows.Count(r => r.IsKnown)} of {hashes} hash{(hashes == 1 ? " has" : "es have")} a known name.";
    }

    /// <summary>Tab-separated lines, ready to paste in a spreadsheet.</summary>
    public string NameRowsText => string.Join(Environment.NewLine, NameRows.Select(r => $"{r.Hash}\t{r.Name ?? "?"}"));

    /// <summary>
    /// Sources without a case here fall back to their enum name.
    /// </summary>
    private static string SourceLabel(HashNameSource source) => source switch
    {
        HashNameSource.Names => "Name dictionary",
        HashNameSource.Schema => "Metadata field names",
        HashNameSource.Rdr2Files => "RDR2 file names",
        HashNameSource.Gta4Files => "GTA IV file names",
        _ => source.ToString(),
    };

    /* --- name sets ----------------------------------------------------
        The dictionaries RPFView uses to write hashes back as text. They can
        be exported to a file or extended with names from files.
     */

    [ObservableProperty] public partial string? NamesStatus { get; private set; }

    [RelayCommand]
    private void ExportNames()
    {
        var set = SelectedSet.Set;
        var path = _dialogs.SaveFile("Export names", "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            set == NameSet.Rdr2Files ? "rdr2names.txt" : "hashnames.txt");
        // A null path means the dialog was cancelled, and nothing is written.
        if (path is null) return;

        // Only IO and access errors are caught here. The user is told through an error dialog, and
        // any other exception propagates.
        try
        {
            var count = HashLookup.Export(set, path);
            NamesStatus = $"{count:N0} names written to {Path.GetFileName(path)}.";
            UsageStatistics.Capture("names exported", new Dictionary<string, object> { ["set"] = SetId(set) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The names could not be exported.", ex);
            UsageStatistics.ErrorShown("names_export", ex);
            _dialogs.ShowError("Export names", "The file could not be written.\n\n" + ex.Message);
        }
    }

    [RelayCommand]
    private void ImportNames()
    {
        var set = SelectedSet.Set;
        var paths = _dialogs.OpenFiles("Import names (one name per line)",
            "Text files (*.txt)|*.txt|All files (*.*)|*.*", multiselect: true);
        // This pattern returns on both a null result and an empty selection.
        if (paths is not { Length: > 0 }) return;

        try
        {
            var added = HashLookup.Import(set, paths);
            NamesStatus = added == 0
                ? "No new names: RPFView already knows all of them."
                : $"{added:N0} new name{(added == 1 ? "" : "s")} added. Files opened from now on show {(added == 1 ? "it" : "them")}.";
            UsageStatistics.Capture("names imported",
                new Dictionary<string, object> { ["set"] = SetId(set), ["added"] = added });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The names could not be imported.", ex);
            UsageStatistics.ErrorShown("names_import", ex);
            _dialogs.ShowError("Import names", "The names could not be imported.\n\n" + ex.Message);
        }
        // These two steps run after the try, whether or not an error was caught. RefreshNames
        // looks the pasted hashes up again, so names just added show in the rows.
        OnPropertyChanged(nameof(NamesInfo));
        RefreshNames();
    }

    /// <summary>
    /// Usage events get this short id. Any set other than Rdr2Files counts as "names".
    /// </summary>
    private static string SetId(NameSet set) => set == NameSet.Rdr2Files ? "rdr2" : "names";

    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    private static readonly char[] HashSeparators = [' ', '\t', '\r', '\n', ',', ';'];
}
