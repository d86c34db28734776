using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using RPFView.Core.Archives;
using RPFView.Core.Crypto;

namespace RPFView.Core.Indexing;

/// <summary>A complete index of the entries inside an RPF game install.</summary>
/// <remarks>
///	<para>
///	Holds every loose file under a game folder, ordered by path, followed by the contents of each
///	RPF it sees inside, expanding nested archives. Resource entries (<c>.ytd</c>, <c>.ydr</c>, …) carry
///	their size, which is all the footer needs to report a selection.
///	</para>
///	<para>
///	Files are saved as <c>RPFVIDX</c> version 1: a zlib stream containing the physical archive
///	paths, then <see cref="Entries"/> as records in index order. Each path is prefix-compressed
///	against the immediately preceding entry's.
///	</para>
/// </remarks>
public sealed class GameIndex
{
	/// <summary>
	/// Holds loose files first in ordinal-ignore-case path order, then each archive's contents in
	/// the same file order; Save and Load keep this order, and the prefix compression depends on
	/// it.
	/// </summary>
	private readonly IndexedEntry[] _entries;

	private readonly string[] _errors;

	/// <summary>
	/// Caps UnexpectedFailures; a failure beyond this count still appears in Errors.
	/// </summary>
	internal const int MaxUnexpectedFailures = 3;

	private const string StorageMagic = "RPFVIDX";

	private const byte StorageVersion = 1;

	private GameIndex(
		string rootFolder,
		IndexedEntry[] entries,
		string[] errors,
		GameIndexFailure[]? unexpected = null)
	{
		RootFolder = rootFolder;
		_entries = entries;
		_errors = errors;
		// A loaded index passes no failures, so this is empty instead of null.
		UnexpectedFailures = unexpected ?? [];
	}

	/// <summary>Gets the folder this index was built from, without a trailing directory separator.</summary>
	public string RootFolder { get; }

	/// <summary>Gets every indexed entry: loose files first, ordered by their full path, then the contents of each archive.</summary>
	public IReadOnlyList<IndexedEntry> Entries => _entries;

	/// <summary>Gets a message for each archive that couldn't be indexed.</summary>
	public IReadOnlyList<string> Errors => _errors;

	/// <summary>Gets full details of up to three archives whose failure was unusual.</summary>
	/// <remarks>
	/// These are not saved with the index; a loaded index has none.
	/// </remarks>
	public IReadOnlyList<GameIndexFailure> UnexpectedFailures { get; }

	/// <summary>
	/// These failures are routine for unreadable or keyless archives; any other exception type is
	/// also kept in full as an unexpected failure.
	/// </summary>
	internal static bool IsExpectedArchiveError(Exception ex) =>
		ex is IOException or UnauthorizedAccessException or InvalidDataException or RpfKeysRequiredException;

	/// <inheritdoc cref="BuildAsync(string,GtaKeys,Rdr2Keys,Gta4Key,IProgress{string},CancellationToken)"/>
	public static Task<GameIndex> BuildAsync(
		string rootFolder,
		GtaKeys keys,
		IProgress<string>? progress = null,
		CancellationToken ct = default) =>
		BuildAsync(rootFolder, keys, null, null, progress, ct);

	/// <inheritdoc cref="BuildAsync(string,GtaKeys,Rdr2Keys,Gta4Key,IProgress{string},CancellationToken)"/>
	public static Task<GameIndex> BuildAsync(
		string rootFolder,
		GtaKeys keys,
		Rdr2Keys? rdr2Keys,
		IProgress<string>? progress = null,
		CancellationToken ct = default) =>
		BuildAsync(rootFolder, keys, rdr2Keys, null, progress, ct);

	/// <summary>
	/// Builds an index of everything inside an install directory.
	/// </summary>
	/// <param name="rootFolder">Gets the install directory to index.</param>
	/// <param name="keys">
	/// Gets the keys for games that encrypt their archives. This is never <c>null</c>.
	/// </param>
	/// <param name="rdr2Keys">Gets the RDR2 key databases.</param>
	/// <param name="gta4Key">Gets the GTA IV key.</param>
	/// <param name="progress">Gets an optional one-line status sink.</param>
	/// <param name="ct">Gets a token that interrupts the build.</param>
	/// <returns>
	/// A task returning the completed index or, when cancellation has been requested, a cancellation
	/// result.
	/// </returns>
	/// <exception cref="ArgumentException">
	/// <paramref name="rootFolder"/> is <c>null</c> or empty.
	/// </exception>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="keys"/> is <c>null</c>.
	/// </exception>
	/// <exception cref="DirectoryNotFoundException">
	/// <paramref name="rootFolder"/> does not exist.
	/// </exception>
	public static Task<GameIndex> BuildAsync(
		string rootFolder,
		GtaKeys keys,
		Rdr2Keys? rdr2Keys,
		Gta4Key? gta4Key,
		IProgress<string>? progress = null,
		CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(rootFolder);
		System.ArgumentNullException.ThrowIfNull(keys);

		// The token is also given to Task.Run, so a token already cancelled gives a cancelled task
		// without starting Build.
		return Task.Run(() => Build(rootFolder, keys, rdr2Keys, gta4Key, progress, ct), ct);
	}

	private static GameIndex Build(
		string rootFolder,
		GtaKeys keys,
		Rdr2Keys? rdr2Keys,
		Gta4Key? gta4Key,
		IProgress<string>? progress,
		CancellationToken ct)
	{
		// Trimming the separator keeps RootFolder free of a trailing slash; Prefix adds exactly
		// one back when paths are made relative.
		var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder));
		if (!Directory.Exists(full))
		{
			throw new DirectoryNotFoundException($"'{rootFolder}' does not exist.");
		}

		progress?.Report("Scanning files...");
		// Reparse points are skipped so that a junction cannot make the walk loop or index the
		// same tree twice.
		var enumeration = new EnumerationOptions
		{
			RecurseSubdirectories = true,
			IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.ReparsePoint
		};

		var files = new DirectoryInfo(full)
			.EnumerateFiles("*", enumeration)
			.OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
			.ToList();
		ct.ThrowIfCancellationRequested();

		var entries = new List<IndexedEntry>(files.Count);
		foreach (var file in files)
		{
			entries.Add(new IndexedEntry(
				null,
				file.FullName,
				file.Name,
				file.Length,
				IsResource: false,
				IsDirectory: false));
		}

		// Expand the largest archives first so that one big or slow archive does not finish last.
		var archives = files
			.Where(f => RpfFormat.IsArchiveFileName(f.Name))
			.ToArray();
		var results = new List<IndexedEntry>?[archives.Length];
		var errors = new ConcurrentBag<string>();
		var unexpected = new ConcurrentQueue<GameIndexFailure>();
		var done = 0;
		// Iterations run largest archive first, but each writes only into its own slot of results,
		// so no list is shared between threads.
		Parallel.ForEach(
			Enumerable.Range(0, archives.Length).OrderByDescending(i => archives[i].Length).ToArray(),
			new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
			i =>
			{
				var list = new List<IndexedEntry>();
				try
				{
					using var archive = RpfArchive.Open(archives[i].FullName, keys, rdr2Keys, gta4Key);
					IndexArchive(archive, archives[i].FullName, list, errors, unexpected, ct);
				}
				catch (OperationCanceledException)
				{
					// Rethrown so that Parallel.ForEach stops and the whole build reports
					// cancellation instead of one archive error.
					throw;
				}
				catch (Exception ex) when (ex is not OutOfMemoryException)
				{
					// Any other failure leaves this archive with whatever entries were gathered
					// before it, and the build carries on.
					errors.Add($"{archives[i].FullName}: {ex.Message}");
					if (!IsExpectedArchiveError(ex))
					{
						AddUnexpected(unexpected, archives[i].FullName, ex);
					}
				}

				// Written even after a failure, so a partially read archive still contributes the
				// entries it reached.
				results[i] = list;
				var completed = Interlocked.Increment(ref done);
				progress?.Report($"Indexed {completed}/{archives.Length}: {archives[i].Name}");
			});

		// Concatenated in file order so that the result does not depend on the order in which the parallel iterations finished.
		var combined = new IndexedEntry[entries.Count + results.Sum(r => r?.Count ?? 0)];
		var k = 0;
		foreach (var entry in entries)
		{
			combined[k++] = entry;
		}

		foreach (var result in results)
		{
			if (result is not null)
			{
				result.CopyTo(combined, k);
				k += result.Count;
			}
		}

		// The bag has no stable order, so sorting makes the messages the same from run to run.
		var messages = errors.OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToArray();
		progress?.Report($"Indexed {combined.Length:N0} entries in {archives.Length} archives ({messages.Length} errors).");
		return new GameIndex(full, combined, messages, [.. unexpected]);
	}

	// Only the first few unexpected failures are kept in full; every failure is still listed in the errors.
	private static void AddUnexpected(
		ConcurrentQueue<GameIndexFailure> unexpected,
		string virtualPath,
		Exception ex)
	{
		// Count and Enqueue are separate steps, so threads racing here can slightly exceed the
		// cap.
		if (unexpected.Count < MaxUnexpectedFailures)
		{
			unexpected.Enqueue(new GameIndexFailure(virtualPath, ex));
		}
	}

	private static void IndexArchive(
		RpfArchive archive,
		string physicalPath,
		List<IndexedEntry> list,
		ConcurrentBag<string> errors,
		ConcurrentQueue<GameIndexFailure> unexpected,
		CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		// Entry paths are joined under the archive's own full path, so a nested archive's entries
		// sit below the entry that holds it.
		var prefix = archive.FullPath + "\\";
		foreach (var entry in archive.Entries)
		{
			// The root has no name of its own and would add an entry equal to the archive itself.
			if (ReferenceEquals(entry, archive.Root))
			{
				continue;
			}

			var path = prefix + entry.Path;
			switch (entry)
			{
				case RpfDirectoryEntry:
					list.Add(new IndexedEntry(physicalPath, path, entry.Name, 0, IsResource: false, IsDirectory: true));
					break;
				case RpfResourceFileEntry resource:
					list.Add(new IndexedEntry(
						physicalPath,
						path,
						entry.Name,
						resource.Size,
						IsResource: true,
						IsDirectory: false));
					break;
				case RpfBinaryFileEntry binary:
					list.Add(new IndexedEntry(
						physicalPath,
						path,
						entry.Name,
						binary.Size,
						IsResource: false,
						IsDirectory: false));
					// The archive entry is listed first, then its contents, so a parent always
					// comes before its children.
					if (binary.IsArchive)
					{
						try
						{
							IndexArchive(archive.OpenNested(binary), physicalPath, list, errors, unexpected, ct);
						}
						catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
						{
							errors.Add($"{path}: {ex.Message}");
							if (!IsExpectedArchiveError(ex))
							{
								AddUnexpected(unexpected, path, ex);
							}
						}
					}

					break;
			}
		}
	}

	/// <summary>Finds the entries whose names match a query.</summary>
	/// <param name="query">
	/// Terms separated by spaces, wildcards (<c>*</c> and <c>?</c>), quoted text (<c>"grass normal"</c>),
	/// <c>path:&lt;term&gt;</c> to search whole paths, and <c>ext:dds,ytd</c> to limit
	/// extensions.
	/// </param>
	/// <param name="maxResults">Caps the results to keep a one-letter query from producing a hundred thousand rows.</param>
	public IReadOnlyList<IndexedEntry> Search(string query, int maxResults = 5_000)
	{
		// A non-positive cap or a blank query returns an empty list without scanning.
		if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
		{
			return [];
		}

		var filter = SearchFilter.Parse(query);
		if (filter.IsEmpty)
		{
			return [];
		}

		var entries = _entries;

		// Chunks are scanned in parallel one batch at a time and their matches appended in chunk
		// order, so the results keep index order and a batch that reaches maxResults ends the scan.
		const int chunk = 8192;
		// Rounded up, so 20,000 entries give 3 chunks and the last holds 3,616.
		var chunks = (entries.Length + chunk - 1) / chunk;
		// Each batch covers workers chunks; with 8 processors that is 16 chunks, or 131,072
		// entries, per parallel pass.
		var workers = Math.Max(2, Environment.ProcessorCount * 2);
		var results = new List<IndexedEntry>(Math.Min(maxResults, 1024));
		var found = new List<IndexedEntry>?[workers];
		for (var batchStart = 0; batchStart < chunks && results.Count < maxResults; batchStart += workers)
		{
			var batchEnd = Math.Min(workers, chunks - batchStart);
			// Cleared so that a slot left over from the previous batch is not appended again.
			Array.Clear(found);
			Parallel.For(
				0,
				batchEnd,
				slot =>
				{
					var index = batchStart + slot;
					List<IndexedEntry>? local = null;
					var end = Math.Min(entries.Length, (index + 1) * chunk);
					for (var i = index * chunk; i < end; i++)
					{
						if (!filter.Matches(entries[i]))
						{
							continue;
						}

						local ??= [];
						local.Add(entries[i]);
						// No chunk needs more than maxResults matches, since the merge below never
						// takes more than that.
						if (local.Count >= maxResults)
						{
							break;
						}
					}

					found[slot] = local;
				});

			for (var slot = 0; slot < batchEnd && results.Count < maxResults; slot++)
			{
				var local = found[slot];
				if (local is not null)
				{
					var take = Math.Min(local.Count, maxResults - results.Count);
					// Only the last chunk used can be cut short, which keeps exactly maxResults
					// results in index order.
					results.AddRange(take == local.Count ? local : local.GetRange(0, take));
				}
			}
		}

		return results;
	}

	// Terms are per-word rather than only the whole string, so that a query like grass normal also finds a name with the words in another order.
	private sealed class SearchFilter
	{
		private readonly List<Term> _nameTerms = [];

		private readonly List<Term> _pathTerms = [];

		private HashSet<string>? _extensions;

		public bool IsEmpty => _nameTerms.Count == 0 && _pathTerms.Count == 0 && _extensions is null;

		public static SearchFilter Parse(string query)
		{
			var filter = new SearchFilter();
			query = query.Trim();
			// A query beginning with path: and holding no quote is one path term, so its spaces
			// stay part of the term.
			if (query.StartsWith("path:", StringComparison.OrdinalIgnoreCase) && !query.Contains('"'))
			{
				// A path: term matches whole paths, so it may also limit the extension: path:char ext:odr.
				var words = new List<string>();
				foreach (var word in query["path:".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
				{
					if (word.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
					{
						// word[4..] drops the ext: prefix; an ext: with nothing after it still
						// makes the filter non-empty and then matches nothing.
						filter.AddExtensions(word[4..]);
					}
					else
					{
						words.Add(word);
					}
				}

				if (words.Count > 0)
				{
					filter._pathTerms.Add(new Term(string.Join(" ", words)));
				}

				return filter;
			}

			foreach (var word in Tokenize(query))
			{
				if (word.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
				{
					filter.AddExtensions(word[4..]);
				}
				else
				{
					// Plain words match names only, never the folders they lie in; a path: prefix matches the whole path.
					if (word.StartsWith("path:", StringComparison.OrdinalIgnoreCase))
					{
						var rest = word["path:".Length..];
						if (rest.Length > 0)
						{
							filter._pathTerms.Add(new Term(rest));
						}
					}
					else
					{
						filter._nameTerms.Add(new Term(word));
					}
				}
			}

			return filter;
		}

		private void AddExtensions(string list)
		{
			_extensions ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var e in list.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				// Leading dots and stars are stripped, so .dds, *.dds and dds all mean the same
				// extension.
				_extensions.Add(e.TrimStart('.', '*'));
			}
		}

		// Terms are split on whitespace unless they are quoted ("grass normal" is one term).
		private static IEnumerable<string> Tokenize(string query)
		{
			var current = new StringBuilder();
			var quoted = false;
			foreach (var c in query)
			{
				if (c == '"')
				{
					// Quote characters are dropped; an unclosed quote keeps the rest of the query
					// as one term.
					quoted = !quoted;
				}
				else if (char.IsWhiteSpace(c) && !quoted)
				{
					if (current.Length > 0)
					{
						yield return current.ToString();
						current.Clear();
					}
				}
				else
				{
					current.Append(c);
				}
			}

			if (current.Length > 0)
			{
				yield return current.ToString();
			}
		}

		public bool Matches(IndexedEntry entry)
		{
			if (_extensions is not null)
			{
				var name = entry.Name;
				var dot = name.LastIndexOf('.');
				// ext: only makes sense for files (a folder named foo.dds is not a dds).
				if (dot < 0 || entry.IsDirectory || !_extensions.GetAlternateLookup<ReadOnlySpan<char>>().Contains(name.AsSpan(dot + 1)))
				{
					return false;
				}
			}

			foreach (var term in _nameTerms)
			{
				if (!term.Matches(entry.Name))
				{
					return false;
				}
			}

			foreach (var term in _pathTerms)
			{
				if (!term.Matches(entry.VirtualPath))
				{
					return false;
				}
			}

			return true;
		}
	}

	// A wildcard pattern is first screened by its longest literal fragment, which is cheaper than the full match.
	private sealed class Term
	{
		private readonly string _pattern;

		private readonly bool _isWildcard;

		private readonly string _literal;

		// Set only when the pattern is a literal run per star (white*_n), so each run is a straight search; a ? takes the general path.
		private readonly string[]? _starSegments;

		public Term(string pattern)
		{
			_pattern = pattern;
			_isWildcard = pattern.AsSpan().ContainsAny('*', '?');
			// For a pattern of only wildcards, such as *?, the literal is empty and the screen is
			// skipped.
			_literal = _isWildcard
				? pattern.Split(['*', '?'], StringSplitOptions.RemoveEmptyEntries)
						 .OrderByDescending(s => s.Length)
						 .FirstOrDefault() ?? ""
				: pattern;
			if (_isWildcard && !pattern.Contains('?'))
			{
				// white*_n splits into white and _n, which must be the start and end of the name.
				_starSegments = pattern.Split('*');
			}
		}

		public bool Matches(string text)
		{
			if (!_isWildcard)
			{
				// A term without wildcards is a substring match, not a whole-name match.
				return text.Contains(_pattern, StringComparison.OrdinalIgnoreCase);
			}

			if (_starSegments is not null)
			{
				return MatchStars(text, _starSegments);
			}

			if (_literal.Length > 0 && !text.Contains(_literal, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			return Wildcard.IsMatch(text.AsSpan(), _pattern.AsSpan());
		}

		// The segments come from string.Split, so any one can be empty: a pattern that begins or ends with a star has an empty first or last segment, which matches trivially, and an empty middle one is simply passed over.
		private static bool MatchStars(string text, string[] segments)
		{
			var span = text.AsSpan();
			var first = segments[0];
			var last = segments[^1];
			if (!span.StartsWith(first, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// The length check keeps the first and last segments from overlapping, so a*a does not
			// match a single a.
			if (span.Length - first.Length < last.Length
				|| !span.EndsWith(last, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// Searched between the first and last segments and advances without allowing overlaps.
			var rest = span[first.Length..^last.Length];
			for (var i = 1; i < segments.Length - 1; i++)
			{
				var segment = segments[i];
				if (segment.Length == 0)
				{
					continue;
				}

				var found = rest.IndexOf(segment, StringComparison.OrdinalIgnoreCase);
				if (found < 0)
				{
					return false;
				}

				rest = rest[(found + segment.Length)..];
			}

			return true;
		}
	}

	/// <summary>Writes this index as a compressed stream.</summary>
	/// <param name="stream">Gets the destination stream.</param>
	/// <param name="stamp">Gets an opaque install fingerprint. A loader rejects an index with a different stamp.</param>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="stream"/> or <paramref name="stamp"/> is <c>null</c>.
	/// </exception>
	/// <exception cref="IOException">
	/// Writing to the stream fails.
	/// </exception>
	public void Save(Stream stream, string stamp)
	{
		ArgumentNullException.ThrowIfNull(stream);
		ArgumentNullException.ThrowIfNull(stamp);

		// leaveOpen keeps the caller's stream usable; disposing this stream flushes the zlib data.
		using var compressed = new ZLibStream(stream, CompressionLevel.Fastest, leaveOpen: true);
		using var writer = new BinaryWriter(compressed, Encoding.UTF8, leaveOpen: true);

		writer.Write(StorageMagic);
		writer.Write(StorageVersion);
		writer.Write(RootFolder);
		// Written as given; Load returns it so the caller can compare fingerprints.
		writer.Write(stamp);
		writer.Write(_errors.Length);
		foreach (var error in _errors)
		{
			writer.Write(error);
		}

		var archiveIds = new Dictionary<string, int>(StringComparer.Ordinal);
		var archivePaths = new List<string>();
		// Archives are numbered from 1 in order of first use, so a zero index means a loose file.
		foreach (var entry in _entries)
		{
			if (entry.ArchiveFilePath is { } archive && archiveIds.TryAdd(archive, archiveIds.Count + 1))
			{
				archivePaths.Add(archive);
			}
		}

		writer.Write(archivePaths.Count);
		foreach (var archive in archivePaths)
		{
			writer.Write(Relative(archive));
		}

		writer.Write(_entries.Length);
		// Paths are stored relative to RootFolder, each as the length it shares with the preceding
		// path followed by the rest of it.
		var previous = "";
		foreach (var entry in _entries)
		{
			var path = Relative(entry.VirtualPath);

			// The prefix as written is the longest common one with the preceding path, and the rest is written verbatim.
			var shared = 0;
			// For game\a.rpf\x.ytd after game\a.rpf\w.ytd, shared is 11 and only x.ytd is written.
			int limit = Math.Min(path.Length, previous.Length);
			while (shared < limit && path[shared] == previous[shared])
			{
				shared++;
			}

			// Bit 1 marks a resource and bit 2 a directory; Load reads the same bits.
			byte flags = (byte)((entry.IsResource ? 1 : 0) | (entry.IsDirectory ? 2 : 0));
			writer.Write(flags);
			writer.Write7BitEncodedInt(entry.ArchiveFilePath is null ? 0 : archiveIds[entry.ArchiveFilePath]);
			writer.Write7BitEncodedInt64(entry.Size);
			writer.Write7BitEncodedInt(shared);
			writer.Write(path[shared..]);
			previous = path;
		}
	}

	/// <summary>Loads an index that <see cref="Save"/> wrote.</summary>
	/// <param name="stream">Gets the source stream.</param>
	/// <param name="stamp">Receives the stamp the index was saved with; the caller discards the index if it differs from the install's current fingerprint.</param>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="stream"/> is <c>null</c>.
	/// </exception>
	/// <exception cref="InvalidDataException">
	/// The stream is corrupt, truncated, or versioned differently from this application.
	/// </exception>
	public static GameIndex Load(Stream stream, out string stamp)
	{
		ArgumentNullException.ThrowIfNull(stream);

		try
		{
			using var compressed = new ZLibStream(stream, CompressionMode.Decompress, leaveOpen: true);
			using var reader = new BinaryReader(compressed, Encoding.UTF8, leaveOpen: true);

			if (reader.ReadString() != StorageMagic)
			{
				throw new InvalidDataException("Not a saved file index.");
			}

			if (reader.ReadByte() != StorageVersion)
			{
				throw new InvalidDataException("The saved file index is from another version.");
			}

			var root = reader.ReadString();
			stamp = reader.ReadString();
			var errors = new string[ReadCount(reader)];
			for (var i = 0; i < errors.Length; i++)
			{
				errors[i] = reader.ReadString();
			}

			// Slot 0 stays empty so that an archive id of 0 can mean a loose file.
			var archives = new string[ReadCount(reader) + 1];
			for (var i = 1; i < archives.Length; i++)
			{
				archives[i] = Absolute(root, reader.ReadString());
			}

			var entries = new IndexedEntry[ReadCount(reader)];
			var previous = "";
			for (var i = 0; i < entries.Length; i++)
			{
				byte flags = reader.ReadByte();
				var archive = reader.Read7BitEncodedInt();
				var size = reader.Read7BitEncodedInt64();
				var shared = reader.Read7BitEncodedInt();
				// shared indexes the previous path, so it can be no longer than it; anything else means a damaged index.
				if ((uint)archive >= (uint)archives.Length || (uint)shared > (uint)previous.Length)
				{
					throw new InvalidDataException("The saved file index is damaged.");
				}

				var path = string.Concat(previous.AsSpan(0, shared), reader.ReadString());
				// The name is whatever follows the last separator, or the whole path when there is none.
				var slash = path.LastIndexOfAny(['\\', Path.DirectorySeparatorChar]);

				entries[i] = new IndexedEntry(
					archive == 0 ? null : archives[archive],
					Absolute(root, path),
					path[(slash + 1)..],
					size,
					(flags & 1) != 0,
					(flags & 2) != 0);
				previous = path;
			}

			return new GameIndex(root, entries, errors);
		}
		catch (Exception ex) when (ex is IOException or FormatException or ArgumentException)
		{
			// Read failures are reported as a damaged index.
			throw new InvalidDataException("The saved file index is damaged: " + ex.Message, ex);
		}
	}

	private static int ReadCount(BinaryReader r)
	{
		var value = r.ReadInt32();
		// Rejects a damaged count before an array of that size is allocated.
		if (value < 0 || value > 100_000_000)
		{
			throw new InvalidDataException("The saved file index is damaged.");
		}

		return value;
	}

	private string Relative(string path)
	{
		var root = Prefix(RootFolder);
		// A path equal to the root itself is rejected, since it would be stored as an empty
		// relative path.
		if (path.Length <= root.Length || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException($"'{path}' is not inside '{RootFolder}'.");
		}

		return path[root.Length..];
	}

	private static string Absolute(string root, string relative) =>
		Prefix(root) + relative;

	private static string Prefix(string root) =>
		Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
}
