// Stand-in for HelixToolkit.Wpf (not served here): the 3D viewport control the App's model viewers
// use, over WPF's Viewport3D. It shows its Children through Camera; the user orbits and pans with the
// gestures and zooms with the wheel. Only the members the App calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf;

/// <summary>A Viewport3D with mouse camera control, an axes overlay and an optional headlight.</summary>
public class HelixViewport3D : Control
{
    private readonly Grid _root = new() { Background = Brushes.Transparent };
    private readonly Viewport3D _viewport = new() { ClipToBounds = true };
    private readonly Canvas _axesOverlay = new() { Width = 80, Height = 80, IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
    private readonly ModelVisual3D _headLightVisual = new();
    private readonly DirectionalLight _headLight = new(Colors.White, new Vector3D(0, 0, -1));
    private ProjectionCamera _camera = null!;
    private bool _showCoordinateSystem;
    private bool _headLightEnabled;
    private Brush _labelForeground = Brushes.Black;

    // The drag in progress: 1 rotate, 2 pan; with the point turned about and the last mouse position.
    private int _drag;
    private MouseButton _dragButton;
    private Point _last;
    private Point3D _pivot;

    public HelixViewport3D()
    {
        // No template: the control hosts its own visual tree.
        OverridesDefaultStyle = true;
        Focusable = true;
        _root.Children.Add(_viewport);
        _root.Children.Add(_axesOverlay);
        AddVisualChild(_root);
        _headLightVisual.Content = _headLight;
        Camera = new PerspectiveCamera(new Point3D(0, -10, 10), new Vector3D(0, 10, -10), new Vector3D(0, 0, 1), 45);
        Loaded += (_, _) =>
        {
            if (ZoomExtentsWhenLoaded)
                ZoomExtents(SceneBounds());
        };
    }

    /// <summary>Raised whenever the camera moves.</summary>
    public event RoutedEventHandler? CameraChanged;

    public bool ZoomExtentsWhenLoaded { get; set; }
    /// <summary>Kept for the XAML; the stand-in draws no view cube.</summary>
    public bool ShowViewCube { get; set; }
    public Brush? TextBrush { get; set; }
    public Brush? InfoForeground { get; set; }
    public MouseGesture RotateGesture { get; set; } = new(MouseAction.RightClick);
    public MouseGesture? RotateGesture2 { get; set; }
    public MouseGesture PanGesture { get; set; } = new(MouseAction.RightClick, ModifierKeys.Shift);
    public MouseGesture? PanGesture2 { get; set; } = new(MouseAction.MiddleClick);
    public bool RotateAroundMouseDownPoint { get; set; }
    public bool ZoomAroundMouseDownPoint { get; set; }
    public Point3D FixedRotationPoint { get; set; }
    public bool FixedRotationPointEnabled { get; set; }

    public Viewport3D Viewport => _viewport;
    public Visual3DCollection Children => _viewport.Children;

    public ProjectionCamera Camera
    {
        get => _camera;
        set
        {
            if (_camera != null) _camera.Changed -= OnCameraChanged;
            _camera = value;
            _viewport.Camera = value;
            if (_camera != null) _camera.Changed += OnCameraChanged;
            OnCameraChanged(this, EventArgs.Empty);
        }
    }

    public bool ShowCoordinateSystem
    {
        get => _showCoordinateSystem;
        set { _showCoordinateSystem = value; _axesOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed; UpdateAxesOverlay(); }
    }

    public bool IsHeadLightEnabled
    {
        get => _headLightEnabled;
        set
        {
            _headLightEnabled = value;
            bool present = _viewport.Children.Contains(_headLightVisual);
            if (value && !present) _viewport.Children.Add(_headLightVisual);
            else if (!value && present) _viewport.Children.Remove(_headLightVisual);
        }
    }

    public Brush CoordinateSystemLabelForeground
    {
        get => _labelForeground;
        set { _labelForeground = value; UpdateAxesOverlay(); }
    }

    /// <summary>Points the camera at the centre of <paramref name="bounds"/> from far enough back to see all of it.</summary>
    /// <param name="animationTime">Kept for callers; the stand-in moves the camera at once.</param>
    public void ZoomExtents(Rect3D bounds, double animationTime = 0)
    {
        if (bounds.IsEmpty || _camera is null) return;
        var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        double radius = Math.Max(1e-6, new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2);
        var look = _camera.LookDirection;
        if (look.LengthSquared < 1e-12) look = new Vector3D(0, 1, -1);
        look.Normalize();
        if (_camera is PerspectiveCamera perspective)
        {
            // The narrower of the horizontal and vertical field of view decides the distance.
            double aspect = ActualWidth > 0 && ActualHeight > 0 ? ActualHeight / ActualWidth : 1;
            double half = Math.Atan(Math.Tan(perspective.FieldOfView * Math.PI / 360) * Math.Min(1, aspect));
            double distance = radius / Math.Sin(half);
            _camera.LookDirection = look * distance;
            _camera.Position = center - look * distance;
        }
        else if (_camera is OrthographicCamera orthographic)
        {
            orthographic.Width = radius * 2;
            _camera.LookDirection = look * radius * 4;
            _camera.Position = center - look * radius * 4;
        }
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _root;

    protected override Size MeasureOverride(Size constraint)
    {
        _root.Measure(constraint);
        return new Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width, double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A null background would let clicks on empty space through, so the root stays transparent.
        if (e.Property == BackgroundProperty)
            _root.Background = Background ?? Brushes.Transparent;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Handled || _camera is null) return;
        bool rotate = Matches(RotateGesture, e) || Matches(RotateGesture2, e);
        bool pan = !rotate && (Matches(PanGesture, e) || Matches(PanGesture2, e));
        if (!rotate && !pan) return;
        _drag = rotate ? 1 : 2;
        _dragButton = e.ChangedButton;
        _last = e.GetPosition(this);
        _pivot = rotate ? RotationPoint(e.GetPosition(_viewport)) : Target;
        Focus();
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_drag == 0) return;
        Point p = e.GetPosition(this);
        Vector delta = p - _last;
        _last = p;
        if (_drag == 1) Orbit(delta);
        else Pan(delta);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_drag != 0 && e.ChangedButton == _dragButton)
        {
            _drag = 0;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _drag = 0;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Handled || _camera is null) return;
        // One notch (120) moves 10% of the way to the zoom point.
        double factor = Math.Pow(0.9, e.Delta / 120.0);
        Point3D point = Target;
        if (ZoomAroundMouseDownPoint && Viewport3DHelper.FindNearest(_viewport, e.GetPosition(_viewport), out Point3D hit, out _, out _))
            point = hit;
        else if (FixedRotationPointEnabled)
            point = FixedRotationPoint;
        // Position and target both move toward the point, so the view direction stays.
        _camera.Position = point + (_camera.Position - point) * factor;
        _camera.LookDirection *= factor;
        e.Handled = true;
    }

    private static bool Matches(MouseGesture? gesture, MouseButtonEventArgs e)
    {
        if (gesture is null || Keyboard.Modifiers != gesture.Modifiers) return false;
        return gesture.MouseAction switch
        {
            MouseAction.LeftClick => e.ChangedButton == MouseButton.Left,
            MouseAction.RightClick => e.ChangedButton == MouseButton.Right,
            MouseAction.MiddleClick => e.ChangedButton == MouseButton.Middle,
            _ => false,
        };
    }

    /// <summary>The point the camera looks at: its position plus its look direction.</summary>
    private Point3D Target => _camera.Position + _camera.LookDirection;

    private Point3D RotationPoint(Point position)
    {
        if (RotateAroundMouseDownPoint && Viewport3DHelper.FindNearest(_viewport, position, out Point3D hit, out _, out _))
            return hit;
        return FixedRotationPointEnabled ? FixedRotationPoint : Target;
    }

    /// <summary>Turntable orbit: sideways drags turn about the up direction, vertical drags about the camera's right axis.</summary>
    private void Orbit(Vector delta)
    {
        Vector3D up = _camera.UpDirection;
        up.Normalize();
        Vector3D look = _camera.LookDirection;
        Vector3D right = Vector3D.CrossProduct(look, up);
        if (right.LengthSquared < 1e-12) return;
        right.Normalize();
        var yaw = new RotateTransform3D(new AxisAngleRotation3D(up, -delta.X * 0.5), _pivot);
        var turned = new Transform3DGroup();
        turned.Children.Add(yaw);
        var pitchRotation = new AxisAngleRotation3D(right, -delta.Y * 0.5);
        Vector3D pitched = new RotateTransform3D(pitchRotation).Transform(look);
        pitched.Normalize();
        // The pitch stops short of looking straight up or down, where the turntable would flip.
        if (Math.Abs(Vector3D.DotProduct(pitched, up)) < 0.995)
            turned.Children.Insert(0, new RotateTransform3D(pitchRotation, _pivot));
        _camera.Position = turned.Transform(_camera.Position);
        _camera.LookDirection = turned.Transform(look);
    }

    private void Pan(Vector delta)
    {
        Vector3D look = _camera.LookDirection;
        double distance = look.Length;
        Vector3D right = Vector3D.CrossProduct(look, _camera.UpDirection);
        if (right.LengthSquared < 1e-12 || ActualWidth < 1) return;
        right.Normalize();
        Vector3D up = Vector3D.CrossProduct(right, look);
        up.Normalize();
        // World units per pixel at the target's distance.
        double scale = _camera is PerspectiveCamera p
            ? 2 * distance * Math.Tan(p.FieldOfView * Math.PI / 360) / ActualWidth
            : _camera is OrthographicCamera o ? o.Width / ActualWidth : 0.01;
        _camera.Position += (-delta.X * right + delta.Y * up) * scale;
    }

    private void OnCameraChanged(object? sender, EventArgs e)
    {
        if (_camera is null) return;
        _headLight.Direction = _camera.LookDirection;
        UpdateAxesOverlay();
        CameraChanged?.Invoke(this, new RoutedEventArgs());
    }

    private Rect3D SceneBounds()
    {
        Rect3D bounds = Rect3D.Empty;
        foreach (Visual3D child in _viewport.Children)
            bounds.Union(VisualTreeHelper.GetDescendantBounds(child));
        return bounds;
    }

    /// <summary>Draws the X (red), Y (green) and Z (blue) axes as the camera sees them, in the lower left corner.</summary>
    private void UpdateAxesOverlay()
    {
        if (!_showCoordinateSystem || _camera is null) return;
        _axesOverlay.Children.Clear();
        Vector3D look = _camera.LookDirection;
        Vector3D right = Vector3D.CrossProduct(look, _camera.UpDirection);
        if (right.LengthSquared < 1e-12) return;
        right.Normalize();
        Vector3D up = Vector3D.CrossProduct(right, look);
        up.Normalize();
        var center = new Point(40, 40);
        (Vector3D Axis, Color Color, string Name)[] axes =
        [
            (new Vector3D(1, 0, 0), Colors.Red, "X"),
            (new Vector3D(0, 1, 0), Colors.Green, "Y"),
            (new Vector3D(0, 0, 1), Colors.Blue, "Z"),
        ];
        foreach (var (axis, color, name) in axes)
        {
            var tip = new Point(center.X + 26 * Vector3D.DotProduct(axis, right), center.Y - 26 * Vector3D.DotProduct(axis, up));
            _axesOverlay.Children.Add(new Line { X1 = center.X, Y1 = center.Y, X2 = tip.X, Y2 = tip.Y, Stroke = new SolidColorBrush(color), StrokeThickness = 2.5 });
            var label = new TextBlock { Text = name, Foreground = _labelForeground, FontSize = 11 };
            Canvas.SetLeft(label, tip.X + (tip.X >= center.X ? 1 : -9));
            Canvas.SetTop(label, tip.Y + (tip.Y >= center.Y ? 0 : -14));
            _axesOverlay.Children.Add(label);
        }
    }
}
