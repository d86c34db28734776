using System.Linq;
using System.Numerics;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RPFView.App.Services;
using RPFView.App.Viewers.Studio;
using RPFView.Models;
using RPFView.Textures;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// Assembles a weapon row into <see cref="PedShotMesh"/>es: the body, then
/// camo, attachments, clips and reticle placed by their bones, every mesh
/// textured. The weapon is cached so cycling attachments is instant.
/// </summary>
internal sealed class WeaponAssembler : IDisposable
{
	const int CachedModels = 16;

	/// <summary>The flat specular level of a material without a specular map.</summary>
	internal const byte SpecularLevel = 110;

	/// <summary>The specular power of a material without a specular map.</summary>
	internal const double SpecularPower = 20;

	/// <summary>Full strength in a highlight texel of a specular map.</summary>
	internal const byte SpecularMapLevel = 128;

	/// <summary>The floor a mapped texel still keeps: the shine never goes dark.</summary>
	internal const byte SpecularMapFloor = 40;

	/// <summary>The specular power of a material with a specular map.</summary>
	internal const double SpecularMapPower = 20;

	/// <summary>The bump height one relief texel offsets when a normal map is applied.</summary>
	internal const double ReliefStrength = 0.8;

	/// <summary>
	/// Materials in this render bucket have the triangles hidden by their vertex colours removed at
	/// load.
	/// </summary>
	const byte DecalBucket = 2;

	readonly IViewerHost _host;
	readonly WeaponCatalog _catalog;
	readonly StudioDictionaryCache _dictionaries;
	readonly object _lock = new();
	readonly Dictionary<string, Task<LoadedModel>> _models = new(StringComparer.OrdinalIgnoreCase);
	readonly Queue<string> _modelOrder = new();

	/// <summary>Cancelled by <see cref="Dispose"/>: an assembly still decoding when its window closes must not publish meshes for a scene whose dispatcher and host are gone.</summary>
	readonly CancellationTokenSource _lifetime = new();

	public WeaponAssembler(IViewerHost host, WeaponCatalog catalog, StudioDictionaryCache dictionaries)
	{
		_host = host ?? throw new ArgumentNullException(nameof(host));
		_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
		_dictionaries = dictionaries ?? throw new ArgumentNullException(nameof(dictionaries));
	}

	/// <summary>
	/// Assembles a weapon row as a set of <see cref="PedShotMesh"/>es: the
	/// body (or the finish's model), then every chosen part placed on its
	/// slot's bone, with missing textures and unplaceable parts reported.
	/// </summary>
	public async Task<WeaponMeshes> BuildAsync(WeaponLook look, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(look);
		var weapon = look.Weapon;
		var finish = look.Finish;
		var tint = look.EffectiveTint;
		var shine = weapon.ShineOf(tint);
		var missing = new List<string>();
		var warnings = new List<string>();
		var meshes = new List<PedShotMesh>();
		var liveryRows = 0;

		// A finish with its own model replaces the body, which is why finish parts are skipped
		// below.
		var body = await LoadAsync(finish?.Model ?? weapon.Model, ct);
		meshes.AddRange(await MeshesAsync(body, tint, livery: null, shine, placement: null, missing, ct));

		// Slots and parts pair by index; extras on either side are ignored.
		for (var i = 0; i < weapon.Slots.Count && i < look.Parts.Count; i++)
		{
			var part = look.Parts[i];
			if (part is null || part.Kind == WeaponPartKind.Finish)
			{
				continue;
			}
			var slot = weapon.Slots[i];
			HostFile? model;
			if (finish is not null && finish.Info.ExtraComponentModels.TryGetValue(part.Name, out var variant))
			{
				// a component that restyles with the finish uses the finish's
				// model for it when the catalog has one
				model = _catalog.FindModel(variant) ?? part.Model;
			}
			else
			{
				model = part.Model;
			}
			if (model is null)
			{
				continue;
			}
			// a component whose bone is not on the weapon cannot be placed
			var placement = FindBone(body, slot.Bone);
			if (placement is null)
			{
				warnings.Add($"{part.Name}: {body.Source.Name} has no bone {slot.Bone}");
				continue;
			}
			var loaded = await LoadAsync(model, ct);
			// liveries apply to the camo component alone; any other attachment
			// keeps its own artwork
			int? livery = part.Kind == WeaponPartKind.Camo ? look.LiveryColour : null;
			meshes.AddRange(await MeshesAsync(loaded, tint, livery, shine, placement, missing, ct));
			if (livery is not null)
			{
				// LiveryRows is written from pool threads inside MaterialFor, so it is read under
				// the same gate.
				lock (loaded.Gate)
				{
					liveryRows = Math.Max(liveryRows, loaded.LiveryRows);
				}
			}
		}
		// Palette rows come from the body alone; the parts' strips are not counted.
		return new WeaponMeshes(meshes, missing, warnings, body.PaletteRows, body.IsStub, liveryRows);
	}

	/// <summary>
	/// One weapon part alone at the origin, at the given tint and shine. A
	/// part with no model is reported as a warning and yields no meshes.
	/// </summary>
	public async Task<WeaponMeshes> BuildAloneAsync(WeaponPart part, int tint, WeaponTintShine? shine, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(part);
		if (part.Model is not { } model)
		{
			return new WeaponMeshes(System.Array.Empty<PedShotMesh>(), System.Array.Empty<string>(),
				new[] { part.Name + " has no model" }, 0, false, 0);
		}
		var missing = new List<string>();
		var loaded = await LoadAsync(model, ct);
		var meshes = await MeshesAsync(loaded, tint, null, shine, placement: null, missing, ct);
		// No livery is applied here, so no livery rows are reported.
		return new WeaponMeshes(meshes, missing, System.Array.Empty<string>(), loaded.PaletteRows, loaded.IsStub, 0);
	}

	/// <summary>One decode per model whatever the combinations, and bounded.</summary>
	Task<LoadedModel> LoadAsync(HostFile file, CancellationToken ct)
	{
		lock (_lock)
		{
			// A faulted or cancelled load is not reused: the next request starts a fresh decode
			// and replaces the entry.
			if (_models.TryGetValue(file.VirtualPath, out var cached) && !cached.IsFaulted && !cached.IsCanceled)
			{
				return cached.WaitAsync(ct);
			}
			// The shared load runs under the assembler's lifetime token, not the caller's, so one
			// caller cancelling never cancels the task other callers await; WaitAsync only
			// abandons this caller's wait.
			var task = Task.Run(() => LoadModelAsync(file, _lifetime.Token));
			_models[file.VirtualPath] = task;
			_modelOrder.Enqueue(file.VirtualPath);
			// the queue may hold duplicates (a refreshed entry re-queues), so
			// an entry is dropped only once no later copy of it remains
			while (_modelOrder.Count > CachedModels && _modelOrder.TryDequeue(out var oldest))
			{
				// With 16 distinct paths cached, a 17th evicts the oldest. A caller already
				// awaiting the evicted task still gets its result.
				if (!_modelOrder.Contains(oldest, StringComparer.OrdinalIgnoreCase))
				{
					_models.Remove(oldest);
				}
			}
			return task.WaitAsync(ct);
		}
	}

	/// <summary>Stops every still-loading assembly so its result releases nothing the dying scene holds.</summary>
	public void Dispose()
	{
		// Cancelling before clearing lets loads in flight see the cancellation even after they
		// leave the cache.
		_lifetime.Cancel();
		lock (_lock)
		{
			_models.Clear();
			_modelOrder.Clear();
		}
	}

	async Task<LoadedModel> LoadModelAsync(HostFile file, CancellationToken ct)
	{
		var modelFile = await _host.LoadModelAsync(file.VirtualPath, ct);
		var drawableIndex = -1;
		// Only the first drawable with at least one LOD is used, and only its LOD 0 is built.
		for (var i = 0; i < modelFile.Drawables.Count && drawableIndex < 0; i++)
		{
			if (modelFile.Drawables[i]?.Lods.Count > 0)
			{
				drawableIndex = i;
			}
		}
		var drawable = (drawableIndex >= 0 ? modelFile.Drawables[drawableIndex] : null)
			?? throw new InvalidOperationException(file.Name + " has no geometry.");
		var lod = await Task.Run(() => ModelSceneBuilder.Build(drawable.Lods[0], ct), ct);

		var bones = new Dictionary<string, Matrix4x4>(StringComparer.OrdinalIgnoreCase);
		if (drawable.Bones.Count > 0)
		{
			var transforms = drawable.GetBoneTransforms();
			foreach (var bone in drawable.Bones)
			{
				if (bone.Index >= 0 && bone.Index < transforms.Length)
				{
					// The first bone with a given name, compared case-insensitively, wins. A bone
					// whose index is outside the transform array is skipped.
					bones.TryAdd(bone.Name, transforms[bone.Index]);
				}
			}
		}

		var meshes = new List<BuiltMesh>(lod.Meshes.Count);
		foreach (var mesh in lod.Meshes)
		{
			if (mesh.Geometry is null)
			{
				continue;
			}
			var material = mesh.MaterialIndex >= 0 && mesh.MaterialIndex < drawable.Materials.Count
				? drawable.Materials[mesh.MaterialIndex] : null;
			// The source mesh is read for its vertex colours, which the built mesh does not carry.
			var source = drawable.Lods[0].Meshes[mesh.SourceIndex];
			// decal meshes drop the triangles their vertex colours hide
			if (material?.RenderBucket == DecalBucket && source.Colors is { } colours)
			{
				var visible = VisibleTriangles(mesh.Geometry, colours);
				if (visible is null)
				{
					continue;
				}
				// The vertex count stays the original's because the positions are shared; only the
				// triangle count follows the kept indices.
				meshes.Add(new BuiltMesh
				{
					SourceIndex = mesh.SourceIndex,
					Name = mesh.Name,
					MaterialIndex = mesh.MaterialIndex,
					Geometry = visible,
					VertexCount = mesh.VertexCount,
					TriangleCount = visible.TriangleIndices.Count / 3,
					Bounds = mesh.Bounds,
					IsSkinned = mesh.IsSkinned,
					Warning = mesh.Warning
				});
				continue;
			}
			meshes.Add(mesh);
		}
		return new LoadedModel
		{
			Source = file,
			Drawable = drawable,
			DrawableIndex = drawableIndex,
			Meshes = meshes,
			IsStub = IsStub(drawable),
			Bones = bones,
			Loader = new ModelTextureLoader(modelFile, CreateResolver(file, ct), ct)
		};
	}

	/// <summary>
	/// The triangles of a mesh that stay visible under its vertex colours: a
	/// triangle whose three corner alphas sum below 384 is dropped. Returns
	/// the geometry itself when nothing is dropped and null when everything is.
	/// </summary>
	internal static MeshGeometry3D? VisibleTriangles(MeshGeometry3D geometry, IReadOnlyList<uint> colours)
	{
		static int Alpha(IReadOnlyList<uint> colours, int vertex) =>
			vertex < colours.Count ? (int)colours[vertex] >>> 24 : 255;

		var source = geometry.TriangleIndices;
		var indices = new Int32Collection(source.Count);
		// Indices left over after the last whole triangle are not copied, so such a mesh always
		// comes back as new geometry.
		for (var i = 0; i + 2 < source.Count; i += 3)
		{
			var a = source[i];
			var b = source[i + 1];
			var c = source[i + 2];
			// The three alphas must average at least 128: 255+128+0 = 383 is dropped, 255+129+0 =
			// 384 is kept.
			if (Alpha(colours, a) + Alpha(colours, b) + Alpha(colours, c) >= 384)
			{
				indices.Add(a);
				indices.Add(b);
				indices.Add(c);
			}
		}
		if (indices.Count == source.Count)
		{
			return geometry;
		}
		if (indices.Count == 0)
		{
			return null;
		}
		// Positions, normals and texture coordinates are shared with the source geometry and not
		// copied.
		var visible = new MeshGeometry3D
		{
			Positions = geometry.Positions,
			Normals = geometry.Normals,
			TextureCoordinates = geometry.TextureCoordinates,
			TriangleIndices = indices
		};
		visible.Freeze();
		return visible;
	}

	/// <summary>
	/// Own containers first, then anything the host already resolves; the
	/// host's resolver is created once, and a failure in it is a miss the
	/// material falls back to placeholder for.
	/// </summary>
	TextureResolver CreateResolver(HostFile model, CancellationToken ct)
	{
		var own = _catalog.DictionariesFor(model);
		TextureResolver? host = null;
		var hostTried = false;
		// The host resolver is created at most once, on the first name the model's own containers
		// miss; if creating it throws, it is not tried again.
		return name =>
		{
			foreach (var container in own)
			{
				// The containers are fetched blocking, so this resolver has to be called off the
				// dispatcher, as the texture decode under Task.Run does.
				if (ModelTextureLoader.FindIn(_dictionaries.GetBlocking(container.VirtualPath, ct), name) is { } hit)
				{
					return hit;
				}
			}
			if (!hostTried)
			{
				hostTried = true;
				try
				{
					host = _host.CreateTextureResolver(model.VirtualPath);
				}
				catch
				{
					// no host resolver for this model
				}
			}
			try
			{
				return host?.Invoke(name);
			}
			catch
			{
				return null;
			}
		};
	}

	/// <summary>
	/// The named bone, else the name without a numeric suffix; gun_root, or
	/// any bone on a model without bones, places at the origin.
	/// </summary>
	static Matrix4x4? FindBone(LoadedModel weapon, string bone)
	{
		if (weapon.Bones.TryGetValue(bone, out var m))
		{
			return m;
		}
		var underscore = bone.LastIndexOf('_');
		// A trailing all-digit suffix is stripped: "bone_2" falls back to "bone". An empty suffix
		// also passes, so "bone_" tries "bone", and a leading underscore is never stripped.
		if (underscore > 0 && bone[(underscore + 1)..].All(char.IsAsciiDigit) && weapon.Bones.TryGetValue(bone[..underscore], out m))
		{
			return m;
		}
		// A model without bones places every part at the origin rather than rejecting it.
		return weapon.Bones.Count is 0 || bone.Equals("gun_root", StringComparison.OrdinalIgnoreCase)
			? Matrix4x4.Identity
			: null;
	}

	/// <summary>Every mesh textured per its own material; a material whose texture is absent is one miss and placeholder.</summary>
	async Task<List<PedShotMesh>> MeshesAsync(LoadedModel model, int tint, int? livery, WeaponTintShine? shine, Matrix4x4? placement, List<string> missing, CancellationToken ct)
	{
		var result = new List<PedShotMesh>(model.Meshes.Count);
		// A stub model contributes no meshes; the caller still reports it through IsStub.
		if (model.IsStub)
		{
			return result;
		}
		foreach (var mesh in model.Meshes)
		{
			ct.ThrowIfCancellationRequested();
			var material = mesh.MaterialIndex >= 0 && mesh.MaterialIndex < model.Drawable.Materials.Count
				? model.Drawable.Materials[mesh.MaterialIndex] : null;
			var alpha = ModelTextureLoader.AlphaModeFor(material);
			// the texture decode can be slow, so it runs under Task.Run
			// rather than stalling the caller
			Material? textured = null;
			// A material with no diffuse name gets no texture and is not counted as missing; only
			// a named diffuse that fails to build is a miss.
			if (material?.DiffuseTexture is { Length: > 0 } && (textured = await Task.Run(() => MaterialFor(model, material, tint, livery, shine, alpha), ct)) is null)
			{
				missing.Add(model.Source.Name + ": " + material.DiffuseTexture);
			}
			var m = placement ?? Matrix4x4.Identity;
			// An identity placement reuses the built geometry without copying it.
			var geometry = m.IsIdentity
				? mesh.Geometry
				: Transform(mesh.Geometry, m);
			result.Add(new PedShotMesh(geometry, textured, alpha));
		}
		return result;
	}

	/// <summary>
	/// One material's material at the given tint and livery rows, from the
	/// cache when those rows were already built.
	/// </summary>
	Material? MaterialFor(LoadedModel model, ModelMaterial material, int tint, int? livery, WeaponTintShine? shine, TextureAlphaMode alpha)
	{
		// the livery overrides the tint on tint-palette materials only
		var (palette, paletteName) = WeaponTint.PaletteOf(material);
		var tinted = palette == WeaponPaletteKind.TintPalette && livery is not null;
		// Unpaletted materials use row 0, a tint-palette material with a livery uses the livery
		// row, and every other palette uses the tint.
		var row = palette == WeaponPaletteKind.None ? 0 : tinted ? livery!.Value : tint;
		// unpaletted materials and livery rows take no shine
		if (palette == WeaponPaletteKind.None || tinted)
		{
			shine = null;
		}
		// the cache key includes the shine: the same row with and without a
		// shine builds different materials
		lock (model.Gate)
		{
			if (model.Materials.TryGetValue((material.Index, row, shine), out var cached))
			{
				return cached;
			}
			// rows other than the current one and row 0 are dropped; a
			// revisited one rebuilds once
			foreach (var stale in model.Materials.Keys.Where(k => k.Item2 != row && k.Item2 != 0).ToList())
			{
				model.Materials.Remove(stale);
			}
		}
		// the decode runs outside the lock; the lock is held only around
		// cache reads and writes
		var image = Image(model, material.DiffuseTexture);
		Material? result = null;
		if (image is not null)
		{
			// The decoded image is the cached copy every material of this model shares, so tinting
			// and relief work on a clone and leave the cached pixels untouched.
			var pixels = (byte[])image.Bgra.Clone();
			if (palette != WeaponPaletteKind.None && paletteName is not null
				&& Image(model, paletteName) is { } strip)
			{
				WeaponTint.Apply(pixels, palette, strip, row);
				lock (model.Gate)
				{
					model.PaletteRows = Math.Max(model.PaletteRows, strip.Height);
					if (tinted)
					{
						model.LiveryRows = Math.Max(model.LiveryRows, strip.Height);
					}
				}
			}
			// the tinted pixels before any relief are the surface the shine reads
			var beforeShine = shine is null ? null : new DecodedImage((byte[])pixels.Clone(), image.Width, image.Height);
			if (material.NormalTexture is { Length: > 0 } normalName && Image(model, normalName) is { } normalMap)
			{
				ShotShading.ApplyRelief(pixels, image.Width, image.Height, normalMap, ReliefStrength);
			}
			// blended materials take no specular map
			var specular = alpha != TextureAlphaMode.Blend && material.SpecularTexture is { Length: > 0 } specularName
				? Image(model, specularName) : null;
			result = WithSpecular(ModelTextureLoader.CreateImageMaterial(pixels, image.Width, image.Height, alpha), alpha, specular, shine, beforeShine);
		}
		lock (model.Gate)
		{
			// A null result is cached as well, so a texture that failed to build is not decoded
			// again on every rebuild.
			model.Materials[(material.Index, row, shine)] = result;
		}
		return result;
	}

	static DecodedImage? Image(LoadedModel model, string name)
	{
		lock (model.Gate)
		{
			if (model.Images.TryGetValue(name, out var cached))
			{
				return cached;
			}
		}
		DecodedImage? decoded = null;
		try
		{
			// keyed on the texture's name alone; the decode takes the largest
			// mip at most 1024 pixels
			if (model.Loader.Find(model.DrawableIndex, name, out _) is { HasData: true } texture)
			{
				decoded = TextureImaging.Decode(texture, TextureImaging.PickMipAtMost(texture, 1024));
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// a corrupt payload or a decode outside the supported format set
			// is the same miss a nothing-by-that-name is; the material falls
			// back to placeholder instead of the assembly failing outright
			decoded = null;
		}
		lock (model.Gate)
		{
			// A failed or absent decode is cached as null, so the name is tried once per model.
			model.Images[name] = decoded;
		}
		return decoded;
	}

	/// <summary>
	/// A drawable whose every mesh uses a material with the converter's stub
	/// texture as its diffuse.
	/// </summary>
	internal static bool IsStub(ModelDrawable drawable)
	{
		var meshes = drawable.Lods.Count > 0 ? drawable.Lods[0].Meshes : new List<ModelMesh>();
		// A drawable with no LODs or no meshes is not a stub.
		return meshes.Count > 0
			&& meshes.All(m => m.MaterialIndex >= 0 && m.MaterialIndex < drawable.Materials.Count
				&& PedShotPlaceholder.IsStubTexture(drawable.Materials[m.MaterialIndex].DiffuseTexture));
	}

	/// <summary>
	/// A specular layer for the material: a specular map bends the level per
	/// texel, without one a flat level applies. A shine colours the highlight
	/// through <see cref="ShineColours"/>. Blended materials stay flat.
	/// </summary>
	internal static Material WithSpecular(Material material, TextureAlphaMode alpha, DecodedImage? specularMap = null,
		WeaponTintShine? shine = null, DecodedImage? surface = null)
	{
		if (alpha == TextureAlphaMode.Blend)
		{
			return material;
		}
		if (shine is { } s)
		{
			var colours = ShineColours(s);
			if (specularMap is not null)
			{
				return ShotShading.WithSpecular(material,
					ShotShading.SpecularBrush(specularMap, SpecularMapFloor, SpecularMapLevel, colours, surface),
					SpecularMapPower);
			}
			// without a map the surface's mean luma picks the colour
			var (r, g, b) = ShotShading.Tinted(SpecularLevel, colours[surface is null ? 0 : ShotShading.MeanLuma(surface)], SpecularMapFloor);
			var shined = new SolidColorBrush(Color.FromRgb(r, g, b));
			shined.Freeze();
			return ShotShading.WithSpecular(material, shined, SpecularPower);
		}
		if (specularMap is not null)
		{
			return ShotShading.WithSpecular(material,
				ShotShading.SpecularBrush(specularMap, SpecularMapFloor, SpecularMapLevel),
				SpecularMapPower);
		}
		var flat = new SolidColorBrush(Color.FromRgb(SpecularLevel, SpecularLevel, SpecularLevel));
		flat.Freeze();
		return ShotShading.WithSpecular(material, flat, SpecularPower);
	}

	/// <summary>The shine's colour scaled by its strength.</summary>
	internal static (double R, double G, double B) ShineColour(WeaponTintShine shine)
	{
		// A negative strength counts as 0. Strength 128 scales R = 200 to about 100.4.
		var s = Math.Max(0, shine.Strength) / 255.0;
		return (shine.R * s, shine.G * s, shine.B * s);
	}

	/// <summary>
	/// The share of the shine's colour at a given luma: full at black, none
	/// at white, falling off squared between.
	/// </summary>
	internal static double ShineShare(double luma)
	{
		// Luma 127.5 gives dark 0.5 and a share of 0.25; luma outside 0..255 is clamped.
		var dark = 1 - Math.Clamp(luma / 255.0, 0, 1);
		return dark * dark;
	}

	/// <summary>The colour ramp <see cref="ShineShare"/> prescribes, resolved once per shine.</summary>
	internal static (double R, double G, double B)[] ShineColours(WeaponTintShine shine)
	{
		var c = ShineColour(shine);
		var ramp = new (double R, double G, double B)[256];
		for (var value = 0; value < 256; value++)
		{
			var share = ShineShare(value);
			// Each entry moves from (1,1,1) at luma 255, where the share is 0, to the scaled shine
			// colour at luma 0.
			ramp[value] = (1 + share * (c.R - 1), 1 + share * (c.G - 1), 1 + share * (c.B - 1));
		}
		return ramp;
	}

	/// <summary>
	/// The geometry under a placement: positions and normals transformed,
	/// normals renormalised, the result frozen.
	/// </summary>
	internal static MeshGeometry3D Transform(MeshGeometry3D geometry, Matrix4x4 m)
	{
		// Both types put the translation in the fourth row, so the elements copy across in the
		// same order.
		var transform = new Matrix3D(
			m.M11, m.M12, m.M13, m.M14,
			m.M21, m.M22, m.M23, m.M24,
			m.M31, m.M32, m.M33, m.M34,
			m.M41, m.M42, m.M43, m.M44);
		var positions = new Point3DCollection(geometry.Positions.Count);
		foreach (var p in geometry.Positions)
		{
			positions.Add(transform.Transform(p));
		}
		var result = new MeshGeometry3D
		{
			Positions = positions,
			TriangleIndices = geometry.TriangleIndices,
			TextureCoordinates = geometry.TextureCoordinates
		};
		if (geometry.Normals is { Count: > 0 } normals)
		{
			var vectors = new Vector3DCollection(normals.Count);
			foreach (var n in normals)
			{
				// A vector transform ignores the translation. A scaled normal is brought back to
				// unit length, and one too short to normalise is kept as it is.
				var v = transform.Transform(n);
				if (v.LengthSquared > 0.000000000001)
				{
					v.Normalize();
				}
				vectors.Add(v);
			}
			result.Normals = vectors;
		}
		result.Freeze();
		return result;
	}

	sealed class LoadedModel
	{
		public required HostFile Source { get; init; }
		public required ModelDrawable Drawable { get; init; }
		public required int DrawableIndex { get; init; }
		public required IReadOnlyList<BuiltMesh> Meshes { get; init; }
		public required bool IsStub { get; init; }
		public required Dictionary<string, Matrix4x4> Bones { get; init; }
		public required ModelTextureLoader Loader { get; init; }
		public Dictionary<string, DecodedImage?> Images { get; } = new(StringComparer.OrdinalIgnoreCase);
		/// <remarks>
		/// Keyed by the material's index, the palette row and the shine: the
		/// same material at the same row builds differently with and without
		/// a shine.
		/// </remarks>
		public Dictionary<(int Material, int Row, WeaponTintShine? Shine), Material?> Materials { get; } = new();
		/// <summary>Serialises each <see cref="LoadedModel"/> off-dispatcher under its own lock.</summary>
		public object Gate { get; } = new();

		/// <summary>The tallest palette strip applied to this model's materials; 0 when none was.</summary>
		public int PaletteRows;
		/// <summary>The tallest palette strip a livery row was applied from; <see cref="WeaponAssembler.BuildAsync"/> only counts it for a part that carried a livery.</summary>
		public int LiveryRows;
	}
}
