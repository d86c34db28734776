/*
 * Shows a loaded model file in a Helix 3D viewport. ShowModel fills the drawable picker,
 * LoadDrawable fills the LOD picker, and LoadLodAsync builds the chosen LOD's meshes on a worker
 * thread before ApplyBuilt turns them into mesh list items and scene models. The LOD build, the
 * texture loads and the wireframe edge build all run asynchronously, and each captures the
 * _version counter; a result that arrives after the counter has moved on (a new model, drawable or
 * LOD) is dropped. Render mode, mesh visibility and the helper toggles decide which models sit in
 * the shared mesh group and which helper visuals are attached to the viewport. Camera resets wait
 * until the viewport has a real size, the stats and material panels are recomputed from the mesh
 * items, and export writes the current drawable and LOD to OBJ or GLB on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers;

public partial class ModelViewer : UserControl, IThemeAwareViewer
{
    /// <summary>
    /// Edge cap passed to BuildEdges; when the builder reports it was reached, the status line
    /// reads "limited to" instead of the plain edge count.
    /// </summary>
    private const int MaxWireEdges = 150_000;

    /// <summary>
    /// Shared frozen materials, so one instance can serve as front and back material of every mesh.
    /// NeutralMaterial is the fallback for untextured or failed meshes; SolidMaterial replaces
    /// every material in Solid mode.
    /// </summary>
    private static readonly Material NeutralMaterial = CreateNeutralMaterial();
    private static readonly Material SolidMaterial = CreateSolidMaterial();

    /// <summary>
    /// The single group shown by _modelVisual; RebuildVisibleGroup refills it with the visible
    /// meshes' models only, and leaves it empty in Wireframe mode.
    /// </summary>
    private readonly Model3DGroup _meshGroup;
    private readonly ModelVisual3D _modelVisual;
    private readonly ModelVisual3D _lightsVisual;
    /// <summary>
    /// Re-aimed by UpdateHeadLight on every camera change, so the lit side follows the view.
    /// </summary>
    private readonly DirectionalLight _headLight;
    /// <summary>
    /// Helper visuals are attached to or detached from the viewport by SetChild rather than hidden;
    /// _wire holds the edge point pairs produced by BuildWireAsync.
    /// </summary>
    private readonly GridLinesVisual3D _grid;
    private readonly CoordinateSystemVisual3D _axes;
    private readonly BoundingBoxWireFrameVisual3D _bounds;
    private readonly LinesVisual3D _wire;

    /// <summary>
    /// Per-model state; Clear resets all of it.
    /// </summary>
    private ModelFile? _model;
    private ModelTextureLoader? _textures;
    /// <summary>
    /// Cancelled by Clear; its token is handed to the texture loader, so clearing stops that
    /// model's texture work. It starts non-null so Clear never needs a null check.
    /// </summary>
    private CancellationTokenSource _modelCts;
    private CancellationTokenSource? _lodCts;
    private CancellationTokenSource? _wireCts;
    /// <summary>
    /// Index into model.Drawables, -2 for the combined whole-ped drawable, -1 for none;
    /// CurrentDrawable decodes it.
    /// </summary>
    private int _drawableIndex = -1;
    private ModelDrawable? _wholePed;
    /// <summary>
    /// Stays -1 until LoadLodAsync accepts an index; stats and export read it.
    /// </summary>
    private int _lodIndex = -1;
    private List<ModelMeshItem> _meshItems = new();
    private Rect3D _sceneBounds = Rect3D.Empty;
    /// <summary>
    /// Bounds of a camera reset asked for before the viewport was loaded and sized;
    /// ApplyPendingCamera replays it, and a later request overwrites an earlier one.
    /// </summary>
    private Rect3D? _pendingCameraBounds;
    /// <summary>
    /// Generation counter bumped by Clear, LoadLodAsync and the no-geometry path; async work
    /// compares its captured value on return and discards stale results.
    /// </summary>
    private int _version;

    /// <summary>
    /// Set while combos are filled or cleared from code, so the selection handlers do not start
    /// loads of their own.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Keeps the export button disabled and makes ExportAsync return early while an export runs.
    /// </summary>
    private bool _busyExporting;
    private RenderMode _mode = RenderMode.Textured;
    /// <summary>
    /// The only text RenderStatusText ever shows; empty when no wireframe is drawn.
    /// </summary>
    private string _wireStatus = "";

    public ModelViewer()
    {
        _meshGroup = new Model3DGroup();
        _modelVisual = new ModelVisual3D();
        _lightsVisual = new ModelVisual3D();
        _headLight = new DirectionalLight(Color.FromRgb(0xA8, 0xA8, 0xA8), new Vector3D(-1, -1, -1));
        _grid = new GridLinesVisual3D();
        _axes = new CoordinateSystemVisual3D();
        _bounds = new BoundingBoxWireFrameVisual3D { Thickness = 1.5 };
        // The small depth offset keeps edge lines drawn over the faces they lie on.
        _wire = new LinesVisual3D { Thickness = 1.0, DepthOffset = 0.0001 };
        // Created here so Clear can cancel it even before the first model arrives.
        _modelCts = new CancellationTokenSource();

        // Named elements such as Viewport exist only after this call, so everything that touches
        // them comes below.
        InitializeComponent();

        SetUpCamera(Viewport);

        Viewport.CameraChanged += (_, _) => UpdateHeadLight();
        // Gives ViewportPivot the VisibleBounds callback together with the model and wire visuals.
        ViewportPivot.Attach(Viewport, VisibleBounds, _modelVisual, _wire);

        // Only lights, grid, axes and the model visual are added now; the bounds box and wire are
        // attached later on demand through SetChild.
        _lightsVisual.Content = CreateLights(_headLight);
        _modelVisual.Content = _meshGroup;

        Viewport.Children.Add(_lightsVisual);
        Viewport.Children.Add(_grid);
        Viewport.Children.Add(_axes);
        Viewport.Children.Add(_modelVisual);

        // The grid lies in the XY plane with Z as its normal, matching the Z-up camera.
        _grid.Normal = new Vector3D(0, 0, 1);
        _grid.LengthDirection = new Vector3D(1, 0, 0);

        // Both events replay a camera reset that ResetCamera deferred; whichever arrives once the
        // viewport has a size applies it.
        Viewport.SizeChanged += (_, _) => ApplyPendingCamera();
        Viewport.Loaded += (_, _) => ApplyPendingCamera();
        PreviewKeyDown += OnViewerKeyDown;

        // Running OnThemeChanged once here sets background, grid and wire colours and the text
        // brushes before any theme change occurs.
        ViewerTheme.Attach(this);
        OnThemeChanged();
        UpdateStats();
        UpdateCommandStates();
    }

    /// <summary>The Z-up camera and the mouse gestures of a model view (Drawable Studio's too).</summary>
    internal static void SetUpCamera(HelixViewport3D viewport)
    {
        // LookDirection is the negated position, so the initial camera looks straight at the
        // origin from (6, 8, 5).
        viewport.Camera = new PerspectiveCamera
        {
            Position = new Point3D(6, 8, 5),
            LookDirection = new Vector3D(-6, -8, -5),
            UpDirection = new Vector3D(0, 0, 1),
            FieldOfView = 45,
            NearPlaneDistance = 0.01,
        };
        // Left or right drag rotates; middle drag or Shift plus left drag pans.
        viewport.RotateGesture = new MouseGesture(MouseAction.LeftClick);
        viewport.RotateGesture2 = new MouseGesture(MouseAction.RightClick);
        viewport.PanGesture = new MouseGesture(MouseAction.MiddleClick);
        viewport.PanGesture2 = new MouseGesture(MouseAction.LeftClick, ModifierKeys.Shift);
    }

    /// <summary>A fixed ambient light, the head light and a weak fill light.</summary>
    internal static Model3DGroup CreateLights(DirectionalLight headLight) => new()
    {
        Children =
        {
            new AmbientLight(Color.FromRgb(0x48, 0x48, 0x48)),
            headLight,
            new DirectionalLight(Color.FromRgb(0x30, 0x30, 0x30), new Vector3D(0.3, 0.4, -1)),
        },
    };

    /// <summary>
    /// Clears the viewer, fills the drawable combo and loads the chosen drawable with a camera
    /// reset. Any exception becomes an error overlay, and the finally block always refreshes the
    /// command buttons.
    /// </summary>
    public void ShowModel(ModelFile model, TextureResolver textureResolver, string title)
    {
        try
        {
            ViewerUtil.EnsureDispatcherContext(Dispatcher);
            Clear();

            // Title falls back from the given title to the model name to "Model"; it runs before
            // the null check so a null model still gets a title.
            TitleText.Text = string.IsNullOrWhiteSpace(title)
                ? (!string.IsNullOrEmpty(model?.Name) ? model!.Name! : "Model")
                : title;

            if (model is null)
            {
                ShowMessage("No model to display.", isError: true);
                return;
            }

            _model = model;
            // A fresh token source replaces the one Clear just cancelled, and the new texture
            // loader is bound to it.
            _modelCts = new CancellationTokenSource();
            _textures = new ModelTextureLoader(model, textureResolver, _modelCts.Token);

            var drawables = model.Drawables;
            string kind = model.Type switch
            {
                ModelFileType.Drawable => "Drawable",
                ModelFileType.DrawableDictionary => "Drawable dictionary",
                ModelFileType.Fragment => "Fragment",
                ModelFileType.Bounds => "Collisions",
                _ => model.Type.ToString(),
            };
            // For example, a Fragment with 3 drawables and resource version 7 reads "Fragment · 3
            // drawables · v7"; one drawable and version 0 reads "Fragment · 1 drawable".
            SubtitleText.Text = $"{kind} · {drawables.Count} drawable{(drawables.Count == 1 ? "" : "s")}"
                + (model.ResourceVersion > 0 ? $" · v{model.ResourceVersion}" : "");

            if (drawables.Count == 0)
            {
                ShowMessage("This file contains no drawables.");
                return;
            }

            // Suppressed so adding items and setting SelectedIndex do not fire OnDrawableChanged;
            // LoadDrawable is called explicitly below.
            _suppressEvents = true;

            // When FindParts returns part indices, those drawables are combined into one whole-ped
            // drawable, offered first in the combo with Tag -2, which CurrentDrawable maps to
            // _wholePed.
            var parts = WholePed.FindParts(model);
            if (parts is not null)
            {
                _wholePed = WholePed.Combine(model.Name, parts.Select(i => drawables[i]).ToList());
                DrawableCombo.Items.Add(new ComboBoxItem
                {
                    Content = WholePed.Label(parts.Count),
                    Tag = -2,
                    ToolTip = WholePed.ToolTip(model, parts),
                });
            }

            // First drawable with at least one LOD; stays -1 when none has geometry.
            int firstRenderable = -1;
            for (int i = 0; i < drawables.Count; i++)
            {
                var drawable = drawables[i];
                string name = !string.IsNullOrEmpty(drawable?.Name) ? drawable!.Name! : $"drawable_{i}";
                int lods = drawable?.Lods.Count ?? 0;
                if (firstRenderable < 0 && lods > 0)
                    firstRenderable = i;

                // Tag holds the index into model.Drawables; labels are numbered only when there
                // are several drawables.
                DrawableCombo.Items.Add(new ComboBoxItem
                {
                    Content = drawables.Count > 1 ? $"{i + 1}. {name}" : name,
                    Tag = i,
                    ToolTip = lods == 0 ? $"{name} (no geometry)" : name,
                });
            }
            // Enabled only for more than one drawable, even when the whole-ped entry makes a
            // second combo item.
            DrawableCombo.IsEnabled = drawables.Count > 1;

            // The whole-ped entry sits at combo position 0. Otherwise the drawable index equals
            // the combo position; for LOD counts 0, 2, 1 firstRenderable is 1, and when no
            // drawable has LODs Math.Max falls back to 0.
            int selected = _wholePed is not null ? -2 : Math.Max(0, firstRenderable);
            DrawableCombo.SelectedIndex = _wholePed is not null ? 0 : selected;
            _suppressEvents = false;

            LoadDrawable(selected, resetCamera: true);
        }
        catch (Exception ex)
        {
            // Reset here because the exception may be thrown while suppression is on, which would
            // leave both combos ignoring the user.
            _suppressEvents = false;
            ShowMessage("Could not display the model: " + ViewerUtil.Describe(ex), isError: true);
        }
        finally
        {
            UpdateCommandStates();
        }
    }

    /// <summary>
    /// Bumps the version first so any LOD build, texture load or wire build that finishes later
    /// sees a mismatch, then cancels all three token sources.
    /// </summary>
    public void Clear()
    {
        _version++;
        _modelCts.Cancel();
        _lodCts?.Cancel();
        _wireCts?.Cancel();

        _model = null;
        _textures = null;
        _wholePed = null;
        _drawableIndex = _lodIndex = -1;
        _sceneBounds = Rect3D.Empty;
        _pendingCameraBounds = null;

        // Unhooks the old items so their visibility toggles no longer reach this viewer.
        foreach (var item in _meshItems)
            item.VisibilityChanged -= OnMeshVisibilityChanged;
        _meshItems = new List<ModelMeshItem>();

        MeshList.ItemsSource = null;
        _meshGroup.Children.Clear();
        _wire.Points = new Point3DCollection();
        SetChild(_wire, false);
        SetChild(_bounds, false);
        _wireStatus = "";

        // Clearing the combos changes their selection; suppression keeps that from reaching the
        // handlers.
        _suppressEvents = true;
        DrawableCombo.Items.Clear();
        LodCombo.Items.Clear();
        _suppressEvents = false;

        TitleText.Text = "Model";
        SubtitleText.Text = "";
        InfoBar.Hide();
        LoadingOverlay.Visibility = Visibility.Collapsed;
        MessageOverlay.Visibility = Visibility.Collapsed;
        MaterialPanel.Visibility = Visibility.Collapsed;
        MeshHeaderText.Text = "MESHES";

        // With empty bounds and no items, the helpers detach grid, axes and bounds box, and stats
        // show "Model: none".
        UpdateHelpers();
        UpdateStats();
        UpdateRenderStatus();
        UpdateCommandStates();
    }

    /// <summary>
    /// -2 selects the whole-ped drawable; no model or an out-of-range index gives null.
    /// </summary>
    private ModelDrawable? CurrentDrawable =>
        _drawableIndex == -2 ? _wholePed
        : _model is null || _drawableIndex < 0 || _drawableIndex >= _model.Drawables.Count ? null
        : _model.Drawables[_drawableIndex];

    /// <summary>
    /// Ignores selections made from code; a user choice loads the drawable and reframes the camera.
    /// </summary>
    private void OnDrawableChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        if (DrawableCombo.SelectedItem is ComboBoxItem { Tag: int index })
            LoadDrawable(index, resetCamera: true);
    }

    /// <summary>
    /// A LOD switch keeps the current camera so the user can compare LODs from the same angle.
    /// </summary>
    private void OnLodChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents) return;
        if (LodCombo.SelectedItem is ComboBoxItem { Tag: int index })
            ViewerUtil.Forget(LoadLodAsync(index, resetCamera: false), ReportUnexpected);
    }

    /// <summary>
    /// Rebuilds the LOD combo for the selected drawable and starts loading LOD 0, or shows an empty
    /// scene when the drawable has no LODs.
    /// </summary>
    private void LoadDrawable(int index, bool resetCamera)
    {
        _drawableIndex = index;
        var drawable = CurrentDrawable;

        _suppressEvents = true;
        LodCombo.Items.Clear();
        int lodCount = drawable?.Lods.Count ?? 0;
        for (int i = 0; i < lodCount; i++)
        {
            var lod = drawable!.Lods[i];
            string tris;
            // TotalTriangles can throw on bad data; the label then shows "?" rather than aborting
            // the whole combo, e.g. "LOD 0 — ? tris".
            try { tris = ViewerUtil.N(drawable.TotalTriangles(i)); }
            catch (Exception) { tris = "?"; }
            string name = !string.IsNullOrEmpty(lod?.Name) ? lod!.Name! : $"LOD {i}";
            LodCombo.Items.Add(new ComboBoxItem { Content = $"{name} — {tris} tris", Tag = i });
        }
        LodCombo.IsEnabled = lodCount > 1;
        // Selects the first LOD to match the LoadLodAsync(0) call below; suppression stops that
        // selection from starting a second load.
        LodCombo.SelectedIndex = lodCount > 0 ? 0 : -1;
        _suppressEvents = false;

        // No LODs: the version bump and cancel keep a still-running build from the previous
        // drawable from overwriting this one, and an empty LOD clears the meshes while stats keep
        // this drawable.
        if (lodCount == 0)
        {
            _version++;
            _lodCts?.Cancel();
            ApplyBuilt(new BuiltLod { Meshes = System.Array.Empty<BuiltMesh>() }, drawable, resetCamera);
            ShowMessage("This drawable has no geometry.");
            return;
        }

        ViewerUtil.Forget(LoadLodAsync(0, resetCamera), ReportUnexpected);
    }

    /// <summary>
    /// Builds one LOD off the UI thread and applies it unless a newer request or a Clear happened
    /// meanwhile. Out-of-range indices are ignored.
    /// </summary>
    private async Task LoadLodAsync(int lodIndex, bool resetCamera)
    {
        var drawable = CurrentDrawable;
        if (drawable is null || lodIndex < 0 || lodIndex >= drawable.Lods.Count)
            return;
        _lodIndex = lodIndex;

        // Only the latest request keeps a matching version; the previous build is also cancelled
        // through its token.
        int version = ++_version;
        _lodCts?.Cancel();
        _lodCts = new CancellationTokenSource();
        var ct = _lodCts.Token;

        var lod = drawable.Lods[lodIndex];

        MessageOverlay.Visibility = Visibility.Collapsed;
        LoadingText.Text = "Building geometry…";
        LoadingOverlay.Visibility = Visibility.Visible;

        BuiltLod built;
        try
        {
            if (lod is null)
                throw new InvalidOperationException("The LOD is missing.");
            // The token goes to both Task.Run and Build; the await resumes on the UI thread, where
            // the overlays and scene are touched.
            built = await Task.Run(() => ModelSceneBuilder.Build(lod, ct), ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer request or Clear now owns the overlays, so nothing is
            // touched.
            return;
        }
        catch (Exception ex)
        {
            // A failure from a stale build is ignored; a current one shows an empty scene with the
            // error and leaves the camera where it is.
            if (version != _version) return;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ApplyBuilt(new BuiltLod { Meshes = System.Array.Empty<BuiltMesh>() }, drawable, resetCamera: false);
            ShowMessage("Could not build the geometry: " + ViewerUtil.Describe(ex), isError: true);
            return;
        }

        // A build that completed after a newer request started is dropped.
        if (version != _version) return;

        LoadingOverlay.Visibility = Visibility.Collapsed;
        ApplyBuilt(built, drawable, resetCamera);
    }

    /// <summary>
    /// Turns built meshes into mesh list items and scene models, then refreshes helpers, camera,
    /// wire, warnings, textures and stats in that order.
    /// </summary>
    private void ApplyBuilt(BuiltLod built, ModelDrawable? drawable, bool resetCamera)
    {
        foreach (var item in _meshItems)
            item.VisibilityChanged -= OnMeshVisibilityChanged;

        var items = new List<ModelMeshItem>(built.Meshes.Count);
        var materials = drawable?.Materials;
        foreach (var mesh in built.Meshes)
        {
            // Material is looked up by MaterialIndex; a negative or out-of-range index gives null,
            // which the details panel shows as "(missing)" or "none".
            var material = materials is { } m && mesh.MaterialIndex >= 0 && mesh.MaterialIndex < m.Count
                ? m[mesh.MaterialIndex] : null;
            var item = new ModelMeshItem(mesh, material);
            // Meshes without geometry still get a list item but no Model, so they never enter the
            // scene and do not count in stats or command states.
            if (mesh.Geometry is not null)
                item.Model = new GeometryModel3D(mesh.Geometry, NeutralMaterial) { BackMaterial = NeutralMaterial };
            // The neutral material stays until ApplyTextureAsync delivers the texture.
            if (item.DiffuseName is not null)
                item.TextureStatus = "loading texture…";
            item.VisibilityChanged += OnMeshVisibilityChanged;
            items.Add(item);
        }
        _meshItems = items;

        MeshList.ItemsSource = items;
        MeshHeaderText.Text = items.Count == 0 ? "MESHES" : $"MESHES ({items.Count})";
        MaterialPanel.Visibility = Visibility.Collapsed;

        // The group is rebuilt before materials are applied, so Solid mode can override every
        // model's material.
        RebuildVisibleGroup();
        ApplyMaterials();

        // Scene bounds cover every built mesh regardless of visibility; grid, axes, camera reset
        // and the Size stat all use them.
        _sceneBounds = ModelSceneBuilder.Union(built.Meshes);
        UpdateHelpers();
        if (resetCamera)
            ResetCamera(_sceneBounds);
        UpdateWire();

        // "no triangles" warnings are left out of the info bar but still appear as the Problem
        // row. With 5 problem meshes the text lists the first 3 and ends with "; …".
        var problems = built.Meshes.Where(m => m.Warning is not null and not "no triangles").ToList();
        if (problems.Count > 0)
        {
            string sample = string.Join("; ", problems.Take(3).Select(m => m.Name + ": " + m.Warning));
            InfoBar.Show(ViewerMessageSeverity.Warning,
                $"{problems.Count} mesh{(problems.Count == 1 ? " has" : "es have")} problems ({sample}{(problems.Count > 3 ? "; …" : "")}).",
                autoHide: true);
        }
        else
        {
            InfoBar.Hide();
        }

        // An empty mesh list takes the else branch, which is why the no-LOD and failure paths call
        // ShowMessage after ApplyBuilt.
        if (built.Meshes.Count > 0 && built.Meshes.All(m => m.Geometry is null))
            ShowMessage("This LOD has no displayable geometry.");
        else
            MessageOverlay.Visibility = Visibility.Collapsed;

        // Texture loads are tagged with the current version so loads for a replaced LOD are
        // discarded.
        StartTextureLoads(_version);
        UpdateStats();
        UpdateCommandStates();
    }

    /// <summary>
    /// Groups meshes by lowercased diffuse name and alpha mode, so each distinct pair is requested
    /// once and the result is shared by the whole group. "Body" and "body" with one alpha mode give
    /// one request; the same name under two alpha modes gives two.
    /// </summary>
    private void StartTextureLoads(int version)
    {
        if (_textures is null) return;

        var byKey = _meshItems
            .Where(i => !string.IsNullOrEmpty(i.DiffuseName))
            .GroupBy(i => (name: i.DiffuseName!.ToLowerInvariant(), alpha: ModelTextureLoader.AlphaModeFor(i.Material)));

        foreach (var group in byKey)
        {
            var items = group.ToList();
            // The request uses the first item's original casing of the name.
            ViewerUtil.Forget(ApplyTextureAsync(items[0].DiffuseName!, group.Key.alpha, items, version), ReportUnexpected);
        }

        // An empty (not null) diffuse name marks "no diffuse texture"; null names get no status at
        // all.
        foreach (var item in _meshItems.Where(i => i.DiffuseName is { Length: 0 }))
            item.TextureStatus = "no diffuse texture";
    }

    /// <summary>
    /// Loads one texture and applies it to every mesh in its group. The loader is read once at the
    /// start, so Clear nulling _textures later does not affect this call; the drawable index is
    /// read at call time.
    /// </summary>
    private async Task ApplyTextureAsync(string name, TextureAlphaMode alpha, List<ModelMeshItem> items, int version)
    {
        var loader = _textures;
        if (loader is null) return;

        ModelTextureResult result;
        try
        {
            result = await loader.GetAsync(_drawableIndex, name, alpha);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Other exceptions become a Failed result carrying the described error, so the meshes
            // still get a status.
            result = new ModelTextureResult(TextureSource.Failed, null, ViewerUtil.Describe(ex));
        }

        // Results for an older LOD, drawable or model are dropped.
        if (version != _version) return;

        string status = result.Source switch
        {
            TextureSource.Embedded => "embedded texture",
            TextureSource.Resolver => "external texture",
            TextureSource.Missing => "texture not found",
            _ => "texture failed to load",
        };
        // Detail is appended only for failed loads without a material, giving "texture failed to
        // load: " followed by the error.
        if (result.Material is null && result.Detail is { Length: > 0 } && result.Source == TextureSource.Failed)
            status = status + ": " + result.Detail;

        // The texture is stored on every item, but the scene material changes only in Textured
        // mode; ApplyMaterials picks it up when the user switches back.
        foreach (var item in items)
        {
            item.TextureMaterial = result.Material;
            item.TextureStatus = status;
            item.TextureMissing = result.Material is null;
            if (_mode == RenderMode.Textured && item.Model is not null)
            {
                var material = result.Material ?? NeutralMaterial;
                item.Model.Material = material;
                item.Model.BackMaterial = material;
            }
        }
        // Refreshes the "loaded" texture count in the stats.
        UpdateStats();
    }

    /// <summary>
    /// Any visibility change refreshes the scene group, the bounds box, the wire and the stats.
    /// </summary>
    private void OnMeshVisibilityChanged(object? sender, EventArgs e)
    {
        RebuildVisibleGroup();
        UpdateHelpers();
        UpdateWire();
        UpdateStats();
    }

    private void OnShowAllMeshes(object sender, RoutedEventArgs e) => SetAllVisible(true);
    private void OnHideAllMeshes(object sender, RoutedEventArgs e) => SetAllVisible(false);

    /// <summary>
    /// Changes every item through SetVisibleSilently and then runs one refresh for the whole batch.
    /// </summary>
    private void SetAllVisible(bool visible)
    {
        foreach (var item in _meshItems)
            item.SetVisibleSilently(visible);
        OnMeshVisibilityChanged(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// In Wireframe mode the group stays empty so only the line visual is visible.
    /// </summary>
    private void RebuildVisibleGroup()
    {
        _meshGroup.Children.Clear();
        if (_mode == RenderMode.Wireframe) return;
        foreach (var item in _meshItems)
        {
            if (item.IsVisible && item.Model is not null)
                _meshGroup.Children.Add(item.Model);
        }
    }

    /// <summary>
    /// Solid overrides everything; otherwise the loaded texture or the neutral fallback. Wireframe
    /// mode assigns the same materials, so they are right when the user leaves it.
    /// </summary>
    private void ApplyMaterials()
    {
        foreach (var item in _meshItems)
        {
            if (item.Model is null) continue;
            var material = _mode == RenderMode.Solid
                ? SolidMaterial
                : item.TextureMaterial ?? NeutralMaterial;
            item.Model.Material = material;
            item.Model.BackMaterial = material;
        }
    }

    /// <summary>
    /// Items that are switched on and have a scene model.
    /// </summary>
    private IEnumerable<ModelMeshItem> VisibleItems =>
        _meshItems.Where(i => i.IsVisible && i.Model is not null);

    /// <summary>
    /// Falls back to the whole scene bounds when nothing visible has bounds.
    /// </summary>
    private Rect3D VisibleBounds()
    {
        var bounds = ModelSceneBuilder.Union(VisibleItems.Select(i => i.Mesh));
        return bounds.IsEmpty ? _sceneBounds : bounds;
    }

    /// <summary>Sizes the grid in round steps to about 2.5 times the bounds and puts it under them.</summary>
    internal static void FitGrid(GridLinesVisual3D grid, Rect3D bounds)
    {
        // Extent is the largest side, at least 0.1. For a 4 × 2 × 1.8 box the extent is 4; if
        // NiceStep(0.5) returns 0.5 then major is 2.5, size is Ceiling(10 / 2.5) × 2.5 = 10, and
        // thickness is max(0.01, 0.008) = 0.01.
        double extent = Math.Max(Math.Max(bounds.SizeX, bounds.SizeY), Math.Max(bounds.SizeZ, 0.1));
        double minor = ModelSceneBuilder.NiceStep(extent / 8.0);
        double size = Math.Ceiling(extent * 2.5 / (minor * 5.0)) * minor * 5.0;
        grid.MinorDistance = minor;
        grid.MajorDistance = minor * 5.0;
        grid.Width = size;
        grid.Length = size;
        grid.Thickness = Math.Max(minor * 0.02, size * 0.0008);
        // The centre snaps to multiples of the minor step so lines fall on round coordinates, and
        // the grid sits at the bottom face of the bounds.
        grid.Center = new Point3D(
            Math.Round((bounds.X + bounds.SizeX / 2) / minor) * minor,
            Math.Round((bounds.Y + bounds.SizeY / 2) / minor) * minor,
            bounds.Z);
    }

    /// <summary>
    /// Grid and axes are sized from the whole scene bounds, while the bounds box follows the
    /// visible meshes only.
    /// </summary>
    private void UpdateHelpers()
    {
        var bounds = _sceneBounds;
        bool haveBounds = !bounds.IsEmpty;

        if (haveBounds && GridToggle.IsChecked == true)
        {
            FitGrid(_grid, bounds);
            SetChild(_grid, true);
        }
        else
        {
            SetChild(_grid, false);
        }

        bool axes = AxesToggle.IsChecked == true;
        // The viewport's own corner coordinate system follows the same toggle as the in-scene
        // axes.
        Viewport.ShowCoordinateSystem = axes;
        if (haveBounds && axes)
        {
            // Arrows are 35% of half the diagonal, at least 0.05; a 2 × 2 × 1 box has diagonal 3,
            // radius 1.5 and arrows 0.525.
            double radius = 0.5 * System.Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ);
            _axes.ArrowLengths = System.Math.Max(0.05, radius * 0.35);
            SetChild(_axes, true);
        }
        else
        {
            SetChild(_axes, false);
        }

        var meshBounds = ModelSceneBuilder.Union(VisibleItems.Select(i => i.Mesh));
        if (BoundsToggle.IsChecked == true && !meshBounds.IsEmpty)
        {
            _bounds.BoundingBox = meshBounds;
            SetChild(_bounds, true);
        }
        else
        {
            SetChild(_bounds, false);
        }
    }

    /// <summary>
    /// Cancels any running edge build and starts a new one for the visible meshes when Wireframe
    /// mode or the wire toggle asks for lines.
    /// </summary>
    private void UpdateWire()
    {
        _wireCts?.Cancel();

        var geometries = _mode == RenderMode.Wireframe || WireToggle.IsChecked == true
            ? VisibleItems.Select(i => i.Mesh.Geometry).ToList()
            : new List<MeshGeometry3D>();

        // Nothing to draw, so the wire is cleared synchronously and the status emptied.
        if (geometries.Count == 0)
        {
            _wire.Points = new Point3DCollection();
            SetChild(_wire, false);
            _wireStatus = "";
            UpdateRenderStatus();
            return;
        }

        var cts = _wireCts = new CancellationTokenSource();
        // Captures the version so a model or LOD change during the build discards its edges.
        int version = _version;
        ViewerUtil.Forget(BuildWireAsync(geometries, cts.Token, version), ReportUnexpected);
    }

    /// <summary>
    /// BuildEdges reports the cap through an out parameter, which cannot leave the lambda, so it
    /// comes back inside a tuple.
    /// </summary>
    private async Task BuildWireAsync(List<MeshGeometry3D> geometries, CancellationToken ct, int version)
    {
        Point3DCollection edges;
        bool limited;
        try
        {
            (Point3DCollection edges, bool limited) result = await Task.Run(() =>
                (ModelSceneBuilder.BuildEdges(geometries, MaxWireEdges, ct, out bool l), l), ct);
            edges = result.edges;
            limited = result.limited;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // A failure shows only in the status line; the previous wire stays attached.
            _wireStatus = "Wireframe unavailable: " + ViewerUtil.Describe(ex);
            UpdateRenderStatus();
            return;
        }

        // The token catches a newer UpdateWire, the version catches a new LOD or model.
        if (ct.IsCancellationRequested || version != _version)
            return;

        _wire.Points = edges;
        SetChild(_wire, true);
        // Points come in pairs, one pair per edge, so 300 points make 150 edges.
        int count = edges.Count / 2;
        _wireStatus = limited ? $"Wireframe limited to {ViewerUtil.N(count)} edges" : $"Wireframe: {ViewerUtil.N(count)} edges";
        UpdateRenderStatus();
    }

    private void UpdateRenderStatus()
    {
        RenderStatusText.Text = _wireStatus;
    }

    /// <summary>
    /// Adds or removes only when needed, so repeated calls never add the same visual twice.
    /// </summary>
    private void SetChild(Visual3D visual, bool present)
    {
        bool isChild = Viewport.Children.Contains(visual);
        if (present && !isChild)
            Viewport.Children.Add(visual);
        else if (!present && isChild)
            Viewport.Children.Remove(visual);
    }

    /// <summary>
    /// The head light points along the normalized look direction tilted down by 0.35 in Z; a
    /// zero-length look direction is skipped.
    /// </summary>
    private void UpdateHeadLight()
    {
        if (Viewport.Camera is not { } camera) return;
        if (camera.LookDirection.LengthSquared > 0)
        {
            var look = camera.LookDirection;
            look.Normalize();
            _headLight.Direction = look + new Vector3D(0, 0, -0.35);
        }
    }

    /// <summary>
    /// Before the viewport is loaded and sized, the request is stored for ApplyPendingCamera
    /// instead; empty bounds do nothing.
    /// </summary>
    private void ResetCamera(Rect3D bounds)
    {
        if (bounds.IsEmpty) return;

        if (!Viewport.IsLoaded || Viewport.ActualWidth < 1 || Viewport.ActualHeight < 1)
        {
            _pendingCameraBounds = bounds;
            return;
        }
        _pendingCameraBounds = null;
        PlaceCamera(Viewport, bounds, ShowsPed);
        UpdateHeadLight();
    }

    /// <summary>Looks at <paramref name="bounds"/> from the saved or standard direction (the ped one for peds).</summary>
    internal static void PlaceCamera(HelixViewport3D viewport, Rect3D bounds, bool ped)
    {
        // Centre of the bounds and half the diagonal as radius, at least 0.01.
        var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        double radius = System.Math.Max(0.01,
            0.5 * System.Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ));

        if (viewport.Camera is PerspectiveCamera camera)
        {
            var view = ModelDefaultView.LookDirection(ped);
            view.Normalize();
            // The camera stands three radii back along the saved or standard direction; for radius
            // 1.5 the look vector is 4.5 long and the near plane 0.003.
            view *= radius * 3.0;
            camera.UpDirection = new Vector3D(0, 0, 1);
            camera.LookDirection = view;
            camera.Position = center - view;
            camera.NearPlaneDistance = System.Math.Max(0.001, radius * 0.002);
            camera.FarPlaneDistance = double.PositiveInfinity;
        }

        // ZoomExtents then frames the bounds without animation; if it throws, the placement above
        // stays.
        try { viewport.ZoomExtents(bounds, animationTime: 0); }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs at Loaded priority and re-reads the pending bounds inside, so a Clear in between
    /// cancels the replay; ResetCamera may defer again if the viewport is still not ready.
    /// </summary>
    private void ApplyPendingCamera()
    {
        if (_pendingCameraBounds is { } bounds
            && Viewport.ActualWidth >= 1 && Viewport.ActualHeight >= 1)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_pendingCameraBounds is { } b)
                    ResetCamera(b);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Ped framing applies to the combined whole-ped drawable and to whatever
    /// ModelDefaultView.IsPed accepts.
    /// </summary>
    private bool ShowsPed => _wholePed is not null || ModelDefaultView.IsPed(_model, CurrentDrawable);

    private void OnZoomExtents(object sender, RoutedEventArgs e) => ZoomExtents();

    /// <summary>
    /// "Use standard view" is enabled only while a custom default view is saved.
    /// </summary>
    private void OnViewMenu(object sender, RoutedEventArgs e)
    {
        UseStandardViewItem.IsEnabled = ModelDefaultView.IsCustom;
        ViewMenu.PlacementTarget = ViewButton;
        ViewMenu.Placement = PlacementMode.Bottom;
        ViewMenu.IsOpen = true;
    }

    private void OnGoToDefaultView(object sender, RoutedEventArgs e)
    {
        var bounds = VisibleBounds();
        ResetCamera(bounds.IsEmpty ? _sceneBounds : bounds);
    }

    /// <summary>
    /// Saves the current look direction under the ped or non-ped flag; the returned bool picks the
    /// success or error message.
    /// </summary>
    private void OnSaveDefaultView(object sender, RoutedEventArgs e)
    {
        if (Viewport.Camera is not PerspectiveCamera camera) return;

        if (ModelDefaultView.Save(camera.LookDirection, ShowsPed))
        {
            InfoBar.Show(ViewerMessageSeverity.Success,
                "Models now open from this angle, turned so that they face the same way.", autoHide: true);
        }
        else
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "The default view could not be saved.", autoHide: true);
        }
    }

    /// <summary>
    /// After resetting the saved view, reframes at once so the user sees the standard angle.
    /// </summary>
    private void OnUseStandardView(object sender, RoutedEventArgs e)
    {
        if (!ModelDefaultView.Reset())
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "The default view could not be saved.", autoHide: true);
            return;
        }
        InfoBar.Show(ViewerMessageSeverity.Success,
            "Models open from the standard angle again.", autoHide: true);
        OnGoToDefaultView(sender, e);
    }

    /// <summary>
    /// Animated framing of the visible meshes; on failure it falls back to the instant placement of
    /// ResetCamera.
    /// </summary>
    private void ZoomExtents()
    {
        var bounds = VisibleBounds();
        if (bounds.IsEmpty) return;
        try { Viewport.ZoomExtents(bounds, animationTime: 250); }
        catch (Exception) { ResetCamera(bounds); }
    }

    /// <summary>
    /// F without modifiers frames the model, except while typing in a text box or combo box.
    /// </summary>
    private void OnViewerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.None
            && e.OriginalSource is not TextBoxBase and not ComboBox)
        {
            ZoomExtents();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The guard covers calls made before both controls exist. Combo index 1 maps to Solid, 2 to
    /// Wireframe and any other value to Textured.
    /// </summary>
    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ModeCombo is null || WireToggle is null) return;
        _mode = ModeCombo.SelectedIndex switch
        {
            1 => RenderMode.Solid,
            2 => RenderMode.Wireframe,
            _ => RenderMode.Textured,
        };
        // The wire toggle is disabled in Wireframe mode because the wire is shown there
        // regardless.
        WireToggle.IsEnabled = _mode != RenderMode.Wireframe;
        RebuildVisibleGroup();
        ApplyMaterials();
        UpdateWireColor();
        UpdateWire();
    }

    private void OnWireToggled(object sender, RoutedEventArgs e) => UpdateWire();
    private void OnHelpersToggled(object sender, RoutedEventArgs e) => UpdateHelpers();

    /// <summary>
    /// _detailsAutoHidden means the panel was closed by narrowing and reopens on widening;
    /// _detailsForcedWhileNarrow means the user reopened it while narrow, so it is not auto-hidden
    /// again until the width passes the threshold.
    /// </summary>
    private bool _detailsAutoHidden;
    private bool _detailsForcedWhileNarrow;
    private const double NarrowBodyWidth = 720;

    /// <summary>
    /// A user toggle cancels any pending auto-restore.
    /// </summary>
    private void OnDetailsToggled(object sender, RoutedEventArgs e)
    {
        _detailsAutoHidden = false;
        _detailsForcedWhileNarrow = DetailsToggle.IsChecked == true && BodyGrid.ActualWidth < NarrowBodyWidth;
        ApplyDetailsPanel();
    }

    /// <summary>
    /// Example: shrinking to 600 with the panel open hides it and marks it auto-hidden; growing
    /// back to 800 reopens it.
    /// </summary>
    private void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool narrow = e.NewSize.Width < NarrowBodyWidth;
        if (narrow && DetailsToggle.IsChecked == true && !_detailsForcedWhileNarrow)
        {
            _detailsAutoHidden = true;
            DetailsToggle.IsChecked = false;
            ApplyDetailsPanel();
        }
        else if (!narrow)
        {
            _detailsForcedWhileNarrow = false;
            if (_detailsAutoHidden)
            {
                _detailsAutoHidden = false;
                DetailsToggle.IsChecked = true;
                ApplyDetailsPanel();
            }
        }
    }

    /// <summary>
    /// Last positive width of the side column, restored when the panel reopens.
    /// </summary>
    private GridLength _sideWidth = new(300);

    private void ApplyDetailsPanel()
    {
        bool visible = DetailsToggle.IsChecked == true;

        // The width is saved only when hiding a column with a positive absolute width, so a zero
        // width is never stored.
        if (!visible && SideColumn.Width.IsAbsolute && SideColumn.Width.Value > 0)
            _sideWidth = SideColumn.Width;

        SidePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SideSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SideColumn.MinWidth = visible ? 180 : 0;
        SideColumn.Width = visible ? _sideWidth : new GridLength(0);
    }

    private void OnBackgroundChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewportHost is null) return;
        ApplyBackground();
    }

    /// <summary>
    /// Index 0 and any unlisted index use the theme's background resource; the others set frozen
    /// brushes, the gradient running at 90 degrees.
    /// </summary>
    private void ApplyBackground()
    {
        int index = BackgroundCombo.SelectedIndex;
        bool dark = ViewerTheme.IsDark(this);
        switch (index)
        {
            case 1:
                var gradient = dark
                    ? new LinearGradientBrush(Color.FromRgb(0x3A, 0x3F, 0x48), Color.FromRgb(0x16, 0x17, 0x1A), 90)
                    : new LinearGradientBrush(Color.FromRgb(0xFA, 0xFB, 0xFD), Color.FromRgb(0xC9, 0xD0, 0xDA), 90);
                gradient.Freeze();
                ViewportHost.Background = gradient;
                break;
            case 2:
                ViewportHost.Background = Frozen(Color.FromRgb(0x1E, 0x1E, 0x1E));
                break;
            case 3:
                ViewportHost.Background = Frozen(Color.FromRgb(0x6E, 0x6E, 0x6E));
                break;
            case 4:
                ViewportHost.Background = Frozen(Color.FromRgb(0xE8, 0xE8, 0xE8));
                break;
            case 5:
                ViewportHost.Background = Brushes.Black;
                break;
            case 6:
                ViewportHost.Background = Brushes.White;
                break;
            default:
                ViewportHost.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorSecondaryBrush");
                break;
        }
        // Grid, wire and bounds colours follow the new background.
        UpdateGridColor();
        UpdateWireColor();
    }

    /// <summary>
    /// Theme default is approximated as 0.1 in dark themes and 0.9 in light; a gradient uses the
    /// average of its stops.
    /// </summary>
    private double BackgroundLuminance()
    {
        if (BackgroundCombo.SelectedIndex <= 0)
            return ViewerTheme.IsDark(this) ? 0.1 : 0.9;

        switch (ViewportHost.Background)
        {
            case SolidColorBrush solid:
                return ViewerTheme.Luminance(solid.Color);
            case GradientBrush gradient when gradient.GradientStops.Count > 0:
                return gradient.GradientStops.Average(stop => ViewerTheme.Luminance(stop.Color));
            default:
                return ViewerTheme.IsDark(this) ? 0.1 : 0.9;
        }
    }

    private void UpdateGridColor()
    {
        // Below 0.5 the background counts as dark and gets light translucent grid lines; otherwise
        // dark ones.
        bool dark = BackgroundLuminance() < 0.5;
        _grid.Fill = Frozen(dark ? Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x50, 0x00, 0x00, 0x00));
        Viewport.CoordinateSystemLabelForeground = dark ? Brushes.WhiteSmoke : Brushes.Black;
    }

    private void UpdateWireColor()
    {
        bool dark = BackgroundLuminance() < 0.5;
        // Wireframe mode uses opaque blue lines; the overlay wire over shaded meshes is
        // semi-transparent.
        if (_mode == RenderMode.Wireframe)
            _wire.Color = dark ? Color.FromRgb(0x9C, 0xC8, 0xFF) : Color.FromRgb(0x1A, 0x4C, 0x9A);
        else
            _wire.Color = dark ? Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xA0, 0x10, 0x10, 0x10);
        _bounds.Color = dark ? Color.FromRgb(0xFF, 0xC8, 0x3C) : Color.FromRgb(0xC0, 0x6A, 0x00);
    }

    void IThemeAwareViewer.OnThemeChanged() => OnThemeChanged();

    /// <summary>
    /// Text brushes come from the theme resource, falling back to black when it is missing.
    /// </summary>
    private void OnThemeChanged()
    {
        ApplyBackground();
        var text = TryFindResource("TextFillColorPrimaryBrush") as Brush ?? Brushes.Black;
        Viewport.Foreground = text;
        Viewport.TextBrush = text;
        Viewport.InfoForeground = text;
    }

    /// <summary>
    /// Fills the details panel for the selected mesh from its mesh data, material and texture
    /// status.
    /// </summary>
    private void OnMeshSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MeshList.SelectedItem is not ModelMeshItem item)
        {
            MaterialPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var rows = new List<KeyValuePair<string, string>>
        {
            new("Mesh", item.Name),
            new("Triangles", ViewerUtil.N(item.Mesh.TriangleCount)),
            new("Vertices", ViewerUtil.N(item.Mesh.VertexCount)),
        };

        var material = item.Material;
        if (material is null)
        {
            rows.Add(new("Material", item.Mesh.MaterialIndex >= 0 ? $"#{item.Mesh.MaterialIndex} (missing)" : "none"));
        }
        else
        {
            rows.Add(new("Material", $"#{material.Index}"));
            // Without a shader name, the hash is shown as eight hex digits.
            rows.Add(new("Shader", !string.IsNullOrEmpty(material.ShaderName) ? material.ShaderName! : $"0x{material.ShaderHash:X8}"));
            rows.Add(new("Bucket", material.RenderBucket switch
            {
                0 => "0 (opaque)",
                1 => "1 (alpha)",
                2 => "2 (decal)",
                3 => "3 (cutout)",
                var bucket => bucket.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }));
            if (material.DiffuseTexture is not null)
                rows.Add(new("Diffuse", material.DiffuseTexture));

            // The colours row appears only when PaletteOf returns a palette name.
            string? palette = VehicleTint.PaletteOf(material);
            if (palette is not null)
                rows.Add(new("Colours",
                    $"{palette}, row {76} (the game picks each vehicle's colours when it appears)"));

            if (material.NormalTexture is not null)
                rows.Add(new("Normal", material.NormalTexture));
            if (material.SpecularTexture is not null)
                rows.Add(new("Specular", material.SpecularTexture));

            // Parameters equal to the diffuse, normal or specular texture are skipped as already
            // listed; if enumeration throws, the rows added so far remain and the rest are
            // dropped.
            try
            {
                foreach (var (name, value) in material.TextureParameters)
                {
                    if (value == material.DiffuseTexture || value == material.NormalTexture || value == material.SpecularTexture)
                        continue;
                    rows.Add(new(name, value));
                }
            }
            catch (Exception) { }
        }

        if (item.DiffuseName is not null)
            rows.Add(new("Texture", item.TextureStatus));
        if (item.Warning is not null)
            rows.Add(new("Problem", item.Warning));

        MaterialItems.ItemsSource = rows;
        MaterialPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Vertex and triangle totals count visible meshes only, while Meshes compares visible ones
    /// with all that have a model. Texture counts are distinct names ignoring case, so "a", "A" and
    /// "b" count as 2.
    /// </summary>
    private void UpdateStats()
    {
        var drawable = CurrentDrawable;
        if (_model is null || drawable is null)
        {
            StatsItems.ItemsSource = new List<KeyValuePair<string, string>> { new("Model", "none") };
            return;
        }

        var visible = VisibleItems.ToList();
        int itemCount = _meshItems.Count(i => i.Model is not null);
        int vertices = visible.Sum(i => i.Mesh.VertexCount);
        int triangles = visible.Sum(i => i.Mesh.TriangleCount);
        int textured = _meshItems.Where(i => !string.IsNullOrEmpty(i.DiffuseName))
                                 .Select(i => i.DiffuseName!).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
        int loaded = _meshItems.Where(i => i.TextureMaterial is not null)
                               .Select(i => i.DiffuseName!).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();

        var rows = new List<KeyValuePair<string, string>>
        {
            new("Vertices", ViewerUtil.N(vertices)),
            new("Triangles", ViewerUtil.N(triangles)),
            new("Meshes", visible.Count == itemCount ? ViewerUtil.N(itemCount) : $"{visible.Count} of {itemCount} visible"),
            new("Materials", ViewerUtil.N(drawable.Materials.Count)),
            new("Textures", textured == 0 ? "none" : $"{loaded} of {textured} loaded"),
        };

        // Size uses the whole scene bounds with up to two decimals in the current culture.
        var bounds = _sceneBounds;
        if (!bounds.IsEmpty)
            rows.Add(new("Size", $"{bounds.SizeX.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} × "
                + $"{bounds.SizeY.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} × "
                + $"{bounds.SizeZ.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} m"));

        if (drawable.Bones.Count > 0)
            rows.Add(new("Bones", ViewerUtil.N(drawable.Bones.Count)));
        if (_lodIndex >= 0 && _lodIndex < drawable.Lods.Count)
        {
            var lod = drawable.Lods[_lodIndex];
            if (lod is not null && lod.Distance > 0)
                rows.Add(new("LOD distance", lod.Distance.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)));
        }
        if (drawable.EmbeddedTextures is { } embedded)
            rows.Add(new("Embedded", $"{embedded.Textures.Count} texture{(embedded.Textures.Count == 1 ? "" : "s")}"));

        StatsItems.ItemsSource = rows;
    }

    /// <summary>
    /// Hides the loading overlay and shows the message overlay with an error or info icon and
    /// brush.
    /// </summary>
    private void ShowMessage(string text, bool isError = false)
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        MessageText.Text = text;
        MessageIcon.Text = isError ? "\uE783" : "\uE946";
        MessageIcon.SetResourceReference(TextBlock.ForegroundProperty,
            isError ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        MessageOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Commands need at least one mesh with a scene model; export also waits for a running export
    /// to finish.
    /// </summary>
    private void UpdateCommandStates()
    {
        bool hasContent = _meshItems.Any(i => i.Model is not null);
        ExportButton.IsEnabled = hasContent && !_busyExporting;
        ZoomExtentsButton.IsEnabled = hasContent;
        ViewButton.IsEnabled = hasContent;
    }

    private void OnExportMenu(object sender, RoutedEventArgs e)
    {
        ExportMenu.PlacementTarget = ExportButton;
        ExportMenu.Placement = PlacementMode.Bottom;
        ExportMenu.IsOpen = true;
    }

    private void OnExportObj(object sender, RoutedEventArgs e) =>
        ViewerUtil.Forget(ExportAsync(glb: false), ReportUnexpected);

    private void OnExportGlb(object sender, RoutedEventArgs e) =>
        ViewerUtil.Forget(ExportAsync(glb: true), ReportUnexpected);

    /// <summary>
    /// Current drawable, loader, LOD and drawable index are captured first, so selection changes
    /// during the dialog or export do not alter what is written.
    /// </summary>
    private async Task ExportAsync(bool glb)
    {
        var drawable = CurrentDrawable;
        var loader = _textures;
        int lod = _lodIndex;
        int drawableIndex = _drawableIndex;
        if (drawable is null || loader is null || lod < 0 || lod >= drawable.Lods.Count || _busyExporting)
            return;

        string lodName = drawable.Lods[lod]?.Name ?? $"lod{lod}";
        // The LOD name is added only when several exist; drawable "car" with LOD "High" becomes
        // "car_high".
        string baseName = ViewerUtil.SanitizeFileName(
            drawable.Lods.Count > 1 ? $"{drawable.Name}_{lodName.ToLowerInvariant()}" : drawable.Name, "model");

        var dialog = new SaveFileDialog
        {
            Title = glb ? "Export as glTF binary" : "Export as Wavefront OBJ",
            FileName = baseName + (glb ? ".glb" : ".obj"),
            Filter = glb ? "glTF binary (*.glb)|*.glb" : "Wavefront OBJ (*.obj)|*.obj",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(ViewerUtil.OwnerOf(this)) != true)
            return;

        string path = dialog.FileName;

        _busyExporting = true;
        UpdateCommandStates();
        LoadingText.Text = "Exporting…";
        LoadingOverlay.Visibility = Visibility.Visible;
        try
        {
            // Texture lookups during export go through the loader with the captured drawable
            // index.
            var resolver = new TextureResolver(name => loader.Find(drawableIndex, name, out _));

            // The export runs on a worker thread; only the success or failure message returns to
            // the UI.
            await Task.Run(() =>
            {
                if (glb)
                    ModelExporter.ExportGlb(drawable, lod, path, resolver);
                else
                    ModelExporter.ExportObj(drawable, lod, path, resolver);
            });

            InfoBar.Show(ViewerMessageSeverity.Success, $"Exported {drawable.Name} ({lodName}) to {path}", autoHide: true);
        }
        catch (Exception ex)
        {
            InfoBar.Show(ViewerMessageSeverity.Error, "Export failed: " + ViewerUtil.Describe(ex), autoHide: true);
        }
        finally
        {
            // Always re-enables the commands and hides the overlay, whether export succeeded or
            // failed.
            _busyExporting = false;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            UpdateCommandStates();
        }
    }

    /// <summary>
    /// Error callback for fire-and-forget tasks; it hides the loading overlay so a failed load does
    /// not leave it showing.
    /// </summary>
    private void ReportUnexpected(Exception ex)
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
        InfoBar.Show(ViewerMessageSeverity.Error, "Unexpected error: " + ViewerUtil.Describe(ex), autoHide: true);
    }

    internal static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Material CreateNeutralMaterial()
    {
        var material = new DiffuseMaterial(Frozen(Color.FromRgb(0xA0, 0xA0, 0xA0)));
        material.Freeze();
        return material;
    }

    /// <summary>
    /// Light grey diffuse plus a translucent white specular layer with power 40, frozen as one
    /// group.
    /// </summary>
    private static Material CreateSolidMaterial()
    {
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(Frozen(Color.FromRgb(0xC8, 0xC8, 0xC8))));
        group.Children.Add(new SpecularMaterial(Frozen(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)), 40));
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Values match the ModeCombo positions that OnModeChanged maps from.
    /// </summary>
    private enum RenderMode
    {
        Textured = 0,
        Solid = 1,
        Wireframe = 2,
    }
}
