/*
 * Builds one combined ped from the separate body-part drawables of a single model. FindParts picks
 * one drawable per non-prop slot and returns their indices in slot order, or null when fewer than
 * two slots qualify; Label and ToolTip describe that selection. Combine merges the chosen parts:
 * LOD names from all parts are pooled and ranked, and for each level PickLod chooses a LOD from
 * every part, whose meshes are added with material indices shifted past earlier parts' materials.
 */
using RPFView.App.Viewers.Studio;
using RPFView.Models;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace RPFView.App.Viewers;
internal static class WholePed
{
    public const int DrawableIndex = -2;
    public static IReadOnlyList<int> FindParts(ModelFile model)
    {
        if (model is null || model.Drawables.Count < 2) return null;
        // Keyed by slot name ignoring case; each entry holds the drawable index and parsed name of
        // that slot's current pick.
        var best = new Dictionary<string, (int Index, PedDrawableName Name)>(System.StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < model.Drawables.Count; i++)
        {
            var drawable = model.Drawables[i];
            if (drawable == null || drawable.Lods.Count == 0) continue;
            var name = PedNaming.ParseDrawable(drawable.Name);
            if (name is null || name.IsProp) continue;
            // A later drawable replaces the held one only when its (Alternate, Index) pair sorts
            // strictly lower, so equal pairs keep the earlier drawable.
            if (best.TryGetValue(name.Slot, out var holder)
                && (name.Alternate, name.Index).CompareTo((holder.Name.Alternate, holder.Name.Index)) >= 0) continue;
            best[name.Slot] = (i, name);
        }
        if (best.Count < 2) return null;
        // Slots with no known order sort last, and ties fall back to drawable position.
        return best.Values.OrderBy(p => PedNaming.GetSlot(p.Name.Slot)?.Order ?? int.MaxValue).ThenBy(p => p.Index).Select(p => p.Index).ToList();
    }
    public static string Label(int parts) => $"Whole ped ({parts} parts)";
    public static string ToolTip(ModelFile model, IReadOnlyList<int> parts) => "All the body parts together, as the game shows this ped: "
        + string.Join(", ", parts.Select(i => model.Drawables[i].Name));
    /// <summary>Joins the part meshes into one ped: union bounds, combined LOD chain.</summary>
    public static ModelDrawable Combine(string name, IReadOnlyList<ModelDrawable> parts)
    {
        System.ArgumentNullException.ThrowIfNull(parts);
        // Example: parts with LODs High, Low and High, Med, Custom yield levels High 0, Med 1, Low
        // 2, Custom 12, since unknown names rank 10 plus their position.
        var levels = parts.SelectMany(p => p.Lods.Select((lod, i) => (lod.Name, Rank: Rank(lod.Name, i))))
            .GroupBy(l => l.Name, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => (Name: g.First().Name, Rank: g.Min(l => l.Rank)))
            .OrderBy(l => l.Rank).ToList();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in parts)
        {
            // Parts whose min X exceeds max X carry no bounds and are left out; if every part is
            // left out, the bounds collapse to the origin below.
            if (!(p.BoundsMin.X > p.BoundsMax.X))
            {
                min = Vector3.Min(min, p.BoundsMin);
                max = Vector3.Max(max, p.BoundsMax);
            }
        }
        if (min.X > max.X) min = max = Vector3.Zero;
        var combo = new ModelDrawable { Name = name, BoundsMin = min, BoundsMax = max, BoundingCenter = (min + max) / 2f, BoundingRadius = (max - min).Length() / 2f };
        // Offset of each part's first material in the combined list; with three materials in part
        // 0, part 1's material 2 becomes 5.
        var materialBase = new int[parts.Count];
        for (int i = 0; i < parts.Count; i++) { materialBase[i] = combo.Materials.Count; combo.Materials.AddRange(parts[i].Materials); }
        // one skeleton for the animated parts, taken from the first part that has bones.
        var skinned = parts.FirstOrDefault(p => p.Bones.Count > 0);
        if (skinned != null) combo.Bones.AddRange(skinned.Bones);
        foreach (var level in levels)
        {
            var partLods = parts.Select(p => PickLod(p, level.Rank)).ToList();
            // Distance comes from the first part whose chosen LOD has exactly this name, otherwise
            // 0.
            var lod = new ModelLod { Name = level.Name, Distance = partLods.FirstOrDefault(s => s != null && s.Name.Equals(level.Name, System.StringComparison.OrdinalIgnoreCase))?.Distance ?? 0f };
            for (int i = 0; i < parts.Count; i++)
            {
                var part = partLods[i];
                if (part is null) continue;
                foreach (var m in part.Meshes)
                    lod.Meshes.Add(new ModelMesh { Name = parts[i].Name + "/" + m.Name, Positions = m.Positions, Normals = m.Normals, TexCoords = m.TexCoords,
                        Colors = m.Colors, Indices = m.Indices, MaterialIndex = m.MaterialIndex < 0 ? -1 : m.MaterialIndex + materialBase[i], IsSkinned = m.IsSkinned });
            }
            combo.Lods.Add(lod);
        }
        return combo;
    }
    // the coarsest LOD no coarser than the wanted one; a part with nothing that fine shows its first LOD.
    private static ModelLod PickLod(ModelDrawable part, int rank)
    {
        ModelLod best = null;
        int bestRank = int.MinValue;
        for (int i = 0; i < part.Lods.Count; i++)
        {
            if (part.Lods[i] is not ModelLod lod) continue;
            int r = Rank(lod.Name, i);
            // Keeps the highest rank not above the wanted one, and the strict comparison keeps the
            // first LOD among equal ranks; wanting Med (1) from High and Low picks High.
            if (r > rank || r <= bestRank) continue;
            bestRank = r;
            best = lod;
        }
        return best ?? part.Lods.FirstOrDefault(l => l != null);
    }
    /// <summary>
    /// Known quality names rank 0 to 3 from finest; any other name ranks after them by its position
    /// in the part's list.
    /// </summary>
    private static int Rank(string name, int position) => name?.ToLowerInvariant() switch
    {
        "high" => 0,
        "medium" or "med" => 1,
        "low" => 2,
        "vlow" or "verylow" or "very low" => 3,
        _ => 10 + position,
    };
}
