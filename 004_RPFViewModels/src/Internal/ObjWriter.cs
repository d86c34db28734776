/*
 * Exports one LOD of a drawable as a Wavefront OBJ file with a sibling MTL file, saving any
 * textures as PNGs beside them. Write first collects the LOD's meshes and the material indices
 * they use. It then writes the MTL and textures through WriteMtl, and after that streams the OBJ:
 * one object per mesh, holding its positions, texture coordinates, normals, material and triangle
 * faces. Vectors are converted to Y-up, and non-finite values are replaced before they are
 * written. A single LineBuilder is reused for every vertex and face line, so each line is
 * formatted in one char buffer before it reaches the StreamWriter.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace RPFView.Models.Internal;

internal static class ObjWriter
{
	/// <summary>
	/// Name of the gray material used for any mesh whose material index is out of range, which
	/// ValidMaterial reports as -1.
	/// </summary>
	private const string DefaultMaterial = "default";

	public static void Write(
		ModelDrawable drawable,
		int lodIndex,
		string objPath,
		TextureResolver resolver,
		CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();

		var meshes = ExportSupport.GetMeshes(drawable, lodIndex);
		ArgumentException.ThrowIfNullOrWhiteSpace(objPath);

		var fullObjPath = Path.GetFullPath(objPath);
		// GetDirectoryName returns null for a root path, so "." is used instead to give the MTL
		// and textures a directory.
		var directory = Path.GetDirectoryName(fullObjPath) ?? ".";
		Directory.CreateDirectory(directory);

		// The MTL shares the OBJ's base name and is referenced by bare file name, so both files
		// must stay in one directory; for example, out/car.obj gets "mtllib car.mtl".
		var mtlName = Path.GetFileNameWithoutExtension(fullObjPath) + ".mtl";
		var materialNames = BuildMaterialNames(drawable);
		// The sorted set drops duplicates and orders indices ascending, so the default material
		// (-1) comes first in the MTL and each real material is written once.
		var usedMaterials = new SortedSet<int>(meshes.Select(m => ValidMaterial(drawable, m.MaterialIndex)));

		WriteMtl(
			drawable,
			usedMaterials,
			materialNames,
			Path.Combine(directory, mtlName),
			directory,
			resolver,
			ct);

		ct.ThrowIfCancellationRequested();

		using var fileStream = new FileStream(fullObjPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 64 * 1024);
		// Uses UTF-8 without a BOM and "\n" newlines; LineBuilder.WriteTo emits its own '\n', so
		// lines written either way match.
		using var w = new StreamWriter(fileStream, new UTF8Encoding(false), bufferSize: 64 * 1024) { NewLine = "\n" };

		w.WriteLine("# Exported by RPFView");
		w.WriteLine($"# {drawable.Name}, LOD {lodIndex}, Y-up");
		w.WriteLine("mtllib " + mtlName);

		var line = new LineBuilder();
		// OBJ indices are 1-based and global across the whole file, so each base is one more than
		// the count of v, vt or vn lines written before the current mesh.
		int vBase = 1, vtBase = 1, vnBase = 1;
		var usedObjectNames = new HashSet<string>(StringComparer.Ordinal);

		foreach (var mesh in meshes)
		{
			ct.ThrowIfCancellationRequested();

			var safeName = ExportSupport.SafeName(mesh.Name, "mesh");
			var objectName = safeName;
			var suffix = 2;
			// Duplicate mesh names get numeric suffixes: three meshes named body become body,
			// body_2 and body_3.
			while (!usedObjectNames.Add(objectName))
			{
				objectName = $"{safeName}_{suffix}";
				suffix++;
			}
			w.WriteLine();
			w.WriteLine("o " + objectName);

			foreach (var p in mesh.Positions)
			{
				var v = ExportSupport.ToYUp(ExportSupport.IsFinite(p) ? p : Vector3.Zero);
				line.Start("v").Add(v.X).Add(v.Y).Add(v.Z).WriteTo(w);
			}

			// UVs and normals are written only when there is exactly one per position, because
			// each face corner reuses the position index for all three streams.
			var hasUv = mesh.TexCoords is not null && mesh.TexCoords.Length == mesh.Positions.Length;
			if (hasUv)
			{
				foreach (var uv in mesh.TexCoords!)
				{
					var u = float.IsFinite(uv.X) ? uv.X : 0.0f;
					var vv = float.IsFinite(uv.Y) ? uv.Y : 0.0f;
					// V is flipped to 1 - v for OBJ's bottom-left texture origin; for example,
					// 0.25 becomes 0.75.
					line.Start("vt").Add(u).Add(1.0f - vv).WriteTo(w);
				}
			}

			var hasNormal = mesh.Normals is not null && mesh.Normals.Length == mesh.Positions.Length;
			if (hasNormal)
			{
				foreach (var n in mesh.Normals!)
				{
					var v = ExportSupport.ToYUp(ExportSupport.IsFinite(n) ? n : Vector3.UnitZ);
					line.Start("vn").Add(v.X).Add(v.Y).Add(v.Z).WriteTo(w);
				}
			}

			var material = ValidMaterial(drawable, mesh.MaterialIndex);
			w.WriteLine("usemtl " + (material >= 0 ? materialNames[material] : DefaultMaterial));

			var indices = mesh.Indices;
			// Only complete triangles are written: a trailing one or two indices are dropped, and
			// an empty index array writes no faces.
			for (var i = 0; (i + 2) < indices.Length; i += 3)
			{
				line.Start("f");
				for (var corner = 0; corner < 3; corner++)
				{
					var idx = indices[i + corner];
					// Example: after a first mesh with four positions and normals, vBase and
					// vnBase are both 5, so local index 0 of a mesh with normals but no UVs writes
					// "5//5".
					line.AddFaceVertex(idx + vBase, idx + vtBase, idx + vnBase, hasUv, hasNormal);
				}
				line.WriteTo(w);
			}

			// Bases advance only for streams actually written, so a mesh without UVs leaves vtBase
			// unchanged and later meshes still address the right vt lines.
			vBase += mesh.Positions.Length;
			if (hasUv)
			{
				vtBase += mesh.TexCoords!.Length;
			}
			if (hasNormal)
			{
				vnBase += mesh.Normals!.Length;
			}
		}
	}

	/// <summary>Builds one OBJ line into a reusable character buffer.</summary>
	private sealed class LineBuilder
	{
		private readonly char[] _buffer = new char[256];
		private int _length;

		/// <summary>
		/// Starts a new line by copying the keyword to the front of the buffer, which discards
		/// whatever the previous line held.
		/// </summary>
		public LineBuilder Start(string keyword)
		{
			keyword.CopyTo(_buffer.AsSpan());
			_length = keyword.Length;
			return this;
		}

		public LineBuilder Add(float value)
		{
			_buffer[_length++] = ' ';
			if (value == 0.0f || !float.IsFinite(value))
			{
				value = 0.0f; // avoid "-0" and non-finite geometry
			}

			// Formats with up to six decimals and no trailing zeros, using the invariant culture
			// so the separator is always '.'; for example, 1.0 gives "1" and 0.1234567 gives
			// "0.123457".
			value.TryFormat(_buffer.AsSpan(_length), out var written, "0.######", CultureInfo.InvariantCulture);
			_length += written;
			return this;
		}

		/// <summary>
		/// Appends one face corner in OBJ form: "p" with neither stream, "p/t" with UVs only,
		/// "p//n" with normals only and "p/t/n" with both.
		/// </summary>
		public void AddFaceVertex(int position, int texCoord, int normal, bool hasUv, bool hasNormal)
		{
			_buffer[_length++] = ' ';
			AppendInt(position);
			if (hasUv || hasNormal)
			{
				_buffer[_length++] = '/';
				if (hasUv)
				{
					AppendInt(texCoord);
				}
				if (hasNormal)
				{
					_buffer[_length++] = '/';
					AppendInt(normal);
				}
			}
		}

		private void AppendInt(int value)
		{
			value.TryFormat(_buffer.AsSpan(_length), out var written, default, CultureInfo.InvariantCulture);
			_length += written;
		}

		public void WriteTo(TextWriter w)
		{
			// Adds the terminating '\n' and writes the whole line in one call; the next Start
			// resets the length.
			_buffer[_length++] = '\n';
			w.Write(_buffer, 0, _length);
		}
	}

	/// <summary>
	/// Material indices are untrusted; anything out of range renders with the default gray material
	/// instead of corrupting the OBJ.
	/// </summary>
	private static int ValidMaterial(ModelDrawable drawable, int index) =>
		index >= 0 && index < drawable.Materials.Count ? index : -1;

	/// <summary>
	/// Prefixes each shader name with a two-digit index so names stay distinct when materials share
	/// a shader; for example, index 3 gives "03_" plus the shader name, with material_3 passed as
	/// the alternative name.
	/// </summary>
	private static string[] BuildMaterialNames(ModelDrawable drawable)
	{
		var names = new string[drawable.Materials.Count];
		for (var i = 0; i < names.Length; i++)
		{
			names[i] = ExportSupport.SafeName($"{i:D2}_{drawable.Materials[i].ShaderName}", $"material_{i}");
		}
		return names;
	}

	/// <summary>
	/// Builds the whole MTL in memory and writes it at the end. Index -1 gets the gray default
	/// block; every other index gets a white diffuse block plus diffuse, bump and specular map
	/// lines for textures that were saved as PNGs.
	/// </summary>
	private static void WriteMtl(
		ModelDrawable drawable,
		IEnumerable<int> used,
		string[] names,
		string mtlPath,
		string directory,
		TextureResolver resolver,
		CancellationToken ct)
	{
		var textures = new ExportTextureSource(drawable, resolver, ct);
		// Maps each texture name to its written file name, or to null when export failed,
		// case-insensitively, so a texture shared by several materials is converted and written
		// only once.
		var written = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		var s = new StringBuilder();
		s.Append("# Exported by RPFView\n");

		foreach (var index in used)
		{
			s.Append('\n');
			if (index < 0)
			{
				s.Append("newmtl ").Append(DefaultMaterial).Append('\n');
				s.Append("Kd 0.8 0.8 0.8\nKa 0 0 0\nKs 0 0 0\nd 1\nillum 1\n");
				continue;
			}

			var m = drawable.Materials[index];
			s.Append("newmtl ").Append(names[index]).Append('\n');
			s.Append("# shader ").Append(m.ShaderName).Append('\n');
			s.Append("Kd 1 1 1\nKa 0 0 0\nKs 0.2 0.2 0.2\nNs 32\nd 1\nillum 2\n");

			AppendMap(s, "map_Kd", m.DiffuseTexture);
			AppendMap(s, "map_Bump", m.NormalTexture);
			AppendMap(s, "map_Ks", m.SpecularTexture);
		}

		File.WriteAllText(mtlPath, s.ToString(), new UTF8Encoding(false));

		void AppendMap(StringBuilder sb, string keyword, string? textureName)
		{
			var file = ResolveTexture(textureName);
			// A map whose texture could not be exported is left out instead of pointing at a
			// missing file.
			if (file is not null)
			{
				sb.Append(keyword).Append(' ').Append(file).Append('\n');
			}
		}

		string? ResolveTexture(string? textureName)
		{
			if (string.IsNullOrWhiteSpace(textureName))
			{
				return null;
			}

			if (written.TryGetValue(textureName, out var existing))
			{
				return existing;
			}

			string? file = null;
			var png = textures.GetPng(textureName);
			if (png is not null)
			{
				// The PNG is named after the texture's base name and written next to the MTL,
				// which refers to it by relative file name.
				var candidate = ExportSupport.SafeName(Path.GetFileNameWithoutExtension(textureName), "texture") + ".png";
				// Only I/O and permission failures are absorbed here, and they just drop this map;
				// any other exception propagates out of Write.
				try
				{
					File.WriteAllBytes(Path.Combine(directory, candidate), png);
					file = candidate;
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					file = null;
				}
			}

			// Failures are cached as well, so a texture that could not be exported is not tried
			// again.
			written[textureName] = file;
			return file;
		}
	}
}
