using System;
using System.Collections.Generic;
using System.Linq;

namespace RPFView.Textures.Resources;

/// <summary>
/// Computes the segment layout for independent (external) resource payloads.
///
/// A packaged resource stores its data in up to 128 pages spread over five size classes.
/// A page of class c is the base size shifted left by c, where the base size is 8192 bytes
/// shifted by the base shift held in the low four bits of the flags word. The remaining bit
/// fields of the flags word hold the page count of each class.
/// The smallest base shift whose pages can hold every block is chosen, and all blocks are
/// aligned within their page as requested.
/// </summary>
internal static class ResourcePageLayout
{
	/// <summary>Size of the smallest page, 8 KiB.</summary>
	public const long MinBaseSize = 8192;

	/// <summary>Largest base shift held in the low four bits of the flags word.</summary>
	public const int MaxShift = 15;

	/// <summary>Maximum number of pages per resource.</summary>
	public const int MaxTotalPages = 128;

	/// <summary>Number of page size classes.</summary>
	private const int ClassCount = 5;

	/// <summary>Largest page count per class that its bit field can hold.</summary>
	private static readonly int[] MaxCountPerClass = [127, 63, 15, 3, 1];

	/// <summary>Class counts are 7, 6, 4, 2 and 1 bits starting at bits 17, 11, 7, 5 and 4.</summary>
	private static readonly int[] ClassShift = [17, 11, 7, 5, 4];

	/// <summary>
	/// Computes the layout with the smallest base page size that fits all blocks, together
	/// with the offset of each block. Block 0 is the root when <paramref name="hasRoot"/> is set.
	/// </summary>
	public static ResourceSegmentLayout Compute(
		IReadOnlyList<long> lengths, IReadOnlyList<int> alignments, bool hasRoot, int maxPages)
	{
		ArgumentNullException.ThrowIfNull(lengths);
		ArgumentNullException.ThrowIfNull(alignments);
		if (lengths.Count != alignments.Count)
			throw new ArgumentException("Lengths and alignments must have the same count.");
		if (maxPages < 1)
			throw new InvalidOperationException("The resource has too many pages.");

		var placed = new long[lengths.Count];
		long largest = 0;
		var any = false;
		for (var i = 0; i < lengths.Count; i++)
		{
			if (lengths[i] < 0) throw new ArgumentOutOfRangeException(nameof(lengths), "Block lengths must not be negative.");
			var align = alignments[i];
			// x & (x - 1) is zero only for powers of two, which AlignUp relies on.
			if (align <= 0 || (align & align - 1) != 0)
				throw new ArgumentOutOfRangeException(nameof(alignments), "Alignments must be powers of two.");
			// Alignments up to 8192 survive into the file, because every page starts at a multiple
			// of the base size, which is itself a multiple of 8192.
			if (align > MinBaseSize)
				throw new ArgumentOutOfRangeException(nameof(alignments), "Alignments larger than the smallest page are not supported.");
			largest = Math.Max(largest, lengths[i]);
			any |= lengths[i] > 0;
		}
		// When every block is empty the flags word is 0 and every offset stays 0.
		if (!any)
			return new ResourceSegmentLayout(0, placed, 0, 0);

		// The root is pinned first when it has data; all other non-empty blocks are ordered
		// by descending size, then by original order.
		var order = Enumerable.Range(0, lengths.Count)
			.Where(i => lengths[i] > 0 && (!hasRoot || i != 0))
			.OrderByDescending(i => lengths[i])
			.ThenBy(i => i)
			.ToList();
		// The root is packed before everything else, and its page is sized by the largest block
		// rather than its own length.
		if (hasRoot && lengths[0] > 0)
			order.Insert(0, 0);

		var minimumShift = 0;
		// The largest block must fit the largest class, 16 base pages. For a 200,000-byte block,
		// 8192 × 16 = 131,072 is too small, so the minimum shift is 1 (16384 × 16 = 262,144).
		while (minimumShift < MaxShift && (MinBaseSize << minimumShift) * 16 < largest)
			minimumShift++;
		for (var shift = minimumShift; shift <= MaxShift; shift++)
		{
			var baseSize = MinBaseSize << shift;
			// This only triggers when even shift 15 is too small: every attempt is skipped and the
			// throw below is reached.
			if (baseSize * 16 < largest) continue;
			if (TryPack(lengths, alignments, order, hasRoot && lengths[0] > 0, baseSize, largest,
				maxPages, out var pages, out var placement))
				return Finish(shift, baseSize, pages, placement, placed);
		}

		throw new InvalidOperationException(
			$"The resource data ({largest:N0}-byte largest block) cannot be split into at most {maxPages} pages.");
	}

	/// <summary>All pages described by a flags word, in packaged order.</summary>
	public static IReadOnlyList<(long Offset, long Size)> GetPages(uint flags)
	{
		// MaxShift (15) doubles as the four-bit mask.
		var shift = (int)(flags & MaxShift);
		var baseSize = MinBaseSize << shift;
		(uint Count, long Size)[] classes =
		[
			((flags >> 4) & 1, baseSize * 16),
			((flags >> 5) & 3, baseSize * 8),
			((flags >> 7) & 15, baseSize * 4),
			((flags >> 11) & 63, baseSize * 2),
			((flags >> 17) & 127, baseSize),
			((flags >> 24) & 1, baseSize / 2),
			((flags >> 25) & 1, baseSize / 4),
			((flags >> 26) & 1, baseSize / 8),
			((flags >> 27) & 1, baseSize / 16),
		];
		var pages = new List<(long, long)>();
		long offset = 0;
		foreach (var (count, size) in classes)
			for (uint i = 0; i < count; i++)
			{
				pages.Add((offset, size));
				offset += size;
			}
		return pages;
	}

	/// <summary>Total number of pages described by the flag word.</summary>
	public static int GetPageCount(uint flags)
		=> (int)(flags >>> 4 & 1) + (int)(flags >>> 5 & 3) + (int)(flags >>> 7 & 15)
			+ (int)(flags >>> 11 & 63) + (int)(flags >>> 17 & 127)
			+ (int)(flags >>> 24 & 1) + (int)(flags >>> 25 & 1)
			+ (int)(flags >>> 26 & 1) + (int)(flags >>> 27 & 1);

	/// <summary>Whether a range lies entirely within one of the pages.</summary>
	public static bool IsWithinOnePage(uint flags, long offset, long length)
	{
		foreach (var (pageOffset, pageSize) in GetPages(flags))
		{
			// Only the page containing the start is checked, so a range running into the next page
			// is rejected.
			if (offset >= pageOffset && offset < pageOffset + pageSize)
				return offset + length <= pageOffset + pageSize;
		}
		// An offset past every page is rejected, except a zero-length range at 0, which fits an
		// empty resource.
		return length == 0 && offset == 0;
	}

	/// <summary>
	/// One placement attempt at a fixed base size. Each block takes the first page with room,
	/// searching from the smallest class that fits it towards larger classes, and otherwise
	/// opens a new page of that class.
	/// </summary>
	private static bool TryPack(
		IReadOnlyList<long> lengths, IReadOnlyList<int> alignments, List<int> order,
		bool rootFirst, long baseSize, long largest, int maxPages,
		out List<Page>[] pages, out (int Class, int Page, long Pos)[] placement)
	{
		pages = new List<Page>[ClassCount];
		for (var i = 0; i < ClassCount; i++) pages[i] = [];
		placement = new (int, int, long)[lengths.Count];
		Array.Fill(placement, (-1, -1, 0));
		var count = 0;

		for (var o = 0; o < order.Count; o++)
		{
			var block = order[o];
			var length = lengths[block];
			var align = alignments[block];

			var want = o == 0 && rootFirst
				? ClassFor(largest, baseSize) // the root page is sized for the largest block
				: ClassFor(length, baseSize);

			var placed = false;
			for (var c = want; c < ClassCount && !placed; c++)
			{
				var pageList = pages[c];
				for (var p = 0; p < pageList.Count; p++)
				{
					var at = AlignUp(pageList[p].Used, align);
					if (at + length > pageList[p].Size) continue;
					pageList[p].Used = at + length;
					placement[block] = (c, p, at);
					placed = true;
					break;
				}
			}

			if (!placed)
			{
				// A new page starts with the block at position 0, which satisfies any alignment.
				// ClassFor never returns a class smaller than the block, and Compute guarantees
				// the largest class holds it.
				pages[want].Add(new Page(baseSize << want) { Used = length });
				placement[block] = (want, pages[want].Count - 1, 0);
				// Stop early once the page budget is exceeded; the caller then tries the next
				// larger base size.
				if (++count > maxPages) return false;
			}
		}

		// Per-class limits come from the bit field widths. Exceeding one rejects this base size
		// even if the total fits.
		for (var c = 0; c < ClassCount; c++)
			if (pages[c].Count > MaxCountPerClass[c]) return false;
		return count <= maxPages;
	}

	private static ResourceSegmentLayout Finish(
		int shift, long baseSize, List<Page>[] pages, (int Class, int Page, long Pos)[] placement, long[] offsets)
	{
		var classBase = new long[ClassCount];
		long size = 0;
		var flags = (uint)shift;
		var total = 0;
		// Classes are laid out from the largest down, matching GetPages order. With base 8192, one
		// class-4 page and two class-0 pages, classBase[4] = 0, classBase[0] = 131,072, and the
		// size is 147,456.
		for (var c = ClassCount - 1; c >= 0; c--)
		{
			classBase[c] = size;
			size += pages[c].Count * (baseSize << c);
			// Compute never sets bits 24 to 27. GetPages reads them as single pages of half to a
			// sixteenth of the base size, placed after the base-size pages.
			flags |= (uint)(pages[c].Count << ClassShift[c]);
			total += pages[c].Count;
		}
		for (var i = 0; i < offsets.Length; i++)
		{
			var (c, p, position) = placement[i];
			// Empty blocks keep placement class -1 and so keep offset 0.
			if (c >= 0)
				offsets[i] = classBase[c] + p * (baseSize << c) + position;
		}
		return new ResourceSegmentLayout(flags, offsets, size, total);
	}

	/// <summary>Smallest size class that can hold the length; class c is the base size shifted by c.</summary>
	private static int ClassFor(long length, long baseSize)
	{
		var c = 0;
		while (c < ClassCount - 1 && baseSize << c < length) c++;
		return c;
	}

	/// <summary>
	/// Rounds up to a power-of-two boundary, e.g. 13 with align 8 gives 16.
	/// </summary>
	private static long AlignUp(long value, int align) => value + align - 1 & ~(long)(align - 1);

	private sealed class Page(long size)
	{
		public long Size { get; } = size;
		public long Used { get; set; }
	}
}

/// <summary>The complete file layout of an independent resource.</summary>
/// <param name="Flags">Flags word holding the base shift and the page count of each class.</param>
/// <param name="Offsets">Offset of each block within the resource data.</param>
/// <param name="Size">Total packaged size in bytes, a multiple of 8192 unless empty.</param>
/// <param name="PageCount">Total number of used pages.</param>
internal sealed record ResourceSegmentLayout(uint Flags, long[] Offsets, long Size, int PageCount);
