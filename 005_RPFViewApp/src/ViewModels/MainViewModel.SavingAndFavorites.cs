using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RPFView.App.Services;
using RPFView.Core.Archives;

namespace RPFView.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Save all is unavailable while the session is busy, even with unsaved changes.
        /// </summary>
        private bool CanSaveAll() => !_sessions.IsBusy && HasUnsavedChanges;

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAsync()
        {
            var archive = CurrentLocation?.ArchiveFilePath;
            if (archive != null) await SaveArchiveAsync(archive);
        }

        [RelayCommand(CanExecute = nameof(CanSaveAll))]
        private Task SaveAllAsync() => SaveAllInternalAsync();

        private async Task<bool> SaveAllInternalAsync()
        {
            // Archives are saved one at a time and the loop stops at the first that is not saved.
            // Later archives stay dirty and the result is false. With no dirty archives it returns
            // true.
            foreach (var archive in _sessions.DirtyArchives)
                if (!await SaveArchiveAsync(archive))
                    return false;
            return true;
        }

        private async Task<bool> SaveArchiveAsync(string archiveFile)
        {
            var name = VirtualPaths.GetName(archiveFile);
            // The conflict is handled after the try statement, so the confirmation dialog and the
            // reload run outside its catch clauses and are not caught by the general handler
            // below.
            var conflict = (RpfArchiveChangedException)null;
            // The selection is recorded by name before the save starts, so it reflects what was
            // selected when saving began, whatever happens to the rows afterwards.
            _pendingSelection = SelectedItems.Select(i => i.Name).ToList();
            try
            {
                await Tasks.RunAsync("Saving " + name, t =>
                    _sessions.SaveAsync(archiveFile, _settings.Current.CreateBackupOnSave, t, t.Token));
                SetStatus("Saved " + name + ".");
                UserMilestones.Succeeded();
                UsageStatistics.Capture("archive saved", new Dictionary<string, object>
                {
                    ["location"] = ArchiveLocation(archiveFile),
                    ["backup"] = _settings.Current.CreateBackupOnSave,
                });
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancelled save leaves the archive unchanged and returns false.
                SetStatus("Saving " + name + " was cancelled; the archive is unchanged.");
            }
            catch (RpfArchiveChangedException ex)
            {
                conflict = ex;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Saving '" + archiveFile + "' failed.", ex);
                UsageStatistics.ErrorShown("save", ex);
                _dialogs.ShowError("Save failed", name + " could not be saved:\n" +
                    DescribeEditError(ex) + "\n\nYour pending changes are still available.");
                SetStatus("Saving " + name + " failed.", true);
            }
            if (conflict != null)
            {
                // Saving now would overwrite — or corrupt — what the other
                // program wrote. Say so, and offer to take its copy instead.
                AppLog.Warn("Saving '" + archiveFile + "' refused: the file was " +
                    "changed by another program.", conflict);
                // True means "Reload from disk". Choosing "Keep my changes" leaves the pending
                // edits in memory.
                if (_dialogs.Confirm("Archive changed on disk", name + " was changed by " +
                    "another program after RPFView opened it, so saving now would " +
                    "overwrite or corrupt that program's changes. The file has not been " +
                    "modified.\n\nReload the archive from disk? Your unsaved changes in " +
                    "it will be discarded and can then be made again.",
                    "Reload from disk", "Keep my changes", MessageKind.Question))
                {
                    try
                    {
                        await Tasks.RunAsync("Reloading " + name, _ => _sessions.DiscardAsync(archiveFile));
                        SetStatus("Reloaded " + name + " from disk.");
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("Reloading '" + archiveFile + "' failed.", ex);
                        UsageStatistics.ErrorShown("reload", ex);
                        _dialogs.ShowError("Reload failed", DescribeEditError(ex));
                    }
                }
                else SetStatus(name + " was not saved: it was changed by another program.", true);
            }
            // Every path that did not save returns false, even a successful reload. The archive
            // was still not written, so a Save all stops here and a close waiting on it is
            // refused.
            return false;
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task DiscardAsync()
        {
            var file = CurrentLocation?.ArchiveFilePath;
            if (file == null) return;
            var name = VirtualPaths.GetName(file);
            if (!_dialogs.Confirm("Discard changes",
                "Discard all unsaved changes in " + name + "?",
                "Discard", "Cancel", MessageKind.Warning)) return;
            // The status is updated only when RunEditAsync reports success.
            if (await RunEditAsync("Discard", () => _sessions.DiscardAsync(file)))
                SetStatus("Changes in " + name + " discarded.");
        }

        /// <summary>Whether closing is permitted right now: not while an archive is
        /// being modified, saved or copied to mods. Touches no model text and does
        /// not rebuild rows.</summary>
        public bool CheckCloseAllowed()
        {
            if (_sessions.IsBusy)
            {
                _dialogs.ShowMessage("Operation in progress",
                    "An archive is being modified or saved. Please wait until it has finished.",
                    MessageKind.Warning, "OK");
                return false;
            }
            // Copies to mods are tracked apart from the session work, so an idle session does not
            // mean closing is allowed.
            if (_editAccess.IsCopying)
            {
                var busy = string.Join(", ", _editAccess.CopyingArchives);
                _dialogs.ShowMessage("Copy to mods in progress",
                    busy + " is being copied to mods for a change that has not been " +
                    "written yet. Closing now would cancel the copy and lose that " +
                    "change.\n\nPlease wait until the copy has finished (see the " +
                    "status bar).", MessageKind.Warning, "OK");
                return false;
            }
            return true;
        }

        public async Task<bool> ConfirmCloseAsync()
        {
            if (!CheckCloseAllowed()) return false;
            // Order matters. The busy check comes first, so nothing is asked while work is
            // running. The preview's own edits are confirmed before the archives. If the close is
            // refused later, KeepEdits below takes that confirmation back.
            if (!Preview.ConfirmDiscardEdits()) return false;

            var closeAllowed = true;
            var dirty = _sessions.DirtyArchives;
            if (dirty.Count > 0)
            {
                // Only the first eight names are listed, but "Save all" still saves every dirty
                // archive.
                var names = string.Join("\n", dirty.Take(8).Select(d => "• " + d));
                var choice = _dialogs.ShowMessage("Unsaved changes",
                    "These archives have unsaved changes:\n" + names + "\n\nSave them before closing?",
                    MessageKind.Warning, "Save all", "Don't save", "Cancel");
                // 0 is "Save all" and 1 is "Don't save". Any other value, including a dismissed
                // dialog, cancels the close. A save that fails or is refused also cancels it.
                closeAllowed = choice switch
                {
                    0 => await SaveAllInternalAsync(),
                    1 => true,
                    _ => false
                };
            }
            // The close was refused: keep the preview's edits, exactly as though
            // the question had never been asked.
            if (!closeAllowed) Preview.KeepEdits();
            return closeAllowed;
        }
        // --- Favorites ---

        [ObservableProperty]
        public partial bool IsCurrentFavorite { get; private set; }

        /// <summary>The favorite the toast banner is reporting on, if any. Remembered
        /// so the banner can offer to remove a favorite whose path no longer exists,
        /// after the location it named is gone.</summary>
        [ObservableProperty]
        public partial string BannerFavoritePath { get; private set; }

        private void RefreshFavorites()
        {
            var game = _settings.Current.ActiveGame;
            var entries = _settings.Current.Favorites.Where(f => f.Game == game)
                .Select(f => new FavoriteItem(f.Name, f.Path, f.Folder)).ToList();
            // The collection is refilled only when the item type's own equality finds a
            // difference, so an unchanged menu is not cleared and rebuilt.
            if (!entries.SequenceEqual(Favorites))
            {
                Favorites.Clear();
                foreach (var entry in entries) Favorites.Add(entry);
            }
            IsCurrentFavorite = CurrentPath != null && FindFavorite(CurrentPath) != null;
            var folders = FavoriteFolderNamesOf(game);
            // The property is reassigned only on a real change, to avoid a needless change
            // notification.
            if (!folders.SequenceEqual(FavoriteFolderNames)) FavoriteFolderNames = folders;
        }

        [ObservableProperty]
        public partial IReadOnlyList<string> FavoriteFolderNames { get; private set; } = [];

        private IReadOnlyList<string> FavoriteFolderNamesOf(GameEdition game) =>
            FavoriteFolders.Group(_settings.Current.Favorites.Where(f => f.Game == game), f => f.Folder,
                _settings.Current.FavoriteFolders.Where(f => f.Game == game).Select(f => f.Name))
                .Select(g => g.Folder).OfType<string>().ToList();

        private FavoriteLocation FindFavorite(string path)
        {
            var game = _settings.Current.ActiveGame;
            return _settings.Current.Favorites.FirstOrDefault(f => f.Game == game
                && VirtualPaths.AreEqual(f.Path, path));
        }

        [RelayCommand]
        private void ToggleCurrentFavorite()
        {
            var path = CurrentPath;
            if (path == null) return;
            var favorite = FindFavorite(path);
            if (favorite != null) RemoveFavorite(favorite);
            else AddFavorite(path);
        }

        /// <summary>Adds a row, or the selected one — of the folder tree, where the
        /// command can point at the node, since there the selection is often another
        /// archive's — or the open archive, to favorites.</summary>
        [RelayCommand]
        private void AddToFavorites(object target)
        {
            string path;
            if (target is EntryItemViewModel entry) path = entry.VirtualPath;
            else if (target is TreeNodeViewModel node && !node.IsPlaceholder) path = node.VirtualPath;
            else if (target is string str) path = str;
            else path = SelectedItems.Count == 1 ? SelectedItems[0].VirtualPath : CurrentPath;
            // The path is empty when nothing is selected or open.
            if (string.IsNullOrWhiteSpace(path)) return;
            var existing = FindFavorite(path);
            if (existing != null)
            {
                SetStatus("“" + existing.Name + "” is already in your favorites.");
                return;
            }
            AddFavorite(path);
        }

        private void AddFavorite(string path)
        {
            path = VirtualPaths.Normalize(path);
            var game = _settings.Current.ActiveGame;
            // The limit of 100 is per game and is checked before the dialog opens, so nobody fills
            // in a name that cannot be stored.
            if (_settings.Current.Favorites.Count(f => f.Game == game) >= 100)
            {
                SetStatus("You have " + 100 + " favorites already: remove some with " +
                    "Favorites → Organize favorites.", true);
                return;
            }
            var dialog = new AddFavoriteDialogViewModel(path, DefaultFavoriteName(path),
                FavoriteFolderNamesOf(game), _lastFavoriteFolder);
            if (!_dialogs.AddFavorite(dialog)) return;
            var name = dialog.ChosenName;
            var folder = dialog.ChosenFolder;
            // A null folder is remembered as well, so the next dialog proposes the same choice.
            _lastFavoriteFolder = folder;
            _settings.Current.Favorites.Add(new FavoriteLocation
            {
                Path = path, Name = name, Game = game, Folder = folder,
            });
            // A folder typed into the box may not exist yet: without remembering it
            // there, the folder would stop holding this row as soon as the row were
            // renamed — the user having asked for it by name, if only by typing it.
            if (folder != null && !_settings.Current.FavoriteFolders.Any(
                f => f.Game == game && FavoriteFolders.Same(f.Name, folder)))
            {
                _settings.Current.FavoriteFolders.Add(new FavoriteFolder { Name = folder, Game = game });
            }
            SaveFavorites();
            SetStatus(folder == null
                ? "Added “" + name + "” to your favorites."
                : $"Added “{name}” to your favorites, in the folder “{folder}”.");
        }

        private void RemoveFavorite(FavoriteLocation favorite)
        {
            _settings.Current.Favorites.Remove(favorite);
            SaveFavorites();
            SetStatus("Removed “" + favorite.Name + "” from your favorites.");
        }

        /// <summary>The default name of a favorite: the file's name, unless another
        /// favorite of the active game uses it — then the file's name behind its
        /// folder, which keeps two "main.ysc"s apart in the menu.</summary>
        internal string DefaultFavoriteName(string path)
        {
            var name = VirtualPaths.GetName(path);
            // A path with no name part falls back to the whole path.
            if (string.IsNullOrEmpty(name)) name = path;
            var game = _settings.Current.ActiveGame;
            // Names are compared ignoring case. For example, if "main.ysc" is taken, a path ending
            // in "scripts\main.ysc" is proposed as "scripts\main.ysc". Only one parent level is
            // added.
            if (_settings.Current.Favorites.Any(f => f.Game == game
                    && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                var parent = VirtualPaths.GetParent(path);
                if (parent != null)
                {
                    var folder = VirtualPaths.GetName(parent);
                    if (!string.IsNullOrEmpty(folder)) name = folder + "\\" + name;
                }
            }
            return name;
        }

        /// <summary>Open a favorite the same way the tree opens what is under the
        /// cursor: an archive and its contents, a folder of an open archive, a loose
        /// folder, or a loose .rpf file picked anywhere.</summary>
        [RelayCommand]
        private async Task OpenFavoriteAsync(FavoriteItem favorite)
        {
            if (favorite == null) return;
            // The favorite being opened is held only for the duration of this navigation.
            // OfferRemovingMissingFavorite can then tell that its failure belongs to this open.
            // The finally block clears it even when navigation throws.
            _openingFavorite = VirtualPaths.Normalize(favorite.Path);
            try
            {
                await NavigateAsync(favorite.Path, addToHistory: true);
            }
            finally
            {
                _openingFavorite = null;
            }
        }

        /// <summary>When a favorite names something that no longer exists, say it is
        /// gone and offer to remove it — rather than just reporting that the path
        /// could not be found. Only when this very open is what failed. A missing
        /// loose file raises a FileNotFoundException and a missing folder a
        /// DirectoryNotFoundException, so both count.</summary>
        private void OfferRemovingMissingFavorite(string target, Exception ex)
        {
            var opening = _openingFavorite;
            // Failures of any other navigation, or of a different path, keep the ordinary error
            // handling.
            if (opening == null || !VirtualPaths.AreEqual(opening, target)) return;
            if (ex is not (VirtualPathNotFoundException or FileNotFoundException
                or DirectoryNotFoundException))
            {
                return;
            }
            BannerFavoritePath = opening;
            BannerText = "“" + (FindFavorite(opening)?.Name ?? VirtualPaths.GetName(opening)) +
                "” no longer exists: it was moved, renamed or deleted.";
        }

        [RelayCommand]
        private void RemoveMissingFavorite()
        {
            var path = BannerFavoritePath;
            if (path != null)
            {
                // The favorite is looked up again because it may have been removed since the
                // banner appeared. In that case the banner is simply dismissed.
                var favorite = FindFavorite(path);
                if (favorite != null) RemoveFavorite(favorite);
            }
            DismissBanner();
        }

        /// <summary>Rename favorites, retype their paths, and manage the folders they
        /// are sorted into for the game currently being edited. Folders are kept
        /// apart per game: what GTA V files away does not belong in Red Dead's menu.</summary>
        [RelayCommand]
        private void OrganizeFavorites()
        {
            var game = _settings.Current.ActiveGame;
            var dialog = new FavoritesDialogViewModel(
                _settings.Current.Favorites.Where(f => f.Game == game), _dialogs,
                FavoriteFolderNamesOf(game));
            if (!_dialogs.OrganizeFavorites(dialog)) return;
            // Only the active game's favorites are replaced. Other games' entries are kept and
            // placed ahead of the dialog's list.
            _settings.Current.Favorites = _settings.Current.Favorites
                .Where(f => f.Game != game).Concat(dialog.ToFavorites(game)).ToList();
            // The dialog's folder names become the complete folder list for this game, including
            // folders that hold no favorite.
            _settings.Current.FavoriteFolders = _settings.Current.FavoriteFolders
                .Where(f => f.Game != game)
                .Concat(dialog.FolderNames.Select(name => new FavoriteFolder { Name = name, Game = game })).ToList();
            SaveFavorites();
            SetStatus("Favorites saved.");
        }

        private void SaveFavorites()
        {
            _settings.Save();
            RefreshFavorites();
        }
        // --- Guide tips & what's new ---

        /// <summary>Opens the changelog page.</summary>
        [RelayCommand]
        private void ShowWhatsNew() => WebLinks.Open(WebLinks.Changelog);

        [ObservableProperty]
        public partial bool ShowGuideTips { get; private set; }

        /// <summary>The guide articles worth opening for the game being edited.</summary>
        public IReadOnlyList<GuideTip> GuideTips => GuideTipsFor(_settings.Current.ActiveGame);

        /// <summary>The guide list for one edition.</summary>
        internal static IReadOnlyList<GuideTip> GuideTipsFor(GameEdition game) =>
            game switch
            {
                GameEdition.RedDeadRedemption2 => new[]
                {
                    new GuideTip("Open and extract RPF files",
                        "open-rpf-files"),
                    new GuideTip("Export RDR2 textures and models",
                        "rdr2-textures-models"),
                    new GuideTip("Make RedM clothing images",
                        "redm-clothing-images"),
                },
                GameEdition.GtaIV => new[]
                {
                    new GuideTip("Open GTA IV .img and .rpf files", "gta4-img-files"),
                    new GuideTip("Save textures as PNG or DDS",
                        "convert-ytd-to-png-dds"),
                },
                _ => new[]
                {
                    new GuideTip("Open and extract RPF files",
                        "open-rpf-files"),
                    new GuideTip("Replace textures in .ytd files",
                        "replace-ytd-textures"),
                    new GuideTip("Export models to Blender",
                        "export-models-to-blender"),
                    new GuideTip("Convert YMT files to XML",
                        "ymt-to-xml"),
                    new GuideTip("Make FiveM clothing images",
                        "fivem-clothing-images"),
                },
            };

        [RelayCommand]
        private void OpenGuideTip(GuideTip tip)
        {
            if (tip != null) WebLinks.Open(tip.Url);
        }

        [RelayCommand]
        private void DismissGuideTips()
        {
            ShowGuideTips = false;
            // Settings are written only when the flag was still set, so repeated dismissals cost
            // no save.
            if (_settings.Current.GuideTipsPending)
            {
                _settings.Current.GuideTipsPending = false;
                _settings.Save();
            }
        }

        /// <summary>Called when the first archive is opened in a session. The welcome
        /// tour has done its job by then, and the guide card is shown. The flags are
        /// saved here, as part of opening an archive, so they survive however the app
        /// is left.</summary>
        private void OnFirstArchiveOpened()
        {
            _settings.Current.OnboardingFinished = true;
            _settings.Current.GuideTipsPending = true;
            _settings.Save();
            // GuideTips is computed from the active game, so its change is raised by hand before
            // the card is shown.
            OnPropertyChanged(nameof(GuideTips));
            ShowGuideTips = true;
        }

        // --- Rate & Support prompt ---

        [ObservableProperty]
        public partial bool ShowRatePrompt { get; private set; }

        /// <summary>Whether the web site has GTA5-Mods links to ask people for a rating
        /// with. Until it has, the prompt offers Discord alone.</summary>
        public bool CanRateOnGta5Mods => WebLinks.Gta5Mods != null;

        /// <summary>The rule for when the prompt is asked, read on its own so it can be
        /// tested without an app window behind it. The prompt waits until the first run
        /// is completed, there have been five successes, and no other notice is being
        /// shown just then.</summary>
        internal static bool IsRatePromptDue(AppSettings settings, bool otherNoticeShown) =>
            !settings.RatePromptShown && settings.FirstRunCompleted &&
            settings.SuccessfulActions >= RatePromptThreshold && !otherNoticeShown;

        private void ShowRatePromptIfDue()
        {
            // An already visible prompt is not asked again, and the prompt is held back while the
            // feedback notice or the guide card is up.
            if (ShowRatePrompt || !IsRatePromptDue(_settings.Current,
                ShowFeedbackNotice || ShowGuideTips)) return;
            // The flag is saved before the prompt appears. Since IsRatePromptDue requires it
            // unset, the prompt is shown at most once per settings file.
            _settings.Current.RatePromptShown = true;
            _settings.Save();
            ShowRatePrompt = true;
            UsageStatistics.Capture("rate prompt shown", new Dictionary<string, object>
            {
                ["successes"] = _settings.Current.SuccessfulActions,
            });
        }

        private void OnMilestonesChanged(object sender, EventArgs e) => ShowRatePromptIfDue();

        [RelayCommand]
        private void RateOnGta5Mods()
        {
            var url = WebLinks.Gta5Mods;
            if (url == null) return;
            UsageStatistics.Capture("rate prompt clicked",
                new Dictionary<string, object> { ["target"] = "gta5mods" });
            // The prompt is hidden before the link opens, so it does not come back when focus
            // returns.
            ShowRatePrompt = false;
            WebLinks.Open(url);
        }

        [RelayCommand]
        private void JoinDiscord()
        {
            UsageStatistics.Capture("rate prompt clicked",
                new Dictionary<string, object> { ["target"] = "discord" });
            ShowRatePrompt = false;
            WebLinks.Open(WebLinks.Discord);
        }

        [RelayCommand]
        private void DismissRatePrompt()
        {
            // A dismissal is counted only when the prompt was visible, so repeated commands record
            // it once.
            if (!ShowRatePrompt) return;
            UsageStatistics.Capture("rate prompt dismissed");
            ShowRatePrompt = false;
        }
        [RelayCommand]
        private async Task OpenArchiveAsync()
        {
            var paths = _dialogs.OpenFiles("Open archive", "RPF archives (*.rpf)|*.rpf|All files|*.*",
                false, _settings.Current.LastArchiveFolder ?? GameFolder);
            if (paths == null || paths.Length == 0) return;
            // The folder of the first chosen file is remembered as the starting folder for the
            // next open and for new archives.
            _settings.Current.LastArchiveFolder = Path.GetDirectoryName(paths[0]);
            await NavigateAsync(paths[0], addToHistory: true);
        }

        [RelayCommand]
        private async Task NewArchiveAsync()
        {
            var path = _dialogs.SaveFile("New archive", "RPF archives (*.rpf)|*.rpf", "new.rpf",
                _settings.Current.LastArchiveFolder);
            if (path == null) return;
            _settings.Current.LastArchiveFolder = Path.GetDirectoryName(path);
            // If creation fails, the method returns before edit mode is switched on or anything is
            // navigated to.
            try { await _sessions.CreateNewArchiveAsync(path, overwrite: true); }
            catch (Exception ex)
            {
                AppLog.Warn("Creating '" + path + "' failed.", ex);
                UsageStatistics.ErrorShown("new_archive", ex);
                _dialogs.ShowError("New archive", "The archive could not be created:\n" + DescribeEditError(ex));
                return;
            }
            UsageStatistics.Capture("archive created");
            // Edit mode is turned on before navigating, so the new archive opens ready for
            // imports.
            EditMode = true;
            await NavigateAsync(path, addToHistory: true);
            SetStatus("Created " + Path.GetFileName(path) + ". Import files or drop them here, then save (Ctrl+S).");
        }
    }
}
