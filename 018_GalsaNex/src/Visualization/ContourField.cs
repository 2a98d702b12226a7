using System;
using System.Collections.Generic;

namespace GalsaNex.Visualization;

/// <summary>
/// Marching-triangles iso-contouring over a triangulated surface.
///
/// The field is the field we already triangulate for display, so contour lines need no
/// separate isosurface extraction: every triangle whose three vertices straddle a level
/// contributes one straight segment, and connecting those segments yields the iso-curve.
///
/// A level<i>crosses</i> a segment only when one endpoint is strictly below it and the
/// other is not, so a crossing parameter in [0, 1] always exists and the second endpoint's
/// zero difference never divides anything. Endpoints exactly <i>at</i> a level are nudged
/// first (see <see cref="Delta"/>), so a sea of values exactly equal to the plotted one cannot
/// generate a grid of spurious contours where two planes meet the plot.
///
/// Interpolating along the true field points makes each crossing sit at the same place on
/// the shared edge of the two triangles that contain it, so the isoline is
/// crack-free.
/// </summary>
public static class ContourField
{
	/// <summary>
	/// Equally spaced band edges over (<paramref name="min" />, <paramref name="max" />). A non-finite
	/// range yields [0, 1]; an empty or inverted range is widened to 1e-9 above the minimum.
	/// </summary>
	public static double[] BandEdges(double min, double max, int bands)
	{
		// A band count of zero or less is treated as one band, so the result always has at least
		// two edges.
		bands = Math.Max(1, bands);
		if (!double.IsFinite(min) || !double.IsFinite(max))
			return [0d, 1d];
		// An empty or inverted range gets a sliver of width so later divisions by (max - min)
		// never see zero.
		if (max <= min)
			max = min + 1e-9d;

		var edges = new double[bands + 1];
		for (var i = 0; i <= bands; i++)
			edges[i] = min + (max - min) * i / bands;
		// The loop's last value can land a rounding step off max, so the top edge is pinned to it
		// exactly.
		edges[bands] = max;
		return edges;
	}

	/// <summary>
	/// Interior (non-end) levels of a banded range, in order; these are the iso levels the
	/// isocontour drawing uses.
	/// </summary>
	public static double[] InteriorLevels(double[] edges)
	{
		// With fewer than three edges there is no interior edge, so no iso level exists.
		if (edges == null || edges.Length < 3)
			return [];
		var levels = new double[edges.Length - 2];
		Array.Copy(edges, 1, levels, 0, levels.Length);
		return levels;
	}

	/// <summary>
	/// Unique vertex one-rings of a triangle mesh. Triangles referencing an invalid vertex are
	/// skipped; the result has exactly <paramref name="vertexCount" /> slots (possibly empty).
	/// </summary>
	public static int[][] VertexNeighbors(int vertexCount, IReadOnlyList<int> triangles)
	{
		var sets = new HashSet<int>[Math.Max(0, vertexCount)];
		for (var i = 0; i < sets.Length; i++)
			sets[i] = [];

		if (triangles != null)
		{
			// A trailing group of fewer than three indices is ignored rather than read past the
			// end.
			for (var t = 0; t + 2 < triangles.Count; t += 3)
			{
				var a = triangles[t];
				var b = triangles[t + 1];
				var c = triangles[t + 2];
				// A triangle with any out-of-range index is dropped whole, so no one-ring gains a
				// partial link.
				if (!InRange(a, vertexCount) || !InRange(b, vertexCount) || !InRange(c, vertexCount))
					continue;
				sets[a].Add(b); sets[a].Add(c);
				sets[b].Add(a); sets[b].Add(c);
				sets[c].Add(a); sets[c].Add(b);
			}
		}

		var result = new int[sets.Length][];
		for (var i = 0; i < sets.Length; i++)
		{
			result[i] = new int[sets[i].Count];
			sets[i].CopyTo(result[i]);
		}
		return result;
	}

	/// <summary>
	/// Vertices lying on the mesh boundary, i.e. on an edge used by exactly one triangle.
	/// </summary>
	public static bool[] BoundaryVertices(int vertexCount, IReadOnlyList<int> triangles)
	{
		var boundary = new bool[Math.Max(0, vertexCount)];
		if (triangles == null)
			return boundary;

		var edgeUse = new Dictionary<(int, int), int>();
		void Count(int a, int b)
		{
			// Edges are keyed with the smaller index first so (a, b) and (b, a) count as the same
			// edge.
			var key = a < b ? (a, b) : (b, a);
			edgeUse[key] = edgeUse.TryGetValue(key, out var n) ? n + 1 : 1;
		}

		for (var t = 0; t + 2 < triangles.Count; t += 3)
		{
			var a = triangles[t];
			var b = triangles[t + 1];
			var c = triangles[t + 2];
			if (!InRange(a, vertexCount) || !InRange(b, vertexCount) || !InRange(c, vertexCount))
				continue;
			Count(a, b);
			Count(b, c);
			Count(c, a);
		}

		foreach (var ((a, b), n) in edgeUse)
		{
			// An edge used twice is interior; one used three or more times is non-manifold and is
			// not marked boundary either.
			if (n != 1)
				continue;
			boundary[a] = true;
			boundary[b] = true;
		}
		return boundary;
	}

	/// <summary>
	/// Laplacian smoothing of a scalar attribute over a triangle mesh.
	///
	/// Each pass moves every finite vertex not marked in <paramref name="fixedVertices" /> toward
	/// the mean of its finite one-ring neighbours by <paramref name="factor" />.
	/// </summary>
	public static double[] Smooth(
		IReadOnlyList<double> values,
		int[][] neighbors,
		int iterations,
		double factor = 0.5d,
		bool[] fixedVertices = null)
	{
		// Values are copied first so the caller's list is never modified and every early return
		// still hands back a fresh array.
		var source = new double[values?.Count ?? 0];
		for (var i = 0; i < source.Length; i++)
			source[i] = values[i];

		if (neighbors == null || iterations <= 0 || source.Length == 0)
			return source;

		// The factor is clamped to [0, 1] so a pass can only move a value toward its neighbour
		// mean, never past it or away from it.
		factor = Math.Max(0d, Math.Min(1d, factor));
		var next = new double[source.Length];
		for (var pass = 0; pass < iterations; pass++)
		{
			for (var i = 0; i < source.Length; i++)
			{
				// Each pass reads only the previous pass's values, so the result does not depend
				// on vertex order.
				next[i] = source[i];
				if (i >= neighbors.Length)
					continue;
				if (neighbors[i] == null || neighbors[i].Length == 0)
					continue;
				// A non-finite value stays as it is and is also left out of its neighbours' means,
				// so NaN or infinity never spreads.
				if (!double.IsFinite(source[i]))
					continue;
				if (fixedVertices != null && i < fixedVertices.Length && fixedVertices[i])
					continue;

				var sum = 0d;
				var count = 0;
				foreach (var j in neighbors[i])
				{
					if (j < 0 || j >= source.Length)
						continue;
					if (!double.IsFinite(source[j]))
						continue;
					sum += source[j];
					count++;
				}
				if (count == 0)
					continue;

				// For example, value 2, neighbour mean 4 and factor 0.5 give 3.
				next[i] = source[i] + factor * (sum / count - source[i]);
			}

			// The pass is copied back rather than the arrays being swapped, so the returned array
			// is always the copy made at the start.
			Array.Copy(next, source, source.Length);
		}
		return source;
	}

	/// <summary>
	/// Iso-curve of a piecewise-linear scalar field at one finite level. Every triangle that
	/// straddles the level contributes one straight segment; the segments are emitted per
	/// triangle in the order they appear and are exactly the crossings
	/// <see cref="Chain" /> later stitches into polylines.
	/// </summary>
	public static List<ContourSegment> Isoline(
		IReadOnlyList<Vec3> points,
		IReadOnlyList<double> values,
		IReadOnlyList<int> triangles,
		double level)
	{
		var segments = new List<ContourSegment>();
		if (points == null || values == null || triangles == null || !double.IsFinite(level))
			return segments;

		var crossings = new Vec3[3];
		for (var t = 0; t + 2 < triangles.Count; t += 3)
		{
			var a = triangles[t];
			var b = triangles[t + 1];
			var c = triangles[t + 2];
			if (!Usable(a, b, c, points.Count, values))
				continue;

			// Delta never returns zero, so every vertex lies strictly on one side of the level and
			// a triangle has either no crossing or exactly two.
			var da = Delta(values[a], level);
			var db = Delta(values[b], level);
			var dc = Delta(values[c], level);

			var count = 0;
			AddCrossing(points[a], points[b], da, db, crossings, ref count);
			AddCrossing(points[b], points[c], db, dc, crossings, ref count);
			AddCrossing(points[c], points[a], dc, da, crossings, ref count);
			// This skips triangles that do not straddle the level.
			if (count != 2)
				continue;

			// Segments shorter than 1e-9 are dropped because they would add no visible length.
			if ((crossings[1] - crossings[0]).Length > 1e-9)
				segments.Add(new ContourSegment(crossings[0], crossings[1]));
		}
		return segments;
	}

	/// <summary>
	/// Stitches segments that share an endpoint into polylines. Endpoints are welded through
	/// a spatial hash (coordinates quantised to <paramref name="tolerance" />) so the float
	/// round-off a shared triangle edge picks up does not read as a gap.
	/// </summary>
	public static List<List<Vec3>> Chain(IReadOnlyList<ContourSegment> segments, double tolerance)
	{
		var polylines = new List<List<Vec3>>();
		if (segments == null || segments.Count == 0)
			return polylines;

		// Written as !(tolerance > 0) so that NaN also falls back to the default.
		if (!(tolerance > 0d) || !double.IsFinite(tolerance))
			tolerance = 1e-9d;

		var grid = new Dictionary<(long, long, long), int>();
		var nodes = new List<Vec3>();
		var links = new List<List<int>>();

		var ends = new (int A, int B)[segments.Count];
		var used = new bool[segments.Count];
		for (var i = 0; i < segments.Count; i++)
		{
			var a = NodeOf(segments[i].A, tolerance, grid, nodes, links);
			var b = NodeOf(segments[i].B, tolerance, grid, nodes, links);
			ends[i] = (a, b);
			// A segment whose two ends weld to one node would make a zero-length link, so it is
			// marked used and never seeds or extends a chain.
			if (a == b)
			{
				used[i] = true;
				continue;
			}
			links[a].Add(i);
			links[b].Add(i);
		}

		for (var seed = 0; seed < segments.Count; seed++)
		{
			if (used[seed])
				continue;

			used[seed] = true;
			var chain = new LinkedList<int>();
			chain.AddFirst(ends[seed].A);
			chain.AddLast(ends[seed].B);

			// Growing the chain from both ends means a seed taken from the middle of a curve still
			// yields the whole curve.
			Extend(chain, true, nodes, links, ends, used);
			Extend(chain, false, nodes, links, ends, used);

			var line = new List<Vec3>(chain.Count);
			foreach (var node in chain)
				line.Add(nodes[node]);
			// Extend rebuilds a closed loop with its start node repeated at the end.
			if (line.Count > 1)
				polylines.Add(line);
		}
		return polylines;
	}

	/// <summary>
	/// Filled bands between consecutive <paramref name="edges" />. Each usable triangle is clipped
	/// against the lower and upper level of every band it overlaps; the first band is open below
	/// and the last open above, so values outside the edges still land in an end band. Each
	/// clipped polygon is fanned into triangles tagged with their band index.
	/// </summary>
	public static ContourBands Bands(
		IReadOnlyList<Vec3> points,
		IReadOnlyList<double> values,
		IReadOnlyList<int> triangles,
		double[] edges)
	{
		var bands = new ContourBands { Edges = edges ?? [] };
		if (points == null || values == null || triangles == null || edges == null || edges.Length < 2)
			return bands;

		var polygon = new List<(Vec3 Point, double Value)>(8);
		var scratch = new List<(Vec3 Point, double Value)>(8);
		for (var t = 0; t + 2 < triangles.Count; t += 3)
		{
			var a = triangles[t];
			var b = triangles[t + 1];
			var c = triangles[t + 2];
			if (!Usable(a, b, c, points.Count, values))
				continue;

			var lo = Math.Min(values[a], Math.Min(values[b], values[c]));
			var hi = Math.Max(values[a], Math.Max(values[b], values[c]));
			for (var band = 0; band < edges.Length - 1; band++)
			{
				var lower = edges[band];
				var upper = edges[band + 1];
				// The first band takes everything below its upper edge and the last band
				// everything above its lower edge, so these cull tests are skipped at the open
				// ends.
				if (band > 0 && hi <= lower)
					continue;
				if (band < edges.Length - 2 && lo > upper)
					continue;

				polygon.Clear();
				polygon.Add((points[a], values[a]));
				polygon.Add((points[b], values[b]));
				polygon.Add((points[c], values[c]));
				// Each clip keeps at most one more vertex than it was given, so a triangle clipped
				// twice has no more than five.
				if (band > 0)
					ClipHalfSpace(polygon, scratch, lower, true);
				if (band < edges.Length - 2)
					ClipHalfSpace(polygon, scratch, upper, false);
				if (polygon.Count < 3)
					continue;

				// Band vertices are never shared between polygons, so each band triangle owns its
				// own three corners.
				var first = bands.Vertices.Count;
				foreach (var (point, _) in polygon)
					bands.Vertices.Add(point);
				// Fanning from the first vertex is valid because a triangle clipped by half-planes
				// stays convex.
				for (var k = 1; k + 1 < polygon.Count; k++)
				{
					bands.Triangles.Add(first);
					bands.Triangles.Add(first + k);
					bands.Triangles.Add(first + k + 1);
					bands.BandOfTriangle.Add(band);
				}
			}
		}
		return bands;
	}

	static void ClipHalfSpace(
		List<(Vec3 Point, double Value)> polygon,
		List<(Vec3 Point, double Value)> scratch,
		double level,
		bool keepAbove)
	{
		scratch.Clear();
		for (var i = 0; i < polygon.Count; i++)
		{
			var current = polygon[i];
			var next = polygon[(i + 1) % polygon.Count];
			// A vertex exactly on the level counts as inside for both clips, so neighbouring bands
			// meet on a shared edge.
			var currentInside = keepAbove ? current.Value >= level : current.Value <= level;
			var nextInside = keepAbove ? next.Value >= level : next.Value <= level;
			if (currentInside)
				scratch.Add(current);
			if (currentInside != nextInside)
			{
				var span = next.Value - current.Value;
				// A near-zero span can only happen when both ends sit at the level; t is then set
				// to 0 to avoid a division.
				var t = Math.Abs(span) < 1e-15 ? 0d : (level - current.Value) / span;
				t = Math.Max(0d, Math.Min(1d, t));
				// The new vertex takes the level as its value, so a later clip against the other
				// edge treats it as lying on the plane.
				scratch.Add((Lerp(current.Point, next.Point, t), level));
			}
		}
		polygon.Clear();
		polygon.AddRange(scratch);
	}

	static int NodeOf(
		Vec3 p,
		double tolerance,
		Dictionary<(long, long, long), int> welded,
		List<Vec3> nodes,
		List<List<int>> links)
	{
		var key = (
			(long)Math.Round(p.X / tolerance),
			(long)Math.Round(p.Y / tolerance),
			(long)Math.Round(p.Z / tolerance));

		// A plain quantised grid misplaces a point that straddles a cell boundary, so every
		// neighbouring cell is checked too and the cheapest match inside tolerance wins.
		var best = -1;
		// The search radius is the tolerance, so only points within one tolerance of each other
		// weld.
		var bestDist2 = tolerance * tolerance;
		for (var dx = -1; dx <= 1; dx++)
			for (var dy = -1; dy <= 1; dy++)
				for (var dz = -1; dz <= 1; dz++)
				{
					if (!welded.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var hit))
						continue;
					var delta = nodes[hit] - p;
					var d2 = delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z;
					if (d2 <= bestDist2)
					{
						bestDist2 = d2;
						best = hit;
					}
				}
		if (best >= 0)
			return best;

		var index = nodes.Count;
		nodes.Add(p);
		links.Add([]);
		// If the cell already holds another node, this overwrites its grid entry; that earlier
		// node can then no longer be found through the grid.
		welded[key] = index;
		return index;
	}

	static void AddCrossing(
		Vec3 p0,
		Vec3 p1,
		double d0,
		double d1,
		Vec3[] crossings,
		ref int count)
	{
		if (count >= 2)
			return;
		if ((d0 < 0d) == (d1 < 0d))
			return;

		var t = d0 / (d0 - d1);
		crossings[count++] = Lerp(p0, p1, t);
	}

	static Vec3 Lerp(Vec3 a, Vec3 b, double t) => a + (b - a) * t;

	static double Delta(double value, double level)
	{
		var d = value - level;
		// This tiny offset puts values that equal the level on the upper side, which keeps flat
		// regions from producing crossings.
		return d != 0d ? d : 1e-12d;
	}

	static bool Usable(int a, int b, int c, int pointCount, IReadOnlyList<double> values)
	{
		if (!InRange(a, pointCount) || !InRange(b, pointCount) || !InRange(c, pointCount))
			return false;
		if (a >= values.Count || b >= values.Count || c >= values.Count)
			return false;
		return double.IsFinite(values[a]) && double.IsFinite(values[b]) && double.IsFinite(values[c]);
	}

	static bool InRange(int index, int count) => index >= 0 && index < count;

	static void Extend(
		LinkedList<int> chain,
		bool forward,
		List<Vec3> nodes,
		List<List<int>> links,
		(int A, int B)[] ends,
		bool[] used)
	{
		while (true)
		{
			var end = forward ? chain.Last.Value : chain.First.Value;
			// There is no previous node only on the first step of a one-node chain, and then the
			// heading is zero.
			var before = forward ? (chain.Last.Previous?.Value ?? -1) : (chain.First.Next?.Value ?? -1);
			var heading = before >= 0 ? (nodes[end] - nodes[before]).Unitized() : Vec3.Zero;

			var next = -1;
			var best = double.NegativeInfinity;
			foreach (var idx in links[end])
			{
				if (used[idx])
					continue;
				var other = ends[idx].A == end ? ends[idx].B : ends[idx].A;
				// At a branching node, the unused segment that best continues the current
				// direction is taken; ">=" lets the last of equal candidates win.
				var align = before >= 0 ? Vec3.Dot(heading, (nodes[other] - nodes[end]).Unitized()) : 0d;
				if (align >= best)
				{
					best = align;
					next = idx;
				}
			}
			if (next < 0)
				return;

			used[next] = true;
			var node = ends[next].A == end ? ends[next].B : ends[next].A;
			if (forward)
				chain.AddLast(node);
			else
				chain.AddFirst(node);

			// A closed loop stops once it reaches the other end of the chain.
			var anchor = forward ? chain.First.Value : chain.Last.Value;
			if (node == anchor)
				return;
		}
	}
}
