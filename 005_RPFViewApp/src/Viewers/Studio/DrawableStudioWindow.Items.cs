#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using RPFView.App.Viewers.TextureEditing;
using RPFView.App.Services;
using RPFView.Core;
using RPFView.Models;
using RPFView.Textures;
using SkiaSharp;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// The Drawable Studio: composes a scene out of drawables, lets you swap the
/// textures and variations of each part, saves edited textures back into their
/// dictionaries, and exports the selected model as OBJ or glTF.
/// </summary>
public partial class DrawableStudioWindow : Window, IThemeAwareViewer
{
    async Task<bool> FileExistsAsync(string path)
    {
        // Any failure to list the folder counts as "does not exist". Names are compared
        // case-insensitively.
        try { return (await Host.ListSiblingsAsync(path, _windowCts.Token)) is { } files && files.Any(f => f.Name.Equals(StudioPaths.GetFileName(path), StringComparison.OrdinalIgnoreCase)); }
        catch (Exception) { return false; }
    }

    async Task AfterSaveAsync(StudioSceneItem item, StudioTextureSlot slot, TextureOverride ov, TextureSaveRequest request, string writtenPath, GameTexture texture, bool replacedExisting)
    {
        ov.IsSaved = true;
        // Both paths are dropped from the cache because they can differ when the archive was
        // copied.
        _dictionaries.Invalidate(request.DictionaryPath);
        _dictionaries.Invalidate(writtenPath);

        // The archive was copied, so what is now on disk lives under a different
        // path. Repoint everything that knew the old one before judging whether
        // the write replaced the variation.
        bool samePath = StudioPaths.AreEqual(writtenPath, request.DictionaryPath);
        bool relocated = false;
        // A redirect is looked for only when the write landed on another path.
        if (!samePath && StudioPaths.GetRedirect(request.DictionaryPath, writtenPath) is (var oldPath, var newPath))
        {
            await RelocateAsync(oldPath, newPath);
            ov.Relocate(p => StudioPaths.MapUnder(p, oldPath, newPath), v => MapVariation(v, oldPath, newPath));
            relocated = true;

            // The window can close while RelocateAsync is waiting.
            if (_closed) return;
        }

        // True when the write landed on the dictionary the slot used, either in place or in its
        // relocated copy.
        bool replaced = samePath || relocated;

        // Re-resolve the slot: a long save may have outlived the part it was
        // saving for.
        StudioTextureSlot current = item.TextureSlots.FirstOrDefault(s => s.Name.Equals(slot.Name, StringComparison.OrdinalIgnoreCase));
        // attached: the part still has a slot of this name. stillShown: that slot still carries
        // this exact override, not one applied while the save ran.
        bool attached = current is not null;
        bool stillShown = ReferenceEquals(current?.Override, ov);

        if (request.Target == TextureSaveTarget.NewDictionary || !replaced)
        {
            // It went into a new file: the folder changes shape, so re-read it.
            InvalidateCatalog(StudioPaths.GetCatalogFolder(request.DictionaryPath));
            InvalidateCatalog(StudioPaths.GetCatalogFolder(writtenPath));
            // The slot is handed on for re-applying only when a new variation was written over the
            // dictionary the slot uses and the saved texture is still shown. Otherwise null, and
            // the folder is only refreshed.
            StudioTextureSlot keepSlot = request.Target == TextureSaveTarget.NewDictionary && replaced && stillShown ? current : null;
            ViewerUtil.Forget(RefreshFolderAfterSaveAsync(item, keepSlot, ov, writtenPath), ReportUnexpected);
        }
        else
        {
            // A ped part is resolved against its selected variation, so a save
            // back into that variation's own dictionary has to be re-applied.
            PedVariationEntry context = ov.ContextVariation;
            if (context is not null && StudioPaths.AreEqual(context.File.VirtualPath, writtenPath))
            {
                if (_items.Contains(item) && stillShown && current is not null)
                {
                    PedFolderCatalog catalog = await GetCatalogAsync(item.Path);
                    PedVariationEntry entry = catalog.GetVariations(context.Name.Slot, context.Name.Index)
                        .FirstOrDefault(v => StudioPaths.AreEqual(v.File.VirtualPath, writtenPath)) ?? context;
                    // Checked again after the await: the window may have closed, or the slot's
                    // override may have been swapped.
                    if (!_closed && FindSlot(item, current) is { } liveSlot && ReferenceEquals(liveSlot.Override, ov))
                        ViewerUtil.Forget(ApplyVariationAsync(item, entry, liveSlot, ov), ReportUnexpected);
                }
            }
            else
            {
                // stillShown is passed as resetSlot: the slot's override is cleared only if it is
                // still the one that was saved. A newer, unsaved texture the user applied stays on
                // the slot.
                ShowSavedTexture(item, current ?? slot, stillShown);
            }
        }

        // Thumbnails of either dictionary are stale now.
        foreach (TextureTileItem tile in _variationTiles.Concat(_browserItems))
        {
            if (StudioPaths.AreEqual(tile.DictionaryPath, request.DictionaryPath) || StudioPaths.AreEqual(tile.DictionaryPath, writtenPath))
                tile.ResetThumbnail();
        }

        // The mip count shown is at least 1.
        string done = SavedMessage($"{request.TextureName} ({StudioImaging.Size(texture.Width, texture.Height)} {TextureImaging.FormatName(texture)}, {Math.Max(1, texture.MipLevels)} mip{(texture.MipLevels == 1 ? "" : "s")})", writtenPath);

        if (!attached)
            done += " The model shown changed while it was saving, so the saved texture is not shown.";
        else if (!stillShown)
            done += " The texture you applied while it was saving is still shown and not saved yet.";

        if (relocated)
            done += $" The archive was copied, so the file was written to {writtenPath}; the studio now works on that copy.";
        else if (!samePath)
            done += $" The archive was copied, so the file was written to {writtenPath}.";

        if (request.Target == TextureSaveTarget.ReplaceExisting && !replacedExisting)
            done += $" {StudioPaths.GetFileName(request.DictionaryPath)} did not contain “{request.TextureName}” before; it was added.";

        if (request.Target == TextureSaveTarget.NewDictionary)
            done += " Remember: the game only uses a new variation when the ped's .ymt metadata lists it.";

        InfoBar.Show(ViewerMessageSeverity.Success, done);
    }

    /// <summary>The save confirmation, naming the change's real destination.</summary>
    /// <remarks>
    /// A file inside an archive is only staged; it reaches disk when the
    /// outermost archive is saved from the main window.
    /// </remarks>
    internal static string SavedMessage(string what, string writtenPath)
    {
        string parent = TextureNameRules.OutermostArchiveName(writtenPath);
        if (parent is null)
            return $"Saved {what} into {writtenPath}.";

        string containing = TextureNameRules.ContainingArchiveName(writtenPath);
        // When the file sits in an archive nested inside another, both are named, inner one first.
        // A file outside any archive is reported as written directly.
        string destination = containing is not null && !containing.Equals(parent, StringComparison.OrdinalIgnoreCase) ? containing + " in " + parent : parent;
        return $"Saved {what} into {StudioPaths.GetFileName(writtenPath)}. The change is staged in {destination}. To write it to disk, " +
               $"save {parent} in the main window: File → Save all (Ctrl+Shift+S).";
    }

    async Task RefreshFolderAfterSaveAsync(StudioSceneItem item, StudioTextureSlot newVariationSlot, TextureOverride savedOverride, string writtenPath)
    {
        PedFolderCatalog catalog = await GetCatalogAsync(item.Path);
        if (_closed) return;
        // The live ped catalog is replaced only when the refreshed one is for the same folder.
        if (_pedCatalog is not null && StudioPaths.AreEqual(_pedCatalog.Folder, catalog.Folder))
        {
            _pedCatalog = catalog;
            // Later components must use the refreshed copy, not the variation
            // names resolved before the save.
            foreach (PedSlotViewModel slot in _slotViewModels)
                if (slot.Item is { } other) SyncPedVariation(other);
        }
        _browserFolder = null;
        RefreshVariationTiles();
        ViewerUtil.Forget(EnsureBrowserAsync(_selectedItem), ReportUnexpected);

        if (newVariationSlot is not null && savedOverride is not null && _items.Contains(item))
        {
            // Only re-apply while the part's slot and its texture are still attached.
            StudioTextureSlot current = FindSlot(item, newVariationSlot);
            // Re-applied only if the refreshed catalog lists a variation at the written path for
            // this slot and index.
            if (current?.Ped is { } ped && ReferenceEquals(current.Override, savedOverride) &&
                catalog.GetVariations(ped.Slot, ped.Index).FirstOrDefault(v => StudioPaths.AreEqual(v.File.VirtualPath, writtenPath)) is { } entry)
                await ApplyVariationAsync(item, entry, current, savedOverride);
        }
    }

    void ShowSavedTexture(StudioSceneItem item, StudioTextureSlot slot, bool resetSlot = true)
    {
        // Nothing is refreshed for a part that has no model or has left the scene.
        if (item.Model is null || !_items.Contains(item)) return;

        // The texture has been written back, so any remembered note of where
        // this model's textures were found is stale.
        foreach (string key in _resolvedFrom.Keys.Where(k => k.StartsWith(item.Path + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            _resolvedFrom.TryRemove(key, out _);

        PedFolderCatalog currentCatalog = TryGetLoadedCatalog(StudioPaths.GetCatalogFolder(item.Path)) ?? PedFolderCatalog.Empty(StudioPaths.GetCatalogFolder(item.Path));
        // A fresh loader is built so textures cached before the save are not reused. It uses the
        // loaded catalog if there is one, and an empty one otherwise.
        item.Loader = new ModelTextureLoader(item.Model, CreateResolver(item.Path, currentCatalog, item.Token), item.Token);
        if (resetSlot) SetOverride(slot, null);

        foreach (StudioTextureSlot textureSlot in item.TextureSlots)
        {
            // Every slot reloads its original texture. Only slots other than the saved one that
            // carry no override get their materials re-applied, so user overrides stay on screen.
            ViewerUtil.Forget(LoadOriginalTextureAsync(item, textureSlot, item.Version), ReportUnexpected);
            if (!ReferenceEquals(textureSlot, slot) && textureSlot.Override is null)
                ViewerUtil.Forget(ApplySlotMaterialsAsync(item, textureSlot), ReportUnexpected);
        }
    }

    async Task<string> FindDictionaryContainingAsync(PedFolderCatalog catalog, string modelPath, string textureName, IProgress<string> progress, CancellationToken ct)
    {
        // Only plausible dictionaries are searched: those named after this model
        // first, then those sharing most of the texture's name, within a size
        // budget, stopping at the first match. The cap stops a search of a large
        // ped folder from parsing every dictionary.
        string modelStem = StudioPaths.GetStem(StudioPaths.GetCatalogName(modelPath)).ToLowerInvariant();
        // Strips a trailing _hi or +hi, so for example "foo_hi" matches dictionaries named after
        // "foo".
        foreach (string suffix in new[] { "_hi", "+hi" })
            if (modelStem.EndsWith(suffix, StringComparison.Ordinal)) modelStem = modelStem[..^suffix.Length];

        // Dictionaries over the size cap are never opened. Those whose stem starts with the model
        // stem come first (descending puts true first), then those with the longest shared prefix
        // with the texture name. Name order breaks ties, so the order stays stable from run to
        // run.
        List<HostFile> searched = catalog.TextureDictionaries
            .Where(f => f.Size <= MaxSearchedDictionarySize)
            .OrderByDescending(f => StudioPaths.GetStem(StudioPaths.GetCatalogName(f.Name)).StartsWith(modelStem, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(f => CommonPrefix(StudioPaths.GetCatalogName(f.Name), textureName))
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxSearchedDictionaries)
            .ToList();

        foreach (HostFile file in searched)
        {
            // Cancellation is checked between files and rethrown below. Any other failure only
            // skips that file.
            ct.ThrowIfCancellationRequested();
            progress.Report("Looking in " + file.Name + "…");
            try
            {
                var dictionary = await _dictionaries.GetAsync(file.VirtualPath, ct);
                if (ModelTextureLoader.FindIn(dictionary, textureName) is not null) return file.VirtualPath;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* one unreadable file does not stop the search */ }
        }
        // Null means none of the searched dictionaries held it. Skipped or unreadable ones were
        // not looked at.
        return null;
    }

    static int CommonPrefix(string a, string b)
    {
        // Case-insensitive. For example, "abc_01" against "ABD" gives 2. An empty string gives 0.
        int limit = Math.Min(a.Length, b.Length), i = 0;
        while (i < limit && char.ToLowerInvariant(a[i]) == char.ToLowerInvariant(b[i])) i++;
        return i;
    }

    void OnExportMenuClick(object sender, RoutedEventArgs e)
    {
        ExportMenu.PlacementTarget = ExportButton;
        ExportMenu.Placement = PlacementMode.Bottom;
        ExportMenu.IsOpen = true;
    }

    void OnExportObjClick(object sender, RoutedEventArgs e)
    {
        ViewerUtil.Forget(ExportAsync(false), ReportUnexpected);
    }
    void OnExportGlbClick(object sender, RoutedEventArgs e)
    {
        ViewerUtil.Forget(ExportAsync(true), ReportUnexpected);
    }

    async Task ExportAsync(bool glb)
    {
        if (_selectedItem is not { } item || item.CurrentDrawable is not { } drawable || item.Loader is null || IsBusy) return;
        int lodIndex = item.LodIndex;
        if (lodIndex < 0 || lodIndex >= drawable.Lods.Count) return;

        string lodName = drawable.Lods[lodIndex]?.Name ?? $"lod{lodIndex}";
        // The LOD name is appended only when the drawable has more than one LOD.
        string safeName = ViewerUtil.SanitizeFileName(drawable.Lods.Count > 1 ? drawable.Name + "_" + lodName.ToLowerInvariant() : drawable.Name, "model");
        SaveFileDialog dialog = new SaveFileDialog
        {
            Title = glb ? "Export as glTF binary" : "Export as Wavefront OBJ",
            FileName = safeName + (glb ? ".glb" : ".obj"),
            Filter = glb ? "glTF binary (*.glb)|*.glb" : "Wavefront OBJ (*.obj)|*.obj",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;

        await ExportToAsync(dialog.FileName, glb);
    }

    internal Action ExportTextureRequested { get; set; }

    internal async Task ExportToAsync(string path, bool glb)
    {
        // The guards are repeated because this method is internal and can be called without the
        // dialog, and the selection can change while the dialog is open.
        if (_selectedItem is not { } item || item.CurrentDrawable is not { } drawable || item.Loader is null || IsBusy) return;
        ModelTextureLoader loader = item.Loader;
        int lodIndex = item.LodIndex;
        int drawableIndex = item.DrawableIndex;
        if (lodIndex < 0 || lodIndex >= drawable.Lods.Count) return;

        string lodName = drawable.Lods[lodIndex]?.Name ?? $"lod{lodIndex}";
        // A case-insensitive snapshot of the overrides, so changes made during the export do not
        // affect it.
        Dictionary<string, TextureOverride> overrides = new Dictionary<string, TextureOverride>(item.Overrides, StringComparer.OrdinalIgnoreCase);
        // A cancelled export removes the file only when this run started
        // writing it and it changed while the export ran; texture files
        // already written are kept.
        bool started = false;
        // Taken before anything is written, so the cancel handler can tell this run's write from a
        // file already there.
        DateTime? before = LastWriteOf(path);

        try
        {
            await RunBusyAsync("Exporting " + item.Name, (progress, ct) =>
            {
                progress.Report(StudioPaths.GetFileName(path));
                // Read once here, so the worker uses the handler that was set when the export
                // began.
                Action exportTextureRequested = ExportTextureRequested;
                // Your textures take the place of the model's own ones.
                TextureResolver resolver = name =>
                {
                    exportTextureRequested?.Invoke();
                    ct.ThrowIfCancellationRequested();
                    // Override keys carry no .dds extension. For example, "x.DDS" is looked up as
                    // "x".
                    string dictionary = System.Text.RegularExpressions.Regex.Replace(name, @"\.dds$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return overrides.TryGetValue(dictionary, out TextureOverride ov)
                        ? ov.AsTexture(dictionary)
                        : loader.Find(drawableIndex, name, out _);
                };
                return Task.Run(() =>
                {
                    // Set inside the worker, so a cancel that lands before the worker starts
                    // leaves it false and nothing is deleted.
                    started = true;
                    if (glb) ModelExporter.ExportGlb(drawable, lodIndex, path, resolver, ct);
                    else ModelExporter.ExportObj(drawable, lodIndex, path, resolver, ct);
                    // A cancel that arrives just after the exporter returns still counts as a
                    // cancellation, so the file just written is treated as incomplete.
                    ct.ThrowIfCancellationRequested();
                    return true;
                }, ct);
            });
            InfoBar.Show(ViewerMessageSeverity.Success, $"Exported {drawable.Name} ({lodName}){(overrides.Count > 0 ? " with your textures" : "")} to {path}");
            UserMilestones.Succeeded();
            UsageStatistics.Capture("studio model exported", new Dictionary<string, object>
            {
                ["format"] = glb ? "glb" : "obj",
                ["custom_textures"] = overrides.Count > 0
            });
        }
        catch (OperationCanceledException)
        {
            // The file is removed only if this run reached the exporter and the file's write time
            // differs from the one taken before the export, or there was no file before. A file
            // that existed and was never touched keeps its old time, so it is left alone.
            bool removed = started && LastWriteOf(path) is { } after && after != before && TryDelete(path);
            InfoBar.Show(ViewerMessageSeverity.Informational, removed
                ? $"The export was cancelled; the incomplete {StudioPaths.GetFileName(path)} was removed{(glb ? "" : " (texture files already written are kept)")}."
                : "The export was cancelled.");
        }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "Export failed: " + ViewerUtil.Describe(ex));
        }
    }

    static DateTime? LastWriteOf(string path)
    {
        // Returns null both for a missing file and for one whose time cannot be read.
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null; } catch (Exception) { return null; }
    }

    static bool TryDelete(string path) { try { File.Delete(path); return true; } catch (Exception) { return false; } }

    void AddItem(StudioSceneItem item)
    {
        // Detached in RemoveItem, so a removed part no longer triggers scene rebuilds.
        item.SelectionChanged += OnItemSelectionChanged;
        item.VisibilityChanged += OnItemVisibilityChanged;
        _items.Add(item);
    }

    void RemoveItem(StudioSceneItem item)
    {
        item.SelectionChanged -= OnItemSelectionChanged;
        item.VisibilityChanged -= OnItemVisibilityChanged;
        foreach (StudioMesh mesh in item.Meshes)
            if (mesh.Model is { } geometry) _modelMap.Remove(geometry);
        item.Release();
        _lastBuiltDrawable.Remove(item);
        _inflightVariations.Remove(item);

        // The index is taken before removal, so the item now at that position is selected, or the
        // last item if the removed one was the last.
        int index = _items.IndexOf(item);
        _items.Remove(item);
        if (ReferenceEquals(_selectedItem, item))
            SelectItem(_items.Count == 0 ? null : _items[Math.Clamp(index, 0, _items.Count - 1)]);
        RebuildScene();
    }

    /// <summary>
    /// A part removed by the user: its slot row is unbound and disabled
    /// without reloading anything, then the part leaves the scene.
    /// </summary>
    void RemoveItemByUser(StudioSceneItem item)
    {
        if (_slotViewModels.FirstOrDefault(s => ReferenceEquals(s.Item, item)) is { } slot)
        {
            // The row is unbound first, so the selection sync in RemoveItem does not pick the
            // removed part's row.
            slot.Item = null;
            slot.SetEnabledSilently(false);
            slot.IsLoading = false;
            slot.Error = null;
        }
        RemoveItem(item);
    }

    void OnRemoveItemClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is StudioSceneItem item) RemoveItemByUser(item);
    }

    void OnSceneItemsChanged()
    {
        UpdateStats();
        UpdateEmptyOverlay();
        UpdateCommandStates();
    }

    void OnItemVisibilityChanged(object sender, EventArgs e)
    {
        if (sender is StudioSceneItem item &&
            _slotViewModels.FirstOrDefault(s => ReferenceEquals(s.Item, item)) is { } slot)
            slot.SetEnabledSilently(item.IsVisible);
        RebuildScene();
    }

    void OnItemSelectionChanged(object sender, EventArgs e)
    {
        if (sender is StudioSceneItem item && item.Model is not null)
            // Only a drawable other than the one last built needs its LOD list rebuilt.
            ViewerUtil.Forget(BuildItemAsync(item, newDrawable: item.DrawableIndex != _lastBuiltDrawable.GetValueOrDefault(item)), ReportUnexpected);
    }

    void SelectItem(StudioSceneItem item)
    {
        // Guards against re-entry: setting SceneList.SelectedItem raises OnSceneSelectionChanged,
        // which calls back here.
        if (_syncingSelection) return;
        _syncingSelection = true;
        try
        {
            _selectedItem = item;
            SceneList.SelectedItem = item;
            if (item is not null) SceneList.ScrollIntoView(item);
            if ((item is null ? null : _slotViewModels.FirstOrDefault(s => ReferenceEquals(s.Item, item))) is { } slot)
            {
                SlotList.SelectedItem = slot;
                SlotList.ScrollIntoView(slot);
            }
            else if (item is not null)
                SlotList.SelectedItem = null;
        }
        finally { _syncingSelection = false; }

        // Runs after the guard is released, once per selection.
        ShowItemTextures(item);
        UpdateHelpers();
        UpdateCommandStates();
    }

    void OnSceneSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection) return;
        if (SceneList.SelectedItem is StudioSceneItem item) SelectItem(item);
    }

    // ---- Model loading --------------------------------------------------

    /// <summary>
    /// The resolver a part's model is drawn with: it resolves against the given
    /// catalog and notes which dictionary each texture was found in.
    /// </summary>
    TextureResolver CreateResolver(string modelPath, PedFolderCatalog catalog, CancellationToken ct)
    {
        return ClothingTextureResolver.Create(
            Host,
            _dictionaries,
            modelPath,
            catalog,
            _pedCatalog is { IsMerged: true } live ? live : null,
            ct,
            (name, dictionaryPath) => _resolvedFrom[ResolvedKey(modelPath, name)] = dictionaryPath);
    }

    /// <summary>
    /// ShowSavedTexture finds a model's entries by the prefix modelPath + "|". Changing this
    /// separator breaks that clean-up.
    /// </summary>
    static string ResolvedKey(string modelPath, string textureName) => modelPath + "|" + textureName;

    /// <summary>
    /// Builds one model's current LOD off the UI thread. A build that was
    /// superseded by a newer one is dropped instead of replacing the part.
    /// </summary>
    async Task BuildItemAsync(StudioSceneItem item, bool newDrawable)
    {
        ModelDrawable drawable = item.CurrentDrawable;
        if (drawable is null || _closed) return;
        CancellationToken ct = item.Token;
        // Each build takes a new version. Results from an older build are dropped below.
        int version = ++item.Version;

        // A different drawable needs its own LOD list.
        if (newDrawable)
        {
            var lods = new List<StudioOption>(drawable.Lods.Count);
            for (int i = 0; i < drawable.Lods.Count; i++)
            {
                ModelLod lod = drawable.Lods[i];
                string tris;
                // A LOD whose triangle count throws is listed with "?" instead of failing the
                // list.
                try { tris = ViewerUtil.N(drawable.TotalTriangles(i)); } catch (Exception) { tris = "?"; }
                string name = lod?.Name is { Length: > 0 } x ? x : $"LOD {i}";
                lods.Add(new StudioOption(i, name + " · " + tris + " tris"));
            }
            // A new drawable always starts on its first LOD.
            item.SetLods(lods, 0);
            _lastBuiltDrawable[item] = item.DrawableIndex;
        }

        // Only the selected LOD is built, not every level up front.
        int lodIndex = item.LodIndex;
        ModelLod selectedLod = lodIndex >= 0 && lodIndex < drawable.Lods.Count ? drawable.Lods[lodIndex] : null;
        // An out-of-range or missing LOD clears the part's meshes instead of throwing.
        if (selectedLod is null) { ApplyBuilt(item, drawable, new BuiltLod { Meshes = Array.Empty<BuiltMesh>() }); item.Subtitle = "No geometry"; return; }

        item.IsLoading = true;
        BuiltLod built;
        try { built = await Task.Run(() => ModelSceneBuilder.Build(selectedLod, ct), ct); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            if (version != item.Version) return;   // superseded: never repaint the previous error
            item.IsLoading = false;
            item.Error = "Could not build the geometry: " + ViewerUtil.Describe(ex);
            // Clear the old LOD immediately instead of leaving its meshes visible
            // behind a failure banner.
            ApplyBuilt(item, drawable, new BuiltLod { Meshes = Array.Empty<BuiltMesh>() });
            return;
        }
        if (version != item.Version || _closed) return;

        item.IsLoading = false;
        ApplyBuilt(item, drawable, built);
    }
}
