/*
 * Turns the main view model's studio and thumbnail-generator requests into windows. It keeps the
 * open Drawable Studio windows ordered by last activation, so the last one in the list receives
 * added models. It also updates HasOpenDrawableStudio as studios open and close. The generator is
 * tracked in a single field so a repeated request for the same game reuses the window.
 */
using System.Collections.Generic;
using System.Linq;
using RPFView.App.Services;
using RPFView.App.ViewModels;
using RPFView.App.Viewers;
using RPFView.App.Viewers.Studio;
using RPFView.App.Viewers.Thumbnails;
using RPFView.App.Viewers.Weapons;

namespace RPFView.App.Views;

/// <summary>
/// The windows the main window opens for the studios and the thumbnail generator.
/// </summary>
public partial class MainWindow
{
    /// <summary>The open Drawable Studio windows, the newest last; "Add to studio" goes there.</summary>
    private readonly List<DrawableStudioWindow> _drawableStudios = [];
    /// <summary>
    /// Cleared when its window closes, but only if no newer generator has replaced it since.
    /// </summary>
    private ThumbnailGeneratorWindow? _thumbnailGenerator;

    private void AttachStudioRequests()
    {
        _viewModel.DrawableStudioRequested += OnDrawableStudioRequested;
        _viewModel.AllClothingStudioRequested += OnAllClothingStudioRequested;
        _viewModel.WeaponStudioRequested += OnWeaponStudioRequested;
        _viewModel.ThumbnailGeneratorRequested += OnThumbnailGeneratorRequested;
        _viewModel.StudioPathMoved += (_, moved) =>
        {
            // Walks a copy, so studios that activate or close during relocation cannot change the
            // list being iterated.
            foreach (var studio in _drawableStudios.ToList())
                studio.RelocateAsync(moved.From, moved.To).Forget(ex => AppLog.Warn("The studio could not follow a moved archive.", ex));
        };
    }

    private DrawableStudioWindow NewDrawableStudio()
    {
        var studio = new DrawableStudioWindow(_viewModel.ViewerHost);
        _drawableStudios.Add(studio);
        // Remove then Add moves the studio to the end: with [A, B, C], activating A gives [B, C,
        // A], so A is the one [^1] picks.
        studio.Activated += (_, _) =>
        {
            // The studio used last is the one models are added to.
            _drawableStudios.Remove(studio);
            _drawableStudios.Add(studio);
        };
        studio.Closed += (_, _) =>
        {
            _drawableStudios.Remove(studio);
            _viewModel.HasOpenDrawableStudio = _drawableStudios.Count > 0;
        };
        // The list has just gained this studio, so it cannot be empty here.
        _viewModel.HasOpenDrawableStudio = true;
        return studio;
    }

    private void OnDrawableStudioRequested(object? sender, DrawableStudioRequest request)
    {
        // An empty request opens nothing and leaves any open studio untouched.
        if (request.Models.Count == 0)
        {
            return;
        }

        if (request.AddToOpenStudio && _drawableStudios.Count > 0)
        {
            DrawableStudioWindow open = _drawableStudios[^1];
            open.Activate();
            open.AddModelsAsync(request.Models).Forget(ex => AppLog.Warn("The models could not be added to the studio.", ex));
            return;
        }

        // With three models, the first opens the new studio and the other two are added to it
        // asynchronously.
        DrawableStudioWindow studio = NewDrawableStudio();
        studio.ShowAndOpen(request.Models[0], this);
        if (request.Models.Count > 1)
        {
            studio.AddModelsAsync(request.Models.Skip(1).ToList()).Forget(ex => AppLog.Warn("The models could not be added to the studio.", ex));
        }
    }

    private void OnAllClothingStudioRequested(object? sender, AllClothingStudioRequest request) =>
        NewDrawableStudio().ShowAllClothing(request.GameFolder, request.Keys, this);

    private void OnWeaponStudioRequested(object? sender, WeaponStudioRequest request) =>
        WeaponStudioWindow.Open(_viewModel.ViewerHost, request.GameFolder, request.Keys, this, request.Gta4Key);

    private void OnThumbnailGeneratorRequested(object? sender, ThumbnailGeneratorRequest request)
    {
        // One generator per game: asked again, it turns to the page asked for.
        if (_thumbnailGenerator is { IsLoaded: true } open
            && open.IsFor(request.GameFolder, request.Gta4Key is not null, request.Rdr2Keys is not null))
        {
            open.ShowPage(request.Page, request.Folder);
            return;
        }

        var window = ThumbnailGeneratorWindow.Open(_viewModel.ViewerHost, request.GameFolder, request.Keys, request.Page,
            request.Folder, this, request.Gta4Key, request.Rdr2Keys, request.Rdr2TextureIndex);
        _thumbnailGenerator = window;
        window.Closed += (_, _) =>
        {
            // An older generator for another game can close after a newer one opened; this keeps
            // that close from clearing the newer reference.
            if (ReferenceEquals(_thumbnailGenerator, window)) _thumbnailGenerator = null;
        };
    }
}
