using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using HelixToolkit.Wpf;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Studio
{
    /// <summary>
    /// Shows several models in one scene, lets their textures be switched to catalogued
    /// variations, and saves the result as a new texture dictionary or as a replacement
    /// for the texture's own dictionary.
    /// </summary>
    public partial class DrawableStudioWindow : Window, IThemeAwareViewer
    {
        /// <summary>
        /// Switches the textures of one item to a catalogued variation. With onlySlot set, only
        /// that slot is touched. With expectedOverride set, only slots still carrying that override
        /// are changed. Each call raises the item's version, and a request whose version is no
        /// longer current changes nothing.
        /// </summary>
        private async Task ApplyVariationAsync(
            StudioSceneItem item,
            PedVariationEntry entry,
            StudioTextureSlot? onlySlot = null,
            TextureOverride? expectedOverride = null)
        {
            // Only the material(s) actually using the picked texture are switched: every other
            // object, material and file is left exactly alone.
            var slots = onlySlot != null ? new List<StudioTextureSlot> { onlySlot }
                      : item.TextureSlots.Where(s => s.Ped is { } p && p.Slot == entry.Name.Slot && p.Index == entry.Name.Index).ToList();
            if (slots.Count == 0) // streamed drawables reference conventional/shared names
                slots = item.TextureSlots.Where(s => s.Ped is { } p && p.Slot == entry.Name.Slot).ToList();
            if (slots.Count == 0)
            {
                InfoBar.Show(ViewerMessageSeverity.Informational,
                    $"{item.Name} has no material that uses {entry.Name.Slot}_diff_{entry.Name.Index:D3} textures, " +
                    $"so the variation cannot be shown.");
                return;
            }

            // Only the newest request per item may still change its object, so of several
            // picks in quick succession — each loading its own dictionary — only the last
            // one decides what is shown.
            var version = _variationVersions.GetValueOrDefault(item) + 1;
            // The version is stored before the first await, so a later pick for the same item is
            // already newer when this one resumes.
            _variationVersions[item] = version;
            // A pick for the whole item is shown as the chosen variation while it loads; a
            // pick for a single slot or a particular override is not.
            if (onlySlot == null && expectedOverride == null)
                _inflightVariations[item] = entry;
            else
                _inflightVariations.Remove(item);
            var ct = item.Token;
            BeginLoading("Loading " + entry.File.Name + "…");
            try
            {
                var tex = await _dictionaries.GetAsync(entry.File.VirtualPath, ct);
                // Superseded while it was loading, closed, or the object has gone: nothing to do.
                if (_variationVersions.GetValueOrDefault(item) != version || _closed || !_items.Contains(item))
                    return;
                // The named texture is preferred, then the first texture with data. With neither,
                // the throw lands in the general catch and is shown as a load error.
                var sample = ModelTextureLoader.FindIn(tex, entry.TextureName)
                          ?? tex.Textures.FirstOrDefault(t => t?.HasData == true)
                          ?? throw new InvalidOperationException(entry.File.Name + " contains no usable texture.");
                foreach (var requested in slots)
                {
                    // The requested slot may belong to an earlier build of the item, so it is
                    // looked up again by name.
                    var slot = FindSlot(item, requested);
                    if (slot is null)
                        continue;
                    // A pick meant for one particular override leaves slots that no longer
                    // carry it alone.
                    if (expectedOverride is not null && slot.Override != expectedOverride)
                        continue;

                    // A slot whose own texture is the variation goes back to it; any other
                    // slot gets the variation as an override.
                    var sameDictionary = slot.Name.Equals(entry.TextureName, StringComparison.OrdinalIgnoreCase)
                                         && slot.OriginalTexture != null;
                    // A null override puts the slot back on its original texture.
                    SetOverride(slot, sameDictionary ? null
                        : TextureOverride.FromTexture(TextureOverrideKind.Variation, sample,
                            entry.File.VirtualPath, entry));
                }
            }
            catch (OperationCanceledException)
            {
                // Superseded by another change, or closed.
            }
            catch (Exception ex)
            {
                // Once the window has closed, failures are not shown.
                if (!_closed)
                    InfoBar.Show(ViewerMessageSeverity.Error,
                        "The variation " + entry.File.Name + " could not be loaded: " + ViewerUtil.Describe(ex));
            }
            finally
            {
                // Superseded requests must never close the loading state the newest one opened.
                if (_variationVersions.GetValueOrDefault(item) == version)
                    _inflightVariations.Remove(item);
                // This is paired with BeginLoading above and runs on every path, including the
                // early return for a superseded request.
                EndLoading();
            }
        }

        // The same material rebuilt for another item may carry an equal but new instance.
        private static StudioTextureSlot? FindSlot(StudioSceneItem item, StudioTextureSlot slot)
            => item.TextureSlots.Contains(slot)
                ? slot
                : item.TextureSlots.FirstOrDefault(s => s.Name.Equals(slot.Name, StringComparison.OrdinalIgnoreCase));

        private void OnItemBuilt(StudioSceneItem item)
        {
            var slot = _slotViewModels.FirstOrDefault(s => ReferenceEquals(s.Item, item));
            if (slot is not null)
            {
                slot.IsLoading = false;
                slot.Error = null;
            }

            // Remove with out takes the queued pick only once. That pick is applied instead of
            // refreshing the list; a pick made while the item was still building wins over the
            // slot's plain state.
            if (_pendingVariations.Remove(item, out var pending))
                ViewerUtil.Forget(ApplyVariationAsync(item, pending), ReportUnexpected);
            else
                SyncPedVariation(item);
        }

        /// <summary>
        /// Queued and in-flight picks are dropped so none of them is applied to an item that never
        /// built.
        /// </summary>
        private void OnItemLoadFailed(StudioSceneItem item)
        {
            _pendingVariations.Remove(item);
            _inflightVariations.Remove(item);
            var slot = _slotViewModels.FirstOrDefault(s => ReferenceEquals(s.Item, item));
            if (slot is not null)
            {
                slot.IsLoading = false;
                slot.Error = item.Error;
            }
        }

        // Refreshes the variations an item's slot offers and the one it currently shows.
        private void SyncPedVariation(StudioSceneItem item)
        {
            if (_pedCatalog is null || item.PedDrawable is not { } drawable)
                return;

            var slot = _slotViewModels.FirstOrDefault(s => ReferenceEquals(s.Item, item));
            if (slot is null)
                return;

            // A texture with the drawable's own slot and index is preferred; otherwise any texture
            // of the same component slot is used.
            var textureSlot = item.TextureSlots.FirstOrDefault(ts => ts.Ped is { } p
                        && p.Slot == drawable.Slot && p.Index == drawable.Name.Index)
                    ?? item.TextureSlots.FirstOrDefault(ts => ts.Ped is { } p && p.Slot == drawable.Slot);
            if (textureSlot?.Ped is not { } ped)
                return;

            var variations = _pedCatalog.GetVariationsFor(drawable.Slot, drawable.CatalogIndexOf(ped.Index), ped.Race);
            slot.Variations = variations;
            // A variation that is not in the catalogue is still shown as the chosen one.
            var chosen = textureSlot.Override?.EffectiveVariation;
            // Matching by path selects the list's own entry, so the selector recognises it as one
            // of its items.
            if (chosen is not null)
                slot.Variation = variations.FirstOrDefault(v => StudioPaths.AreEqual(v.File.VirtualPath, chosen.File.VirtualPath)) ?? chosen;
            else if (textureSlot.Override is null)
                // A slot showing its own texture marks the variation of the same name, if any.
                slot.Variation = variations.FirstOrDefault(v => v.TextureName.Equals(textureSlot.Name, StringComparison.OrdinalIgnoreCase));
            else
                slot.Variation = null;
        }

        private void MoveSlotSelection(int direction)
        {
            if (_slotViewModels.Count == 0)
                return;
            // The selection stops at the ends instead of wrapping. With 5 slots and index 4, +1
            // stays at 4. With nothing selected (-1), +1 gives 0 and -1 clamps to 0.
            var index = Math.Clamp(SlotList.SelectedIndex + direction, 0, _slotViewModels.Count - 1);
            SlotList.SelectedIndex = index;
            SlotList.ScrollIntoView(SlotList.SelectedItem);
        }

        private void OnSlotSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes made while _syncingSelection is set are not passed back to
            // SelectItem.
            if (_syncingSelection || SlotList.SelectedItem is not PedSlotViewModel slot || slot.Item is null)
                return;
            SelectItem(slot.Item);
        }

        private async void OnDefaultOutfitClick(object sender, RoutedEventArgs e)
        {
            try { await LoadDefaultOutfitAsync(); }
            catch (Exception ex) { ReportUnexpected(ex); }
        }

        // Shows the catalogue's default outfit, one drawable per component slot.
        internal async Task LoadDefaultOutfitAsync()
        {
            if (_pedCatalog is null)
                return;
            // All component loads are started before any is awaited, so they run side by side.
            var tasks = new List<Task>();
            foreach (var drawable in _pedCatalog.GetDefaultOutfit())
            {
                var slot = FindSlotViewModel(drawable.Slot);
                if (slot is null)
                    continue;
                // Already what is shown: switching again would only reload the file.
                if (slot.Item is { IsVisible: true } current && slot.Drawable is { } shown
                    && StudioPaths.AreEqual(shown.File.VirtualPath, drawable.File.VirtualPath))
                    continue;
                // The selection is not moved by each component as it loads.
                tasks.Add(ShowPedComponent(slot, drawable, select: false));
            }
            if (tasks.Count == 0)
            {
                InfoBar.Show(ViewerMessageSeverity.Informational, "The default outfit is already shown.");
                return;
            }
            // Waits for every load to end, whether or not it succeeded.
            await Task.WhenAll(tasks.Select(l => l.ContinueWith(
                _ => { }, TaskScheduler.Default)));
            // Zooming happens once, after every component has finished or failed.
            if (!_closed)
                ZoomExtents();
        }

        private void OnAddModelClick(object sender, RoutedEventArgs e)
            => OpenAddModelDialog();

        private async void OpenAddModelDialog()
        {
            try
            {
                // Without a selected item or an initial path there is no catalogue, and the dialog
                // lists no models.
                var folderPath = _selectedItem?.Path ?? _initialPath;
                var catalog = folderPath is null ? null : await GetCatalogAsync(folderPath);
                if (_closed)
                    return;
                // Paths are compared case-insensitively, matching the catalogue keys.
                var shown = _items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var dialog = new ModelPickerDialog(catalog?.Models ?? Array.Empty<HostFile>(), shown,
                    catalog?.FolderName ?? "")
                {
                    Owner = this,
                };
                if (dialog.ShowDialog() != true)
                    return;
                // Added one after another.
                foreach (var path in dialog.SelectedPaths)
                    await AddModelAsync(path);
            }
            catch (Exception ex) { ReportUnexpected(ex); }
        }

        /// <summary>
        /// The record is copied with with; the entry passed in keeps its old path.
        /// </summary>
        private static PedVariationEntry MapVariation(PedVariationEntry entry, string from, string to)
            => entry with { File = entry.File with { VirtualPath = StudioPaths.MapUnder(entry.File.VirtualPath, from, to) } };

        private static PedDrawableEntry MapDrawable(PedDrawableEntry entry, string from, string to)
            => entry with { File = entry.File with { VirtualPath = StudioPaths.MapUnder(entry.File.VirtualPath, from, to) } };

        // Re-roots everything a main window rename invalidates before it is reported.
        internal async Task RelocateAsync(string from, string to)
        {
            // Empty paths and a rename onto the same path change nothing.
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || StudioPaths.AreEqual(from, to))
                return;
            RememberArchivePair(from, to);

            // Catalogues already built under the old path, keyed by their new folder, so their
            // files can be re-pointed if the folder cannot be read yet under its new name.
            var oldCatalogs = new Dictionary<string, PedFolderCatalog>(StringComparer.OrdinalIgnoreCase);
            lock (_catalogs)
            {
                // The list is copied first because entries are removed while it is walked.
                foreach (var (key, task) in _catalogs.ToList())
                {
                    if (!StudioPaths.IsUnder(key, from))
                        continue;
                    // Only catalogues that finished successfully are kept for reuse. Pending or
                    // failed ones are just dropped.
                    if (task.IsCompletedSuccessfully)
                        oldCatalogs[StudioPaths.MapUnder(key, from, to)] = task.Result;
                    // The entry is dropped and rebuilt from the host when the folder is next opened.
                    _catalogs.Remove(key);
                }
            }

            if (_initialPath is not null)
                _initialPath = StudioPaths.MapUnder(_initialPath, from, to);
            for (var i = 0; i < _extraDictionaries.Count; i++)
                _extraDictionaries[i] = StudioPaths.MapUnder(_extraDictionaries[i], from, to);

            var moved = new List<StudioSceneItem>();
            foreach (var item in _items)
            {
                // The old path is kept because the resolution keys below are rebuilt from it.
                var oldPath = item.Path;
                if (StudioPaths.IsUnder(oldPath, from))
                {
                    // item.Path must be updated before the keys are rewritten, since each new key
                    // is built from it. For example, with oldPath "a/m" and key "a/m|t", the new
                    // path "b/m" gives "b/m|t".
                    item.Path = StudioPaths.MapUnder(oldPath, from, to);
                    if (item.PedDrawable is { } drawable)
                        item.PedDrawable = MapDrawable(drawable, from, to);
                    // Resolution records are keyed by the item's path.
                    foreach (var key in _resolvedFrom.Keys.Where(k => k.StartsWith(oldPath + "|", StringComparison.OrdinalIgnoreCase)).ToList())
                        if (_resolvedFrom.TryRemove(key, out var old))
                            _resolvedFrom[item.Path + key.Substring(oldPath.Length)] = StudioPaths.MapUnder(old, from, to);
                    moved.Add(item);
                }
                // Slots and overrides of every item are re-pointed, not only moved ones. A model
                // outside the renamed folder may still use dictionaries inside it.
                foreach (var slot in item.TextureSlots)
                    if (slot.OriginalDictionaryPath is { } original)
                        slot.OriginalDictionaryPath = StudioPaths.MapUnder(original, from, to);
                foreach (var ov in item.Overrides.Values)
                    ov.Relocate(path => StudioPaths.MapUnder(path, from, to),
                        entry => MapVariation(entry, from, to));
            }

            // A snapshot of the keys is taken before their values are rewritten.
            foreach (var item in _pendingVariations.Keys.ToList())
                _pendingVariations[item] = MapVariation(_pendingVariations[item], from, to);
            foreach (var item in _inflightVariations.Keys.ToList())
                _inflightVariations[item] = MapVariation(_inflightVariations[item], from, to);

            // Every folder of a moved model, plus the browsed one, is re-read from the host.
            var catalogs = new Dictionary<string, PedFolderCatalog>(StringComparer.OrdinalIgnoreCase);
            var folders = moved.Select(i => i.Path).ToList();
            // Folders are given as file paths, like the item paths above. The browsed folder is
            // therefore added through its first model, or a name under it when it has no models.
            if (_pedCatalog is { } browsed && StudioPaths.IsUnder(browsed.Folder, from))
                folders.Add(StudioPaths.MapUnder(browsed.Models.FirstOrDefault()?.VirtualPath ?? StudioPaths.Combine(browsed.Folder, "_"), from, to));
            foreach (var folder in folders)
            {
                var key = StudioPaths.GetCatalogFolder(folder);
                // Each catalogue folder is read only once, however many moved items share it.
                if (!catalogs.ContainsKey(key))
                {
                    var catalog = await GetCatalogAsync(folder);
                    // Read while the folder shows nothing: its previous files are kept, re-pointed.
                    if (catalog.Files.Count == 0 && oldCatalogs.TryGetValue(key, out var previous) && previous.Files.Count > 0)
                    {
                        // The rebuilt catalogue replaces the cache entry, so later reads get the
                        // re-pointed files rather than the empty ones.
                        catalog = PedFolderCatalog.Build(key,
                            previous.Files.Select(f => f with { VirtualPath = StudioPaths.MapUnder(f.VirtualPath, from, to) }));
                        lock (_catalogs) _catalogs[key] = Task.FromResult(catalog);
                    }
                    catalogs[key] = catalog;
                }
            }
            // The reads above were awaited, so the window may have closed in the meantime.
            if (_closed)
                return;

            // The browsed catalogue is only swapped when the renamed folder still reads as a
            // component folder.
            if (_pedCatalog is { } shown && StudioPaths.IsUnder(shown.Folder, from)
                && catalogs.TryGetValue(StudioPaths.MapUnder(shown.Folder, from, to), out var newCatalog) && newCatalog.IsPedComponentFolder)
            {
                _pedCatalog = newCatalog;
                // The slot view models are carried over to the new paths.
                foreach (var vm in _slotViewModels)
                {
                    if (vm.Variation is { } variation)
                        vm.Variation = MapVariation(variation, from, to);
                    if (vm.Drawable is { } drawable)
                    {
                        // The drawable as listed in the new catalogue is preferred. A mapped copy
                        // of the old entry is used only when the name is not found.
                        var replacement = newCatalog.FindDrawable(drawable.File.Name) ?? MapDrawable(drawable, from, to);
                        SetSlotDrawable(vm, replacement);
                        if (vm.Item is { } item)
                        {
                            item.PedDrawable = replacement;
                            // Items whose model is not built yet are refreshed by OnItemBuilt
                            // instead.
                            if (item.Model is not null)
                                SyncPedVariation(item);
                        }
                    }
                }
            }

            foreach (var item in moved)
            {
                // A built model gets a loader whose resolver uses the new path and catalogue.
                // Items without a model get none here.
                if (item.Model is { } model && catalogs.TryGetValue(StudioPaths.GetCatalogFolder(item.Path), out var relocated))
                    item.Loader = new ModelTextureLoader(model, CreateResolver(item.Path, relocated, item.Token), item.Token);
            }
            // Clearing the folder makes the browser gather its contents again rather than reuse
            // them.
            _browserFolder = null;
            RefreshVariationTiles();
            // The browser follows the selected object and is gathered again for it.
            ViewerUtil.Forget(EnsureBrowserAsync(_selectedItem), ReportUnexpected);
        }

        private bool IsBusy => BusyOverlay is { } overlay && overlay.Visibility == Visibility.Visible;

        internal bool IsSaving => _hostSaves > 0;

        // The host's texture authoring service, if any.
        internal ITextureAuthoring? Authoring { get; set; }

        private async Task<T> RunBusyAsync<T>(string title, Func<IProgress<string>, CancellationToken, Task<T>> work)
        {
            // Each run replaces the previous source. The ReferenceEquals checks below keep an
            // older run's progress and finally block from touching the overlay a newer run opened.
            // Linking to the window's token cancels the work when that token is cancelled.
            _busyCts?.Dispose();
            _busyCts = CancellationTokenSource.CreateLinkedTokenSource(_windowCts.Token);
            var cts = _busyCts;
            BusyTitle.Text = title;
            BusyText.Text = "";
            BusyCancelButton.IsEnabled = true;
            BusyOverlay.Visibility = Visibility.Visible;
            UpdateCommandStates();
            var progress = new Progress<string>(text =>
            {
                if (ReferenceEquals(cts, _busyCts))
                    BusyText.Text = text;
            });
            try
            {
                return await work(progress, cts.Token);
            }
            finally
            {
                if (ReferenceEquals(cts, _busyCts))
                {
                    BusyOverlay.Visibility = Visibility.Collapsed;
                    UpdateCommandStates();
                }
            }
        }

        private void OnBusyCancelClick(object sender, RoutedEventArgs e)
        {
            // This only cancels work started through RunBusyAsync. The host write in SaveCoreAsync
            // uses the window's token and is not stopped by it.
            _busyCts?.Cancel();
            BusyCancelButton.IsEnabled = false;
            BusyText.Text = "Cancelling…";
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
            => ViewerUtil.Forget(SaveSelectedAsync(), ReportUnexpected);

        // Test seam: replaces the modal dialog.
        internal Func<SaveTextureDialogOptions, TextureSaveRequest?>? SaveDialogOverride { get; set; }

        private async Task SaveSelectedAsync()
        {
            // The slot and override are captured before any await, so changing the selection while
            // options load does not change what is saved.
            var slot = _selectedSlot;
            var ov = slot?.Override;
            if (slot is null || ov is null || IsBusy)
                return;
            // Only one save at a time.
            if (IsSaving)
            {
                InfoBar.Show(ViewerMessageSeverity.Informational,
                    "The previous save has not finished yet (see the main window's status bar). Save again when it has.");
                return;
            }
            // A second click while the options are being prepared must not open a second dialog.
            if (_preparingSave)
                return;
            var item = slot.Owner!;
            _preparingSave = true;
            TextureSaveRequest? request;
            try
            {
                var options = await PrepareSaveOptionsAsync(slot, ov);
                // IsSaving is checked again because a save may have started while the options were
                // prepared.
                if (options is null || _closed || IsSaving)
                    return;
                if (SaveDialogOverride is { } test)
                    request = test(options);
                else
                {
                    var dialog = new SaveTextureDialog(options) { Owner = this };
                    request = dialog.ShowDialog() == true ? dialog.Request : null;
                }
            }
            finally
            {
                // The flag is cleared on every path, including a throwing preparation, so later
                // saves are not blocked.
                _preparingSave = false;
            }
            // A null request means the dialog was dismissed.
            if (request is null || _closed)
                return;
            await SaveAsync(item, slot, ov, request);
        }

        // Whether the catalogue knows variations of this texture, or a dictionary named after it.
        private static bool IsStreamedVariationFolder(PedFolderCatalog catalog, StudioTextureSlot slot,
            PedTextureName ped)
            => catalog.GetVariations(ped.Slot, ped.Index).Count > 0
               || catalog.FindDictionaryNamedAfter(slot.Name) is not null;

        // The names of the textures in a dictionary, without their .dds extension; none when
        // there is no dictionary or it cannot be read.
        private async Task<HashSet<string>> TextureNamesInAsync(string? dictionaryPath, CancellationToken ct)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (dictionaryPath is null)
                return names;
            try
            {
                var dictionary = await _dictionaries.GetAsync(dictionaryPath, ct);
                foreach (var texture in dictionary.Textures)
                {
                    var name = texture?.Name;
                    if (name is { Length: > 0 })
                        names.Add(name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
                            ? name[..^4] : name);
                }
            }
            catch (Exception)
            {
                // An unreadable dictionary simply offers no names.
            }
            return names;
        }

        // Counts the running saves so the texture buttons reflect them.
        private async Task SaveAsync(StudioSceneItem item, StudioTextureSlot slot, TextureOverride ov,
            TextureSaveRequest request)
        {
            // The count rises before the first await, so IsSaving is true from the start. The
            // finally lowers it again even when saving throws.
            _hostSaves++;
            UpdateTextureButtons();
            try
            {
                await SaveCoreAsync(item, slot, ov, request);
            }
            finally
            {
                _hostSaves--;
                if (!_closed)
                    UpdateTextureButtons();
            }
        }

        private async Task SaveCoreAsync(StudioSceneItem item, StudioTextureSlot slot, TextureOverride ov,
            TextureSaveRequest request)
        {
            // Re-checked against the host right here: a dictionary written since the dialog opened
            // must never be silently overwritten.
            var occupied = request.Target == TextureSaveTarget.NewDictionary
                && await FileExistsAsync(request.DictionaryPath);
            // Nothing has been written at this point. The folder's catalogue is dropped so the
            // next dialog sees the existing file.
            if (occupied)
            {
                // The folder is read again, so saving again offers the next free letter.
                InvalidateCatalog(StudioPaths.GetCatalogFolder(request.DictionaryPath)!);
                ViewerUtil.Forget(RefreshFolderAfterSaveAsync(item, null, null, request.DictionaryPath), ReportUnexpected);
                InfoBar.Show(ViewerMessageSeverity.Warning,
                    StudioPaths.GetFileName(request.DictionaryPath) + " already exists, so nothing was saved. " +
                    "Save again to get the next free variation letter.");
                return;
            }
            // Only hosts implementing IConflictCheckingViewerHost get the expected stamp. Other
            // hosts receive a plain write with no such condition.
            var checking = Host as IConflictCheckingViewerHost;
            // A new dictionary must still be absent when the bytes land; a conditional write
            // reports it instead of overwriting.
            var expectedStamp = request.Target == TextureSaveTarget.NewDictionary ? "<absent>" : null;
            (byte[] Data, GameTexture Written, bool ReplacedExisting) save;
            try
            {
                // Preparation runs under the busy overlay and can be cancelled from there. Once it
                // is done, the write can no longer be cancelled that way.
                save = await RunBusyAsync("Saving " + request.TextureName,
                    (progress, ct) => PrepareSaveDataAsync(item, ov, request, checking, expectedStamp, progress, ct));
            }
            catch (OperationCanceledException)
            {
                InfoBar.Show(ViewerMessageSeverity.Informational, "Saving was cancelled.");
                return;
            }
            catch (Exception ex)
            {
                InfoBar.Show(ViewerMessageSeverity.Error, "The texture could not be prepared: " + ViewerUtil.Describe(ex));
                return;
            }

            BeginLoading("Saving " + StudioPaths.GetFileName(request.DictionaryPath) + "…");
            string? storedAs;
            try
            {
                storedAs = checking != null
                    ? await checking.SaveTextureDictionaryAsync(request.DictionaryPath, save.Data,
                        new HostSaveOptions { ExpectedContentStamp = expectedStamp }, _windowCts.Token)
                    : await Host.SaveTextureDictionaryAsync(request.DictionaryPath, save.Data, _windowCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Only the window's token can cancel the write, so no message is shown here.
                return;
            }
            catch (Exception ex)
            {
                InfoBar.Show(ViewerMessageSeverity.Error,
                    StudioPaths.GetFileName(request.DictionaryPath) + " could not be saved: " + ViewerUtil.Describe(ex));
                return;
            }
            finally
            {
                EndLoading();
            }
            if (_closed)
                return;
            // A null result from the host means the save was cancelled there and nothing was
            // stored.
            if (storedAs == null)
            {
                InfoBar.Show(ViewerMessageSeverity.Informational, request.Target == TextureSaveTarget.NewDictionary
                    ? "Saving was cancelled; nothing was written."
                    : "Saving was cancelled; your texture is still shown and can be saved again.");
                return;
            }
            RPFView.App.Services.UserMilestones.Succeeded();
            RPFView.App.Services.UsageStatistics.Capture("studio texture saved", new()
                { ["target"] = request.Target == TextureSaveTarget.NewDictionary ? "new dictionary" : "replace existing" });
            // The path the host reports is passed on, which may differ from the requested one.
            await AfterSaveAsync(item, slot, ov, request, storedAs, save.Written, save.ReplacedExisting);
        }
    }
}
