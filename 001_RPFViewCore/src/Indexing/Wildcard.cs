namespace RPFView.Core.Indexing;

/// <summary>The whole-string glob matching used to search a game index.</summary>
/// <remarks>
/// <c>*</c> matches any run of characters, <c>?</c> matches exactly one, and anything else matches
/// itself, ignoring case. There is no character class syntax.
/// </remarks>
internal static class Wildcard
{
	public static bool IsMatch(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern)
	{
		var ti = 0;
		var pi = 0;
		var star = -1;
		var starText = 0;

		while (ti < text.Length)
		{
			if (pi < pattern.Length && pattern[pi] == '*')
			{
				star = pi++;
				starText = ti;
			}
			else if (pi < pattern.Length && (pattern[pi] == '?' || Same(pattern[pi], text[ti])))
			{
				ti++;
				pi++;
			}
			else if (star >= 0)
			{
				// The last star grows by one character, which is what lets "*white*" land on "skywhite1"
				// rather than only on names that start with white.
				pi = star + 1;
				ti = ++starText;
			}
			else
			{
				return false;
			}
		}

		// Trailing stars can match nothing, so a* matches a.
		while (pi < pattern.Length && pattern[pi] == '*')
		{
			pi++;
		}

		return pi == pattern.Length;
	}

	// Asset names are ASCII and the fold below covers them cheaply; anything else falls back to invariant lower-casing.
	private static bool Same(char a, char b)
	{
		if (a == b)
		{
			return true;
		}

		if ((a | b) >= 128)
		{
			return char.ToLowerInvariant(a) == char.ToLowerInvariant(b);
		}

		// Folds 'A'-'Z' and their lower-case counterparts; the unsigned subtraction puts everything else out of the 26-letter range.
		var fa = a | 32;
		// The | 32 fold also equates some non-letter pairs, such as @ and a backtick; the range
		// check limits the match to letters.
		return fa == (b | 32) && (uint)(fa - 'a') <= 'z' - 'a';
	}
}
