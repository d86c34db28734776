using RPFView.Core.Resources;

namespace RPFView.Models.Internal;

internal sealed class ParseContext(ResourceReader reader)
{
	/// <summary>
	/// Beyond this cap a single suppression notice is added, so the list tops out at 201 entries.
	/// </summary>
	private const int MaxWarnings = 200;

	public ResourceReader Reader { get; } = reader;

	/// <summary>Gen9 layout selector.</summary>
	public bool Gen9 { get; init; }

	/// <summary>RDR2 layout selector.</summary>
	public bool Rdr2 { get; init; }

	public List<string> Warnings { get; } = [];

	public void Warn(string message)
	{
		if (Warnings.Count < MaxWarnings)
		{
			Warnings.Add(message);
		}
		else if (Warnings.Count == MaxWarnings)
		{
			Warnings.Add("Further warnings suppressed.");
		}
	}

	/// <summary>True for errors caused by corrupt/hostile resource data, which parsers tolerate.</summary>
	public static bool IsDataError(Exception ex) =>
		ex is ResourceFormatException
		   or OverflowException
		   or ArgumentException
		   or IndexOutOfRangeException
		   or InvalidOperationException
		   or NotSupportedException;

	/// <summary>Reads a UTF-8 string, treating faults and blank results uniformly as "no usable name".</summary>
	public string? TryReadString(ulong pointer, int maxLength = 512)
	{
		// The validity check on one byte lets most bad pointers skip the exception path.
		if (pointer == 0 || !Reader.IsValid(pointer, 1))
		{
			return null;
		}

		try
		{
			var s = Reader.ReadString(pointer, maxLength);
			return string.IsNullOrWhiteSpace(s) ? null : s;
		}
		catch (ResourceFormatException)
		{
			return null;
		}
	}
}
