using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using RPFView.Core;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.Models.Internal;

internal sealed class DrawableHeader
{
    public const int LodCount = 4; // high, medium, low, very low

    public ulong Pointer { get; init; }
    public ulong ShaderGroup { get; init; }
    public ulong Skeleton { get; init; }
    public ulong[] LodLists { get; init; } = new ulong[LodCount];
    public float[] LodDistances { get; init; } = new float[LodCount];
    public Vector3 Center { get; init; }
    public float Radius { get; init; }
    public Vector3 Min { get; init; }
    public Vector3 Max { get; init; }
    public string Name { get; init; } = null!;

    public static readonly string[] LodNames = { "High", "Medium", "Low", "VeryLow" };

    /// <summary>
    /// A fragment's header spans 336 bytes and keeps its name pointer at
    /// 304. A drawable's header spans 176 bytes with the name at 168. The
    /// LOD lists and distances of all four levels sit at the same offsets
    /// in both.
    /// </summary>
    public static DrawableHeader Read(ParseContext ctx, ulong p, DrawableKind kind)
    {
        var r = ctx.Reader;
        // The call fetches the whole header span up front, which presumably checks that all of it
        // is readable before any field is read.
        r.GetSpan(p, kind == DrawableKind.Fragment ? 336 : 176);
        var lodLists = new ulong[LodCount];
        var lodDistances = new float[LodCount];
        for (int i = 0; i < LodCount; i++)
        {
            // The four list pointers run 8 bytes apart from offset 80. The distances run 4 bytes
            // apart from offset 112.
            lodLists[i] = r.ReadUInt64(p + 80 + (ulong)(i * 8));
            lodDistances[i] = r.ReadSingle(p + 112 + (ulong)(i * 4));
        }
        ulong name = r.ReadUInt64(p + (kind == DrawableKind.Fragment ? 304UL : 168UL));
        return new DrawableHeader
        {
            Pointer = p,
            ShaderGroup = r.ReadUInt64(p + 16),
            Skeleton = r.ReadUInt64(p + 24),
            Center = r.ReadVector3(p + 32),
            Radius = r.ReadSingle(p + 44),
            Min = r.ReadVector3(p + 48),
            Max = r.ReadVector3(p + 64),
            LodLists = lodLists,
            LodDistances = lodDistances,
            Name = ctx.TryReadString(name, 256),
        };
    }

    /// <summary>
    /// True when at least one LOD level has models.
    /// </summary>
    public bool HasGeometry(ParseContext ctx)
    {
        foreach (var list in LodLists)
        {
            // Null lists, and lists whose 16-byte array header cannot be read, are skipped rather
            // than treated as errors.
            if (list == 0 || !ctx.Reader.IsValid(list, 16)) continue;
            var (_, count, _) = ctx.Reader.ReadArrayHeader(list);
            if (count > 0) return true;
        }
        return false;
    }
}

internal sealed class ParsedDrawable
{
    public required ModelDrawable Drawable { get; init; }
    public required DrawableHeader Header { get; init; }
    public required SkeletonInfo Skeleton { get; init; }
    /// <summary>
    /// This holds one list per level, indexed like LodNames. BuildLods expects all four entries to
    /// be non-null.
    /// </summary>
    public required List<ModelMesh>[] LodMeshes { get; init; }
    /// <summary>Geometry pointers already consumed.</summary>
    public HashSet<ulong> Geometries { get; } = new();

    /// <summary>
    /// Replaces the drawable's LODs with one per level that has meshes,
    /// named and placed at the header's distance for that level.
    /// </summary>
    public void BuildLods()
    {
        // Any existing LODs are discarded, so this can be called again after LodMeshes changes.
        Drawable.Lods.Clear();
        for (int level = 0; level < DrawableHeader.LodCount; level++)
        {
            // Empty levels are skipped, so the position of a LOD in Lods need not match its level.
            // Use its Name to identify it.
            if (LodMeshes[level].Count == 0) continue;
            var lod = new ModelLod
            {
                Name = DrawableHeader.LodNames[level],
                Distance = Header.LodDistances[level],
            };
            lod.Meshes.AddRange(LodMeshes[level]);
            Drawable.Lods.Add(lod);
        }
    }
}
