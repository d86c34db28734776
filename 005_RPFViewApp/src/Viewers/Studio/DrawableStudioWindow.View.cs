/*
 * Builds and maintains the studio's 3D viewport: its scene groups, materials, helpers, camera,
 * picking and background. InitializeScene runs first: it wires the camera and light and places the
 * opaque, cutout and blend groups into one scene visual. RebuildScene refills those groups from
 * the visible items' meshes for the current mode, then refreshes the wireframe, helpers, stats,
 * empty overlay and command states. The mode and background handlers reset materials or colours
 * before that refresh. Camera framing waits in _pendingCameraBounds until the viewport has a size,
 * and a click is matched back to its item and mesh through _modelMap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// The 3D view of the studio: scene groups, materials, helpers, camera and picking.
/// </summary>
public partial class DrawableStudioWindow
{
    /// <summary>Frozen, so every mesh of every model shares them.</summary>
    private static readonly Material NeutralMaterial = CreateFrozenMaterial(Color.FromRgb(0xB4, 0xB4, 0xB4));
    /// <summary>
    /// In Solid mode this replaces every mesh's own material, so the shapes show without textures.
    /// </summary>
    private static readonly Material SolidMaterial = CreateFrozenMaterial(Color.FromRgb(0xC8, 0xC8, 0xC8));

    /// <summary>
    /// A frozen material can no longer change, which is what lets a single static instance sit on
    /// many models.
    /// </summary>
    private static Material CreateFrozenMaterial(Color color)
    {
        var material = new DiffuseMaterial(new SolidColorBrush(color));
        material.Freeze();
        return material;
    }

    /// <summary>The camera, gestures, lights and helpers, set up as the model viewer does.</summary>
    private void InitializeScene()
    {
        ModelViewer.SetUpCamera(Viewport);
        Viewport.CameraChanged += (_, _) => UpdateHeadLight();
        ViewportPivot.Attach(Viewport, SceneBounds, _sceneVisual, _wire);

        _headLight.Color = Color.FromRgb(0xA8, 0xA8, 0xA8);
        _headLight.Direction = new Vector3D(-1, -1, -1);
        // The lights are built once around _headLight; UpdateHeadLight later changes only its
        // direction.
        _lightsVisual.Content = ModelViewer.CreateLights(_headLight);
        // Blended meshes are drawn last, so what is behind them is already there.
        _sceneVisual.Content = new Model3DGroup { Children = { _opaqueGroup, _cutoutGroup, _blendGroup } };
        _bounds.Thickness = 1.5;
        _wire.Thickness = 1.0;
        // The small depth offset draws the lines just in front of the faces they lie on, so the
        // surfaces do not hide them.
        _wire.DepthOffset = 0.0001;
        // The grid lies in the XY plane with Z as the up axis.
        _grid.Normal = new Vector3D(0, 0, 1);
        _grid.LengthDirection = new Vector3D(1, 0, 0);

        Viewport.Children.Add(_lightsVisual);
        Viewport.Children.Add(_sceneVisual);
        // ResetCamera defers while the viewport has no size, so both a resize and Loaded retry the
        // deferred framing.
        Viewport.SizeChanged += (_, _) => ApplyPendingCamera();
        Viewport.Loaded += (_, _) => ApplyPendingCamera();
    }

    /// <summary>
    /// Meshes whose Model was never built are skipped, so callers can use m.Model without a null
    /// check.
    /// </summary>
    private IEnumerable<StudioMesh> VisibleMeshes =>
        _items.Where(i => i.IsVisible).SelectMany(i => i.Meshes).Where(m => m.Model is not null);

    /// <summary>
    /// Unions the bounds of visible items. For example, a box at (0,0,0) of size 1,1,1 and one at
    /// (2,0,0) of the same size give (0,0,0) with size 3,1,1. With nothing visible the result is
    /// Rect3D.Empty, which callers take as "nothing to frame".
    /// </summary>
    private Rect3D SceneBounds()
    {
        var bounds = Rect3D.Empty;
        foreach (StudioSceneItem item in _items.Where(i => i.IsVisible && !i.Bounds.IsEmpty))
            bounds.Union(item.Bounds);
        return bounds;
    }

    /// <summary>Puts the meshes of the visible models into the scene.</summary>
    private void RebuildScene()
    {
        // All three groups are emptied first, so hidden items and meshes from the previous mode
        // drop out.
        _opaqueGroup.Children.Clear();
        _cutoutGroup.Children.Clear();
        _blendGroup.Children.Clear();
        // Wireframe mode draws only the lines.
        if (_mode != RenderMode.Wireframe)
        {
            foreach (StudioMesh mesh in VisibleMeshes)
            {
                // Any alpha mode other than Blend or Cutout counts as opaque.
                var group = mesh.Alpha switch
                {
                    TextureAlphaMode.Blend => _blendGroup,
                    TextureAlphaMode.Cutout => _cutoutGroup,
                    _ => _opaqueGroup,
                };
                group.Children.Add(mesh.Model);
            }
        }
        UpdateWire();
        UpdateHelpers();
        UpdateStats();
        UpdateEmptyOverlay();
        UpdateCommandStates();
    }

    /// <summary>The material a mesh shows in the current mode, on both of its sides.</summary>
    private void ApplyMeshMaterial(StudioMesh mesh)
    {
        if (mesh.Model is not { } model)
            return;
        // Solid overrides every texture; in the other modes a mesh without a texture material gets
        // the neutral grey.
        Material material = _mode == RenderMode.Solid ? SolidMaterial : mesh.TextureMaterial ?? NeutralMaterial;
        model.Material = material;
        // Open meshes (cloth, hair) are seen from behind too.
        model.BackMaterial = material;
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex="0" raises this while the XAML is still loading.
        if (!IsInitialized)
            return;
        // Index 0 is Textured, 1 is Solid and 2 is Wireframe; any other index falls back to
        // Textured.
        _mode = ModeCombo.SelectedIndex switch
        {
            1 => RenderMode.Solid,
            2 => RenderMode.Wireframe,
            _ => RenderMode.Textured,
        };
        // Meshes of hidden items are updated too, so an item shown later already carries the
        // current mode's material.
        foreach (StudioMesh mesh in _items.SelectMany(i => i.Meshes))
            ApplyMeshMaterial(mesh);
        UpdateWireColor();
        RebuildScene();
    }

    private void UpdateWire()
    {
        // Cancelling the previous build keeps its result from replacing lines for a scene that has
        // since changed.
        _wireCts?.Cancel();
        var geometries = _mode == RenderMode.Wireframe
            ? VisibleMeshes.Select(m => m.Mesh.Geometry).Where(g => g is not null).Select(g => g!).ToList()
            : new List<MeshGeometry3D>();
        // Outside wireframe mode the list is empty, so the lines visual is cleared and removed at
        // once.
        if (geometries.Count == 0)
        {
            _wire.Points = new Point3DCollection();
            SetChild(_wire, false);
            return;
        }
        // The field holds the token of this build, so the next UpdateWire call can cancel it.
        var cts = _wireCts = new CancellationTokenSource();
        // The build is not awaited here; its unexpected failures are passed to ReportUnexpected.
        ViewerUtil.Forget(BuildWireAsync(geometries, cts.Token), ReportUnexpected);
    }

    private async Task BuildWireAsync(List<MeshGeometry3D> geometries, CancellationToken ct)
    {
        (Point3DCollection Edges, bool Limited) result = await Task.Run(() =>
            (ModelSceneBuilder.BuildEdges(geometries, MaxWireEdges, ct, out bool limited), limited), ct);
        // A newer rebuild cancelled this one.
        if (ct.IsCancellationRequested || _closed)
            return;
        // Points come in pairs, one pair per edge, so 200,000 points report 100,000 edges in the
        // notice below.
        _wire.Points = result.Edges;
        SetChild(_wire, true);
        if (result.Limited)
            InfoBar.Show(ViewerMessageSeverity.Informational,
                $"The wireframe shows the first {ViewerUtil.N(result.Edges.Count / 2)} edges only.", true, autoHide: true);
    }

    private void UpdateHelpers()
    {
        Rect3D bounds = SceneBounds();
        bool haveBounds = !bounds.IsEmpty;
        if (haveBounds && GridToggle.IsChecked == true)
        {
            // The same grid as the model viewer's.
            ModelViewer.FitGrid(_grid, bounds);
            SetChild(_grid, true);
        }
        else
        {
            SetChild(_grid, false);
        }

        bool axes = AxesToggle.IsChecked == true;
        // The viewport's own axis indicator follows the toggle even when the scene is empty.
        Viewport.ShowCoordinateSystem = axes;
        if (haveBounds && axes)
        {
            // This is half the bounding box's diagonal. A 2×2×1 box gives sqrt(9) = 3, so radius
            // 1.5 and arrows of 0.525. The 0.05 floor keeps the arrows visible in tiny scenes.
            double radius = 0.5 * Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ);
            _axes.ArrowLengths = Math.Max(0.05, radius * 0.35);
            SetChild(_axes, true);
        }
        else
        {
            SetChild(_axes, false);
        }

        // The bounding box is the selected model's.
        if (BoundsToggle.IsChecked == true && _selectedItem is { IsVisible: true, Bounds.IsEmpty: false } selected)
        {
            // Only a visible selection with non-empty bounds gets a box; otherwise the box is
            // removed.
            _bounds.BoundingBox = selected.Bounds;
            SetChild(_bounds, true);
        }
        else
        {
            SetChild(_bounds, false);
        }
    }

    private void OnHelpersToggled(object sender, RoutedEventArgs e) => UpdateHelpers();

    /// <summary>
    /// Adds or removes a visual only when its presence differs from what is asked, so it can be
    /// called on every refresh.
    /// </summary>
    private void SetChild(Visual3D visual, bool present)
    {
        bool isChild = Viewport.Children.Contains(visual);
        if (present && !isChild)
            Viewport.Children.Add(visual);
        else if (!present && isChild)
            Viewport.Children.Remove(visual);
    }

    private void UpdateStats()
    {
        // With three items of which two are visible and built, this reads "2 of 3 models shown".
        int models = _items.Count(i => i.IsVisible && i.Model is not null);
        int triangles = _items.Where(i => i.IsVisible).Sum(i => i.Triangles);
        StatsText.Text = _items.Count == 0 ? ""
            : $"{models} of {_items.Count} model{(_items.Count == 1 ? "" : "s")} shown · {ViewerUtil.N(triangles)} triangles";
    }

    private void UpdateEmptyOverlay()
    {
        EmptyText.Text = _pedCatalog is not null
            ? "No clothing is shown. Tick a slot on the left, or use “Default outfit”."
            : "The scene is empty. Use “Add model…” to place a model.";
        // The overlay shows only after an open task has completed and the window is idle; a null
        // _openTask keeps it hidden.
        EmptyOverlay.Visibility = _items.Count == 0 && !IsBusy && _openTask is { IsCompleted: true }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateCommandStates()
    {
        // A null ExportButton means the XAML fields are not set yet.
        if (ExportButton is null)
            return;
        bool busy = IsBusy;
        ExportButton.IsEnabled = !busy && _selectedItem is { CurrentDrawable: not null, Loader: not null };
        FitButton.IsEnabled = !SceneBounds().IsEmpty;
        AddModelButton.IsEnabled = !busy;
        ResetAllButton.IsEnabled = !busy && _selectedItem is not null;
        UpdateTextureButtons();
    }

    // ---- Camera ---------------------------------------------------------

    /// <summary>Frames the scene the first time it has something to show.</summary>
    private void FrameSceneOnce()
    {
        if (_cameraFramed)
            return;
        Rect3D bounds = SceneBounds();
        if (bounds.IsEmpty)
            return;
        // The flag is set even when ResetCamera only defers the framing, so the scene is framed at
        // most once.
        _cameraFramed = true;
        ResetCamera(bounds);
    }

    private void ZoomExtents()
    {
        Rect3D bounds = SceneBounds();
        if (bounds.IsEmpty)
            return;
        // If the animated zoom throws, the camera is placed directly instead.
        try { Viewport.ZoomExtents(bounds, animationTime: 250); }
        catch (Exception) { ResetCamera(bounds); }
    }

    private void OnFitClick(object sender, RoutedEventArgs e) => ZoomExtents();

    private void ResetCamera(Rect3D bounds)
    {
        // A viewport without a size yet is framed once it has one.
        if (!Viewport.IsLoaded || Viewport.ActualWidth < 1 || Viewport.ActualHeight < 1)
        {
            // A later call overwrites earlier bounds, so only the latest request is framed.
            _pendingCameraBounds = bounds;
            return;
        }
        _pendingCameraBounds = null;
        // The studio mostly shows peds, so it looks from the ped angle when any ped part is shown.
        ModelViewer.PlaceCamera(Viewport, bounds, _items.Any(i => i.IsPedComponent));
        UpdateHeadLight();
    }

    private void ApplyPendingCamera()
    {
        if (_pendingCameraBounds is not null && Viewport.ActualWidth >= 1 && Viewport.ActualHeight >= 1)
        {
            // Running at Loaded priority lets layout finish first. The pending bounds are read
            // again at run time because an earlier ResetCamera may have cleared them.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_pendingCameraBounds is { } bounds)
                    ResetCamera(bounds);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void UpdateHeadLight()
    {
        if (Viewport.Camera is not { } camera || camera.LookDirection.LengthSquared <= 0)
            return;
        var look = camera.LookDirection;
        // The direction is normalised so the -0.35 tilt is the same at any zoom; looking along
        // (0,1,0) gives (0,1,-0.35).
        look.Normalize();
        // Lit from slightly above the camera.
        _headLight.Direction = look + new Vector3D(0, 0, -0.35);
    }

    // ---- Picking --------------------------------------------------------

    private void OnViewportMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The press position is kept so mouse-up can tell a click from a camera drag.
        _clickStart = e.GetPosition(Viewport);
        _clickTracking = true;
    }

    private void OnViewportMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_clickTracking)
            return;
        _clickTracking = false;
        // A release more than 4 units from the press counts as a drag and picks nothing.
        Point position = e.GetPosition(Viewport);
        // A drag turned the camera; only a click picks.
        if ((position - _clickStart).Length > 4)
            return;
        (StudioSceneItem Item, StudioMesh Mesh)? hit = null;
        // The first hit whose model is in _modelMap stops the test; helpers and wire lines are not
        // in the map and are passed over.
        VisualTreeHelper.HitTest(Viewport.Viewport, null, result =>
        {
            if (result is RayMeshGeometry3DHitTestResult { ModelHit: GeometryModel3D model } && _modelMap.TryGetValue(model, out var found))
            {
                hit = found;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(e.GetPosition(Viewport.Viewport)));
        // A mesh tied to a texture slot selects that slot; any other mesh selects its whole item.
        if (hit is not { } picked)
            return;
        if (picked.Mesh.Slot is { } slot)
            SelectTextureSlot(slot);
        else
            SelectItem(picked.Item);
    }

    // ---- Background and theme -------------------------------------------

    private void OnBackgroundChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized)
            return;
        ApplyBackground();
    }

    private void ApplyBackground()
    {
        // Index 1 is dark, 2 is mid grey and 3 is light. The default binds to a theme resource, so
        // it follows theme changes on its own.
        switch (BackgroundCombo.SelectedIndex)
        {
            case 1:
                ViewportHost.Background = ModelViewer.Frozen(Color.FromRgb(0x1E, 0x1E, 0x1E));
                break;
            case 2:
                ViewportHost.Background = ModelViewer.Frozen(Color.FromRgb(0x6E, 0x6E, 0x6E));
                break;
            case 3:
                ViewportHost.Background = ModelViewer.Frozen(Color.FromRgb(0xE8, 0xE8, 0xE8));
                break;
            default:
                ViewportHost.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
                break;
        }
        // The wire, box and grid colours depend on the background, so they are recomputed with it.
        UpdateWireColor();
    }

    /// <summary>
    /// The fixed dark and mid-grey backgrounds both count as dark; the default asks the theme.
    /// </summary>
    private bool HasDarkBackground() => BackgroundCombo.SelectedIndex switch
    {
        1 or 2 => true,
        3 => false,
        _ => ViewerTheme.IsDark(this),
    };

    private void UpdateWireColor()
    {
        bool dark = HasDarkBackground();
        // Light colours are used on dark backgrounds and deep colours on light ones, so the lines
        // stay readable.
        _wire.Color = dark ? Color.FromRgb(0x9C, 0xC8, 0xFF) : Color.FromRgb(0x1A, 0x4C, 0x9A);
        _bounds.Color = dark ? Color.FromRgb(0xFF, 0xC8, 0x3C) : Color.FromRgb(0xC0, 0x6A, 0x00);
        _grid.Fill = ModelViewer.Frozen(dark ? Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x50, 0x00, 0x00, 0x00));
        Viewport.CoordinateSystemLabelForeground = dark ? Brushes.WhiteSmoke : Brushes.Black;
    }

    private void OnThemeChanged()
    {
        ApplyBackground();
        // Black is used when the theme brush cannot be found.
        var text = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.Black;
        Viewport.Foreground = text;
        Viewport.TextBrush = text;
        Viewport.InfoForeground = text;
    }
}
