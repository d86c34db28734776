using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace RPFView.App.Viewers;

/// <summary>
/// Shared viewport camera pivot behavior for HelixViewport3D-based viewers. When a click lands
/// on one of the given models, rotate and zoom start around the point under the cursor.
/// Rotation is anchored on the model center only while the camera is not zoomed in, so
/// zoomed-out orbits stay stable.
/// </summary>
internal static class ViewportPivot
{
    // The camera counts as "zoomed in" when it is closer than this share of the distance at
    // which the model's bounding sphere just fits the horizontal view.
    private const double ZoomedInShare = 0.7;

    /// <summary>
    /// Wires the pivot behavior onto <paramref name="viewport"/>. Bounds are read through
    /// <paramref name="modelBounds"/> at click time (meshes can be swapped after construction);
    /// hits only count as "over the model" when they land on one of <paramref name="models"/>,
    /// so grid/axes clicks keep the default center pivot.
    /// </summary>
    public static void Attach(HelixViewport3D viewport, Func<Rect3D> modelBounds, params Visual3D[] models)
    {
        viewport.PreviewMouseDown += (_, e) =>
        {
            bool onModel = IsOverModel(viewport.Viewport, e.GetPosition(viewport.Viewport), models);
            Rect3D bounds = modelBounds();
            // An empty bounds or a non-perspective camera leaves the fixed pivot off rather than
            // anchoring on a meaningless center.
            bool zoomedOut = !bounds.IsEmpty
                && viewport.Camera is PerspectiveCamera cam
                && !IsZoomedIn(cam, bounds, viewport.Viewport.ActualWidth, viewport.Viewport.ActualHeight);

            viewport.RotateAroundMouseDownPoint = onModel;
            viewport.ZoomAroundMouseDownPoint = onModel;

            if (zoomedOut)
            {
                // The center is set before the flag is enabled so the old point is never used for
                // this drag.
                viewport.FixedRotationPoint = Center(bounds);
            }

            viewport.FixedRotationPointEnabled = zoomedOut;
        };

        viewport.PreviewMouseWheel += (_, e) =>
        {
            // Wheel zoom re-tests the hit itself because the cursor may have moved since the last
            // button press.
            viewport.ZoomAroundMouseDownPoint = IsOverModel(viewport.Viewport, e.GetPosition(viewport.Viewport), models);
        };
    }

    /// <summary>
    /// True when the closest point under <paramref name="position"/> belongs to one of
    /// <paramref name="models"/>; hits on grid lines, axes, or empty space don't count.
    /// </summary>
    internal static bool IsOverModel(Viewport3D viewport, Point position, IReadOnlyCollection<Visual3D> models)
    {
        if (Viewport3DHelper.FindNearest(viewport, position, out _, out _, out DependencyObject? owner) && owner is Visual3D hit)
        {
            // Only the exact Visual3D instances passed in count; their children or other visuals
            // do not.
            return models.Contains(hit);
        }

        return false;
    }

    /// <summary>
    /// True when the camera is closer to the model center than ~70% of the distance at which the
    /// model's bounding sphere just fits the horizontal view (using the tighter of the camera's
    /// horizontal FoV and the viewport's aspect ratio).
    /// </summary>
    internal static bool IsZoomedIn(PerspectiveCamera camera, Rect3D bounds, double viewWidth, double viewHeight)
    {
        // A viewport not yet laid out has zero size; treating it as not zoomed in avoids dividing
        // by zero.
        if (viewWidth <= 0 || viewHeight <= 0)
        {
            return false;
        }

        double modelRadius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
        // WPF FieldOfView is the horizontal angle in degrees, so FoV*PI/360 is half of it in
        // radians; when the view is taller than wide, the ratio shrinks it, e.g. 45° in 800x1000
        // gives 0.414*0.8=0.331.
        double tanHalfHorizontal = Math.Tan(camera.FieldOfView * Math.PI / 360) * Math.Min(1, viewHeight / viewWidth);
        // Worked example: a 2x2x2 box has radius sqrt(12)/2=1.73, so at 0.331 it fits at 5.23 and
        // counts as zoomed in below 3.66.
        double minFitDistance = modelRadius / tanHalfHorizontal;
        return (camera.Position - Center(bounds)).Length < ZoomedInShare * minFitDistance;
    }

    private static Point3D Center(Rect3D bounds) => new(
        bounds.X + bounds.SizeX / 2,
        bounds.Y + bounds.SizeY / 2,
        bounds.Z + bounds.SizeZ / 2);
}
