using System.Numerics;

namespace RPFView.Models.Internal;

/// <summary>Small shared helpers for the glTF and OBJ writers.</summary>
internal static class ExportSupport
{
    /// <summary>
    /// A game-Z-up position as a Y-up one. glTF and OBJ are both
    /// right-handed Y-up formats.
    /// </summary>
    public static Vector3 ToYUp(Vector3 v) => new(v.X, v.Z, -v.Y);

    /// <summary>The meshes of one LOD, validated for export.</summary>
    public static IReadOnlyList<ModelMesh> GetMeshes(ModelDrawable drawable, int lodIndex)
    {
        ArgumentNullException.ThrowIfNull(drawable);
        // With no LODs, any non-negative index is accepted and yields an empty list, so a drawable
        // without meshes exports as empty.
        if (lodIndex < 0 || (drawable.Lods.Count > 0 && lodIndex >= drawable.Lods.Count))
        {
            throw new ArgumentOutOfRangeException(
                nameof(lodIndex),
                lodIndex,
                $"The drawable has {drawable.Lods.Count} LOD(s).");
        }

        if (drawable.Lods.Count == 0)
        {
            return [];
        }

        // Meshes without a full triangle or without positions are left out.
        return [.. drawable.Lods[lodIndex].Meshes.Where(
            static m => m.Indices.Length >= 3 && m.Positions.Length > 0)];
    }

    /// <summary>
    /// A file-system-safe rendition of an asset name: whitespace, '#' and characters that are not valid in a
    /// file name become '_', and the result never starts or ends with a dot.
    /// </summary>
    public static string SafeName(string name, string fallback = "unnamed")
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        System.Text.StringBuilder sb = new(name.Length);
        foreach (char ch in name.Trim())
        {
            sb.Append(char.IsWhiteSpace(ch) || ch == '#' || Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }

        // Leading and trailing dots are stripped, e.g. "..a b#" becomes "a_b_"; if nothing is
        // left, the fallback is used.
        string result = sb.ToString().Trim('.');
        return result.Length == 0 ? fallback : result;
    }

    /// <summary>True when every component of a bounds corner is a usable float.</summary>
    public static bool IsFinite(Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
