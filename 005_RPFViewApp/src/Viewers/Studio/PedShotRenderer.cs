using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Recognises placeholder textures and stub or tiny models that stand in for real artwork.
/// </summary>
internal static class PedShotPlaceholder
{
    public const int StubModelVertices = 8;
    public const int TinyModelVertices = 24;
    public const double TinyModelSize = 0.02;

    public static bool IsStubTexture(string? textureName)
        => textureName is not null &&
           (textureName.Equals("blank", StringComparison.OrdinalIgnoreCase) ||
            textureName.Equals("givemechecker", StringComparison.OrdinalIgnoreCase));

    public static bool IsStubModel(int vertices) => vertices <= StubModelVertices;

    public static bool IsTinyModel(int vertices, IEnumerable<Rect3D> bounds)
    {
        // Models with more than 24 vertices are never tiny, whatever their size.
        if (vertices > TinyModelVertices) return false;
        Rect3D size = Rect3D.Empty;
        foreach (Rect3D bound in bounds)
            if (!bound.IsEmpty) size.Union(bound);
        // Empty boxes are skipped. If every box is empty, the model is not tiny. Otherwise the
        // largest extent must be under 0.02.
        return !size.IsEmpty && Math.Max(size.SizeX, Math.Max(size.SizeY, size.SizeZ)) < TinyModelSize;
    }

    /// <param name="texture">A texture that has its pixel data.</param>
    public static bool IsPlaceholder(RPFView.Textures.GameTexture texture)
    {
        // Any decode failure counts as not a placeholder.
        try
        {
            // A mip of at most 128 px is enough to tell a two-colour checker.
            if (!texture.HasData) return false;
            DecodedImage image = TextureImaging.Decode(texture, TextureImaging.PickMipAtMost(texture, 128), forViewing: false);
            return IsCheckerboard(image.Bgra, image.Width, image.Height);
        }
        catch (Exception) { return false; }
    }

    /// <summary>An image made of two flat colours laid out as a checkerboard.</summary>
    public static bool IsCheckerboard(byte[] bgra, int width, int height)
    {
        // Images under 8 px either way, or with a short buffer, are never checkers.
        if (width < 8 || height < 8 || bgra.Length < width * height * 4) return false;
        int count = width * height;

        // Histogram of colours quantised to 4 bits per channel; the two most common buckets seed the two colours.
        Dictionary<int, int> voice = new();
        for (int i = 0; i < count; i++)
        {
            // Packs the top four bits of R, G and B into a 12-bit key: R in bits 8-11, G in 4-7, B
            // in 0-3. For example R=0x80, G=0xF0, B=0x30 gives 0x8F3.
            int key = (bgra[i * 4 + 2] >> 4) << 8 | (bgra[i * 4 + 1] >> 4) << 4 | (bgra[i * 4] >> 4);
            voice[key] = voice.GetValueOrDefault(key) + 1;
        }
        (int R, int G, int B)[] burst = voice.OrderByDescending(static h => h.Value)
            .Take(2).Select(static h => Centre(h.Key)).ToArray();
        // A single-colour image has only one bucket and is never a checker.
        if (burst.Length < 2) return false;

        // The two colours cannot be assumed to be black and white.
        int radius = Math.Min(40, (int)Math.Sqrt(Distance(burst[0], burst[1])) / 2);
        (int R, int G, int B) dark = Refine(bgra, count, burst[0], radius);
        (int R, int G, int B) bright = Refine(bgra, count, burst[1], radius);
        // Distances are squared, so this asks for the two refined colours to be at least 24 apart.
        if (Distance(dark, bright) < 24 * 24) return false;   // one colour twice over

        bool[] belongsToFirst = new bool[count];
        int nearest = 0, firstTotal = 0;
        for (int i = 0; i < count; i++)
        {
            (byte R, byte G, byte B) pixel = (bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4]);
            int toDark = Distance(pixel, dark), toBright = Distance(pixel, bright);
            // Ties go to the first, more common colour.
            belongsToFirst[i] = toDark <= toBright;
            if (belongsToFirst[i]) firstTotal++;
            if (Math.Min(toDark, toBright) <= 48 * 48) nearest++;
        }

        // Most pixels lie close to one of the two colours, and each colour covers at least a quarter of the image.
        if (nearest < count * 65 / 100) return false;
        if (firstTotal < count / 4 || count - firstTotal < count / 4) return false;

        // Try every cell count from 4 to 32 across, at two phases; the colours must follow one of
        // these grids for most of the image.
        int aligned = 0;
        // Only grids whose cells are at least 2 px wide are tried.
        for (int divisor = 4; divisor <= 32 && width / divisor >= 2; divisor++)
        {
            // Cell size comes from the width alone, so rows use the same cell size and cells are
            // square. For example a 64 px width with divisor 8 gives 8.0 px cells.
            double cell = (double)width / divisor;
            foreach (double offset in new[] { 0d, cell / 2 })
            {
                int fits = 0;
                for (int y = 0; y < height; y++)
                {
                    int row = (int)Math.Floor((y + offset) / cell);
                    for (int x = 0; x < width; x++)
                    {
                        int column = (int)Math.Floor((x + offset) / cell);
                        if (belongsToFirst[y * width + x] == (((row + column) & 1) == 0)) fits++;
                    }
                }
                // Counting the complement as well means either colour may sit in the top-left
                // cell.
                aligned = Math.Max(aligned, Math.Max(fits, count - fits));
            }
        }
        // At least 80% of pixels must match the best grid and phase.
        return aligned >= count * 80 / 100;
    }

    /// <summary>
    /// Maps a bucket back to its midpoint value, nibble * 16 + 8. For example nibble 8 gives 136.
    /// </summary>
    private static (int R, int G, int B) Centre(int key) => ((key >> 8 & 15) * 16 + 8, (key >> 4 & 15) * 16 + 8, (key & 15) * 16 + 8);

    private static (int R, int G, int B) Refine(byte[] bgra, int count, (int R, int G, int B) centre, int radius)
    {
        long r = 0, g = 0, b = 0;
        int used = 0;
        for (int i = 0; i < count; i++)
        {
            (byte R, byte G, byte B) pixel = (bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4]);
            if (Distance(pixel, centre) > radius * radius) continue;
            r += pixel.R; g += pixel.G; b += pixel.B; used++;
        }
        // If no pixel falls within the radius, the bucket midpoint is kept.
        return used == 0 ? centre : ((int)(r / used), (int)(g / used), (int)(b / used));
    }

    private static int Distance((int R, int G, int B) a, (int R, int G, int B) b)
    {
        int r = a.R - b.R, g = a.G - b.G, bl = a.B - b.B;
        return r * r + g * g + bl * bl;
    }
}

internal sealed record PedShotMesh(MeshGeometry3D Geometry, Material Material, TextureAlphaMode Alpha);

/// <summary>
/// Builds orthographic camera framings from a ped mesh and renders ped mesh to a transparent BitmapSource.
///
/// Holds no client state: callers pass the meshes and the already-authored transforms in.
/// Worker threads call <see cref="Render"/>; the UI thread assigns the result to an Image.
/// </summary>
internal static class PedShotRenderer
{
    /// <summary>Fraction of the frame width left empty on each side of the mesh.</summary>
    public const double Margin = 0.05;

    /// <summary>
    /// Pixels at or above this alpha are made fully opaque so nearly opaque edges do not come out dimmed.
    /// </summary>
    private const int OpaqueThreshold = 250;

    /// <summary>The furthest a turn framing swings off square.</summary>
    public const double MaxTurn = 180;

    /// <summary>Levels of the weapon and tool lighting rig.</summary>
    private const byte WeaponAmbient = 88, WeaponKey = 176, WeaponFill = 64, WeaponRim = 80;

    /// <summary>
    /// Frozen so the one instance can be shared by every render thread.
    /// </summary>
    private static readonly Material NeutralMaterial = CreateNeutralMaterial();

    /// <summary>
    /// Outward view direction for a preset, with up = +Z, yawed about the Z axis by <paramref name="turn"/> degrees.
    /// </summary>
    public static (Vector3D LookDirection, Vector3D UpDirection) Direction(PedShotAngle angle, double turn = 0)
    {
        (Vector3D look, Vector3D up) = BaseDirection(angle, new Vector3D(0, 0, 1));
        // A zero, NaN or infinite turn leaves the preset direction as it is.
        if (turn == 0 || !double.IsFinite(turn)) return (look, up);
        // Rotates the look vector about Z by minus the turn. For example turn 90 takes the front
        // (0,1,0) to (1,0,0), the same as Side.
        double radians = -Math.Clamp(turn, -MaxTurn, MaxTurn) * Math.PI / 180d;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return (new Vector3D(look.X * cos - look.Y * sin, look.X * sin + look.Y * cos, look.Z), up);
    }

    private static (Vector3D LookDirection, Vector3D UpDirection) BaseDirection(PedShotAngle angle, Vector3D up) => angle switch
    {
        PedShotAngle.ThreeQuarter => (new Vector3D(0.6, 1.0, -0.3), up),
        PedShotAngle.ThreeQuarterRight => (new Vector3D(-0.6, 1.0, -0.3), up),
        PedShotAngle.Side => (new Vector3D(1.0, 0, 0), up),  // subject's right arm faces the viewer
        PedShotAngle.Back => (new Vector3D(0, -1.0, 0), up),
        _ => (new Vector3D(0, 1.0, 0), up),                  // subject's face faces the viewer
    };

    /// <returns>null when the meshes carry no finite vertex</returns>
    public static BitmapSource? Render(IReadOnlyList<PedShotMesh> meshes, int size,
        Vector3D look, Vector3D up, Matrix3D? orientation = null, int supersample = 2,
        ShotLighting lighting = ShotLighting.Clothing)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        Matrix3D placement = orientation ?? Matrix3D.Identity;

        // Fit the bound of the mesh as actually drawn, after the orientation is applied.
        if (!TryFrame(meshes, look, up, placement, out OrthographicCamera? camera))
            return null;

        // Supersampling is clamped to 1-4. For example size 256 at 2 renders 512 px.
        int supersampledSize = size * Math.Clamp(supersample, 1, 4);

        Model3DGroup plain = new(), cutout = new(), blended = new();
        foreach (PedShotMesh mesh in meshes)
        {
            // A mesh without a material is drawn in neutral grey.
            Material material = mesh.Material ?? NeutralMaterial;
            // Back faces get the same material, so open shells and reversed windings still show.
            GeometryModel3D model = new(mesh.Geometry, material) { BackMaterial = material };
            (mesh.Alpha switch { TextureAlphaMode.Blend => blended, TextureAlphaMode.Cutout => cutout, _ => plain })
                .Children.Add(model);
        }
        // Children draw in this order, so translucent surfaces come last and blend over the opaque
        // and cut-out ones already drawn.
        Model3DGroup content = new();
        content.Children.Add(plain);
        content.Children.Add(cutout);
        content.Children.Add(blended);
        // Only the meshes are transformed, matching the bound TryFrame measured. The lights stay
        // tied to the camera.
        if (!placement.IsIdentity) content.Transform = new MatrixTransform3D(placement);
        Model3DGroup lights = Lights(camera!, lighting);

        Viewport3D viewport = new()
        {
            Width = supersampledSize,
            Height = supersampledSize,
            Camera = camera,
            ClipToBounds = true,
        };
        viewport.Children.Add(new ModelVisual3D { Content = lights });
        viewport.Children.Add(new ModelVisual3D { Content = content });
        // An offscreen viewport has no window to lay it out, so it needs an explicit measure and
        // arrange to have a size when rendered.
        viewport.Measure(new Size(supersampledSize, supersampledSize));
        viewport.Arrange(new Rect(0, 0, supersampledSize, supersampledSize));
        viewport.UpdateLayout();

        // At 96 DPI one device-independent unit is one pixel.
        RenderTargetBitmap target = new(supersampledSize, supersampledSize, 96, 96, PixelFormats.Pbgra32);
        target.Render(viewport);
        viewport.Children.Clear();                            // release the shared material references

        byte[] argb = new byte[supersampledSize * supersampledSize * 4];
        target.CopyPixels(argb, supersampledSize * 4, 0);
        // Visits each alpha byte; Pbgra32 stores B, G, R, A.
        for (int i = 3; i < argb.Length; i += 4)
        {
            int a = argb[i];
            if (a >= OpaqueThreshold && a < 255)
            {
                // Undoes the premultiply before forcing alpha to 255. For example alpha 250 and
                // channel 245 give 245 * 255 / 250 = 249.
                argb[i - 3] = (byte)Math.Min(255, argb[i - 3] * 255 / a);
                argb[i - 2] = (byte)Math.Min(255, argb[i - 2] * 255 / a);
                argb[i - 1] = (byte)Math.Min(255, argb[i - 1] * 255 / a);
                argb[i] = 255;
            }
        }

        // Always equals the clamped supersample factor, because the size was multiplied by it.
        int factor = supersampledSize / size;
        byte[] final = new byte[size * size * 4];
        int samples = factor * factor;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int sumB = 0, sumG = 0, sumR = 0, sumA = 0;
                for (int dy = 0; dy < factor; dy++)
                {
                    int srcRow = ((y * factor + dy) * supersampledSize + x * factor) * 4;
                    for (int dx = 0; dx < factor; dx++)
                    {
                        int s = srcRow + dx * 4;
                        sumB += argb[s]; sumG += argb[s + 1]; sumR += argb[s + 2]; sumA += argb[s + 3];
                    }
                }
                int d = (y * size + x) * 4;
                // Box average with rounding. Averaging premultiplied values keeps the result
                // validly premultiplied. For example with factor 2, 4 samples, 2 is added before
                // dividing.
                final[d] = (byte)((sumB + samples / 2) / samples);
                final[d + 1] = (byte)((sumG + samples / 2) / samples);
                final[d + 2] = (byte)((sumR + samples / 2) / samples);
                final[d + 3] = (byte)((sumA + samples / 2) / samples);
            }

        BitmapSource sprite = BitmapSource.Create(size, size, 96, 96, PixelFormats.Pbgra32, null, final, size * 4);
        // Frozen so the bitmap made on a render thread can be shown by the UI thread.
        sprite.Freeze();
        return sprite;
    }

    /// <summary>Orthographic camera fitting the meshes against an outward view direction with a given up vector.</summary>
    internal static bool TryFrame(IReadOnlyList<PedShotMesh> meshes, Vector3D look, Vector3D up,
        Matrix3D transform, out OrthographicCamera? camera)
    {
        camera = null;
        // A zero look falls back to the front view.
        if (look.LengthSquared < 1e-12) look = new Vector3D(0, 1, 0);
        look.Normalize();
        Vector3D right = Vector3D.CrossProduct(look, up);
        // up parallel to look: cross with X instead, or with Y when look lies along X
        if (right.LengthSquared < 1e-12) right = Vector3D.CrossProduct(look, Math.Abs(look.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
        right.Normalize();
        // Rebuilds up at right angles to look, so a tilted look still gets a square frame.
        Vector3D viewUp = Vector3D.CrossProduct(right, look);
        viewUp.Normalize();

        double minRight = double.MaxValue, maxRight = double.MinValue;
        double minUp = double.MaxValue, maxUp = double.MinValue;
        double minLook = double.MaxValue, maxLook = double.MinValue;
        bool any = false;
        foreach (PedShotMesh mesh in meshes)
        {
            Point3DCollection? points = mesh.Geometry.Positions;
            if (points is null) continue;
            foreach (Point3D source in points)
            {
                // Vertices with any non-finite coordinate are left out of the bound.
                if (!double.IsFinite(source.X) || !double.IsFinite(source.Y) || !double.IsFinite(source.Z)) continue;
                Vector3D p = transform.IsIdentity ? (Vector3D)source : (Vector3D)transform.Transform(source);
                    double pr = Vector3D.DotProduct(p, right);
                    double pu = Vector3D.DotProduct(p, viewUp);
                    double pl = Vector3D.DotProduct(p, look);
                    if (pr < minRight) minRight = pr;
                    if (pr > maxRight) maxRight = pr;
                    if (pu < minUp) minUp = pu;
                    if (pu > maxUp) maxUp = pu;
                    if (pl < minLook) minLook = pl;
                    if (pl > maxLook) maxLook = pl;
                    any = true;
            }
        }
        if (!any) return false;

        // Frame the mesh within a square crop after applying the view margin. OrthographicCamera fits the
        // whole viewport aspect, so square output has to enlarge the non-square world extent up to the limiting square.
        double dx = Math.Max(maxRight - minRight, maxUp - minUp);
        // The floors keep a single point or a flat mesh from giving a zero-size frame.
        dx = Math.Max(dx, 1e-4);
        double depth = Math.Max(maxLook - minLook, 1e-4);
        // The camera sits depth + 1 before the nearest vertex, and the far plane leaves 1 unit
        // past the farthest. The 0.5 near plane therefore never clips the mesh.
        double depthScale = depth + 1.0;
        Point3D center = (Point3D)((right * ((minRight + maxRight) * 0.5)) + (viewUp * ((minUp + maxUp) * 0.5)) + (look * minLook));

        OrthographicCamera built = new()
        {
            Position = center - look * depthScale,
            LookDirection = look,
            UpDirection = viewUp,
            Width = dx / (1.0 - 2.0 * Margin),
            NearPlaneDistance = 0.5,
            FarPlaneDistance = depthScale + depth + 1.0,
        };
        camera = built;
        return true;
    }

    private static Model3DGroup Lights(ProjectionCamera camera, ShotLighting lighting)
    {
        // A key light along the view tilted downward plus ambient fill keeps the sprite legible in shadow,
        // independent of any viewer camera.
        static Color Grey(byte level) => Color.FromRgb(level, level, level);

        Model3DGroup rig = new();
        if (lighting == ShotLighting.Weapon)
        {
            // Weapons and tools get a key tilted off the view axis, a fill from below and a rim light from
            // behind, so dark parts keep their shape.
            Vector3D look = camera.LookDirection;
            look.Normalize();
            Vector3D right = Vector3D.CrossProduct(look, camera.UpDirection);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look);
            rig.Children.Add(new AmbientLight(Grey(WeaponAmbient)));
            rig.Children.Add(new DirectionalLight(Grey(WeaponKey), look - 0.25 * up + 0.15 * right));
            rig.Children.Add(new DirectionalLight(Grey(WeaponFill), 0.3 * look - up));
            // The rim light travels back toward the camera, lighting edges from behind.
            rig.Children.Add(new DirectionalLight(Grey(WeaponRim), -look - 0.3 * up));
            return rig;
        }
        rig.Children.Add(new AmbientLight(Grey(96)));
        // The downward tilt scales with the look length, so it stays the same angle whatever that
        // length.
        rig.Children.Add(new DirectionalLight(Grey(176), camera.LookDirection + new Vector3D(0, 0, -0.35 * camera.LookDirection.Length)));
        // This fill is fixed in world space, from above, whatever the view.
        rig.Children.Add(new DirectionalLight(Grey(56), new Vector3D(0.3, 0.4, -1.0)));
        return rig;
    }

    private static Material CreateNeutralMaterial()
    {
        SolidColorBrush brush = new(Color.FromRgb(0xA0, 0xA0, 0xA0)); brush.Freeze();
        DiffuseMaterial material = new(brush); material.Freeze();
        return material;
    }
}

/// <summary>
/// A small pool of STA threads that run offscreen renders together instead of one at a time.
///
/// Each thread lives for the whole life of the pool; <see cref="Dispose"/> closes the queue and
/// waits for the threads to finish.
/// </summary>
internal sealed class StaRenderPool : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    // held so Dispose can join them
    private readonly List<Thread> _threads = [];

    public StaRenderPool(int threads)
    {
        for (int i = 0; i < Math.Max(1, threads); i++)
        {
            Thread thread = new(Run) { IsBackground = true, Name = $"RPFView image render {i + 1}" };
            // WPF objects need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            _threads.Add(thread);
        }
    }

    public int Size => _threads.Count;

    /// <summary>
    /// Half the cores, between 1 and 4. For example 12 cores give 4 and 2 cores give 1.
    /// </summary>
    public static int DefaultSize => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public Task<T> RunAsync<T>(Func<T> work, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Keeps awaiting code from continuing on the render thread that completed the task.
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                // Cancellation is only seen before the work starts. Once running, only the work
                // itself can observe the token.
                if (ct.IsCancellationRequested) { completion.TrySetCanceled(ct); return; }
                try { completion.TrySetResult(work()); }
                catch (OperationCanceledException cancelled) { completion.TrySetCanceled(cancelled.CancellationToken); }
                catch (Exception exception) { completion.TrySetException(exception); }
            });
        }
        catch (InvalidOperationException) { completion.TrySetCanceled(); }
        return completion.Task;
    }

    private void Run()
    {
        int sinceCollected = 0;
        try
        {
            foreach (Action job in _queue.GetConsumingEnumerable())
            {
                job();
                // A job's visual tree is garbage right away, but a render thread allocates little else,
                // so collect every few jobs to keep memory down over a long session.
                if (++sinceCollected % 24 == 0)
                {
                    // Waiting for finalizers lets the released render resources go before the next
                    // job.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }
        finally
        {
            // Shutdown must run on this dispatcher's own thread; Dispose only closes the queue.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
        }
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Each thread gets up to 30 seconds. They are background threads, so a stuck one does not
        // hold the process open.
        foreach (Thread thread in _threads) thread.Join(TimeSpan.FromSeconds(30));
    }
}
