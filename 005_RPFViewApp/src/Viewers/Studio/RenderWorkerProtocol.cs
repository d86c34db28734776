using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace RPFView.App.Viewers.Studio;

// The binary form of a render request and result. Meshes and materials the receiving
// worker has already been sent are replaced by ids; they are resent only once a worker's
// cache is reset.
internal static class RenderWorkerProtocol
{
    // The hello, sent once after connecting rather than per request.
    public const int Hello = unchecked((int)0x32575652);

    private const int RequestMagic = unchecked((int)0x51575652);

    private const int ResultImage = 0;
    private const int ResultNothing = 1;
    private const int ResultError = 2;

    // The tag of a material in a material payload.
    private const byte KindDiffuse = 1;
    private const byte KindSpecular = 2;
    private const byte KindEmissive = 3;
    private const byte KindGroup = 4;

    // The tag of a brush in a material payload.
    private const byte BrushNone = 0;
    private const byte BrushSolid = 1;
    private const byte BrushImage = 2;

    /// <summary>Serializes a request. Shared items are written once, after which
    /// <paramref name="cache"/> is the only thing that decides what may be referred to later.</summary>
    public static MemoryStream SerializeRequest(ShotRenderRequest request, SenderCache cache)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Once the bytes sent exceed the budget, both ends reset and every shared item
        // travels again. Nothing about the cache is committed yet, so serializing can
        // still fail without leaving the two ends disagreeing.
        var reset = cache.Begin();

        var memory = new MemoryStream();
        try
        {
            // leaveOpen keeps the returned stream usable once the writer is disposed. The writer
            // is disposed, and so flushed, at the end of the try block, before Commit.
            using var w = new BinaryWriter(memory, System.Text.Encoding.UTF8, leaveOpen: true);

            w.Write(RequestMagic);
            w.Write(reset);

            w.Write(request.Size);
            WriteVector(w, request.Look);
            WriteVector(w, request.Up);

            w.Write(request.Orientation.HasValue);
            if (request.Orientation is { } transform)
            {
                // The offsets go where M41 to M43 would be, matching the argument order of the
                // Matrix3D constructor used by ReadRequest.
                foreach (var value in new[]
                         {
                             transform.M11, transform.M12, transform.M13, transform.M14,
                             transform.M21, transform.M22, transform.M23, transform.M24,
                             transform.M31, transform.M32, transform.M33, transform.M34,
                             transform.OffsetX, transform.OffsetY, transform.OffsetZ, transform.M44,
                         })
                    w.Write(value);
            }

            w.Write((int)request.Format);
            w.Write(request.Quality);
            w.Write((int)request.Lighting);

            w.Write(request.Meshes.Count);
            foreach (var mesh in request.Meshes)
            {
                w.Write((int)mesh.Alpha);

                // Geometry and material are shared independently: the same material
                // may be used by many meshes.
                WriteShared(w, mesh.Geometry, cache, () => WriteGeometry(w, mesh.Geometry));
                if (mesh.Material is null)
                    w.Write(-1); // "no material", so that -1 is never a valid id
                else
                    WriteShared(w, mesh.Material, cache, () => WriteMaterial(w, mesh.Material));
            }
        }
        catch
        {
            // This undoes the ids handed out by this request, so none of them is later referred to
            // when the worker never received it.
            cache.Rollback();
            throw;
        }

        // Commit happens only after every byte is written. The caller owns the returned stream,
        // which is rewound to its start.
        cache.Commit();
        memory.Position = 0;
        return memory;
    }

    /// <summary>Reads a request, decoding into <paramref name="cache"/> whatever was sent.</summary>
    public static ShotRenderRequest ReadRequest(BinaryReader r, ReceiverCache cache)
    {
        if (r.ReadInt32() != RequestMagic)
            throw new InvalidDataException("Not a render request.");

        // The reset flag comes before any definitions, so items defined by this request survive
        // the clear.
        if (r.ReadBoolean())
            cache.Items.Clear();

        var size = r.ReadInt32();
        var look = ReadVector(r);
        var up = ReadVector(r);

        Matrix3D? transform = null;
        if (r.ReadBoolean())
        {
            var v = new double[16];
            for (var i = 0; i < v.Length; i++)
                v[i] = r.ReadDouble();

            transform = new Matrix3D(
                v[0], v[1], v[2], v[3],
                v[4], v[5], v[6], v[7],
                v[8], v[9], v[10], v[11],
                v[12], v[13], v[14], v[15]);
        }

        // Enums travel as their int values and are cast back without any range check.
        var format = (PedShotFormat)r.ReadInt32();
        var quality = r.ReadInt32();
        var lighting = (ShotLighting)r.ReadInt32();

        var meshCount = r.ReadInt32();
        var meshes = new List<PedShotMesh>(meshCount);
        for (var i = 0; i < meshCount; i++)
        {
            var alpha = (TextureAlphaMode)r.ReadInt32();
            // Geometry is read before material, the same order WriteShared was called in.
            var geometry = (MeshGeometry3D?)ReadShared(r, cache, ReadGeometry);
            var material = (Material?)ReadShared(r, cache, ReadMaterial);
            meshes.Add(new PedShotMesh(geometry, material, alpha));
        }

        return new ShotRenderRequest(meshes, size, look, up, transform, format, quality, lighting);
    }

    /// <summary>Writes a rendered image, or nothing when the ped has no such shape.</summary>
    public static void WriteResult(BinaryWriter w, byte[]? image)
    {
        // A null image means there was nothing to render, not a failure; failures go through
        // WriteError.
        if (image is null)
        {
            w.Write(ResultNothing);
            return;
        }

        w.Write(ResultImage);
        w.Write(image.Length);
        w.Write(image);
    }

    /// <summary>Writes a render that failed, so the parent can report the worker's own words.</summary>
    public static void WriteError(BinaryWriter w, string message)
    {
        w.Write(ResultError);
        w.Write(message);
    }

    /// <summary>Reads a result: the encoded image, or null when there was nothing to render.</summary>
    public static byte[]? ReadResult(BinaryReader r)
    {
        switch (r.ReadInt32())
        {
            case ResultImage:
            {
                var length = r.ReadInt32();
                var data = r.ReadBytes(length);
                // ReadBytes returns fewer bytes at the end of the stream rather than throwing.
                if (data.Length != length)
                    throw new EndOfStreamException();
                return data;
            }
            case ResultNothing:
                return null;
            case ResultError:
                // The worker's message text becomes the exception's message.
                throw new RenderWorkerException(r.ReadString());
            default:
                throw new InvalidDataException("Not a render result.");
        }
    }

    /// <summary>
    /// Writes a shared item: its id then, only if this request is that item's first journey
    /// to this worker, the item itself. The id is written into a placeholder so that the
    /// body's size is known to the budget.
    /// </summary>
    private static void WriteShared(BinaryWriter w, object item, SenderCache cache, Action writeBody)
    {
        if (cache.TryGet(item, out var id))
        {
            w.Write(id);
            w.Write(false);
            return;
        }

        // Nothing has been committed about this item until the caller says so, so the cost
        // of its body is only learned once it has been written.
        var start = w.BaseStream.Position;
        // This zero is overwritten with the real id once the body is written, so the stream must
        // be seekable; the MemoryStream from SerializeRequest is. The cost counted starts at this
        // placeholder, so a 100-byte body is charged 105 bytes including the id and flag.
        w.Write(0);
        w.Write(true);
        writeBody();
        var end = w.BaseStream.Position;

        id = cache.Add(item, end - start);
        w.BaseStream.Position = start;
        w.Write(id);
        w.BaseStream.Position = end;
    }

    /// <summary>Reads a shared item, decoding it the first time its id is sent.</summary>
    private static object? ReadShared(BinaryReader r, ReceiverCache cache, Func<BinaryReader, object?> readBody)
    {
        var id = r.ReadInt32();
        // The writer sends a lone -1 for no material with no flag after it, so the flag must not
        // be read here.
        if (id < 0) return null; // "no material"

        if (!r.ReadBoolean())
        {
            if (!cache.Items.TryGetValue(id, out var item))
                throw new InvalidDataException($"Unknown item {id}.");
            return item;
        }

        var value = readBody(r);
        // A redefined id replaces the item stored earlier.
        cache.Items[id] = value;
        return value;
    }

    private static void WriteVector(BinaryWriter w, Vector3D v)
    {
        w.Write(v.X);
        w.Write(v.Y);
        w.Write(v.Z);
    }

    private static Vector3D ReadVector(BinaryReader r)
        => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

    private static void WriteGeometry(BinaryWriter w, MeshGeometry3D geometry)
    {
        // A null collection goes out as a count of zero, so the worker gets an empty collection,
        // not null.
        var positions = geometry.Positions ?? new Point3DCollection();
        w.Write(positions.Count);
        foreach (var p in positions)
        {
            w.Write(p.X);
            w.Write(p.Y);
            w.Write(p.Z);
        }

        var normals = geometry.Normals ?? new Vector3DCollection();
        w.Write(normals.Count);
        foreach (var n in normals)
        {
            w.Write(n.X);
            w.Write(n.Y);
            w.Write(n.Z);
        }

        var uvs = geometry.TextureCoordinates ?? new PointCollection();
        w.Write(uvs.Count);
        foreach (var uv in uvs)
        {
            w.Write(uv.X);
            w.Write(uv.Y);
        }

        var indices = geometry.TriangleIndices ?? new Int32Collection();
        w.Write(indices.Count);
        foreach (var i in indices)
            w.Write(i);
    }

    private static MeshGeometry3D ReadGeometry(BinaryReader r)
    {
        // The collection constructors enumerate each local iterator at once, so these four lines
        // must keep the writer's order.
        var positions = new Point3DCollection(ReadPoints(r));
        var normals = new Vector3DCollection(ReadNormals(r));
        var uvs = new PointCollection(ReadUvs(r));
        var indices = new Int32Collection(ReadIndices(r));

        var geometry = new MeshGeometry3D
        {
            Positions = positions,
            Normals = normals,
            TextureCoordinates = uvs,
            TriangleIndices = indices,
        };
        // Frozen so the cached instance can be reused by later requests and read from any thread.
        geometry.Freeze();
        return geometry;

        IEnumerable<Point3D> ReadPoints(BinaryReader reader)
        {
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
                yield return new Point3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        }

        IEnumerable<Vector3D> ReadNormals(BinaryReader reader)
        {
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
                yield return new Vector3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        }

        IEnumerable<Point> ReadUvs(BinaryReader reader)
        {
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
                yield return new Point(reader.ReadDouble(), reader.ReadDouble());
        }

        IEnumerable<int> ReadIndices(BinaryReader reader)
        {
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
                yield return reader.ReadInt32();
        }
    }

    private static void WriteMaterial(BinaryWriter w, Material material)
    {
        switch (material)
        {
            case DiffuseMaterial diffuse:
                w.Write(KindDiffuse);
                WriteColor(w, diffuse.Color);
                WriteColor(w, diffuse.AmbientColor);
                WriteBrush(w, diffuse.Brush);
                break;

            case SpecularMaterial specular:
                w.Write(KindSpecular);
                WriteColor(w, specular.Color);
                w.Write(specular.SpecularPower);
                WriteBrush(w, specular.Brush);
                break;

            case EmissiveMaterial emissive:
                w.Write(KindEmissive);
                WriteColor(w, emissive.Color);
                WriteBrush(w, emissive.Brush);
                break;

            case MaterialGroup group:
                w.Write(KindGroup);
                // Group children are written inline rather than as shared items, so a child used
                // by two groups is sent twice.
                w.Write(group.Children.Count);
                foreach (var child in group.Children)
                    WriteMaterial(w, child);
                break;

            default:
                throw new NotSupportedException($"{material.GetType().Name} cannot be sent to a render worker.");
        }
    }

    // Returns object so that it fits ReadShared.
    private static object ReadMaterial(BinaryReader r) => ReadMaterialBody(r);

    private static Material ReadMaterialBody(BinaryReader r)
    {
        Material material;
        switch (r.ReadByte())
        {
            case KindDiffuse:
                // Initializers run in the order written, which here is the wire order; reordering
                // them changes what is read.
                material = new DiffuseMaterial
                {
                    Color = ReadColor(r),
                    AmbientColor = ReadColor(r),
                    Brush = ReadBrush(r),
                };
                break;

            case KindSpecular:
                material = new SpecularMaterial
                {
                    Color = ReadColor(r),
                    SpecularPower = r.ReadDouble(),
                    Brush = ReadBrush(r),
                };
                break;

            case KindEmissive:
                material = new EmissiveMaterial
                {
                    Color = ReadColor(r),
                    Brush = ReadBrush(r),
                };
                break;

            case KindGroup:
                var group = new MaterialGroup();
                var count = r.ReadInt32();
                // Children are read recursively, and each is frozen before the group itself is.
                for (var i = 0; i < count; i++)
                    group.Children.Add(ReadMaterialBody(r));
                material = group;
                break;

            default:
                throw new InvalidDataException("Unknown material.");
        }

        material.Freeze();
        return material;
    }

    private static void WriteBrush(BinaryWriter w, Brush? brush)
    {
        switch (brush)
        {
            case null:
                w.Write(BrushNone);
                break;

            case SolidColorBrush solid:
                CheckPlain(solid);
                w.Write(BrushSolid);
                WriteColor(w, solid.Color);
                // Brush opacity is separate from the color's alpha, so both travel.
                w.Write(solid.Opacity);
                break;

            // Only an ImageBrush backed by a BitmapSource matches; any other image source falls
            // through to the default and fails.
            case ImageBrush { ImageSource: BitmapSource bitmap } image:
                CheckPlain(image);
                w.Write(BrushImage);
                w.Write(image.Opacity);
                w.Write((int)image.ViewportUnits);
                WriteRect(w, image.Viewport);
                w.Write((int)image.ViewboxUnits);
                WriteRect(w, image.Viewbox);
                w.Write((int)image.TileMode);
                w.Write((int)image.Stretch);
                w.Write((int)image.AlignmentX);
                w.Write((int)image.AlignmentY);
                // The caching hint is an attached property, not part of the brush, so it is sent
                // on its own.
                w.Write((int)RenderOptions.GetCachingHint(image));
                WriteBitmap(w, bitmap);
                break;

            default:
                throw new NotSupportedException($"{brush.GetType().Name} cannot be sent to a render worker.");
        }
    }

    private static Brush? ReadBrush(BinaryReader r)
    {
        switch (r.ReadByte())
        {
            case BrushNone:
                return null;

            case BrushSolid:
            {
                var brush = new SolidColorBrush(ReadColor(r)) { Opacity = r.ReadDouble() };
                brush.Freeze();
                return brush;
            }

            case BrushImage:
            {
                // Every field is read before the brush is built. The bitmap comes last on the wire
                // but is a constructor argument, which is evaluated before the initializer.
                var opacity = r.ReadDouble();
                var viewportUnits = (BrushMappingMode)r.ReadInt32();
                var viewport = ReadRect(r);
                var viewboxUnits = (BrushMappingMode)r.ReadInt32();
                var viewbox = ReadRect(r);
                var tileMode = (TileMode)r.ReadInt32();
                var stretch = (Stretch)r.ReadInt32();
                var alignmentX = (AlignmentX)r.ReadInt32();
                var alignmentY = (AlignmentY)r.ReadInt32();
                var hint = (CachingHint)r.ReadInt32();

                var brush = new ImageBrush(ReadBitmap(r))
                {
                    Opacity = opacity,
                    ViewportUnits = viewportUnits,
                    Viewport = viewport,
                    ViewboxUnits = viewboxUnits,
                    Viewbox = viewbox,
                    TileMode = tileMode,
                    Stretch = stretch,
                    AlignmentX = alignmentX,
                    AlignmentY = alignmentY,
                };
                RenderOptions.SetCachingHint(brush, hint);
                brush.Freeze();
                return brush;
            }

            default:
                throw new InvalidDataException("Unknown brush.");
        }
    }

    // Brush transforms are not sent: if one turns up, fail the request rather than
    // render it wrongly.
    private static void CheckPlain(Brush brush)
    {
        // A null or identity transform passes.
        if (brush.Transform is { Value.IsIdentity: false })
            throw new NotSupportedException($"Transformed brushes cannot be sent to a render worker.");

        if (brush.RelativeTransform is { Value.IsIdentity: false })
            throw new NotSupportedException($"Transformed brushes cannot be sent to a render worker.");
    }

    private static void WriteBitmap(BinaryWriter w, BitmapSource bitmap)
    {
        var bgra = bitmap.Format == PixelFormats.Bgra32 || bitmap.Format == PixelFormats.Pbgra32;
        // Any other format is converted, so only Bgra32 or Pbgra32 reaches the wire.
        var source = bgra ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);

        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // Four bytes per pixel with rows packed tight: a 256 by 128 bitmap is 131,072 bytes.
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);

        // Whether the pixels are premultiplied is sent along, so the worker rebuilds
        // the bitmap in the same format.
        w.Write(width);
        w.Write(height);
        w.Write(source.Format == PixelFormats.Pbgra32);
        w.Write(source.DpiX);
        w.Write(source.DpiY);
        w.Write(pixels);
    }

    // The bitmap is frozen so that it can be shared across threads.
    private static BitmapSource ReadBitmap(BinaryReader r)
    {
        var width = r.ReadInt32();
        var height = r.ReadInt32();
        var format = r.ReadBoolean() ? PixelFormats.Pbgra32 : PixelFormats.Bgra32;
        var dpiX = r.ReadDouble();
        var dpiY = r.ReadDouble();

        // Four bytes per pixel, whatever the format: BGRA and premultiplied BGRA.
        var length = checked(width * height * 4);
        var pixels = r.ReadBytes(length);
        // ReadBytes returns fewer bytes at the end of the stream rather than throwing.
        if (pixels.Length != length)
            throw new EndOfStreamException();

        var bitmap = BitmapSource.Create(width, height, dpiX, dpiY, format, null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private static void WriteColor(BinaryWriter w, System.Windows.Media.Color color)
    {
        w.Write(color.A);
        w.Write(color.R);
        w.Write(color.G);
        w.Write(color.B);
    }

    /// <summary>
    /// Arguments are evaluated left to right, matching the A, R, G, B order WriteColor uses.
    /// </summary>
    private static System.Windows.Media.Color ReadColor(BinaryReader r)
        => System.Windows.Media.Color.FromArgb(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());

    private static void WriteRect(BinaryWriter w, Rect rect)
    {
        // Rect.Empty has an infinite position and a negative infinite size, which the four-number
        // Rect constructor rejects, so emptiness is sent as a flag.
        w.Write(rect.IsEmpty);
        if (rect.IsEmpty)
            return;

        w.Write(rect.X);
        w.Write(rect.Y);
        w.Write(rect.Width);
        w.Write(rect.Height);
    }

    private static Rect ReadRect(BinaryReader r)
        => r.ReadBoolean()
            ? Rect.Empty
            : new Rect(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

    /// <summary>What this machine remembers about what it has already sent a worker.</summary>
    public sealed class SenderCache
    {
        /// <summary>
        /// Keyed by reference, so only the same instance is recognised, and the table does not keep
        /// sent items alive. The id of a collected item is simply never looked up again.
        /// </summary>
        private ConditionalWeakTable<object, StrongBox<int>> _ids = new();
        private readonly List<object> _pending = new();
        private long _pendingBytes;
        private bool _resetPending;
        private int _next;

        public SenderCache(long budget) => Budget = budget;

        public long Budget { get; }

        /// <summary>The bytes sent since the last reset, as far as this machine knows.</summary>
        public long Bytes { get; private set; }

        internal bool TryGet(object key, out int id)
        {
            id = _ids.TryGetValue(key, out var box) ? box.Value : -1;
            return id >= 0;
        }

        internal int Add(object key, long bytes)
        {
            // Ids keep rising across resets and are never reused, and an id given out during a
            // rolled-back request is simply skipped.
            var id = _next++;
            _ids.AddOrUpdate(key, new StrongBox<int>(id));
            _pending.Add(key);
            _pendingBytes += bytes;
            // Only shared item bodies, each with its id and flag, are counted here; the header and
            // per-mesh fields are not.
            Bytes += bytes;
            return id;
        }

        // A new request's reset is decided before anything is serialized: it is sent in
        // the request's header, so the worker clears its items before reading this
        // request's definitions.
        internal bool Begin()
        {
            // After a Commit or Rollback these are already empty. Clearing them here keeps an
            // earlier abandoned request out of this request's rollback.
            _pending.Clear();
            _pendingBytes = 0;

            // The test is strictly over budget, so the request that crosses it is still sent using
            // ids and the reset lands on the next one. With a budget of 100 and 90 counted, a
            // request adding 20 commits at 110, and the following request resets.
            if (Bytes > Budget)
            {
                _ids = new ConditionalWeakTable<object, StrongBox<int>>();
                Bytes = 0;
                _resetPending = true;
            }

            // This stays true after a Rollback, so a reset that never reached the worker goes out
            // with the next request as well.
            return _resetPending;
        }

        internal void Commit()
        {
            // Only a request that serialized completely clears the reset, because that request is
            // the one carrying it to the worker.
            _resetPending = false;
            _pending.Clear();
        }

        internal void Rollback()
        {
            // Only this request's additions are undone. Ids known before it stay valid because the
            // worker still holds those items.
            foreach (var item in _pending)
                _ids.Remove(item);

            Bytes -= _pendingBytes;
            _pending.Clear();
            _pendingBytes = 0;
        }
    }

    /// <summary>What a worker remembers of the items each request defined.</summary>
    public sealed class ReceiverCache
    {
        internal Dictionary<int, object> Items { get; } = new();
    }
}
