/*
 * Reads a skeleton's bones from resource data and precomputes each bone's model-space matrix. Read
 * takes the bone array, parent index array and count from RDR2 or standard offsets. It sanitizes
 * each bone's parent, rotation, translation and scale, registers bone names with HashNames, then
 * calls ComputeAbsolute. SkeletonInfo bundles the bones with those matrices and a tag-to-index
 * map.
 */
using System.Numerics;
using RPFView.Core.Hashing;
using RPFView.Core.Resources;

namespace RPFView.Models.Internal;

internal sealed class SkeletonInfo
{
	public static readonly SkeletonInfo Empty = new([], []);

	public SkeletonInfo(ModelBone[] bones, Matrix4x4[] absolute)
	{
		Bones = bones;
		Absolute = absolute;
		for (var i = 0; i < bones.Length; i++)
		{
			// TryAdd keeps the first bone for a repeated tag.
			TagToIndex.TryAdd(bones[i].Tag, i);
		}
	}

	public ModelBone[] Bones { get; }
	public Matrix4x4[] Absolute { get; }
	public Dictionary<ushort, int> TagToIndex { get; } = [];
	public int Count => Bones.Length;
}

internal static class SkeletonReader
{
	private const int BoneSize = 80;

	public static SkeletonInfo Read(ParseContext ctx, ulong pointer)
	{
		var reader = ctx.Reader;
		var rdr2 = ctx.Rdr2;
		// Field offsets inside the skeleton header differ between RDR2 and other layouts.
		var transformsPointer = reader.ReadUInt64(pointer + (ulong)(rdr2 ? 40 : 32));
		var parentIndicesPointer = reader.ReadUInt64(pointer + (ulong)(rdr2 ? 64 : 56));
		var count = reader.ReadUInt16(pointer + (ulong)(rdr2 ? 32 : 94));
		if (count == 0 || transformsPointer == 0)
		{
			return SkeletonInfo.Empty;
		}

		reader.GetSpan(transformsPointer, checked(count * BoneSize)); // Validate the whole bone block up front.

		short[]? parentIndices = null;
		// The separate parent index array is used only when the whole array is readable; otherwise
		// each bone's own parent field is used.
		if (parentIndicesPointer != 0 && reader.IsValid(parentIndicesPointer, count * 2))
		{
			parentIndices = Array.ConvertAll(reader.ReadUInt16Array(parentIndicesPointer, count), v => (short)v);
		}

		var bones = new ModelBone[count];
		for (var i = 0; i < count; i++)
		{
			var bonePtr = transformsPointer + (ulong)(i * BoneSize);
			var rotation = reader.ReadVector4(bonePtr);
			var translation = reader.ReadVector3(bonePtr + 16);
			var scale = reader.ReadVector3(bonePtr + 32);
			var parentLegacy = reader.ReadInt16(bonePtr + (ulong)(rdr2 ? 70 : 50));
			var namePtr = reader.ReadUInt64(bonePtr + (ulong)(rdr2 ? 48 : 56));
			var tag = reader.ReadUInt16(bonePtr + (ulong)(rdr2 ? 74 : 68));

			var parent = parentIndices is not null ? parentIndices[i] : parentLegacy;
			// Out-of-range and self parents become roots; for example, with 10 bones a parent of
			// 10 or -2 becomes -1.
			if (parent < -1 || parent >= count || parent == i)
			{
				parent = -1;
			}

			var q = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
			// Near-zero or non-finite rotations become identity; all others are normalized so the
			// rotation matrix adds no scale.
			if (!IsFinite(q) || q.LengthSquared() < 1e-6f)
			{
				q = Quaternion.Identity;
			}
			else
			{
				q = Quaternion.Normalize(q);
			}

			if (!IsFinite(translation))
			{
				translation = Vector3.Zero;
			}

			// A zero scale would collapse the bone, so it is replaced by unit scale.
			if (!IsFinite(scale) || scale == Vector3.Zero)
			{
				scale = Vector3.One;
			}

			var name = ctx.TryReadString(namePtr, 128);
			if (name is not null)
			{
				HashNames.Shared.Add(name); // Register so later hash lookups resolve to this name.
			}

			bones[i] = new ModelBone
			{
				Name = name ?? $"bone_{i}",
				Index = i,
				ParentIndex = parent,
				Tag = tag,
				Translation = translation,
				Rotation = q,
				Scale = scale
			};
		}

		return new SkeletonInfo(bones, ComputeAbsolute(bones));
	}

	/// <summary>
	/// Absolute = local * parentAbsolute (row-vector convention, model space).
	/// Iterative: bones are walked parent-first so deep/unordered hierarchies can't overflow the stack.
	/// </summary>
	public static Matrix4x4[] ComputeAbsolute(IReadOnlyList<ModelBone> bones)
	{
		var n = bones.Count;
		var result = new Matrix4x4[n];
		var state = new byte[n]; // 0 unknown, 1 in progress, 2 done

		void Resolve(int start)
		{
			if (state[start] == 2)
			{
				return;
			}

			var chain = new List<int>();
			var cur = start;
			// Walks up from start, marking each bone in progress, until it reaches a root, a
			// resolved bone, or a bone still in progress, which means a parent cycle.
			while (cur >= 0 && state[cur] == 0)
			{
				state[cur] = 1;
				chain.Add(cur);
				var p = bones[cur].ParentIndex;
				cur = p >= 0 && p < n ? p : -1;
			}

			// A resolved ancestor supplies its matrix, while a root or a cycle uses identity; for
			// example, with 0→1→0, bone 1 is treated as a root and bone 0 becomes local0 * abs1.
			var parentAbs = cur >= 0 && state[cur] == 2 ? result[cur] : Matrix4x4.Identity;
			// Applies transforms from the topmost bone in the chain back down, so each parent is
			// computed before its child.
			for (var i = chain.Count - 1; i >= 0; i--)
			{
				var idx = chain[i];
				var abs = LocalTransform(bones[idx]) * parentAbs;
				result[idx] = abs;
				state[idx] = 2;
				parentAbs = abs;
			}
		}

		for (var i = 0; i < n; i++)
		{
			Resolve(i);
		}

		return result;
	}

	/// <summary>
	/// Applies scale, then rotation, then translation, the row-vector order that ComputeAbsolute
	/// also uses.
	/// </summary>
	public static Matrix4x4 LocalTransform(ModelBone bone) =>
		Matrix4x4.CreateScale(bone.Scale) *
		Matrix4x4.CreateFromQuaternion(bone.Rotation) *
		Matrix4x4.CreateTranslation(bone.Translation);

	private static bool IsFinite(Vector3 v) =>
		float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

	private static bool IsFinite(Quaternion q) =>
		float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) && float.IsFinite(q.W);
}
