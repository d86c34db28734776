/*
 * Turns a shader group into ModelMaterial entries and can also load its embedded texture
 * dictionary. ReadMaterials reads the shader pointer array and calls ReadShader for each slot.
 * ReadShader picks the legacy or Gen9 parameter reader, resolves parameter hashes through
 * HashNames and chooses diffuse, normal and specular texture names. A shader that fails with a
 * data error becomes a placeholder material with a warning, so the list keeps one entry per shader
 * slot, in order. Embedded textures use the RDR2 or the standard TextureDictionary reader,
 * depending on the context flags.
 */
using RPFView.Core.Hashing;
using RPFView.Core.Resources;
using RPFView.Textures;

namespace RPFView.Models.Internal;

/// <summary>
/// Reads the ShaderGroup: the embedded texture dictionary and every shader in it
/// with its texture-parameter bindings.
/// </summary>
internal static class ShaderGroupReader
{
	/// <summary>
	/// Upper bound on parameters read per shader; it is also the 8-bit mask applied to Gen9
	/// parameter indices.
	/// </summary>
	private const int MaxParameters = 255;

	public static List<ModelMaterial> ReadMaterials(ParseContext ctx, ulong shaderGroup)
	{
		var reader = ctx.Reader;
		var materials = new List<ModelMaterial>();
		var shaderList = reader.ReadUInt64(shaderGroup + 16);
		var shaderCount = reader.ReadUInt16(shaderGroup + 24);
		// A null shader list or a zero count gives an empty list rather than an error.
		if (shaderList == 0 || shaderCount == 0)
		{
			return materials;
		}

		var pointers = reader.ReadUInt64Array(shaderList, shaderCount);
		for (var i = 0; i < shaderCount; i++)
		{
			ModelMaterial material;
			// Only exceptions that ParseContext.IsDataError accepts are absorbed; any other
			// exception propagates and aborts the whole read.
			try
			{
				material = ReadShader(ctx, pointers[i], i);
			}
			catch (Exception ex) when (ParseContext.IsDataError(ex))
			{
				ctx.Warn($"Shader {i}: {ex.Message}");
				material = new ModelMaterial { Index = i, ShaderName = "invalid" };
			}

			materials.Add(material);
		}

		return materials;
	}

	public static TextureDictionary? TryReadEmbeddedTextures(ParseContext ctx, ulong shaderGroup)
	{
		// Unlike shader reading, any exception here is swallowed and treated as having no
		// dictionary.
		try
		{
			var textureDictionary = ctx.Reader.ReadUInt64(shaderGroup + 8);
			// At least 64 readable bytes must exist at the dictionary pointer before it is handed
			// to a TextureDictionary reader.
			if (textureDictionary == 0 || !ctx.Reader.IsValid(textureDictionary, 64))
			{
				return null;
			}

			return ctx.Rdr2
				? TextureDictionary.ReadRdr2(ctx.Reader, textureDictionary)
				: TextureDictionary.Read(ctx.Reader, textureDictionary, ctx.Gen9);
		}
		catch (Exception)
		{
			return null; // Embedded textures are optional; the resolver falls back to external TXDs.
		}
	}

	private static ModelMaterial ReadShader(ParseContext ctx, ulong shaderPtr, int index)
	{
		var reader = ctx.Reader;
		uint effectHash;
		byte bucket;
		List<(uint Hash, string Name)> parameters;
		// Gen9 and legacy shaders keep the effect hash and render bucket at different offsets and
		// use different parameter layouts.
		if (ctx.Gen9)
		{
			effectHash = reader.ReadUInt32(shaderPtr);
			bucket = reader.ReadByte(shaderPtr + 57);
			parameters = ReadGen9TextureParameters(ctx, shaderPtr);
		}
		else
		{
			effectHash = reader.ReadUInt32(shaderPtr + 8);
			bucket = reader.ReadByte(shaderPtr + 17);
			parameters = ReadTextureParameters(ctx, shaderPtr);
		}

		var texParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		string? diffuse = null, normal = null, specular = null, fallback = null, firstUnknown = null;
		var fallbackRank = int.MaxValue;

		// Diffuse priority is the first DiffuseSampler binding, then the DiffuseFallbacks entry
		// with the lowest array position, then the first binding listed in neither non-diffuse
		// set. Normal and specular take only the first matching binding.
		foreach (var (hash, name) in parameters)
		{
			var key = HashNames.Shared.Resolve(hash);

			// Keeps the first texture for each resolved parameter name; keys compare
			// case-insensitively, so later duplicates are ignored.
			texParams.TryAdd(key, name);

			if (hash == ModelNames.DiffuseSampler)
			{
				diffuse ??= name;
			}
			else if (hash == ModelNames.BumpSampler)
			{
				normal ??= name;
			}
			else if (hash == ModelNames.SpecSampler)
			{
				specular ??= name;
			}
			else
			{
				var rank = Array.IndexOf(ModelNames.DiffuseFallbacks, hash);
				// Example: if bindings match fallbacks at positions 3 and then 1, position 1 wins
				// even though it came later.
				if (rank >= 0 && rank < fallbackRank)
				{
					fallbackRank = rank;
					fallback = name;
				}
				else if (rank < 0
					&& !ModelNames.NonDiffuseSamplers.Contains(hash)
					&& !ModelNames.Rdr2NonDiffuseSamplers.Contains(hash))
				{
					firstUnknown ??= name;
				}
			}
		}

		return new ModelMaterial
		{
			Index = index,
			ShaderHash = effectHash,
			ShaderName = HashNames.Shared.Resolve(effectHash),
			DiffuseTexture = diffuse ?? fallback ?? firstUnknown,
			NormalTexture = normal,
			SpecularTexture = specular,
			TextureParameters = texParams,
			RenderBucket = bucket
		};
	}

	private static List<(uint Hash, string Name)> ReadTextureParameters(ParseContext ctx, ulong shaderPtr)
	{
		var reader = ctx.Reader;
		var result = new List<(uint, string)>();
		var parameterPointers = reader.ReadUInt64(shaderPtr);
		var count = Math.Min((int)reader.ReadByte(shaderPtr + 16), MaxParameters);
		if (parameterPointers == 0 || count == 0)
		{
			return result;
		}

		// Each parameter has a 16-byte descriptor: byte 0 is read as a block count and bytes 8 to
		// 15 as a texture pointer.
		var parameterData = reader.GetSpan(parameterPointers, count * 16);

		// Each descriptor's first byte counts 16-byte blocks of inline data that precede the hash list.
		long inlineBytes = 0;
		for (var i = 0; i < count; i++)
		{
			inlineBytes += 16 * parameterData[i * 16];
		}

		// Example: three descriptors with leading bytes 0, 2 and 0 give 32 inline bytes, so hashes
		// start at parameterPointers + 48 + 32. If that range is unreadable, every hash is zero
		// but texture names are still collected.
		var hashListAddress = parameterPointers + (uint)(count * 16) + (ulong)inlineBytes;
		var hashes = reader.IsValid(hashListAddress, count * 4)
			? reader.ReadUInt32Array(hashListAddress, count)
			: new uint[count];

		for (var i = 0; i < count; i++)
		{
			if (parameterData[i * 16] != 0)
			{
				continue; // Not a texture descriptor (float/vector parameter).
			}

			var texPtr = BitConverter.ToUInt64(parameterData.Slice(
				i * 16 + 8,
				sizeof(ulong)));
			var texName = ReadTextureName(ctx, texPtr);
			if (texName is not null)
			{
				result.Add((hashes[i], texName));
			}
		}

		return result;
	}

	private static List<(uint Hash, string Name)> ReadGen9TextureParameters(ParseContext ctx, ulong shaderPtr)
	{
		var reader = ctx.Reader;
		var result = new List<(uint, string)>();
		var originalData = reader.ReadUInt64(shaderPtr + 16);
		var paramData = reader.ReadUInt64(shaderPtr + 32);
		if (originalData == 0 || paramData == 0)
		{
			return result;
		}

		var renderBucketCount = reader.ReadByte(paramData + 1);
		var count = Math.Min((int)reader.ReadByte(paramData + 4), MaxParameters);
		if (renderBucketCount == 0 || count == 0)
		{
			return result;
		}

		// Gen9 parameters are 8-byte records: a uint32 type followed by a uint32 data word.
		var parameterData = reader.GetSpan(paramData + 8, count * 8);
		// Holds renderBucketCount pointers; each parameter that is kept indexes into this array
		// for its texture record.
		var shaderParams = reader.ReadUInt64Array(originalData, renderBucketCount);
		for (var i = 0; i < count; i++)
		{
			var type = BitConverter.ToUInt32(parameterData.Slice(i * 8, sizeof(uint)));
			var data = BitConverter.ToUInt32(parameterData.Slice(
				i * 8 + 4,
				sizeof(uint)));
			// Only entries whose low two bits are zero are treated as textures.
			if ((data & 3) != 0)
			{
				continue;
			}

			// The index is bits 2 to 9 of the data word; for example, data 0x14 gives index 5.
			// Indices beyond the pointer array are skipped.
			var index = (int)((data >> 2) & MaxParameters);
			if (index >= shaderParams.Length)
			{
				continue;
			}

			var shaderParam = shaderParams[index];
			var texName = ReadTextureName(ctx, shaderParam);
			if (texName is not null)
			{
				// Gen9 type values are mapped to legacy sampler hashes, so ReadShader classifies
				// both layouts the same way.
				result.Add((ModelNames.ToLegacyTextureParameter(type), texName));
			}
		}

		return result;
	}

	/// <summary>
	/// Requires 48 readable bytes at the texture record, reads the name pointer at offset 40 and
	/// returns the trimmed name, or null when the pointer, the record or the name is missing or
	/// blank.
	/// </summary>
	private static string? ReadTextureName(ParseContext ctx, ulong texPtr)
	{
		if (texPtr == 0 || !ctx.Reader.IsValid(texPtr, 48))
		{
			return null;
		}

		var name = ctx.Reader.ReadUInt64(texPtr + 40);
		return ctx.TryReadString(name, 256)?.Trim();
	}
}
