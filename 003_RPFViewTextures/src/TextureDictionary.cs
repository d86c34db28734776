using RPFView.Core.Hashing;
using RPFView.Core.Resources;

namespace RPFView.Textures;

/// <summary>
/// A texture dictionary (<c>.ytd</c>). The Rockstar format has drifted across engine generations;
/// this implementation supports the GTA V era (legacy resource version 13, enhanced resource
/// version 5, and the enhanced RDR2 resource-id-2 dump layout) as well as GTA IV.
/// </summary>
public sealed class TextureDictionary
{
    private readonly Dictionary<string, GameTexture> _byName;
    private readonly Dictionary<uint, GameTexture> _byHash;

    /// <summary>The resource version of GTA V dictionaries.</summary>
    public const int ResourceVersion = 13;

    /// <summary>The resource version of GTA V Enhanced dictionaries.</summary>
    public const int Gen9ResourceVersion = 5;

    /// <summary>True when this dictionary was parsed with the GTA V Enhanced texture layout.</summary>
    private bool _readFromGen9Resource;

    /// <summary>The resource id of an enhanced RDR2 dump.</summary>
    public const int Rdr2ResourceId = 2;

    /// <summary>True when this dictionary was parsed from an enhanced RDR2 resource dump (id 2).</summary>
    private bool _readFromRdr2Resource;

    private const int StructureSize = 64;
    private const int HashesOffset = 32;
    private const int TexturesOffset = 48;

    /// <summary>GTA IV / EFLC: 32-byte texture dictionary (different offsets than GTA V).</summary>
    private const int Gta4StructureSize = 32;

    /// <summary>The RAGE code for GTA IV's texture dictionary resource.</summary>
    public const int Gta4ResourceType = 8;

    /// <summary>Older GTA IV-era texture dictionary resource type.</summary>
    public const int Gta4OldResourceType = 7;

    /// <summary>An empty dictionary, returned when loosely parsing a file that is not a texture dictionary.</summary>
    public static TextureDictionary Empty { get; } = new([], null);

    public TextureDictionary(IReadOnlyList<GameTexture> textures, IReadOnlyList<uint>? hashes = null)
    {
        ArgumentNullException.ThrowIfNull(textures);
        Textures = textures;
        Hashes = hashes ?? textures.Select(t => t.NameHash).ToArray();
        _byName = new Dictionary<string, GameTexture>(textures.Count, StringComparer.OrdinalIgnoreCase);
        _byHash = new Dictionary<uint, GameTexture>(textures.Count);
        for (var i = 0; i < textures.Count; i++)
        {
            var texture = textures[i];
            if (texture is null) continue;
            // Names are matched case-insensitively and the first texture with a given name wins;
            // later duplicates stay in Textures but cannot be found by name.
            if (!string.IsNullOrEmpty(texture.Name)) _byName.TryAdd(texture.Name, texture);
            if (texture.NameHash != 0) _byHash.TryAdd(texture.NameHash, texture);
            // The table hash is indexed as well as the texture's own hash, so a texture can be
            // found by either when they differ. TryAdd keeps the first texture for a duplicate
            // hash.
            if (i < Hashes.Count && Hashes[i] != 0) _byHash.TryAdd(Hashes[i], texture);
        }
    }

    public IReadOnlyList<GameTexture> Textures { get; }

    /// <summary>The raw Jenkins name hashes aligned with <see cref="Textures"/>.</summary>
    public IReadOnlyList<uint> Hashes { get; }

    public int Count => Textures.Count;

    /// <summary>
    /// Finds a texture by (case-insensitive) name, by a path within the archive (matched on the
    /// file-name stem), by a <c>hash_&lt;hex&gt;</c> name, or by a raw Jenkins hash.
    /// </summary>
    public GameTexture? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        if (_byName.TryGetValue(name, out var texture)) return texture;
        // Backslashes are normalised so Windows-style archive paths yield the same file name;
        // "textures\\foo.dds" gives "foo.dds", then stem "foo".
        var fileName = Path.GetFileName(name.Replace('\\', '/').AsSpan());
        if (fileName.Length == 0) return null;
        var dot = fileName.LastIndexOf('.');
        // A leading dot is not treated as an extension separator, so ".foo" keeps its whole text
        // as the stem.
        var stem = dot > 0 ? fileName[..dot] : fileName;
        // The span lookup searches the name table without allocating strings for the file name and
        // stem.
        var byName = _byName.GetAlternateLookup<ReadOnlySpan<char>>();
        if (byName.TryGetValue(fileName, out texture) || byName.TryGetValue(stem, out texture)) return texture;
        // A name such as "hash_1A2B3C4D" parses the hex after the 5-character prefix and looks
        // that value up directly, before falling back to hashing the stem text.
        if (stem.StartsWith("hash_".AsSpan(), StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(stem[5..], System.Globalization.NumberStyles.HexNumber, null, out var hashFromName)
            && _byHash.TryGetValue(hashFromName, out texture)) return texture;
        // As a last resort the stem itself is hashed; FindByHash treats a zero result as no match.
        return FindByHash(Jenkins.Hash(stem));
    }

    /// <summary>Finds a texture by its Jenkins name hash.</summary>
    public GameTexture? FindByHash(uint hash)
    {
        // Zero means "no hash" throughout, and is never indexed, so it never matches.
        if (hash == 0 || !_byHash.TryGetValue(hash, out var texture)) return null;
        return texture;
    }

    /// <summary>Whether <paramref name="version"/> is a GTA V era texture dictionary this parser understands.</summary>
    public static bool IsSupportedVersion(int version) => version is Gen9ResourceVersion or ResourceVersion;

    /// <summary>True when this dictionary was parsed with the GTA V Enhanced dictionary layout.</summary>
    public bool IsGen9
    {
        get
        {
            // A dictionary counts as Gen9 if the resource said so, or if any parsed texture does;
            // placeholders do not count.
            if (_readFromGen9Resource) return true;
            return Textures.Any(t => t?.IsGen9 == true);
        }
    }

    /// <summary>Reads a GTA V texture dictionary at <paramref name="pointer"/> in an already built resource.</summary>
    public static TextureDictionary Read(ResourceReader reader, ulong pointer)
        => ReadDictionary(reader, pointer);

    public static TextureDictionary Read(ResourceReader reader, ulong pointer, bool gen9)
        => ReadDictionary(reader, pointer, gen9);

    /// <summary>
    /// Reads an enhanced RDR2 texture dictionary at <paramref name="pointer"/> using the RDR2 texture layout.
    /// </summary>
    public static TextureDictionary ReadRdr2(ResourceReader reader, ulong pointer)
        => ReadDictionary(reader, pointer, TextureLayoutKind.Rdr2);

    /// <summary>Reads a GTA V texture dictionary from a decompressed resource.</summary>
    public static TextureDictionary FromResource(ResourceFile resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        if (!IsSupportedVersion(resource.Version))
            throw new NotSupportedException(UnsupportedVersionMessage(resource.Version));
        var gen9 = resource.Version == Gen9ResourceVersion;
        // The resource's root structure is read at the virtual base 0x50000000.
        var dictionary = Read(new ResourceReader(resource), ResourceReader.VirtualBase, gen9);
        if (gen9)
        {
            // Empty is a shared singleton, so a fresh instance is needed before the Gen9 flag is
            // set; setting it on Empty would mark every later empty dictionary as Gen9.
            if (ReferenceEquals(dictionary, Empty)) dictionary = new TextureDictionary([]);
            dictionary._readFromGen9Resource = true;
        }
        return dictionary;
    }

    /// <summary>True when this dictionary was parsed from an enhanced RDR2 resource dump.</summary>
    public bool IsRdr2
    {
        get
        {
            if (_readFromRdr2Resource) return true;
            return Textures.Any(t => t?.IsRdr2 == true);
        }
    }

    /// <summary>Reads an enhanced RDR2 texture dictionary from a decompressed resource dump (resource id 2).</summary>
    public static TextureDictionary FromRdr2Resource(ResourceFile resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        if (resource.Version != Rdr2ResourceId)
            throw new NotSupportedException(
                $"Unsupported Red Dead Redemption 2 texture dictionary resource id {resource.Version} (expected {Rdr2ResourceId}).");
        var dictionary = ReadDictionary(new ResourceReader(resource), ResourceReader.VirtualBase, TextureLayoutKind.Rdr2);
        // Same reason as the Gen9 path: never flag the shared Empty instance, or unrelated empty
        // dictionaries would report IsRdr2.
        if (ReferenceEquals(dictionary, Empty)) dictionary = new TextureDictionary([]);
        dictionary._readFromRdr2Resource = true;
        return dictionary;
    }

    /// <summary>Reads a texture dictionary from a complete on-disk resource file (RSC7, RSC8 or RSC5).</summary>
    public static TextureDictionary FromRsc7(byte[] fileBytes)
    {
        ArgumentNullException.ThrowIfNull(fileBytes);
        // RSC8 and RSC5 containers are detected first and routed to their own readers; anything
        // else is treated as RSC7 and checked against the GTA V versions.
        if (ResourceFile.IsRsc8(fileBytes))
            return FromRdr2Resource(ResourceFile.FromRsc8(fileBytes));
        if (ResourceFile.IsRsc5(fileBytes))
            return FromGta4Resource(ResourceFile.FromRsc5(fileBytes, null));
        var (version, flags1, flags2) = ResourceFile.ReadHeader(fileBytes);
        // A zero header version means the version is carried in the flag words instead.
        if (version == 0) version = ResourceFlags.GetVersion(flags1, flags2);
        if (!IsSupportedVersion(version))
            throw new NotSupportedException(UnsupportedVersionMessage(version));
        return FromResource(ResourceFile.FromRsc7(fileBytes));
    }

    private static string UnsupportedVersionMessage(int version)
        => $"Unsupported texture dictionary resource version {version} (expected {ResourceVersion} for GTA V Legacy or {Gen9ResourceVersion} for GTA V Enhanced).";

    private static TextureDictionary ReadDictionary(ResourceReader reader, ulong pointer, bool gen9 = false)
        => ReadDictionary(reader, pointer, gen9 ? TextureLayoutKind.Gen9 : TextureLayoutKind.Gta5);

    private static TextureDictionary ReadDictionary(ResourceReader reader, ulong pointer, TextureLayoutKind kind)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (pointer == 0) return Empty;
        // Pointers above 32 bits are rejected before the range check; a zero pointer has already
        // returned Empty, meaning "no dictionary".
        if (pointer > uint.MaxValue || !reader.IsValid(pointer, StructureSize))
            throw new ResourceFormatException($"Invalid texture dictionary pointer 0x{pointer:X}.");
        var (hashesPointer, hashesCount, _) = reader.ReadArrayHeader(pointer + HashesOffset);
        var (texturesPointer, texturesCount, _) = reader.ReadArrayHeader(pointer + TexturesOffset);
        var texturePointers = texturesCount == 0 ? Array.Empty<ulong>() : reader.ReadUInt64Array(texturesPointer, texturesCount);
        // An out-of-range hash array is dropped rather than thrown on, since hashes are optional
        // for lookup. The texture pointer array gets no such check here.
        var hashes = hashesCount > 0 && reader.IsValid(hashesPointer, hashesCount * sizeof(uint))
            ? reader.ReadUInt32Array(hashesPointer, hashesCount)
            : Array.Empty<uint>();
        var textures = new GameTexture[texturePointers.Length];
        var hashArray = new uint[texturePointers.Length];
        for (var i = 0; i < texturePointers.Length; i++)
        {
            // The hash array may be shorter than the texture array or absent; missing entries read
            // as 0, which Placeholder turns into a "texture_<index>" name.
            var hash = i < hashes.Length ? hashes[i] : 0;
            GameTexture texture;
            try
            {
                texture = texturePointers[i] == 0
                    ? Placeholder(hash, i)
                    : kind switch
                    {
                        TextureLayoutKind.Gen9 => GameTexture.ReadGen9Core(reader, texturePointers[i], true, hash),
                        TextureLayoutKind.Rdr2 => GameTexture.ReadRdr2Core(reader, texturePointers[i], true, hash),
                        _ => GameTexture.ReadCore(reader, texturePointers[i], true, hash)
                    };
            }
            catch (ResourceFormatException)
            {
                texture = Placeholder(hash, i);
            }
            textures[i] = texture;
            // A zero table hash falls back to the texture's own hash, so Hashes stays aligned
            // one-to-one with Textures even when the hash array is shorter.
            hashArray[i] = hash != 0 ? hash : texture.NameHash;
        }
        return new TextureDictionary(textures, hashArray);
    }

    /// <summary>
    /// Placeholders have zero size, an unknown format and no data, and a known hash is resolved to
    /// a display name.
    /// </summary>
    private static GameTexture Placeholder(uint hash, int index) => new()
    {
        Name = hash != 0 ? HashNames.Shared.Resolve(hash) : $"texture_{index}",
        NameHash = hash,
        Width = 0,
        Height = 0,
        Format = TextureFormat.Unknown,
        Data = null
    };

    // --- GTA IV ------------------------------------------------------------

    /// <summary>True when at least one texture uses the GTA IV / EFLC header layout.</summary>
    public bool IsGta4 => Textures.Any(t => t?.IsGta4 == true);

    /// <summary>Reads a GTA IV texture dictionary (resource type 8) at <paramref name="pointer"/>.</summary>
    public static TextureDictionary ReadGta4(ResourceReader reader, ulong pointer)
        => ReadGta4(reader, pointer, type7: false);

    private static TextureDictionary ReadGta4(ResourceReader reader, ulong pointer, bool type7)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (pointer == 0) return Empty;
        if (pointer > uint.MaxValue || !reader.IsValid(pointer, Gta4StructureSize))
            throw new ResourceFormatException($"Invalid texture dictionary pointer 0x{pointer:X}.");
        // GTA IV layout (32 bytes): ptr-to-unk0 @16, count0 @20 (ushort), ptr-to-unk1 @24, count1 @28 (ushort).
        // Different from GTA V, which used HashesOffset=32 and TexturesOffset=48.
        var hashesPointer = reader.ReadUInt32(pointer + 16);
        var hashesCount = reader.ReadUInt16(pointer + 20);
        var texturesPointer = reader.ReadUInt32(pointer + 24);
        var texturesCount = reader.ReadUInt16(pointer + 28);
        // Unlike the hash array, an invalid texture pointer array is an error, because without it
        // no texture can be read.
        if (texturesCount > 0 && !reader.IsValid(texturesPointer, texturesCount * sizeof(uint)))
            throw new ResourceFormatException($"Invalid texture array at 0x{texturesPointer:X} ({texturesCount} textures).");
        var texturePointers = texturesCount == 0 ? Array.Empty<uint>() : reader.ReadUInt32Array(texturesPointer, texturesCount);
        var hashes = hashesCount > 0 && reader.IsValid(hashesPointer, hashesCount * 4)
            ? reader.ReadUInt32Array(hashesPointer, hashesCount)
            : Array.Empty<uint>();
        var textures = new GameTexture[texturePointers.Length];
        var hashArray = new uint[texturePointers.Length];
        for (var i = 0; i < texturePointers.Length; i++)
        {
            var hash = i < hashes.Length ? hashes[i] : 0u;
            GameTexture texture;
            try
            {
                texture = texturePointers[i] == 0
                    ? Placeholder(hash, i)
                    : GameTexture.ReadGta4Core(reader, texturePointers[i], true, hash, type7);
            }
            catch (ResourceFormatException)
            {
                texture = Placeholder(hash, i);
            }
            textures[i] = texture;
            hashArray[i] = hash != 0 ? hash : texture.NameHash;
        }
        return new TextureDictionary(textures, hashArray);
    }

    /// <summary>Reads a GTA IV texture dictionary from a decompressed resource (RSC5 type 8 / 7).</summary>
    public static TextureDictionary FromGta4Resource(ResourceFile resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        if (resource.Version is not (Gta4ResourceType or Gta4OldResourceType))
            throw new NotSupportedException(
                $"Unsupported GTA IV texture dictionary resource type {resource.Version} (expected {Gta4ResourceType}).");
        // Type 7 is passed down so the older header variant is read with its own texture layout.
        return ReadGta4(new ResourceReader(resource), ResourceReader.Gta4Base, resource.Version == Gta4OldResourceType);
    }
}

/// <summary>Texture dictionary layout families: GTA V Legacy, GTA V Enhanced (Gen9), and enhanced RDR2 (resource id 2).</summary>
internal enum TextureLayoutKind
{
    Gta5,
    Gen9,
    Rdr2
}
