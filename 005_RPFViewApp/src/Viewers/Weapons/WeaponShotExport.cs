using System.IO;
using System.Windows.Media.Media3D;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Weapons;

/// <summary>
/// One frame on the sheet: a whole armed weapon, or one component on its own.
/// </summary>
internal sealed record WeaponShotJob(WeaponShotSubject Subject, WeaponLook? Look);

internal sealed class WeaponShotResult
{
	public int Written { get; set; }
	public int Skipped { get; set; }
	public int Renamed { get; set; }
	/// <summary>Tint slots past the texture's own rows.</summary>
	public int NoSuchTint { get; set; }
	/// <summary>Subjects whose build came back as a placeholder.</summary>
	public int Placeholders { get; set; }
	public int MissingTextures { get; set; }
	public List<string> MissingTextureNames { get; } = new();
	public List<string> Warnings { get; } = new();
	public List<string> Errors { get; } = new();
	public bool Cancelled { get; set; }
	public bool OutOfMemory { get; set; }
}

/// <summary>
/// Batch-shoots a weapon sheet's subjects to image files. Each subject with a look is handed to
/// <see cref="WeaponAssembler.BuildAsync(WeaponLook, CancellationToken)"/>; a component shot on
/// its own is built alone.
/// </summary>
internal sealed class WeaponShotExporter
{
	/// <summary>A quarter turn that lays a standing barrel flat.</summary>
	internal static readonly Matrix3D LayFlatOrientation = new(
		0, 0, -1, 0,
		0, 1, 0, 0,
		1, 0, 0, 0,
		0, 0, 0, 1);

	private readonly WeaponAssembler _assembler;
	/// <summary>
	/// This set lives as long as the exporter, so a later RunAsync on the same instance numbers
	/// names an earlier run already used.
	/// </summary>
	private readonly HashSet<string> _usedPaths = new(StringComparer.OrdinalIgnoreCase);
	private readonly object _lock = new();

	public WeaponShotExporter(WeaponAssembler assembler)
		=> _assembler = assembler ?? throw new ArgumentNullException(nameof(assembler));

	/// <summary>
	/// An existing memory guard to use for this export instead of a fresh one.
	/// </summary>
	internal ShotMemoryGuard? MemoryGuard { get; init; }

	/// <summary>The camera direction and up vector for an angle.</summary>
	public static (Vector3D look, Vector3D up) Direction(WeaponShotAngle angle) => angle switch
	{
		WeaponShotAngle.SideLeft => (new Vector3D(0, -1, 0), new Vector3D(0, 0, 1)),
		WeaponShotAngle.ThreeQuarter => (new Vector3D(-0.45, 1, -0.3), new Vector3D(0, 0, 1)),
		WeaponShotAngle.Top => (new Vector3D(0, 0, -1), new Vector3D(0, 1, 0)),
		_ => (new Vector3D(0, 1, 0), new Vector3D(0, 0, 1)),
	};

	/// <summary>
	/// Null when the bounds force nothing. When the meshes extend more than twice as far along Z
	/// as along X, the weapon is turned flat.
	/// </summary>
	internal static Matrix3D? OrientationFor(IReadOnlyList<PedShotMesh> meshes)
	{
		// Starting at the extremes means an empty list, or one with no finite X and Z, leaves maxX
		// below minX, so the check below returns null.
		double minX = double.MaxValue, maxX = double.MinValue;
		double minZ = double.MaxValue, maxZ = double.MinValue;
		foreach (PedShotMesh mesh in meshes)
		{
			foreach (Point3D point in mesh.Geometry.Positions)
			{
				// Skipping NaN and infinite coordinates keeps one bad vertex from stretching the
				// bounds.
				if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
					continue;
				minX = Math.Min(minX, point.X);
				maxX = Math.Max(maxX, point.X);
				minZ = Math.Min(minZ, point.Z);
				maxZ = Math.Max(maxZ, point.Z);
			}
		}

		// X spanning 2 and Z spanning 5 lays the weapon flat, since 5 > 2 × 2; a Z span of exactly
		// 4 does not.
		return maxX >= minX && maxZ - minZ > 2 * (maxX - minX)
			? LayFlatOrientation
			: null;
	}

	// -------------------------------------------------------------------
	// Plan
	// -------------------------------------------------------------------

	/// <summary>
	/// The frames a selection makes of these weapons, weapon by weapon: the weapon as it comes,
	/// each tint row (the model may have fewer, so the count is an upper bound), each
	/// component fitted or alone, each camo in the chosen livery colour, and each finish.
	/// </summary>
	public static IReadOnlyList<WeaponShotJob> Plan(IReadOnlyList<WeaponEntry> weapons, WeaponShotSelection selection)
	{
		ArgumentNullException.ThrowIfNull(weapons);
		ArgumentNullException.ThrowIfNull(selection);

		List<WeaponShotJob> jobs = [];
		// A component shot alone looks the same whichever weapon offers it, so it is shot once.
		HashSet<string> alone = new(StringComparer.OrdinalIgnoreCase);
		foreach (WeaponEntry weapon in weapons)
		{
			WeaponLook look = WeaponLook.Default(weapon);
			if (selection.Weapons)
				jobs.Add(new WeaponShotJob(new WeaponShotSubject(weapon, WeaponShotKind.Weapon, null, null, 0), look));

			if (selection.Tints)
				for (int tint = 0; tint < weapon.TintCount; tint++)
					jobs.Add(new WeaponShotJob(
						new WeaponShotSubject(weapon, WeaponShotKind.Tint, null, null, tint),
						WeaponLook.Default(weapon, tint)));

			// A part offered by two slots is a camo or finish pulled in by either; it is shot once.
			HashSet<WeaponPart> worn = [];
			foreach (WeaponSlot slot in weapon.Slots)
			{
				foreach (WeaponPart part in slot.Parts)
				{
					switch (part.Kind)
					{
						case WeaponPartKind.Component when selection.Components && selection.ComponentsAlone:
							if (alone.Add(part.Name))
								jobs.Add(new WeaponShotJob(
									new WeaponShotSubject(weapon, WeaponShotKind.Component, slot, part, 0, Alone: true), null));
							break;
						case WeaponPartKind.Component when selection.Components:
							jobs.Add(new WeaponShotJob(
								new WeaponShotSubject(weapon, WeaponShotKind.Component, slot, part, 0), look.With(slot, part)));
							break;
						// A slide camo is worn together with its pattern, which is shot already.
						case WeaponPartKind.Camo when selection.Camos && worn.Add(part)
							&& !(part.Name.EndsWith("_SLIDE", StringComparison.OrdinalIgnoreCase)
								&& WeaponNaming.MatchingCamo(weapon, part) is not null):
							jobs.Add(new WeaponShotJob(
								new WeaponShotSubject(weapon, WeaponShotKind.Camo, slot, part, 0),
								look.With(part) with { LiveryColour = selection.LiveryColour }));
							break;
						case WeaponPartKind.Finish when selection.Finishes && worn.Add(part):
							jobs.Add(new WeaponShotJob(
								new WeaponShotSubject(weapon, WeaponShotKind.Finish, slot, part, 0), look.With(part)));
							break;
					}
				}
			}
		}
		return jobs;
	}

	// -------------------------------------------------------------------
	// Run
	// -------------------------------------------------------------------

	public async Task<WeaponShotResult> RunAsync(
		IReadOnlyList<WeaponShotJob> jobs,
		WeaponShotOptions options,
		IProgress<PedShotProgress>? progress,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(jobs);
		ArgumentNullException.ThrowIfNull(options);

		WeaponShotResult result = new();
		int total = jobs.Count;
		int done = 0;
		Directory.CreateDirectory(options.OutputFolder);

		(Vector3D look, Vector3D up) = Direction(options.Angle);
		progress?.Report(new PedShotProgress(0, total, ""));

		using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

		ShotMemoryGuard memory = MemoryGuard ?? new ShotMemoryGuard();

		ShotRunMetrics metrics = new("weapons", options.Size);

		IShotRenderer renderer;
		try
		{
			// Cancelling while the renderer starts returns an empty result marked Cancelled.
			renderer = await ShotRenderers.CreateAsync(options.UseWorkers, total, ct, options.Size);
		}
		catch (OperationCanceledException)
		{
			result.Cancelled = true;
			return result;
		}
		using (renderer)
		{
			metrics.Started(renderer, total);

			using SemaphoreSlim gate = new(renderer.Concurrency + 1);
			List<Task> running = [];

			void Report(string current)
			{
				int count;
				lock (_lock)
				{
					done++;
					count = done;
				}
				progress?.Report(new PedShotProgress(count, total, current));
			}

			async Task ShootAsync(WeaponShotJob job)
			{
				string label = Label(job.Subject);
				try
				{
					// The file is reserved before building, so a skipped file costs no build.
					string? path = Reserve(options, job.Subject, result);
					if (path is null)
					{
						lock (_lock)
							result.Skipped++;
						return;
					}
					label = Path.GetFileName(path);

					WeaponMeshes meshes = job.Look is not null
						? await _assembler.BuildAsync(job.Look, stop.Token)
						: await _assembler.BuildAloneAsync(
							job.Subject.Part!, job.Subject.Tint, job.Subject.Weapon.ShineOf(job.Subject.Tint), stop.Token);
					Record(result, meshes);

					if (meshes.IsPlaceholder)
					{
						lock (_lock)
							result.Placeholders++;
						return;
					}

					// Tint 0 always counts as present. A tint past the rows is still shot and only
					// counted.
					if (job.Subject.Kind == WeaponShotKind.Tint
						&& job.Subject.Tint > 0 && job.Subject.Tint >= meshes.TintRows)
					{
						lock (_lock)
							result.NoSuchTint++;
					}

					Matrix3D? orientation = options.LayFlat ? OrientationFor(meshes.Meshes) : null;

					byte[]? bytes = await renderer.RenderAsync(
						new ShotRenderRequest(
							meshes.Meshes, options.Size, look, up, orientation,
							options.Format, options.Quality, ShotLighting.Weapon),
						stop.Token);
					// A null image falls to the general catch below and is listed as an error for
					// this subject.
					if (bytes is null)
						throw new InvalidOperationException("Nothing to draw.");

					await WriteAsync(path, bytes);
					lock (_lock)
					{
						result.Written++;
						if (meshes.MissingTextures.Count > 0)
							result.MissingTextures++;
					}
				}
				catch (OperationCanceledException) when (stop.IsCancellationRequested)
				{
					throw;
				}
				catch (OutOfMemoryException ex)
				{
					// One shoot filled the heap: stop the run rather than shooting every
					// remaining subject into the same wall.
					memory.OutOfMemory(ex);
					stop.Cancel();
				}
				catch (Exception ex)
				{
					lock (_lock)
						result.Errors.Add(label + ": " + ViewerUtil.Describe(ex));
				}
				finally
				{
					// Skipped, placeholder and failed shots also report progress and free their
					// gate slot.
					Report(label);
					gate.Release();
				}
			}

			try
			{
				foreach (WeaponShotJob job in jobs)
				{
					await gate.WaitAsync(stop.Token);
					// Finished tasks are pruned so the memory guard counts only live shots.
					running.RemoveAll(t => t.IsCompleted);
					// A false result ends the run, and jobs not yet started are neither shot nor
					// reported.
					if (!await memory.WaitAsync(() => running.Count(t => !t.IsCompleted), stop.Token))
					{
						stop.Cancel();
						break;
					}
					running.Add(ShootAsync(job));
				}

				await Task.WhenAll(running);
			}
			catch (OperationCanceledException)
			{
				// Let the shots already in flight land or abort before returning.
				try { await Task.WhenAll(running); }
				catch (OperationCanceledException) { }
			}

			result.OutOfMemory = memory.Stopped;
			// A stop caused only by running out of memory is reported as OutOfMemory, not as
			// Cancelled.
			result.Cancelled = ct.IsCancellationRequested || (stop.IsCancellationRequested && !result.OutOfMemory);
			metrics.Finished(result.Written, result.Errors.Count, result.Cancelled, result.OutOfMemory, memory.Pauses);
			return result;
		}
	}

	private void Record(WeaponShotResult result, WeaponMeshes meshes)
	{
		lock (_lock)
		{
			foreach (string name in meshes.MissingTextures)
				if (result.MissingTextureNames.Count < 200 && !result.MissingTextureNames.Contains(name))
					result.MissingTextureNames.Add(name);
			foreach (string warning in meshes.Warnings)
				if (result.Warnings.Count < 200 && !result.Warnings.Contains(warning))
					result.Warnings.Add(warning);
		}
	}

	// -------------------------------------------------------------------
	// Files
	// -------------------------------------------------------------------

	internal static WeaponShotNamePattern PatternFor(WeaponShotOptions options, WeaponShotKind kind) => kind switch
	{
		WeaponShotKind.Weapon => options.WeaponPattern,
		WeaponShotKind.Tint => options.TintPattern,
		_ => options.ComponentPattern,
	};

	/// <summary>The file for a subject, reserved under the lock: a taken name takes the next -2, never overwrites.</summary>
	private string? Reserve(WeaponShotOptions options, WeaponShotSubject subject, WeaponShotResult result)
	{
		string name = PatternFor(options, subject.Kind).Format(
			subject, PedShotEncoder.ExtensionOf(options.Format));
		string path = Path.GetFullPath(Path.Combine(options.OutputFolder, name));
		// Trimming means a folder typed with a trailing separator does not produce a doubled
		// separator in the prefix.
		ReadOnlySpan<char> root = Path.GetFullPath(options.OutputFolder).TrimEnd(Path.DirectorySeparatorChar);
		// Matching on the root plus a separator rejects names that climb out with "..", and also a
		// sibling folder such as "out2" beside "out".
		if (!path.StartsWith($"{root}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException($"“{name}” is outside the output folder.");

		lock (_lock)
		{
			// A skipped existing file still holds its reservation, so later duplicates of the name
			// are still numbered.
			if (_usedPaths.Add(path))
				return options.SkipExisting && File.Exists(path) ? null : path;

			// The same name asked for twice: number the later ones.
			string extension = Path.GetExtension(path);
			// With no extension, the stem is the whole path.
			string stem = path[..^extension.Length];
			// For "gun.png", later requests become "gun-2.png", then "gun-3.png", passing over
			// numbers already reserved.
			for (int n = 2; ; n++)
			{
				string candidate = $"{stem}-{n}{extension}";
				if (!_usedPaths.Add(candidate))
					continue;
				result.Renamed++;
				return options.SkipExisting && File.Exists(candidate) ? null : candidate;
			}
		}
	}

	internal static string Label(WeaponShotSubject subject) => subject.Kind switch
	{
		WeaponShotKind.Weapon => subject.Weapon.Name,
		WeaponShotKind.Tint => $"{subject.Weapon.Name} tint {subject.Tint}",
		_ => subject.Alone ? subject.Part!.Name : subject.Weapon.Name + " " + subject.Part?.Name,
	};

	private static async Task WriteAsync(string path, byte[] bytes)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Writing beside the target and then moving means the final name never holds a
		// half-written image. The write ignores cancellation once a render is done.
		string temp = path + ".tmp";
		await File.WriteAllBytesAsync(temp, bytes, CancellationToken.None);
		File.Move(temp, path, overwrite: true);
	}
}
