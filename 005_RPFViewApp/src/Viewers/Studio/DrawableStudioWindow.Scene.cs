/*
 * Turns the built meshes of a studio scene item into WPF 3D models and groups those meshes into
 * texture slots by diffuse texture name. It also drives the texture panel, where the user swaps
 * the texture a slot shows. ApplyBuilt is the entry point once a level of detail is built: it
 * rebuilds the model-to-mesh map and the slots, then starts background loads of each slot's
 * original texture and material. Background work captures the item's Version or _browserVersion
 * and drops its result when that value has changed or the window has closed. SetOverride stores a
 * choice in item.Overrides, which ApplyBuilt reads back whenever it rebuilds the slots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Scene meshes and the texture panel of the texture studio.
/// </summary>
public partial class DrawableStudioWindow
{
    /// <summary>
    /// Replaces an item's meshes, slots and subtitle with those of a freshly built level of detail,
    /// repaints the scene and then starts the per-slot texture work.
    /// </summary>
    private void ApplyBuilt(StudioSceneItem item, ModelDrawable drawable, BuiltLod built)
    {
        // The previous meshes' models come out of _modelMap first, so the map holds no entry for a
        // mesh that has left the scene. Meshes without a model were never added.
        foreach (StudioMesh stale in item.Meshes)
        {
            if (stale.Model is not null)
            {
                _modelMap.Remove(stale.Model);
            }
        }
        var meshes = new List<StudioMesh>(built.Meshes.Count);
        IReadOnlyList<ModelMaterial> materials = drawable.Materials;
        foreach (BuiltMesh builtMesh in built.Meshes)
        {
            // A material index outside the drawable's list gives a null material instead of
            // throwing. For example, index 3 with two materials gives null.
            ModelMaterial? material = builtMesh.MaterialIndex >= 0 && builtMesh.MaterialIndex < materials.Count
                ? materials[builtMesh.MaterialIndex]
                : null;
            // A mesh without geometry still gets a StudioMesh but no 3D model, so it is left out
            // of _modelMap and of every slot. Models start with the neutral material on both
            // faces.
            var model = builtMesh.Geometry is null
                ? null
                : new GeometryModel3D(builtMesh.Geometry, NeutralMaterial) { BackMaterial = NeutralMaterial };
            var mesh = new StudioMesh
            {
                Mesh = builtMesh,
                Material = material,
                Model = model,
                Alpha = ModelTextureLoader.AlphaModeFor(material)
            };
            if (model is not null)
            {
                // The map lets a GeometryModel3D be traced back to its item and mesh.
                _modelMap[model] = (item, mesh);
            }
            meshes.Add(mesh);
        }
        item.Meshes = meshes;
        item.Bounds = ModelSceneBuilder.Union(built.Meshes);
        // The selected slot's name is read before TextureSlots is cleared, so the same slot can be
        // reselected after the rebuild. This applies only when the item being rebuilt is the
        // selected one.
        string? preferredSlot = ReferenceEquals(_selectedItem, item) ? _selectedSlot?.Name : null;
        item.TextureSlots.Clear();
        // There is one slot for each distinct diffuse texture name, compared ignoring case. Only
        // meshes that have a model and a non-blank diffuse texture take part, so other meshes keep
        // no slot.
        foreach (var group in meshes
            .Where(m => m.Model is not null && !string.IsNullOrWhiteSpace(m.Material?.DiffuseTexture))
            .GroupBy(m => m.Material!.DiffuseTexture, StringComparer.OrdinalIgnoreCase))
        {
            // The slot's alpha mode is the one most of its meshes use. For example, three opaque
            // meshes and one cutout mesh give opaque. On a tie, the mode met first wins, because
            // GroupBy keeps first-seen order and OrderByDescending is stable.
            TextureAlphaMode alpha = group.GroupBy(m => m.Alpha).OrderByDescending(g => g.Count()).First().Key;
            // Blank shader names are skipped and duplicates are dropped ignoring case. When no
            // name is left, the slot says "unknown shader".
            string shaders = string.Join(", ", group.Select(m => m.Material!.ShaderName).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase));
            var slot = new StudioTextureSlot(item, group.Key, shaders.Length == 0 ? "unknown shader" : shaders, alpha);
            // A texture choice made before the rebuild is stored under the slot name and is put
            // back on the new slot here.
            if (item.Overrides.TryGetValue(slot.Name, out TextureOverride? stored))
            {
                slot.Override = stored;
            }
            foreach (StudioMesh mesh in group)
            {
                mesh.Slot = slot;
            }
            item.TextureSlots.Add(slot);
        }

        int triangles = built.Triangles;
        // The subtitle uses the ped drawable's label if there is one, otherwise "Whole ped" when
        // the drawable is the item's WholePed, otherwise the drawable name.
        string itemSubtitle = item.PedDrawable is { } pedDrawable
            ? pedDrawable.Label
            : ReferenceEquals(drawable, item.WholePed) ? "Whole ped" : drawable.Name;
        item.Subtitle = string.Format(CultureInfo.CurrentCulture, "{0} · {1} triangles",
            itemSubtitle, ViewerUtil.N(triangles));
        // Meshes warned only for having no triangles are not reported. The message counts all
        // other warned meshes but names at most two, for example "3 meshes have problems (a: x; b:
        // y)."
        List<BuiltMesh> problems = [.. built.Meshes
            .Where(m => m.Warning is not null && m.Warning != "no triangles")];
        if (problems.Count > 0)
        {
            InfoBar.Show(ViewerMessageSeverity.Warning,
                item.Name + ": " + problems.Count + (problems.Count == 1
                    ? " mesh has problems (" : " meshes have problems (") +
                string.Join("; ", problems.Take(2).Select(m => m.Name + ": " + m.Warning)) + ").", true);
        }
        // Every new mesh gets its material before the scene is rebuilt. Texture materials arrive
        // later from ApplySlotMaterialsAsync.
        foreach (StudioMesh mesh in meshes)
        {
            ApplyMeshMaterial(mesh);
        }
        RebuildScene();
        FrameSceneOnce();
        if (ReferenceEquals(_selectedItem, item))
        {
            ShowItemTextures(item, preferredSlot);
        }
        // Each slot starts two independent background tasks. The original texture load is tied to
        // the current Version, so a later rebuild makes its result be discarded.
        foreach (StudioTextureSlot slot in item.TextureSlots)
        {
            ViewerUtil.Forget(LoadOriginalTextureAsync(item, slot, item.Version), ReportUnexpected);
            ViewerUtil.Forget(ApplySlotMaterialsAsync(item, slot), ReportUnexpected);
        }
        OnItemBuilt(item);
    }

    /// <summary>
    /// Reads the texture the model ships and shows it as the original.
    /// </summary>
    private async Task LoadOriginalTextureAsync(StudioSceneItem item, StudioTextureSlot slot, int version)
    {
        // Without a loader there is nothing to read, and the slot keeps whatever it showed.
        ModelTextureLoader? loader = item.Loader;
        if (loader is null)
        {
            return;
        }
        // The index and token are read here, before Task.Run, so the background lambda touches
        // only the loader and the slot's Name and Alpha.
        int drawableIndex = item.DrawableIndex;
        CancellationToken ct = item.Token;
        ImageSource? thumbnail = null;
        GameTexture? texture;
        TextureSource source;
        string? thumbnailError = null;
        try
        {
            (texture, source, thumbnail, thumbnailError) = await Task.Run(() =>
            {
                GameTexture? found = loader.Find(drawableIndex, slot.Name, out TextureSource s);
                ImageSource? image = null;
                string? error = null;
                if (found is not null)
                {
                    try
                    {
                        image = StudioThumbnails.FromTexture(found, SlotThumbnailSize, slot.Alpha);
                    }
                    catch (Exception ex)
                    {
                        error = ViewerUtil.Describe(ex);
                    }
                }
                return (found, s, image, error);
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the slot is left untouched.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure marks the source as Failed, which later reads "Texture failed to
            // load".
            texture = null;
            source = TextureSource.Failed;
            thumbnailError = ViewerUtil.Describe(ex);
        }
        // Results are dropped if the item was rebuilt after this load began or if the window has
        // closed.
        if (version != item.Version || _closed)
        {
            return;
        }
        slot.OriginalTexture = texture;
        slot.OriginalThumbnail = thumbnail;
        slot.OriginalIsEmbedded = source == TextureSource.Embedded;
        // The dictionary path is cleared on every load and set only when _resolvedFrom knows where
        // this slot's texture was read from. IsShown relies on it to mark the matching tile.
        slot.OriginalDictionaryPath = null;
        if (texture is null)
        {
            slot.OriginalSource = source == TextureSource.Failed
                ? "Texture failed to load"
                : "Texture not found";
        }
        else if (source == TextureSource.Embedded)
        {
            slot.OriginalSource = "Embedded in the model";
        }
        else if (_resolvedFrom.TryGetValue(ResolvedKey(item.Path, slot.Name), out string? dictionaryPath))
        {
            slot.OriginalDictionaryPath = dictionaryPath;
            // A ped variation slot shows its variation letter in front of the dictionary file
            // name.
            slot.OriginalSource = slot.Ped is { } wanted
                ? $"Variation {wanted.Letter} · {StudioPaths.GetFileName(dictionaryPath)}"
                : StudioPaths.GetFileName(dictionaryPath);
        }
        else
        {
            slot.OriginalSource = "External texture dictionary";
        }
        // A texture that was found but could not be previewed keeps its source text with the error
        // appended, for example "Embedded in the model (preview failed: …)".
        if (texture is not null && thumbnail is null && thumbnailError is not null)
        {
            slot.OriginalSource += " (preview failed: " + thumbnailError + ")";
        }
        // A slot counts as missing both when the texture was not found and when loading failed.
        slot.IsMissing = texture is null;
        RefreshSlotDisplay(slot);
        if (ReferenceEquals(slot, _selectedSlot))
        {
            UpdateCurrentTiles();
        }
    }

    /// <summary>
    /// Shows a slot's source, details and thumbnail for its chosen texture (or for the original).
    /// </summary>
    private void RefreshSlotDisplay(StudioTextureSlot slot)
    {
        // A texture override, when present, decides source, detail and thumbnail. Otherwise the
        // original's values are used.
        if (slot.Override is { } ov)
        {
            slot.Source = ov.Kind switch
            {
                TextureOverrideKind.ImageFile => "Image " + ov.Title + " · preview",
                _ => ov.Title + " · preview"
            };
            slot.Detail = ov.Detail;
            // A thumbnail that is already finished is shown at once. Otherwise the original
            // thumbnail stands in until the task completes.
            Task<ImageSource?> thumbnail = ov.GetThumbnailAsync(SlotThumbnailSize, slot.Alpha);
            if (thumbnail.IsCompletedSuccessfully)
            {
                slot.Thumbnail = thumbnail.Result;
            }
            else
            {
                slot.Thumbnail = slot.OriginalThumbnail;
                ViewerUtil.Forget(SetThumbnailWhenReadyAsync(slot, ov, thumbnail), ReportUnexpected);
            }
        }
        else
        {
            slot.Source = slot.OriginalSource;
            slot.Detail = slot.OriginalTexture is { } texture
                ? StudioImaging.Size(texture.Width, texture.Height) + " " + TextureImaging.FormatName(texture)
                : null;
            slot.Thumbnail = slot.OriginalThumbnail;
        }
        if (ReferenceEquals(slot, _selectedSlot))
        {
            UpdateTextureButtons();
        }
    }

    /// <summary>
    /// Applies a late thumbnail only if the slot still has the same override, so a choice changed
    /// in the meantime is not overwritten. A null result falls back to the original thumbnail.
    /// </summary>
    private static async Task SetThumbnailWhenReadyAsync(StudioTextureSlot slot, TextureOverride ov, Task<ImageSource?> task)
    {
        ImageSource? thumbnail = await task;
        if (ReferenceEquals(slot.Override, ov))
        {
            slot.Thumbnail = thumbnail ?? slot.OriginalThumbnail;
        }
    }

    /// <summary>
    /// Puts the texture the slot should use right now on its materials.
    /// </summary>
    private async Task ApplySlotMaterialsAsync(StudioSceneItem item, StudioTextureSlot slot)
    {
        // Loads one material per alpha mode among the slot's meshes and gives it to every mesh in
        // that group.
        ModelTextureLoader? loader = item.Loader;
        if (loader is null)
        {
            return;
        }
        // Version and override are captured before the first await and compared after each load. A
        // newer call then handles the current state.
        int version = item.Version;
        int drawableIndex = item.DrawableIndex;
        TextureOverride? ov = slot.Override;
        // The groups are materialised before awaiting, so later awaits do not re-run the query
        // over item.Meshes.
        foreach (var group in item.Meshes.Where(m => ReferenceEquals(m.Slot, slot))
            .GroupBy(m => m.Alpha).ToList())
        {
            Material? material = null;
            string? error = null;
            try
            {
                if (ov is not null)
                {
                    material = await ov.GetMaterialAsync(group.Key);
                }
                else
                {
                    // With no override, the loader supplies the material the model ships for this
                    // slot name and alpha mode.
                    material = (await loader.GetAsync(drawableIndex, slot.Name, group.Key)).Material;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the remaining groups as well.
                return;
            }
            catch (Exception ex)
            {
                error = ViewerUtil.Describe(ex);
            }
            // Results are discarded when the item was rebuilt, the override changed or the window
            // closed.
            if (version != item.Version || !ReferenceEquals(slot.Override, ov) || _closed)
            {
                return;
            }
            // Only failures of a chosen override are reported. In every failure case the material
            // stays null and is still assigned to the meshes.
            if (error is not null && ov is not null)
            {
                InfoBar.Show(ViewerMessageSeverity.Error,
                    "The texture " + ov.Title + " could not be shown: " + error, true);
            }
            foreach (StudioMesh mesh in group)
            {
                mesh.TextureMaterial = material;
                ApplyMeshMaterial(mesh);
            }
        }
    }

    /// <summary>
    /// Sets a slot's texture choice (null goes back to the one the model ships).
    /// </summary>
    private void SetOverride(StudioTextureSlot slot, TextureOverride? ov)
    {
        // The choice is stored in item.Overrides under the slot name, so ApplyBuilt can put it
        // back after a rebuild. Null removes the entry.
        StudioSceneItem item = slot.Owner;
        if (ov is null)
        {
            item.Overrides.Remove(slot.Name);
        }
        else
        {
            item.Overrides[slot.Name] = ov;
        }
        slot.Override = ov;
        RefreshSlotDisplay(slot);
        // A material load still running for the previous choice drops its result, because the
        // slot's override no longer matches the one it captured.
        ViewerUtil.Forget(ApplySlotMaterialsAsync(item, slot), ReportUnexpected);
        if (ReferenceEquals(slot, _selectedSlot))
        {
            UpdateCurrentTiles();
            UpdateTextureButtons();
        }
        SyncPedVariation(item);
    }

    // The texture panel.

    private void InitializeTexturesPanel()
    {
        VariationList.ItemsSource = _variationTiles;
        _browserView = new ListCollectionView(_browserItems) { Filter = BrowserFilter };
        BrowserList.ItemsSource = _browserView;
        ShowItemTextures(null);
    }

    private void ReleaseTexturesPanel()
    {
        _searchTimer?.Stop();
        SlotsList.ItemsSource = null;
        _variationTiles.Clear();
        _browserItems.Clear();
        _selectedSlot = null;
    }

    /// <summary>
    /// Shows the texture slots of the given scene item.
    /// </summary>
    private void ShowItemTextures(StudioSceneItem? item, string? preferredSlot = null)
    {
        // With no slot name given, the currently selected slot is kept when it belongs to the same
        // item.
        preferredSlot ??= _selectedSlot is { } sel && ReferenceEquals(sel.Owner, item) ? sel.Name : null;
        SlotsList.ItemsSource = item?.TextureSlots;
        string resolvedSuffix = "";
        // The drawable name is added only when the model has more than one drawable.
        if (item?.Model is { Drawables: { Count: > 1 } } && item.CurrentDrawable is { } ct)
        {
            resolvedSuffix = " · " + (ReferenceEquals(ct, item.WholePed) ? "whole ped" : ct.Name);
        }
        TexturesSubtitle.Text = item is null
            ? "No model selected"
            : item.Name + resolvedSuffix;
        // Loading is checked before error. A model that is still null without an error also counts
        // as loading.
        NoSlotsText.Text = item is null
            ? "Select a model in the scene to see its textures."
            : item.IsLoading || item.Model is null && !item.HasError
                ? "Loading…"
                : item.HasError
                    ? "The model could not be loaded."
                    : "This model has no meshes with a diffuse texture.";
        NoSlotsText.Visibility = item is null || item.TextureSlots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The slot named by preferredSlot (ignoring case) is chosen, or else the first slot. It is
        // null when the item is null or has no slots.
        StudioTextureSlot? first = item?.TextureSlots.FirstOrDefault(s =>
            preferredSlot is not null && s.Name.Equals(preferredSlot, StringComparison.OrdinalIgnoreCase)) ??
            item?.TextureSlots.FirstOrDefault();
        // Setting SelectedItem to the item it already holds raises no SelectionChanged. The
        // handler, which ignores its arguments, is therefore called directly so tiles and buttons
        // still refresh.
        if (ReferenceEquals(SlotsList.SelectedItem, first))
        {
            OnTextureSlotSelectionChanged(SlotsList, null!);
        }
        else
        {
            SlotsList.SelectedItem = first;
        }
        ViewerUtil.Forget(EnsureBrowserAsync(item), ReportUnexpected);
    }

    /// <summary>
    /// Selects a slot, switching the scene selection with it.
    /// </summary>
    private void SelectTextureSlot(StudioTextureSlot slot)
    {
        if (!ReferenceEquals(_selectedItem, slot.Owner))
        {
            SelectItem(slot.Owner);
        }
        SlotsList.SelectedItem = slot;
        SlotsList.ScrollIntoView(slot);
    }

    private void OnTextureSlotSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _selectedSlot mirrors the list's selection and becomes null when nothing is selected.
        _selectedSlot = SlotsList.SelectedItem as StudioTextureSlot;
        RefreshVariationTiles();
        UpdateCurrentTiles();
        UpdateTextureButtons();
    }

    private void OnResetSlotClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: StudioTextureSlot slot })
        {
            SetOverride(slot, null);
        }
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        if (_selectedSlot is { } slot && slot.IsOverridden)
        {
            SetOverride(slot, null);
        }
    }

    private void UpdateTextureButtons()
    {
        // Returns while the named buttons are not yet assigned.
        if (LoadImageButton is null)
        {
            return;
        }
        StudioTextureSlot? slot = _selectedSlot;
        // While busy, all three buttons are disabled. Saving also needs an override and no save
        // already running.
        bool locked = IsBusy;
        bool writing = IsSaving;
        LoadImageButton.IsEnabled = slot is not null && !locked;
        ResetButton.IsEnabled = slot is not null && slot.IsOverridden && !locked;
        SaveButton.IsEnabled = slot is not null && slot.IsOverridden && !locked && !writing;
        SaveButton.ToolTip = writing
            ? "A save is still running (the main window may be copying the archive to mods); save again when it has finished"
            : slot is not null && slot.IsOverridden
                ? "Write the texture shown into a texture dictionary (.ytd) so the game uses it"
                : "Pick a variation, a texture or an image first; then save it into the texture dictionary";
    }

    private void RefreshVariationTiles()
    {
        _variationTiles.Clear();
        StudioTextureSlot? slot = _selectedSlot;
        if (slot is null)
        {
            VariationsTabText.Text = "Variations";
            NoVariationsText.Text = "Select a texture above to see its variations.";
            NoVariationsText.Visibility = Visibility.Visible;
            return;
        }
        // The folder catalog is used only if it has already been loaded.
        PedFolderCatalog? catalog = TryGetLoadedCatalog(StudioPaths.GetCatalogFolder(slot.Owner.Path));
        IReadOnlyList<PedVariationEntry> variations = Array.Empty<PedVariationEntry>();
        // The merged catalog is used when the owning ped drawable is in the slot's ped slot. Its
        // index is translated with CatalogIndexOf before the lookup.
        if (slot.Ped is { } slotPed && _pedCatalog is { IsMerged: true } merged &&
            slot.Owner.PedDrawable is { } owning && owning.Slot == slotPed.Slot)
        {
            variations = merged.GetVariationsFor(slotPed.Slot, owning.CatalogIndexOf(slotPed.Index), slotPed.Race);
        }
        else if (slot.Ped is { } p && catalog is not null)
        {
            variations = catalog.GetVariationsFor(p.Slot, p.Index, p.Race);
        }
        foreach (PedVariationEntry variation in variations)
        {
            _variationTiles.Add(new TextureTileItem(TextureTileKind.Variation, variation.Name.Title,
                variation.File.Name, variation.File.VirtualPath,
                variation.TextureName, RequestTileThumbnail, variation));
        }
        VariationsTabText.Text = _variationTiles.Count > 0
            ? string.Format(CultureInfo.CurrentCulture, "Variations ({0})", _variationTiles.Count)
            : "Variations";
        if (_variationTiles.Count > 0)
        {
            NoVariationsText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The hint depends on whether the slot name parsed as a ped texture variation.
            NoVariationsText.Text = slot.Ped is { } ped
                ? "No variation dictionaries (" + PedTextureName.Format(ped.Slot, ped.Index, '*', ped.Race) +
                  ".ytd) were found next to the model. Use “All textures” or “Load image…”."
                : "“" + slot.Name + "” is not a ped texture variation (<slot>_diff_<NNN>_<letter>_<race>). Use “All textures” to pick any texture, or “Load image…”.";
            NoVariationsText.Visibility = Visibility.Visible;
        }
        UpdateCurrentTiles();
    }

    private void OnVariationClick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is TextureTileItem tile)
        {
            ViewerUtil.Forget(ApplyTileAsync(tile), ReportUnexpected);
        }
    }

    private void OnVariationKeyDown(object sender, KeyEventArgs e)
    {
        // Enter or Space applies the selected tile and marks the key as handled.
        if (e.Key is Key.Enter or Key.Space && VariationList.SelectedItem is TextureTileItem tile)
        {
            ViewerUtil.Forget(ApplyTileAsync(tile), ReportUnexpected);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Marks the tiles that are the texture the current slot shows.
    /// </summary>
    private void UpdateCurrentTiles()
    {
        StudioTextureSlot? slot = _selectedSlot;
        foreach (TextureTileItem tile in _variationTiles)
        {
            tile.IsCurrent = slot is not null && IsShown(slot, tile);
        }
        foreach (TextureTileItem tile in _browserItems)
        {
            // Group tiles in the browser are never marked as current.
            tile.IsCurrent = slot is not null && !tile.IsGroup && IsShown(slot, tile);
        }
    }

    /// <summary>
    /// Decides whether a tile shows the texture the slot uses right now. A tile with no TextureName
    /// stands for a whole dictionary.
    /// </summary>
    private static bool IsShown(StudioTextureSlot slot, TextureTileItem tile)
    {
        if (slot.Override is { } ov)
        {
            // An override loaded from an image file matches no tile. Otherwise the dictionary
            // paths must be equal, and the texture names must match unless either one is unknown.
            return ov.Kind != TextureOverrideKind.ImageFile && StudioPaths.AreEqual(ov.SourcePath, tile.DictionaryPath) &&
                   (tile.TextureName is null || ov.Texture is null || ov.Texture.Name.Equals(tile.TextureName, StringComparison.OrdinalIgnoreCase));
        }
        string? original = slot.OriginalDictionaryPath;
        if (original is not null && StudioPaths.AreEqual(original, tile.DictionaryPath))
        {
            return tile.TextureName is null || tile.TextureName.Equals(slot.Name, StringComparison.OrdinalIgnoreCase);
        }
        // A variation tile matches by texture name only when the original texture was found in an
        // external dictionary whose path is unknown.
        return tile.Kind == TextureTileKind.Variation && tile.Variation is { } variation &&
               variation.TextureName.Equals(slot.Name, StringComparison.OrdinalIgnoreCase) &&
               slot.OriginalDictionaryPath is null && !slot.OriginalIsEmbedded && slot.OriginalTexture is not null;
    }

    #region Loading textures in the background

    /// <summary>
    /// Asks for a tile's preview thumbnail. The work waits its turn in the background queue and the
    /// tile is answered once.
    /// </summary>
    private void RequestTileThumbnail(TextureTileItem tile)
    {
        // Version and alpha are captured at request time, so selecting another slot later does not
        // change this thumbnail.
        int size = tile.Kind == TextureTileKind.Variation ? TileThumbnailSize : BrowserThumbnailSize;
        int version = _browserVersion;
        TextureAlphaMode alpha = _selectedSlot?.Alpha ?? TextureAlphaMode.Opaque;
        // Every path through the queued work calls Complete exactly once, including cancellation
        // and errors.
        _thumbnailQueue.Enqueue(async ct =>
        {
            try
            {
                TextureDictionary dictionary = await _dictionaries.GetAsync(tile.DictionaryPath, ct).ConfigureAwait(false);
                // Null entries are ignored, and a dictionary with no textures is reported instead
                // of previewed.
                var textures = dictionary.Textures.Where(t => t is not null).ToList();
                if (textures.Count == 0)
                {
                    tile.Complete(null, "The dictionary contains no textures.");
                    return;
                }
                string? wanted = tile.TextureName;
                GameTexture? texture = wanted is not null ? ModelTextureLoader.FindIn(dictionary, wanted) : null;
                // A dictionary tile whose texture count is still unknown is described on the UI
                // thread and previewed with its first texture.
                if (tile.Kind == TextureTileKind.Dictionary && tile.TextureCount == 0)
                {
                    await Dispatcher.InvokeAsync(() => DescribeDictionaryTile(tile, textures, version));
                    texture = textures[0];
                }
                // Otherwise the named texture is used, else the first texture with data, else the
                // first texture.
                texture ??= textures.FirstOrDefault(t => t.HasData) ?? textures[0];
                BitmapSource thumbnail = StudioThumbnails.FromTexture(texture, size, alpha);
                tile.Complete(thumbnail, null);
            }
            catch (OperationCanceledException)
            {
                tile.Complete(null, "Cancelled.");
            }
            catch (Exception ex)
            {
                tile.Complete(null, ViewerUtil.Describe(ex));
            }
        });
    }
    #endregion

    #region Tabs and browser

    private void OnRightTabChanged(object sender, RoutedEventArgs e)
    {
        // Returns while the panels are not yet assigned.
        if (VariationsPanel is null || BrowserPanel is null)
        {
            return;
        }
        bool browser = BrowserTab.IsChecked == true;
        VariationsPanel.Visibility = browser ? Visibility.Collapsed : Visibility.Visible;
        BrowserPanel.Visibility = browser ? Visibility.Visible : Visibility.Collapsed;
        if (browser)
        {
            ViewerUtil.Forget(EnsureBrowserAsync(_selectedItem), ReportUnexpected);
        }
    }

    /// <summary>
    /// Lists the texture dictionaries next to the model (once per folder).
    /// </summary>
    private async Task EnsureBrowserAsync(StudioSceneItem? item)
    {
        // Falls back to the window's initial path when no item is given. Nothing is listed while
        // the browser tab is not shown.
        string? path = item?.Path ?? _initialPath;
        if (path is null || BrowserTab.IsChecked != true)
        {
            return;
        }
        string folder = StudioPaths.GetCatalogFolder(path);
        // The same folder is not listed twice, so switching between items in one folder keeps the
        // tiles.
        if (_browserFolder is not null && StudioPaths.AreEqual(_browserFolder, folder))
        {
            return;
        }
        _browserFolder = folder;
        // Raising the version makes any earlier listing still waiting on its catalog return
        // without adding tiles.
        int version = ++_browserVersion;
        _browserItems.Clear();
        BrowserStatus.Text = "Reading the folder…";
        PedFolderCatalog catalog = await GetCatalogAsync(path);
        if (version != _browserVersion || _closed)
        {
            return;
        }
        // Extra dictionaries are listed before the folder's own and show no size.
        foreach (string extra in _extraDictionaries)
        {
            _browserItems.Add(CreateDictionaryTile(extra, StudioPaths.GetFileName(extra), null));
        }
        foreach (HostFile dictionary in catalog.TextureDictionaries)
        {
            _browserItems.Add(CreateDictionaryTile(dictionary.VirtualPath, dictionary.Name, dictionary.Size));
        }
        UpdateBrowserStatus();
        UpdateCurrentTiles();
    }

    private TextureTileItem CreateDictionaryTile(string path, string fileName, long? size)
    {
        // The byte size is shown only when it is known and positive. The tile title is the file
        // name without its extension.
        string details = size is { } n && n > 0 ? fileName + " · " + ViewerUtil.FormatBytes(n) : fileName;
        return new TextureTileItem(TextureTileKind.Dictionary, StudioPaths.GetStem(fileName), details, path, null, RequestTileThumbnail, null);
    }
    #endregion
}
