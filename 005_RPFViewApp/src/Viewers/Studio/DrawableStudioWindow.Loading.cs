/*
 * Loads content into the studio window: texture tiles become overrides on the selected slot, scene
 * items get their models and drawable options, save dialogs get their replace targets, and the
 * wardrobe switches to another ped. Long steps pair BeginLoading with EndLoading in a finally
 * block, so the loading indicator is released on success, failure and cancellation. After each
 * await, the code checks _closed, item membership or a version counter (item.Version,
 * _wardrobeVersion), so a result that arrives after the window closed or a newer request started
 * is dropped. Cancellation is swallowed silently, and other failures are reported through InfoBar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio;

public partial class DrawableStudioWindow : Window, IThemeAwareViewer
{
    private async Task ApplyTileAsync(TextureTileItem tile)
    {
        // The slot is captured once, so every later step works on the slot that was selected when
        // the tile was applied, even if the selection changes during the await.
        var slot = _selectedSlot;
        if (slot is null)
        {
            InfoBar.Show(ViewerMessageSeverity.Informational, "Select a model and one of its textures first.", true);
            return;
        }

        if (tile.IsGroup) return;
        // Group tiles and tiles already shown on the slot do nothing. They neither start a load
        // nor touch the override.
        if (IsShown(slot, tile)) return;

        var item = slot.Owner;
        BeginLoading($"Loading {StudioPaths.GetFileName(tile.DictionaryPath)}…");
        try
        {
            // The dictionary is fetched with the item's token, so reloading the item cancels this
            // fetch. The item may also have been removed while waiting, which is why membership in
            // _items is checked again.
            var dictionary = await _dictionaries.GetAsync(tile.DictionaryPath, item.Token);
            if (_closed || !_items.Contains(item)) return;

            string? name = tile.TextureName;
            // Falls back in order: the tile's named texture, then the first texture with pixel
            // data, then an exception that the catch below reports as a load error.
            var texture = (name is not null ? ModelTextureLoader.FindIn(dictionary, name) : null)
                ?? dictionary.Textures.FirstOrDefault(t => t?.HasData ?? false)
                ?? throw new InvalidOperationException("The dictionary contains no texture with pixel data.");

            var variation = tile.Variation;
            // A tile without its own variation can still stand for a ped variation. If its
            // dictionary path parses to the same slot and index as the slot's ped, the matching
            // variation is looked up by texture name in the catalog for that folder. If no catalog
            // is returned, variation stays null.
            if (variation is null && slot.Ped is { } ped)
            {
                var parsed = PedNaming.ParseTexture(tile.DictionaryPath);
                if (parsed is not null && parsed.Slot == ped.Slot && parsed.Index == ped.Index)
                {
                    variation = TryGetLoadedCatalog(StudioPaths.GetCatalogFolder(tile.DictionaryPath))?
                        .GetVariations(parsed.Slot, parsed.Index)
                        .FirstOrDefault(v => v.TextureName.Equals(tile.TextureName, StringComparison.OrdinalIgnoreCase));
                }
            }

            // The tile counts as the slot's own texture when an original exists and the names
            // match. The dictionary path must also match, or, if the original path is unknown, a
            // variation must have been resolved. In that case the override is cleared instead of
            // storing a copy of the original.
            bool isOriginal = slot.OriginalTexture is not null &&
                              texture.Name.Equals(slot.Name, StringComparison.OrdinalIgnoreCase) &&
                              (slot.OriginalDictionaryPath is null
                                  ? variation is not null
                                  : StudioPaths.AreEqual(slot.OriginalDictionaryPath, tile.DictionaryPath));
            if (isOriginal)
            {
                SetOverride(slot, null);
                return;
            }

            var replacement = TextureOverride.FromTexture(
                variation is not null ? TextureOverrideKind.Variation : TextureOverrideKind.DictionaryTexture,
                texture, tile.DictionaryPath, variation);
            // A plain dictionary texture keeps the variation context of the current override, so a
            // later save can still find which variation file it belongs to.
            if (variation is null)
            {
                replacement.ContextVariation = slot.Override?.EffectiveVariation;
            }

            SetOverride(slot, replacement);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!_closed)
            {
                InfoBar.Show(ViewerMessageSeverity.Error, $"The texture could not be loaded from {StudioPaths.GetFileName(tile.DictionaryPath)}: {ViewerUtil.Describe(ex)}", true);
            }
        }
        finally
        {
            EndLoading();
        }
    }

    private async Task LoadItemAsync(StudioSceneItem item)
    {
        if (_closed) return;

        // The new token source is linked to the window token, so closing the window cancels it. It
        // is installed before the previous source is cancelled. Any work still running on the old
        // token stops, and ObjectDisposedException is ignored if the old source was already
        // disposed.
        var previous = item.Cts;
        item.Cts = CancellationTokenSource.CreateLinkedTokenSource(_windowCts.Token);
        try
        {
            previous.Cancel();
            previous.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }

        var token = item.Token;
        // Each call takes a new version. Results and errors from an older call fail the version
        // check and leave the item untouched.
        int version = ++item.Version;
        string path = item.Path;
        item.IsLoading = true;
        item.Error = null;
        item.Subtitle = "Loading…";
        BeginLoading($"Loading {item.Name}…");
        try
        {
            var catalog = await GetCatalogAsync(path);
            var model = await Host.LoadModelAsync(path, token);
            if (version != item.Version || _closed) return;

            if (model is null || model.Drawables.Count == 0)
            {
                throw new InvalidOperationException("The file contains no drawables.");
            }

            item.Model = model;
            item.Loader = new ModelTextureLoader(model, CreateResolver(path, catalog, token), token);

            // Capacity is one more than the drawable count, to leave room for the optional
            // whole-ped entry.
            var options = new List<StudioOption>(model.Drawables.Count + 1);
            var parts = WholePed.FindParts(model);
            item.WholePed = parts == null ? null : WholePed.Combine(model.Name, parts.Select(index => model.Drawables[index]).ToList());
            if (parts != null)
            {
                // Option id -2 stands for the combined whole-ped view, while ordinary drawables
                // use their index.
                options.Add(new StudioOption(-2, WholePed.Label(parts.Count), WholePed.ToolTip(model, parts)));
            }

            // The whole-ped entry is preferred. Otherwise the first drawable with at least one LOD
            // is chosen, and index 0 is the fallback. Example: drawables [no LODs, 3 LODs] with no
            // ped parts gives selected = 1.
            int selected = parts != null ? -2 : -1;
            for (int i = 0; i < model.Drawables.Count; i++)
            {
                var drawable = model.Drawables[i];
                string name = drawable?.Name is { Length: > 0 } drawableName ? drawableName : $"drawable_{i}";
                int lods = drawable?.Lods.Count ?? 0;
                if (selected == -1 && lods > 0)
                {
                    selected = i;
                }

                // Labels are numbered from 1 only when there is more than one drawable, and
                // drawables without LODs get a "(no geometry)" tooltip.
                options.Add(new StudioOption(i, model.Drawables.Count > 1 ? $"{i + 1}. {name}" : name, lods == 0 ? name + " (no geometry)" : name));
            }

            item.SetDrawables(options, selected == -1 ? 0 : selected);

            if (model.Warnings.Count > 0)
            {
                InfoBar.Show(ViewerMessageSeverity.Warning, $"{item.Name}: {model.Warnings.Count} problem{(model.Warnings.Count == 1 ? "" : "s")} while reading ({model.Warnings[0]}).", true);
            }

            await BuildItemAsync(item, true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The item is reset to an empty, unloaded state so the scene no longer shows stale
            // meshes or bounds. This happens only if this call is still the current load.
            if (version != item.Version || _closed) return;

            item.Error = "Could not load the model: " + ViewerUtil.Describe(ex);
            item.Subtitle = "Not loaded";
            item.Meshes = new List<StudioMesh>();
            item.TextureSlots.Clear();
            item.Bounds = Rect3D.Empty;
            RebuildScene();
            InfoBar.Show(ViewerMessageSeverity.Error, $"{item.Name}: could not load the model: {ViewerUtil.Describe(ex)}", true);
            OnItemLoadFailed(item);
        }
        finally
        {
            // Only the current load clears IsLoading, so a superseded call cannot hide the loading
            // state of a newer one. EndLoading still runs for every call to keep the pairing
            // balanced.
            if (version == item.Version)
            {
                item.IsLoading = false;
            }

            EndLoading();
        }
    }

    /// <summary>
    /// Returns null when saving cannot go ahead: the game is Red Dead Redemption 2, the user
    /// cancels, or no target exists. Otherwise it gathers up to three targets: the original
    /// dictionary, the dictionary of the context variation, and a new streamed variation file.
    /// </summary>
    private async Task<SaveTextureDialogOptions?> PrepareSaveOptionsAsync(StudioTextureSlot slot, TextureOverride ov)
    {
        var item = slot.Owner;
        if (item.Model is { IsRdr2: true })
        {
            InfoBar.Show(ViewerMessageSeverity.Warning, "Red Dead Redemption 2 archives cannot be edited, so this texture cannot be saved into the game. Use Export to keep your work.", true);
            return null;
        }

        var catalog = await GetCatalogAsync(item.Path);
        string? replacePath = slot.OriginalDictionaryPath;
        try
        {
            // The dictionary search runs only when the original path is unknown and the texture is
            // not embedded in the model. Cancelling the busy dialog ends the whole preparation.
            if (replacePath == null && !slot.OriginalIsEmbedded)
            {
                replacePath = await RunBusyAsync<string>("Finding the texture dictionary",
                    (progress, cancellationToken) => FindDictionaryContainingAsync(catalog, item.Path, slot.Name, progress, cancellationToken));
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        string? variationPath = null;
        string? variationTextureName = null;
        char? variationLetter = null;
        GameTexture? variationTexture = null;
        // A context variation becomes a separate target only for non-variation overrides, and only
        // when its file is not already the replace path.
        if (ov.Kind != TextureOverrideKind.Variation && ov.ContextVariation is { } context &&
            !StudioPaths.AreEqual(context.File.VirtualPath, replacePath))
        {
            variationPath = context.File.VirtualPath;
            variationLetter = context.Letter;
            variationTextureName = context.TextureName;
            try
            {
                var dictionary = await _dictionaries.GetAsync(variationPath, item.Token);
                variationTexture = ModelTextureLoader.FindIn(dictionary, context.TextureName);
                // If the context texture name is missing from that dictionary, the first texture
                // found is used and its name replaces the one reported to the dialog.
                if (variationTexture is null)
                {
                    var first = dictionary.Textures.FirstOrDefault(t => t is not null);
                    if (first is not null)
                    {
                        variationTextureName = first.Name;
                        variationTexture = first;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
            }
        }

        string? newVariationPath = null;
        string? newVariationTextureName = null;
        char? newVariationLetter = null;
        var ped = slot.Ped;
        // A free variation letter is found for streamed ped folders. The letter must be unused in
        // the catalog, and the ped name with that letter must not already be a texture name in the
        // replace dictionary. The new file path is built from that name plus ".ytd".
        if (ped is not null && IsStreamedVariationFolder(catalog, slot, ped))
        {
            var takenNames = await TextureNamesInAsync(replacePath, item.Token);
            char? letter = catalog.NextFreeLetter(ped.Slot, ped.Index, ped.Race, candidate => !takenNames.Contains(ped.WithLetter(candidate).Name));
            if (letter is { } free)
            {
                newVariationLetter = free;
                newVariationTextureName = ped.WithLetter(free).Name;
                newVariationPath = catalog.PathOf(newVariationTextureName + ".ytd");
            }
        }

        // With no replace path, no new variation and no context variation, there is nothing to
        // write. The warning says why, depending on whether the texture is embedded.
        if (replacePath == null && newVariationPath == null && variationPath == null)
        {
            InfoBar.Show(ViewerMessageSeverity.Warning, slot.OriginalIsEmbedded
                ? $"“{slot.Name}” is embedded in the model file. RPFView does not write model files, so this texture cannot be replaced in the game from here. Use Export to keep your work."
                : $"No texture dictionary next to the model contains “{slot.Name}”, so there is nothing to replace.", true);
            return null;
        }

        var original = slot.OriginalTexture;
        return new SaveTextureDialogOptions
        {
            TextureName = slot.Name,
            SourceTitle = ov.Kind == TextureOverrideKind.ImageFile ? ov.Title : $"{ov.Title} ({StudioPaths.GetFileName(ov.SourcePath)})",
            SourceWidth = ov.Width,
            SourceHeight = ov.Height,
            SourceFormat = ov.Texture?.Format,
            SourceFormatName = ov.Texture is { } source ? TextureImaging.FormatName(source) : null,
            SourceHasAlpha = ov.HasAlpha,
            UsesAlpha = slot.Alpha != 0,
            OriginalWidth = original?.Width,
            OriginalHeight = original?.Height,
            OriginalFormatName = original is null ? null : TextureImaging.FormatName(original),
            ReplacePath = replacePath,
            ReplaceUnavailableReason = slot.OriginalIsEmbedded
                ? "The original texture is embedded in the model file, which RPFView cannot write."
                : "No dictionary next to the model contains this texture.",
            NewVariationPath = newVariationPath,
            NewVariationTextureName = newVariationTextureName,
            NewVariationLetter = newVariationLetter,
            PedLabel = slot.Ped is { } label ? $"{label.Slot} drawable {label.Index:D3}" : null,
            ReplaceVariationPath = variationPath,
            ReplaceVariationTextureName = variationTextureName,
            ReplaceVariationLetter = variationLetter,
            ReplaceVariationWidth = variationTexture?.Width,
            ReplaceVariationHeight = variationTexture?.Height,
            ReplaceVariationFormatName = variationTexture is null ? null : TextureImaging.FormatName(variationTexture),
            OriginalVariationLetter = slot.Ped?.Letter,
        };
    }

    private async Task ShowWardrobeAsync(string ped)
    {
        var wardrobe = _wardrobe;
        if (wardrobe == null || _closed) return;

        // The counter is raised before the catalog is built, so a faster, newer ped switch makes
        // this one return once its build finishes.
        int version = ++_wardrobeVersion;
        WardrobePed = ped;
        ShowWardrobeTitle(ped);
        // The loop runs over a copy of the list because RemoveItem is called inside it.
        foreach (var item in _items.ToList())
        {
            RemoveItem(item);
        }

        _pendingVariations.Clear();
        _inflightVariations.Clear();
        SetPedMode(null);
        SubtitleText.Text = "Sorting the clothing…";
        BeginLoading($"Sorting the clothing of {ped}…");

        PedFolderCatalog catalog;
        try
        {
            // The catalog is built on the thread pool. If building throws, EndLoading still runs
            // and the exception leaves this method.
            catalog = await Task.Run(() => wardrobe.BuildCatalog(ped));
        }
        finally
        {
            EndLoading();
        }

        if (_closed || version != _wardrobeVersion) return;

        SetPedMode(catalog);
        // Drawables are counted as the sum of drawables over every slot.
        int drawables = catalog.Slots.Sum(slot => catalog.GetDrawables(slot.Key).Count);
        SubtitleText.Text = string.Create(CultureInfo.CurrentCulture,
            $"{ped} · all DLC packs · {catalog.Collections.Count} collection{(catalog.Collections.Count == 1 ? "" : "s")} · {drawables:N0} drawables");

        // Only a ped component folder gets a default outfit. Any other ped only shows a message.
        if (catalog.IsPedComponentFolder)
        {
            await LoadDefaultOutfitAsync();
        }
        else
        {
            InfoBar.Show(ViewerMessageSeverity.Informational, $"{ped} has no clothing.", true);
        }
    }

    private enum RenderMode
    {
        Textured,
        Solid,
        Wireframe,
    }
}
