using System;
using System.Collections.Generic;
using System.Linq;
using RPFView.Textures;

namespace RPFView.App.Viewers.TextureEditing;

/// <summary>One texture in an edit session: its loaded original and its current content.</summary>
internal sealed class TextureEditEntry
{
    internal TextureEditEntry(GameTexture? original, GameTexture content, string name, GameTexture texture)
    {
        Original = original;
        Content = content;
        Name = name;
        Texture = texture;
    }

    /// <summary>Null for a texture added in this session.</summary>
    public GameTexture? Original { get; internal set; }

    /// <summary>The pixel content, replaced by Import. Equal to <see cref="Original"/> until then.</summary>
    public GameTexture Content { get; internal set; }

    public string Name { get; internal set; }

    /// <summary>What the dictionary holds: <see cref="Content"/> renamed to <see cref="Name"/>.</summary>
    public GameTexture Texture { get; internal set; }

    /// <summary>
    /// Unchanged needs the very same Content instance and the exact original name. An import of
    /// identical pixels still reads Modified. Renaming untouched content back to its original name
    /// reads Unchanged again. A case-only rename counts as a change.
    /// </summary>
    public TextureEditState State => Original is null
        ? TextureEditState.New
        : ReferenceEquals(Content, Original) && string.Equals(Name, Original.Name, StringComparison.Ordinal)
            ? TextureEditState.Unchanged
            : TextureEditState.Modified;

    public bool IsReplaced => Original is not null && !ReferenceEquals(Content, Original);

    public bool IsRenamed => Original is not null && !string.Equals(Name, Original.Name, StringComparison.Ordinal);

    public override string ToString() => $"{Name} ({State})";
}

/// <summary>
/// The list of textures one open edit session holds, with the add / replace / rename / remove
/// operations and the rules they enforce:
///   * a texture name is unique, also by its name hash,
///   * every texture that is added or swapped in carries pixel data.
/// </summary>
internal sealed class TextureEditSession
{
    private readonly ITextureAuthoring _authoring;
    private readonly List<TextureEditEntry> _entries = [];

    // What Discard restores. Starts as the open document; becomes what was written at the last save.
    private List<GameTexture> _baseline;
    /// <summary>
    /// Counts only removed entries that had an Original. Removing a texture added in this session
    /// leaves no trace.
    /// </summary>
    private int _removed;

    public TextureEditSession(IEnumerable<GameTexture> textures, ITextureAuthoring authoring)
    {
        ArgumentNullException.ThrowIfNull(textures);
        _authoring = authoring ?? throw new ArgumentNullException(nameof(authoring));
        // Null textures are dropped.
        _baseline = [.. textures.Where(t => t is not null).Select(t => t)];
        Reset();
    }

    /// <summary>The document the session was opened on was a GTA IV .wtd - save one back.</summary>
    public bool IsGta4 { get; init; }

    /// <summary>The document carries GTA V Gen9 texture metadata - save that back.</summary>
    public bool IsGen9 { get; init; }

    public TextureSaveFormat SaveFormat => IsGta4 ? TextureSaveFormat.Gta4
        : IsGen9 ? TextureSaveFormat.Enhanced : TextureSaveFormat.Legacy;

    /// <summary>Raised whenever the list of textures changes.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<TextureEditEntry> Entries => _entries;

    public int RemovedCount => _removed;

    public bool IsDirty => _removed > 0 || _entries.Any(e => e.State != TextureEditState.Unchanged);

    public (int Added, int Modified, int Removed) Counts => (
        _entries.Count(e => e.State == TextureEditState.New),
        _entries.Count(e => e.State == TextureEditState.Modified),
        _removed);

    /// <summary>Every entry's texture, in order - what Build writes.</summary>
    public IReadOnlyList<GameTexture> CurrentTextures => _entries.Select(e => e.Texture).ToList();

    /// <summary>
    /// Matches ignoring case or by name hash, so a colliding name finds the entry it collides with.
    /// </summary>
    public TextureEditEntry? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        uint hash = TextureNameRules.Hash(name);
        return _entries.FirstOrDefault(e =>
            string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) || HashOf(e) == hash);
    }

    /// <summary>Why <paramref name="name"/> can't be used, other than by <paramref name="entry"/>, or null when it can.</summary>
    public string? ValidateName(string name, TextureEditEntry? entry = null)
    {
        // Format problems are reported before any clash.
        string? problem = TextureNameRules.ValidateFormat(name);
        if (problem is not null)
            return problem;

        uint hash = TextureNameRules.Hash(name);
        foreach (var other in _entries)
        {
            // The entry being renamed can't clash with itself, so a case-only rename of it passes.
            if (ReferenceEquals(other, entry))
                continue;
            if (string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase))
                return $"A texture named “{other.Name}” already exists.";
            // Distinct names that share a hash are refused as well.
            if (HashOf(other) == hash)
                return $"“{name}” has the same name hash as “{other.Name}”; choose another name.";
        }
        return null;
    }

    /// <summary>Strips invalid characters from <paramref name="name"/> and adds a _2, _3, … suffix until it is unused.</summary>
    public string MakeUniqueName(string name)
    {
        // A valid name is kept as given, and only an invalid one is rebuilt by FromFileName. The
        // predicate treats any problem, format or clash, as taken.
        string clean = TextureNameRules.ValidateFormat(name) is null ? name : TextureNameRules.FromFileName(name);
        return TextureNameRules.MakeUnique(clean, n => ValidateName(n) is not null);
    }

    /// <summary>Add <paramref name="texture"/> as a new entry. Renames it when <paramref name="name"/> is given.</summary>
    public TextureEditEntry Add(GameTexture texture, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(texture);
        if (!texture.HasData)
            throw new ArgumentException("The texture has no pixel data.", nameof(texture));

        name ??= texture.Name;
        string? problem = ValidateName(name);
        if (problem is not null)
            throw new ArgumentException(problem, nameof(name));

        // A null Original marks the entry as New.
        var entry = new TextureEditEntry(null, texture, name, WithName(texture, name));
        _entries.Add(entry);
        OnChanged();
        return entry;
    }

    /// <summary>Swap <paramref name="entry"/>'s pixel content. Its name is kept.</summary>
    public void Replace(TextureEditEntry entry, GameTexture content)
    {
        EnsureMember(entry);
        ArgumentNullException.ThrowIfNull(content);
        if (!content.HasData)
            throw new ArgumentException("The texture has no pixel data.", nameof(content));

        entry.Content = content;
        // The new content takes the entry's current name, not its own.
        entry.Texture = WithName(content, entry.Name);
        OnChanged();
    }

    /// <summary>Rename <paramref name="entry"/>. Actually renames its GameTexture, not just the dictionary entry.</summary>
    public void Rename(TextureEditEntry entry, string name)
    {
        EnsureMember(entry);
        name = name?.Trim() ?? "";
        // An identical name skips validation and raises no Changed event.
        if (string.Equals(name, entry.Name, StringComparison.Ordinal))
            return;

        string? problem = ValidateName(name, entry);
        if (problem is not null)
            throw new ArgumentException(problem, nameof(name));

        entry.Name = name;
        entry.Texture = WithName(entry.Content, name);
        OnChanged();
    }

    public void Remove(TextureEditEntry entry)
    {
        EnsureMember(entry);
        _entries.Remove(entry);
        if (entry.Original is not null)
            _removed++;
        OnChanged();
    }

    /// <summary>Throw away every change since the session last opened - or since the last save through it.</summary>
    public void Discard()
    {
        Reset();
        OnChanged();
    }

    /// <summary>Why the current list can't be written, or null when it can.</summary>
    public string? ValidateForSave()
    {
        // Checks run in order and only the first problem is returned. The no-data message names at
        // most three textures.
        if (_entries.Count == 0)
            return "A texture dictionary needs at least one texture.";

        var noData = _entries.Where(e => !e.Texture.HasData).Select(e => e.Name).ToList();
        if (noData.Count > 0)
            return noData.Count == 1
                ? $"“{noData[0]}” has no pixel data and cannot be written. Replace or remove it first."
                : $"{noData.Count} textures have no pixel data and cannot be written "
                  + $"({string.Join(", ", noData.Take(3))}{(noData.Count > 3 ? ", …" : "")}). Replace or remove them first.";

        // If both flags are set, both checks run, though SaveFormat writes GTA IV.
        if (IsGta4)
        {
            string? gta4 = _entries.Select(e => TextureDictionaryWriter.GetGta4Problem(e.Texture)).FirstOrDefault(p => p is not null);
            if (gta4 is not null)
                return gta4;
        }

        if (IsGen9)
        {
            string? gen9 = _entries.Select(e => TextureDictionaryWriter.GetProblem(e.Texture, true)).FirstOrDefault(p => p is not null);
            if (gen9 is not null)
                return gen9;
        }

        return null;
    }

    /// <summary>The writable dictionary for the current entries, in the session's save format.</summary>
    public byte[] Build()
        => Build(CurrentTextures);

    /// <summary>The writable dictionary for an explicit list of textures, in the session's save format.</summary>
    public byte[] Build(IReadOnlyList<GameTexture> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Count == 0)
            throw new InvalidOperationException("A texture dictionary needs at least one texture.");
        // Checked again here because the snapshot need not come from the entries.
        if (snapshot.FirstOrDefault(t => !t.HasData) is { } noData)
            throw new InvalidOperationException($"“{noData.Name}” has no pixel data and cannot be written.");

        return _authoring.BuildDictionary(snapshot, SaveFormat);
    }

    /// <summary>
    /// The current list, committed as content that Discard returns to -
    /// what Save does once the bytes are on disk.
    /// </summary>
    public void AcceptChanges()
    {
        // Original and Content become the written texture, so every entry reads Unchanged. Entries
        // added before the save now count toward RemovedCount when removed.
        foreach (var entry in _entries)
        {
            entry.Original = entry.Texture;
            entry.Content = entry.Texture;
        }
        // Discard now returns to this list.
        _baseline = [.. _entries.Select(e => e.Texture)];
        _removed = 0;
        OnChanged();
    }

    private void Reset()
    {
        // Entries are recreated, so entry references held from before no longer pass EnsureMember.
        _entries.Clear();
        _removed = 0;
        foreach (var texture in _baseline)
            _entries.Add(new TextureEditEntry(texture, texture, texture.Name ?? "", texture));
    }

    /// <summary>
    /// Returns the same instance when the name already matches. This keeps Texture reference-equal
    /// to Content for unrenamed entries.
    /// </summary>
    private GameTexture WithName(GameTexture texture, string name)
        => string.Equals(texture.Name, name, StringComparison.Ordinal) ? texture : _authoring.Rename(texture, name);

    /// <summary>
    /// The stored hash is used only when it is non-zero and the texture still carries the entry's
    /// name. Otherwise the hash is computed from the name.
    /// </summary>
    private static uint HashOf(TextureEditEntry entry)
        => entry.Texture.NameHash != 0 && string.Equals(entry.Texture.Name, entry.Name, StringComparison.Ordinal)
            ? entry.Texture.NameHash
            : TextureNameRules.Hash(entry.Name);

    private void EnsureMember(TextureEditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Contains compares references, since TextureEditEntry doesn't override Equals.
        if (!_entries.Contains(entry))
            throw new ArgumentException("The texture is not part of this dictionary.", nameof(entry));
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
