using System.Globalization;
using RPFView.App.Services;
using RPFView.Core.Crypto;
using RPFView.Core.Indexing;

namespace RPFView.Cli;

/// <summary>The game a command works on. Legacy GTA V and Enhanced GTA V share one.</summary>
internal enum CliGame
{
	/// <summary>
	/// Name and ParseGame map these to and from command-line names; a new member needs both
	/// updated.
	/// </summary>
	Gta5,
	Rdr2,
	Gta4
}

/// <summary>
/// Everything a command needs to work on one game's archives: the folder, the keys, and the game.
/// Built once per command instead of being re-derived (and re-locating the keys) in each place that
/// needs it.
/// </summary>
internal sealed record CliGameContext(CliGame Game, string Folder, GtaKeys Keys, Rdr2Keys? Rdr2Keys,
	Gta4Key? Gta4Key)
{
	/// <summary>The relative path of <paramref name="fullPath"/> within this game's folder, with \ separators.</summary>
	public string Relative(string fullPath) => VirtualPaths.GetRelative(fullPath, Folder) ?? fullPath;

	/// <summary>The full path for a relative one; the game folder itself for an empty path.</summary>
	public string Full(string relative) => relative.Length == 0 ? Folder : Path.Combine(Folder, VirtualPaths.ToDiskPath(relative));
}

/// <summary>
/// One file found by <c>Select</c>: its entry, and the path to show and reopen it by (its path relative to
/// the game folder).
/// </summary>
internal sealed record SelectedFile(IndexedEntry Entry, string RelativePath)
{
	/// <summary>
	/// Passes through to the entry's own name, which may differ from the last part of RelativePath.
	/// </summary>
	public string Name => Entry.Name;

	/// <summary>The archive the file lives in (its relative path, or its file name for a dumped archive).</summary>
	public string? ArchivePath { get; init; }
}

/// <summary>
/// The command line, as far as the commands are concerned, once parsed: what was asked for
/// (<see cref="Arguments"/>, <see cref="InArchives"/>, <see cref="Paths"/>, <see cref="Types"/>), what every
/// command accepts (game, keys, output mode) and the few options that change under them (formats, output
/// folders, name patterns, limits).
/// </summary>
internal sealed class CliOptions
{
	/// <summary>The options every command understands.</summary>
	public static readonly string[] GameOptions =
		["--game", "--game-type", "--keys", "--json", "--quiet", "--verbose"];

	/// <summary>The options commands that list or select archives and files understand.</summary>
	public static readonly string[] SelectionOptions =
		["--in", "--path", "--type", "--include-mods", "--no-cache"];

	/// <summary>The folder to write results into (<c>--out</c>).</summary>
	public string? Output { get; private set; }

	/// <summary>The game name on the command line (<c>--game</c>).</summary>
	public string? Game { get; private set; }

	/// <summary>The parsed game (<c>--game-type</c>).</summary>
	public CliGame? GameType { get; private set; }

	/// <summary>The keys folder (<c>--keys</c>).</summary>
	public string? Keys { get; private set; }

	/// <summary>--json: machine-readable on stdout.</summary>
	public bool Json { get; private set; }

	/// <summary>-q: answers only.</summary>
	public bool Quiet { get; private set; }

	/// <summary>-v: the steps taken as they run.</summary>
	public bool Verbose { get; private set; }

	/// <summary>--no-cache: rebuild the index instead of reading the cached one.</summary>
	public bool NoCache { get; private set; }

	/// <summary>--include-mods: also search the game's mods folder.</summary>
	public bool IncludeMods { get; private set; }

	/// <summary>--list: print what the command would write, writing nothing.</summary>
	public bool ListOnly { get; private set; }

	/// <summary>--overwrite: replace files already on disk.</summary>
	public bool Overwrite { get; private set; }

	/// <summary>--recursive: ls lists the folders and archives inside, too.</summary>
	public bool Recursive { get; private set; }

	/// <summary>--decode: cat writes the file's text (binary metadata as XML) instead of its bytes.</summary>
	public bool Decode { get; private set; }

	/// <summary>--ignore-case: match case-insensitively, like grep -i.</summary>
	public bool IgnoreCase { get; private set; }

	/// <summary>--fixed-strings (-F): the pattern is text, not a regex.</summary>
	public bool FixedStrings { get; private set; }

	/// <summary>--files-with-matches (-l): print the matching file, once.</summary>
	public bool FilesWithMatches { get; private set; }

	/// <summary>--limit: the most results a search returns.</summary>
	public int? Limit { get; private set; }

	/// <summary>--to: the destination of a conversion.</summary>
	public string? To { get; private set; }

	/// <summary>--format: the output format (export-textures: dds or png; export-model: glb or obj).</summary>
	public string? Format { get; private set; }

	/// <summary>--mip: the mip level a PNG export saves (0 is the largest).</summary>
	public int? Mip { get; private set; }

	/// <summary>--texture: the names of the textures to export.</summary>
	public List<string> TexturePatterns { get; } = new();

	/// <summary>--lod: the level of detail a model is exported at (0-3, or high, medium, low or verylow).</summary>
	public string? Lod { get; private set; }

	/// <summary>--no-texture-search: export a model with its own textures only, without looking them up in the game.</summary>
	public bool NoTextureSearch { get; private set; }

	/// <summary>--language: which language the text table is read in.</summary>
	public string? Language { get; private set; }

	/// <summary>--label: the labels a text lookup looks up, in command-line order.</summary>
	public List<string> Labels { get; } = new();

	/// <summary>--csv: text tables as CSV.</summary>
	public bool Csv { get; private set; }

	/// <summary>--set: the name set of <c>names</c> (meta or rdr2).</summary>
	public string? Set { get; private set; }

	/// <summary>--max: the longest texture side optimize-ytd keeps, in pixels.</summary>
	public int? MaxSize { get; private set; }

	/// <summary>--min-mib: the graphics memory below which optimize-ytd leaves a file out, in MiB.</summary>
	public double? MinMib { get; private set; }

	/// <summary>The command words and archive/folder paths: what the command acts on.</summary>
	public List<string> Arguments { get; } = new();

	/// <summary>--in: the archives to narrow the search to.</summary>
	public List<string> InArchives { get; } = new();

	/// <summary>--path: paths to match - exact files, or folders and their files.</summary>
	public List<string> Paths { get; } = new();

	/// <summary>--type: file types to match, by extension.</summary>
	public List<string> Types { get; } = new();

	/// <summary>
	/// Parses <paramref name="args"/>, leaving <see cref="UsageException"/> for a mistake. Unknown
	/// options and stray arguments are rejected here, not deep inside a command.
	/// </summary>
	public static CliOptions Parse(IReadOnlyList<string> args, IReadOnlyCollection<string> allowed,
		int maxArguments = int.MaxValue)
	{
		// Repeated single-value options keep the last value; list options collect every occurrence
		// in order.
		CliOptions opts = new();
		bool literal = false;
		for (int i = 0; i < args.Count; i++)
		{
			string arg = args[i];
			// An argument counts as an option only if it starts with '-', is not a lone "-" and is
			// not a negative number, so "-" and "-5" stay plain arguments; after "--" nothing is
			// an option.
			bool isOption = !literal && arg.StartsWith('-') && arg != "-"
				&& !(arg.Length > 1 && arg.Skip(1).All(char.IsAsciiDigit));

			if (!isOption)
			{
				// maxArguments caps plain arguments, including those after "--"; the first one
				// past the cap is refused rather than silently dropped.
				if (opts.Arguments.Count >= maxArguments)
				{
					throw new UsageException($"Unexpected argument '{arg}'.");
				}
				opts.Arguments.Add(arg);
				continue;
			}
			// "--" is checked before option lookup so it switches on literal mode instead of
			// failing as an unknown option; it is consumed and never added to Arguments.
			if (arg == "--")
			{
				literal = true;
				continue;
			}

			// Aliases and case are folded to one long name before the allowed check, so a command
			// allows "--quiet" and gets "-q" and "-Q" with it. "-f" and "-F" both mean
			// --fixed-strings for that reason.
			string? option = Canonical(arg);
			if (option == null || !allowed.Contains(option))
			{
				throw new UsageException($"Unknown option '{arg}'.");
			}

			// Reads the next argument and advances the loop index past it, so a value is never
			// itself parsed as an option or argument.
			string Value() => Need(args, ref i, arg);

			switch (option)
			{
				// Options that take a value call Value only here, so a flag never consumes the
				// next argument.
				case "--out": opts.Output = Value(); break;
				case "--game": opts.Game = Value(); break;
				// The game type is validated immediately, so an unknown name fails during parsing.
				case "--game-type": opts.GameType = ParseGame(Value()); break;
				case "--keys": opts.Keys = Value(); break;
				case "--json": opts.Json = true; break;
				case "--quiet": opts.Quiet = true; break;
				case "--verbose": opts.Verbose = true; break;
				case "--no-cache": opts.NoCache = true; break;
				case "--include-mods": opts.IncludeMods = true; break;
				case "--in": opts.InArchives.Add(Value()); break;
				case "--path": opts.Paths.Add(Value()); break;
				case "--type":
					// Splits on commas and semicolons and strips leading '*' and '.', so "--type
					// *.ydr,.ytd" adds "ydr" and "ytd"; empty pieces are dropped, and the option
					// may repeat.
					opts.Types.AddRange(Value().Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
						.Select(t => t.TrimStart('*', '.')));
					break;
				case "--list": opts.ListOnly = true; break;
				case "--overwrite": opts.Overwrite = true; break;
				case "--recursive": opts.Recursive = true; break;
				case "--decode": opts.Decode = true; break;
				case "--ignore-case": opts.IgnoreCase = true; break;
				case "--fixed-strings": opts.FixedStrings = true; break;
				case "--files-with-matches": opts.FilesWithMatches = true; break;
				// Lowercased so commands can compare against fixed lowercase names.
				case "--to": opts.To = Value().ToLowerInvariant(); break;
				// A leading dot is dropped, so ".png" and "PNG" both become "png".
				case "--format": opts.Format = Value().ToLowerInvariant().TrimStart('.'); break;
				case "--mip":
					string mipValue = Value();
					// Mip levels start at 0; a negative or non-numeric value is refused here
					// rather than by the dump.
					opts.Mip = int.TryParse(mipValue, out int mip) && mip >= 0
						? mip
						: throw new UsageException($"--mip needs a mip level (0 is the largest), not '{mipValue}'.");
					break;
				case "--texture": opts.TexturePatterns.Add(Value()); break;
				case "--lod": opts.Lod = Value(); break;
				case "--no-texture-search": opts.NoTextureSearch = true; break;
				case "--language": opts.Language = Value(); break;
				case "--label": opts.Labels.Add(Value()); break;
				case "--csv": opts.Csv = true; break;
				case "--set": opts.Set = Value().ToLowerInvariant(); break;
				case "--max":
					string maxValue = Value();
					// Only 16 to 8192 pixels is accepted; e.g. "--max 4" and "--max 10000" both
					// fail.
					opts.MaxSize = int.TryParse(maxValue, out int max) && max is >= 16 and <= 8192
						? max
						: throw new UsageException($"--max needs the largest texture side in pixels (16 to 8192), not '{maxValue}'.");
					break;
				case "--min-mib":
					string minMibValue = Value();
					// Parsed with the invariant culture so "0.5" means half a MiB whatever the
					// user's locale; 0 is allowed, negatives are not.
					opts.MinMib = double.TryParse(minMibValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double minMib)
						&& minMib >= 0
						? minMib
						: throw new UsageException($"--min-mib needs a size in MiB (e.g. 16), not '{minMibValue}'.");
					break;
				case "--limit":
					string limitValue = Value();
					// A limit must be at least 1; "--limit 0" is refused rather than meaning no
					// results.
					opts.Limit = int.TryParse(limitValue, out int limit) && limit > 0
						? limit
						: throw new UsageException($"--limit needs a number above 0, not '{limitValue}'.");
					break;
			}
		}

		// Checked after the loop so the order of the two flags does not matter.
		if (opts.Quiet && opts.Verbose)
		{
			throw new UsageException("--quiet and --verbose cannot be used together.");
		}
		return opts;
	}

	/// <summary>
	/// Matching is case-insensitive; "--rebuild" is an alias of "--no-cache". Returns null for
	/// anything unlisted, which Parse reports as unknown.
	/// </summary>
	private static string? Canonical(string arg) => arg.ToLowerInvariant() switch
	{
		"--out" or "-o" => "--out",
		"-g" or "--game" => "--game",
		"--game-type" => "--game-type",
		"--keys" => "--keys",
		"--json" => "--json",
		"-q" or "--quiet" => "--quiet",
		"-v" or "--verbose" => "--verbose",
		"--rebuild" or "--no-cache" => "--no-cache",
		"--include-mods" => "--include-mods",
		"--in" => "--in",
		"--path" => "--path",
		"--type" => "--type",
		"--list" => "--list",
		"--overwrite" => "--overwrite",
		"-r" or "--recursive" => "--recursive",
		"--decode" => "--decode",
		"-i" or "--ignore-case" => "--ignore-case",
		"-f" or "--fixed-strings" => "--fixed-strings",
		"-l" or "--files-with-matches" => "--files-with-matches",
		"--limit" => "--limit",
		"--to" => "--to",
		"--format" => "--format",
		"--mip" => "--mip",
		"--texture" => "--texture",
		"--lod" => "--lod",
		"--no-texture-search" => "--no-texture-search",
		"--language" => "--language",
		"--label" => "--label",
		"--csv" => "--csv",
		"--set" => "--set",
		"--max" => "--max",
		"--min-mib" => "--min-mib",
		_ => null
	};

	/// <summary>Takes the value after an option, or refuses a missing one.</summary>
	private static string Need(IReadOnlyList<string> args, ref int i, string option)
	{
		// A missing value, or an empty or whitespace-only next argument, is refused; a next
		// argument that looks like an option is still taken as the value.
		if (i + 1 >= args.Count || string.IsNullOrWhiteSpace(args[i + 1]))
		{
			throw new UsageException($"{option} needs a value.");
		}
		// Pre-increment moves the caller's index onto the value it returns.
		return args[++i];
	}

	/// <summary>The game a name on the command line refers to. Throws <see cref="UsageException"/> for an unknown one.</summary>
	public static CliGame ParseGame(string value) => value.ToLowerInvariant() switch
	{
		"gta5" or "gtav" or "gta5-legacy" or "gta5-enhanced" or "legacy" or "enhanced" => CliGame.Gta5,
		"rdr2" or "reddead" => CliGame.Rdr2,
		"gta4" or "gtaiv" => CliGame.Gta4,
		_ => throw new UsageException($"Unknown game type '{value}'. Use gta5, rdr2 or gta4.")
	};

	/// <summary>The command line's name for a game.</summary>
	public static string Name(CliGame game) =>
		game == CliGame.Rdr2 ? "rdr2" : game == CliGame.Gta4 ? "gta4" : "gta5";
}

/// <summary>A mistake in how the tool is used: prints usage and exits with 2.</summary>
internal sealed class UsageException : Exception
{
	public UsageException(string message) : base(message)
	{
	}
}

/// <summary>A failure while running on good input: prints the message and exits with 1.</summary>
internal sealed class CliException : Exception
{
	public CliException(string message) : base(message)
	{
	}
}
