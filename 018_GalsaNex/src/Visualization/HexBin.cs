using System;
using System.Collections.Generic;

namespace GalsaNex.Visualization;

/// <summary>One hexagon and the value it carries.</summary>
public readonly record struct HexCell(
	int Q,
	int R,
	double CenterU,
	double CenterV,
	double Value,
	int Count,
	int FiniteCount);

/// <summary>
/// How a hexagon's finite values combine into its one representative value.
/// </summary>
/// <remarks>
/// <c>Count</c> ignores the values and reports how many samples landed in the hexagon. The
/// others reduce the hexagon's finite values; a hexagon without any reads NaN.
/// </remarks>
public enum HexAggregate
{
	/// <summary>
	/// Mean divides the sum by FiniteCount, not by Count, so non-finite samples do not lower it.
	/// </summary>
	Mean,
	Max,
	Min,
	Sum,
	/// <summary>
	/// Count is the only mode that still gives a finite value for a cell with no finite samples.
	/// </summary>
	Count
}

/// <summary>
/// Binning geometry for <see cref="ContourStyle.Hexbins" />: the surface is drawn as an
/// array of equal regular hexagons, one value per cell.
/// </summary>
/// <remarks>
/// Hexagons rather than squares because all six neighbours of a hexagon sit at the same
/// distance, so a cell covers the area nearest its centre without the directional bias a
/// square grid's corner neighbours introduce. A hexagon smaller than the sample spacing can
/// hold no sample at all; <see cref="AutoSize" /> floors the size at the spacing for that reason.
/// Points that <see cref="CanIndex" /> rejects are left out of <see cref="Aggregate" />.
/// </remarks>
public static class HexBin
{
	static readonly double Sqrt3 = Math.Sqrt(3d);

	/// <summary>
	/// Axial bin containing (<paramref name="u" />, <paramref name="v" />). <paramref name="size" /> is the
	/// centre-to-corner radius. Returns (0, 0) when the size is degenerate.
	/// </summary>
	public static (int Q, int R) Index(double u, double v, double size)
	{
		if (!(size > 0d) || !double.IsFinite(size))
			return (0, 0);

		// This is the pointy-top axial transform. For example, u = 0, v = 1.5 and size 1 give
		// fractional (-0.5, 1), which rounds to bin (0, 1), whose centre Center puts at (0.866,
		// 1.5).
		double q = (Sqrt3 / 3d * u - 1d / 3d * v) / size;
		double r = (2d / 3d * v) / size;
		return RoundAxial(q, r);
	}

	/// <summary>
	/// Whether (<paramref name="u" />, <paramref name="v" />) can be binned: both finite, the size
	/// positive and finite, and each coordinate small enough relative to the size that the
	/// axial indices fit in an <c>int</c>.
	/// </summary>
	public static bool CanIndex(double u, double v, double size)
	{
		if (!double.IsFinite(u) || !double.IsFinite(v) || !(size > 0d) || !double.IsFinite(size))
			return false;
		// The limit is a quarter of int.MaxValue, which leaves headroom for the √3/3 and 2/3
		// scaling and for rounding, so the int casts in RoundAxial cannot overflow.
		const double limit = int.MaxValue / 4d;
		return Math.Abs(u / size) < limit && Math.Abs(v / size) < limit;
	}

	/// <summary>
	/// Centre of bin (<paramref name="q" />, <paramref name="r" />) in field coordinates, the
	/// inverse of <see cref="Index" /> at bin centres.
	/// </summary>
	public static (double U, double V) Center(int q, int r, double size) =>
		(size * Sqrt3 * (q + r / 2d), size * 1.5d * r);

	/// <summary>
	/// The six corners of a hexagon with the given centre and circumradius, starting at 30°
	/// and stepping by 60°, so the hexagon is pointy-topped like the lattice of
	/// <see cref="Center" />.
	/// </summary>
	public static (double U, double V)[] Corners(double centerU, double centerV, double size)
	{
		var corners = new (double U, double V)[6];
		for (var i = 0; i < 6; i++)
		{
			var angle = (Math.PI / 180d) * (60 * i + 30);
			corners[i] = (centerU + size * Math.Cos(angle), centerV + size * Math.Sin(angle));
		}

		return corners;
	}

	/// <summary>
	/// A circumradius for <paramref name="targetAcross" /> bins over the larger field extent,
	/// floored at the sample spacing.
	/// </summary>
	/// <remarks>
	/// Spacing is what keeps a uniformly sampled field free of empty cells: a bin that can
	/// contain no sample has no value to show.
	/// </remarks>
	public static double AutoSize(
		double extentU,
		double extentV,
		double sampleSpacing,
		int targetAcross = 40)
	{
		var span = Math.Max(Math.Abs(extentU), Math.Abs(extentV));
		if (!(span > 0d) || !double.IsFinite(span))
			return !(sampleSpacing > 0d) ? 1d : sampleSpacing;

		// For example, a span of 100 with 40 bins across gives 100 / (40·√3) ≈ 1.443. Fewer than 4
		// bins across is raised to 4.
		var targetSize = span / (Math.Max(4, targetAcross) * Sqrt3);
		var floor = sampleSpacing > 0d ? sampleSpacing : 0d;
		return Math.Max(targetSize, floor);
	}

	/// <summary>
	/// Bins a sample cloud in (<paramref name="u" />, <paramref name="v" />) with circumradius
	/// <paramref name="size" /> and aggregates each bin's values under
	/// <paramref name="mode" />.
	/// <para>
	/// Cells come back ordered by first occurrence, which is deterministic for a fixed
	/// input order but carries no meaning; callers ranking cells should sort on
	/// <see cref="HexCell.Value" /> rather than relying on the order returned. Cells holding
	/// no finite value are returned with a NaN value and a full <see cref="HexCell.Count" />,
	/// since whether they exist at all is itself part of the display, and a
	/// <see cref="HexAggregate.Count" /> reading wants them counted.
	/// </para>
	/// </summary>
	public static List<HexCell> Aggregate(
		IReadOnlyList<double> u,
		IReadOnlyList<double> v,
		IReadOnlyList<double> values,
		double size,
		HexAggregate mode)
	{
		var cells = new List<HexCell>();
		var n = u?.Count ?? 0;
		if (n == 0 || v == null || v.Count != n || !(size > 0d) || !double.IsFinite(size))
			return cells;

		// Points that cannot be binned are skipped; a value that is not finite still counts
		// toward its cell but stays out of the cell's statistics.
		var order = new List<(int Q, int R)>();
		var index = new Dictionary<(int Q, int R), (double Sum, double Min, double Max, int Count, int FiniteCount)>();

		for (var i = 0; i < n; i++)
		{
			if (!CanIndex(u[i], v[i], size))
				continue;
			var (q, r) = Index(u[i], v[i], size);
			var value = values != null && i < values.Count ? values[i] : double.NaN;
			var finiteValue = double.IsFinite(value);

			if (!index.TryGetValue((q, r), out var acc))
			{
				order.Add((q, r));
				// Min and Max start at the opposite extremes, so the first finite value replaces
				// both.
				acc = (0d, double.MaxValue, double.MinValue, 0, 0);
			}

			acc.Count++;
			if (finiteValue)
			{
				acc.Sum += value;
				acc.Min = Math.Min(acc.Min, value);
				acc.Max = Math.Max(acc.Max, value);
				acc.FiniteCount++;
			}
			// The tuple is a value copy, so the updated accumulator must be written back into the
			// dictionary.
			index[(q, r)] = acc;
		}

		foreach (var (q, r) in order)
		{
			var acc = index[(q, r)];
			var (cu, cv) = Center(q, r, size);
			// Count is tested before the no-finite-values guard, so an all-NaN cell still reports
			// its sample count.
			var reduced = mode switch
			{
				HexAggregate.Count => (double)acc.Count,
				_ when acc.FiniteCount == 0 => double.NaN,
				HexAggregate.Sum => acc.Sum,
				HexAggregate.Max => acc.Max,
				HexAggregate.Min => acc.Min,
				_ => acc.Sum / acc.FiniteCount
			};
			cells.Add(new HexCell(q, r, cu, cv, reduced, acc.Count, acc.FiniteCount));
		}

		return cells;
	}

	/// <summary>
	/// Indices of the <paramref name="count" /> cells with the greatest value, best first, skipping
	/// cells holding no finite value so an empty cell can never be annotated.
	/// <para>
	/// Ties are broken by <see cref="HexCell.Q" /> and then <see cref="HexCell.R" />, so a repeated
	/// analysis yields the same order.
	/// </para>
	/// </summary>
	public static int[] TopCells(IReadOnlyList<HexCell> cells, int count)
	{
		if (cells == null || count <= 0)
			return [];

		var eligible = new List<int>(cells.Count);
		for (var i = 0; i < cells.Count; i++)
		{
			if (double.IsFinite(cells[i].Value))
				eligible.Add(i);
		}
		eligible.Sort((a, b) =>
		{
			// Comparing b to a sorts values in descending order; only finite values reach this
			// comparison.
			var byValue = cells[b].Value.CompareTo(cells[a].Value);
			return byValue != 0 ? byValue : cells[a].Q.CompareTo(cells[b].Q) is 0
				? cells[a].R.CompareTo(cells[b].R)
				: cells[a].Q.CompareTo(cells[b].Q);
		});

		var taken = Math.Min(count, eligible.Count);
		var top = new int[taken];
		for (var i = 0; i < taken; i++)
			top[i] = eligible[i];
		return top;
	}

	static (int Q, int R) RoundAxial(double fractionalQ, double fractionalR)
	{
		var x = fractionalQ;
		var z = fractionalR;
		// The cube coordinates satisfy x + y + z = 0. Rounding each one can break that, so the
		// coordinate with the largest rounding error is recomputed from the other two.
		var y = -x - z;

		var rq = Math.Round(x);
		var ry = Math.Round(y);
		var rr = Math.Round(z);

		var dq = Math.Abs(rq - x);
		var dy = Math.Abs(ry - y);
		var dr = Math.Abs(rr - z);

		if (dq > dy && dq > dr)
			rq = -ry - rr;
		else if (dy > dr)
			ry = -rq - rr;
		else
			rr = -rq - ry;

		return ((int)rq, (int)rr);
	}
}
