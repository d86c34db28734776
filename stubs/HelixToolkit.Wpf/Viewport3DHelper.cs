// Stand-in for HelixToolkit.Wpf (not served here): the hit test the App's viewport pivot uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public static class Viewport3DHelper
{
    /// <summary>The nearest mesh hit under <paramref name="position"/>: the point and normal in scene coordinates and the Visual3D hit.</summary>
    public static bool FindNearest(Viewport3D viewport, Point position, out Point3D point, out Vector3D normal, out DependencyObject visual)
    {
        RayMeshGeometry3DHitTestResult? nearest = null;
        VisualTreeHelper.HitTest(viewport, null, result =>
        {
            if (result is RayMeshGeometry3DHitTestResult mesh && (nearest is null || mesh.DistanceToRayOrigin < nearest.DistanceToRayOrigin))
                nearest = mesh;
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(position));

        point = default;
        normal = default;
        visual = null!;
        if (nearest is null)
            return false;

        // The hit is in the mesh's own space; the model's and the visuals' transforms take it to the scene.
        var transform = new Transform3DGroup();
        if (nearest.ModelHit.Transform is { } modelTransform) transform.Children.Add(modelTransform);
        for (DependencyObject? d = nearest.VisualHit; d is Visual3D v; d = VisualTreeHelper.GetParent(d))
        {
            if (v.Transform is { } t) transform.Children.Add(t);
        }

        point = transform.Transform(nearest.PointHit);
        var positions = nearest.MeshHit.Positions;
        Vector3D n = Vector3D.CrossProduct(positions[nearest.VertexIndex2] - positions[nearest.VertexIndex1],
            positions[nearest.VertexIndex3] - positions[nearest.VertexIndex1]);
        if (n.LengthSquared > 0) n.Normalize();
        normal = transform.Transform(n);
        visual = nearest.VisualHit;
        return true;
    }
}
