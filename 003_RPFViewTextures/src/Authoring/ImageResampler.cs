/*
 * Resizes an image with a separable Kaiser-windowed sinc filter. `Contributions` precomputes
 * clamped source indices and normalized weights for each output column and each output row.
 * `Resample` splits the output rows into bands that run in parallel. Each band pulls only the
 * source rows its vertical taps reach through the `RowLoader` callback, filters them horizontally
 * into a small buffer, then sums those rows vertically into the `FloatImage`. Bands call the
 * loader concurrently, each with its own buffer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RPFView.Textures.Authoring;

/// <summary>A working image of float pixels in straight non-linear [0, 1], RGB plus alpha.</summary>
internal sealed class FloatImage(int width, int height)
{
	public int Width { get; } = width;
	public int Height { get; } = height;
	/// <summary>
	/// The checked product makes oversized dimensions throw `OverflowException` instead of
	/// allocating a wrongly sized buffer.
	/// </summary>
	public float[] Pixels { get; } = new float[checked(width * height * 4)];

	/// <summary>
	/// Row y starts at y * Width * 4; with width 10, row 2 covers floats 80 to 119.
	/// </summary>
	public Span<float> Row(int y) => Pixels.AsSpan(y * Width * 4, Width * 4);
}

/// <summary>
/// Separable resampling with a Kaiser windowed sinc filter of radius 3, widening the kernel for
/// reductions. Out of bounds sources are clamped to the edge.
/// </summary>
internal static class ImageResampler
{
	/// <summary>Kaiser window shape parameter.</summary>
	private const double KaiserAlpha = 4.0;

	/// <summary>Sinc radius in source pixels at magnification.</summary>
	private const double FilterRadius = 3.0;

	/// <summary>Output rows produced per parallel task.</summary>
	private const int BandRows = 16;

	public static FloatImage Resample(
		int srcWidth, int srcHeight, RowLoader load, int dstWidth, int dstHeight, CancellationToken ct)
	{
		var horizontal = Contributions.Create(srcWidth, dstWidth);
		var vertical = Contributions.Create(srcHeight, dstHeight);
		var result = new FloatImage(dstWidth, dstHeight);

		// Source rows are filtered horizontally once per band, then each band keeps a window of
		// the radius plus overlap rows, never the whole intermediate image.
		var bands = (dstHeight + BandRows - 1) / BandRows;
		var options = new ParallelOptions { CancellationToken = ct };
		Parallel.For(0, bands, options, band =>
		{
			var first = band * BandRows;
			var end = Math.Min(dstHeight, first + BandRows);
			// These track the union of source rows touched by every output row in the band, so
			// rows between are loaded even if a given output row skips them.
			var needFirst = int.MaxValue;
			var needLast = int.MinValue;
			for (var y = first; y < end; y++)
			{
				var (left, right) = vertical.Range(y);
				needFirst = Math.Min(needFirst, left);
				needLast = Math.Max(needLast, right);
			}
			var rows = needLast - needFirst + 1;
			var intermediate = new float[rows * dstWidth * 4];
			// Per-band buffers keep parallel bands from sharing scratch memory.
			var source = new float[srcWidth * 4];
			for (var row = 0; row < rows; row++)
			{
				load(needFirst + row, source);
				FilterRow(source, intermediate.AsSpan(row * dstWidth * 4, dstWidth * 4), horizontal);
			}
			for (var y = first; y < end; y++)
			{
				var target = result.Row(y);
				var count = vertical.Count(y);
				for (var t = 0; t < count; t++)
				{
					var row = vertical.Index(y, t) - needFirst;
					var weight = vertical.Weight(y, t);
					var src = intermediate.AsSpan(row * dstWidth * 4, dstWidth * 4);
					// The first tap assigns rather than adds, so the freshly allocated target row
					// needs no clearing; each output row belongs to exactly one band.
					if (t == 0)
						for (var i = 0; i < target.Length; i++) target[i] = src[i] * weight;
					else
						for (var i = 0; i < target.Length; i++) target[i] += src[i] * weight;
				}
			}
		});
		return result;
	}

	/// <summary>
	/// Output width comes from the target length, and each output pixel is the weighted sum of its
	/// taps, per channel.
	/// </summary>
	private static void FilterRow(ReadOnlySpan<float> source, Span<float> target, Contributions c)
	{
		var width = target.Length / 4;
		for (var x = 0; x < width; x++)
		{
			var r = 0f; var g = 0f; var b = 0f; var a = 0f;
			var count = c.Count(x);
			for (var t = 0; t < count; t++)
			{
				var offset = c.Index(x, t) * 4;
				var weight = c.Weight(x, t);
				r += source[offset] * weight;
				g += source[offset + 1] * weight;
				b += source[offset + 2] * weight;
				a += source[offset + 3] * weight;
			}
			var destination = x * 4;
			target[destination] = r;
			target[destination + 1] = g;
			target[destination + 2] = b;
			target[destination + 3] = a;
		}
	}

	/// <summary>Normalized filter taps for each output position.</summary>
	private sealed class Contributions
	{
		private readonly int _stride;
		private readonly int[] _count;
		private readonly int[] _index;
		private readonly float[] _weight;

		private Contributions(int dstSize, int stride)
		{
			_stride = stride;
			_count = new int[dstSize];
			_index = new int[dstSize * stride];
			_weight = new float[dstSize * stride];
		}

		public int Count(int d) => _count[d];
		public int Index(int d, int t) => _index[d * _stride + t];
		public float Weight(int d, int t) => _weight[d * _stride + t];

		public (int First, int Last) Range(int d)
		{
			var first = int.MaxValue;
			var last = int.MinValue;
			for (var t = 0; t < _count[d]; t++)
			{
				var i = _index[d * _stride + t];
				first = Math.Min(first, i);
				last = Math.Max(last, i);
			}
			return (first, last);
		}

		public static Contributions Create(int srcSize, int dstSize)
		{
			// Reductions give scale above 1, so filterScale widens the kernel; at magnification it
			// stays 1 and the radius stays 3.
			var scale = (double)srcSize / dstSize;
			var filterScale = Math.Max(1.0, scale);
			var radius = FilterRadius * filterScale;
			// At most 2 * radius + 1 integers lie in the tap span, so the stride always fits them;
			// the `count < stride` guard also bounds the loop.
			var stride = (int)Math.Ceiling(radius) * 2 + 2;
			var result = new Contributions(dstSize, stride);
			var i0Alpha = BesselI0(KaiserAlpha);
			for (var d = 0; d < dstSize; d++)
			{
				// This maps output pixel centers onto source coordinates; halving 8 to 4 gives d =
				// 0 a center of 0.5, taps -5 to 6, with t = (s - 0.5) / 2.
				var center = (d + 0.5) * scale - 0.5;
				var first = (int)Math.Ceiling(center - radius);
				var last = (int)Math.Floor(center + radius);
				var sum = 0.0;
				var count = 0;
				var baseIndex = d * stride;
				for (var s = first; s <= last && count < stride; s++)
				{
					var t = (s - center) / filterScale;
					var weight = Sinc(t) * Kaiser(t / FilterRadius, i0Alpha);
					// Zero weights occur at sinc zeros and the window edge and are dropped to save
					// taps.
					if (weight == 0.0) continue;
					// Out-of-range taps clamp to the edge texel and merge into its existing entry,
					// so edge pixels collect the weight of all clamped taps.
					var clamped = Math.Clamp(s, 0, srcSize - 1);
					var existing = -1;
					for (var k = 0; k < count; k++)
						if (result._index[baseIndex + k] == clamped)
						{
							existing = k;
							break;
						}
					if (existing >= 0)
						result._weight[baseIndex + existing] += (float)weight;
					else
					{
						result._index[baseIndex + count] = clamped;
						result._weight[baseIndex + count] = (float)weight;
						count++;
					}
					sum += weight;
				}
				// A near-zero sum would blow up the normalization below.
				if (count == 0 || Math.Abs(sum) < 1e-8)
				{
					// No usable taps: take the nearest texel.
					result._index[baseIndex] = Math.Clamp((int)Math.Round(center), 0, srcSize - 1);
					result._weight[baseIndex] = 1f;
					count = 1;
				}
				else
				{
					// Normalizing to a sum of 1 keeps flat colors unchanged; negative sinc lobes
					// are kept, so results can fall outside [0, 1].
					for (var k = 0; k < count; k++)
						result._weight[baseIndex + k] = (float)(result._weight[baseIndex + k] / sum);
				}
				result._count[d] = count;
			}
			return result;
		}

		private static double Sinc(double x)
		{
			if (Math.Abs(x) < 1e-9) return 1.0;
			var pix = Math.PI * x;
			return Math.Sin(pix) / pix;
		}

		private static double Kaiser(double t, double i0Alpha)
		{
			// The window argument is t / FilterRadius, so it vanishes beyond 3 kernel units.
			if (t <= -1.0 || t >= 1.0) return 0.0;
			// Dividing by I0(alpha) makes the window 1 at the center.
			return BesselI0(KaiserAlpha * Math.Sqrt(1.0 - t * t)) / i0Alpha;
		}

		/// <summary>Modified Bessel function of the first kind, order zero, by its series.</summary>
		private static double BesselI0(double x)
		{
			var sum = 1.0;
			var term = 1.0;
			var half = x / 2.0;
			// This sums squares of (x/2)^k / k!, stopping when a term drops below 1e-12 of the
			// total or after 49 terms.
			for (var k = 1; k < 50; k++)
			{
				term *= half / k;
				var square = term * term;
				sum += square;
				if (square < sum * 1e-12) break;
			}
			return sum;
		}
	}
}
