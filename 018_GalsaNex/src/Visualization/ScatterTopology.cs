using System;
using System.Collections.Generic;
using GalsaNex.Share;

namespace GalsaNex.Visualization;

/// <summary>
/// Recovers a triangulation for point clouds that carry only points:
/// 1) median regular spacing via a grid-binned nearest-neighbour (no O(n²)),
/// 2) the lattice angle from each point's nearest in-plane neighbour (grid-aligned ≈ 0, diagonal
///    ≈ π/4),
/// 3) the snapping pitch as the median gap per sorted axis,
/// 4) snap each point to the (near-)rectangular pitch lattice and emit quads only where all four
///    lattice corners exist, so no bridging quads are invented across holes in the cloud.
/// Helpers measure the median edge length of a triangulation and drop triangles with edges longer
/// than a limit.
/// </summary>
public static class ScatterTopology
{
    const int CandidateCap = 256;

    /// Median nearest-neighbour distance. The points are binned into a uniform grid sized from the
    /// bounding box, and each point only inspects the surrounding bins (at most CandidateCap
    /// candidates).
    public static double MedianSpacing(IReadOnlyList<double> u, IReadOnlyList<double> v)
    {
        int count = u?.Count ?? 0;
        if (count < 2 || v == null || v.Count != count) { return 0d; }
        double minU = double.MaxValue, maxU = double.MinValue;
        double minV = double.MaxValue, maxV = double.MinValue;
        for (int i = 0; i < count; ++i)
        {
            if (!double.IsFinite(u[i]) || !double.IsFinite(v[i])) { continue; }
            minU = Math.Min(minU, u[i]);
            maxU = Math.Max(maxU, u[i]);
            minV = Math.Min(minV, v[i]);
            maxV = Math.Max(maxV, v[i]);
        }

        // Every point was non-finite, so the min/max sentinels were never updated.
        if (minU > maxU) { return 0d; }
        // The 1e-9 floor keeps a collinear or single-location cloud from producing a zero bin size
        // and a division by zero below.
        double extentU = Math.Max(maxU - minU, 1e-9);
        double extentV = Math.Max(maxV - minV, 1e-9);
        double binSize = Math.Max(Math.Sqrt(extentU * extentV / Math.Max(1, count)), 1e-9);

        var bins = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < count; ++i)
        {
            if (!double.IsFinite(u[i]) || !double.IsFinite(v[i])) { continue; }
            var key = ((long)Math.Floor(u[i] / binSize), (long)Math.Floor(v[i] / binSize));
            if (!bins.TryGetValue(key, out var members))
            {
                bins[key] = members = new List<int>();
            }

            members.Add(i);
        }

        var nearest = new List<double>(count);
        for (int i = 0; i < count; ++i)
        {
            if (!double.IsFinite(u[i]) || !double.IsFinite(v[i])) { continue; }
            long binU = (long)Math.Floor(u[i] / binSize);
            long binV = (long)Math.Floor(v[i] / binSize);
            double bestD2 = double.MaxValue;
            int candidates = 0;
            // A 5 × 5 bin neighbourhood is searched, so a nearest neighbour up to two bins away is
            // found; the cap bounds work in dense clusters at the cost of possibly missing the
            // true nearest.
            for (long du = -2; du <= 2 && candidates < CandidateCap; ++du)
            {
                for (long dv = -2; dv <= 2 && candidates < CandidateCap; ++dv)
                {
                    if (!bins.TryGetValue((binU + du, binV + dv), out var members)) { continue; }
                    foreach (int j in members)
                    {
                        if (j == i) { continue; }
                        if (++candidates > CandidateCap) { break; }
                        double eu = u[j] - u[i];
                        double ev = v[j] - v[i];
                        double d2 = eu * eu + ev * ev;
                        if (d2 < bestD2) { bestD2 = d2; }
                    }
                }
            }

            // A point with no neighbour in the searched bins contributes nothing rather than an
            // infinite distance.
            if (bestD2 < double.MaxValue) { nearest.Add(Math.Sqrt(bestD2)); }
        }

        if (nearest.Count == 0) { return 0d; }
        nearest.Sort();
        // Upper median: for an even count this takes the higher of the two middle values.
        return nearest[nearest.Count / 2];
    }

    /// Returns the triangle indices of a rectangular lattice (with the quad count), or null when
    /// the points do not form a lattice with near-constant pitch.
    public static int[] TryLattice(IReadOnlyList<double> u, IReadOnlyList<double> v, double spacing, out int quadCount)
        => TryLattice(u, v, spacing, spacing, out quadCount);

    /// Rectangular-lattice recovery aligned to the (u,v) axes. `pitchU` / `pitchV` are the pitch
    /// per axis (EstimatePitch); the single-spacing overload assumes both equal the spacing. Every
    /// point must lie within 0.2 pitch of a distinct lattice node, and the emitted quads must cover
    /// at least 85% of the points.
    public static int[] TryLattice(IReadOnlyList<double> u, IReadOnlyList<double> v, double pitchU,
        double pitchV, out int quadCount)
    {
        quadCount = 0;
        int count = u?.Count ?? 0;
        if (count < 4 || v == null || v.Count != count) { return null; }
        if (pitchU <= 0 || !double.IsFinite(pitchU) || pitchV <= 0 || !double.IsFinite(pitchV)) { return null; }
        double minU = double.MaxValue, minV = double.MaxValue;
        for (int i = 0; i < count; ++i)
        {
            // Unlike the spacing estimate, a single non-finite coordinate rejects the whole
            // lattice, since every point must map to a node.
            if (!double.IsFinite(u[i]) || !double.IsFinite(v[i])) { return null; }
            minU = Math.Min(minU, u[i]);
            minV = Math.Min(minV, v[i]);
        }

        var cells = new Dictionary<(long, long), int>(count);
        for (int i = 0; i < count; ++i)
        {
            // Offsets are measured from the minimum corner so node indices start at 0; e.g. u =
            // 3.05 with minU = 1 and pitch 1 gives cu = 2.05, node 2, within the 0.2 tolerance.
            double cu = (u[i] - minU) / pitchU;
            double cv = (v[i] - minV) / pitchV;
            long ci = (long)Math.Round(cu);
            long cj = (long)Math.Round(cv);
            if (Math.Abs(cu - ci) > 0.2 || Math.Abs(cv - cj) > 0.2) { return null; }
            // Two points rounding to the same node mean the pitch is too coarse or the cloud is
            // not a lattice, so recovery fails.
            if (!cells.TryAdd((ci, cj), i)) { return null; }
        }

        var tris = new List<int>(count * 6);
        var used = new bool[count];
        foreach (var ((ci, cj), idx) in cells)
        {
            // A quad is emitted only when all three neighbouring corners exist, so holes in the
            // cloud stay open.
            if (cells.TryGetValue((ci + 1, cj), out int right) &&
                cells.TryGetValue((ci + 1, cj + 1), out int diag) &&
                cells.TryGetValue((ci, cj + 1), out int up))
            {
                // Both triangles share the idx–diag diagonal and keep the same winding.
                tris.Add(idx); tris.Add(right); tris.Add(diag);
                tris.Add(idx); tris.Add(diag); tris.Add(up);
                used[idx] = used[right] = used[diag] = used[up] = true;
                quadCount++;
            }
        }

        int covered = 0;
        foreach (bool b in used) { if (b) { covered++; } }
        // Points left on no quad count against coverage; e.g. 100 points need at least 85 on
        // quads.
        return quadCount > 0 && covered >= count * 0.85
            ? tris.ToArray()
            : null;
    }

    /// Counter-clockwise in-plane angle of the lattice's u axis (rad), folded into [0, π/2):
    /// grid-aligned → ≈ 0; 45°-rotated → ≈ π/4.
    /// For a strided sample of points, the direction to each point's nearest neighbour
    /// approximates the lattice direction; the median of those directions is returned.
    public static double EstimateAxisAngle(IReadOnlyList<double> u, IReadOnlyList<double> v)
    {
        int count = u?.Count ?? 0;
        if (count < 4 || v == null || v.Count != count) { return 0d; }
        // At most about CandidateCap points are sampled, keeping the brute-force inner loop near
        // 256 × n instead of n².
        int stride = Math.Max(1, count / CandidateCap);
        var angles = new List<double>();
        for (int i = 0; i < count; i += stride)
        {
            if (!double.IsFinite(u[i]) || !double.IsFinite(v[i])) { continue; }
            double bestD2 = double.MaxValue;
            double bestDir = 0d;
            for (int j = 0; j < count; ++j)
            {
                if (j == i || !double.IsFinite(u[j]) || !double.IsFinite(v[j])) { continue; }
                double du = u[j] - u[i];
                double dv = v[j] - v[i];
                double d2 = du * du + dv * dv;
                // Coincident points (d2 = 0) are skipped because their direction is undefined.
                if (d2 > 0 && d2 < bestD2)
                {
                    bestD2 = d2;
                    bestDir = Math.Atan2(dv, du);
                }
            }

            if (bestD2 < double.MaxValue)
            {
                const double line = Math.PI / 2;
                // Folding by π/2 treats the four lattice directions as one; C# % keeps the
                // dividend's sign, so negatives are shifted up: −π/4 becomes π/4.
                double a = bestDir % line;
                if (a < 0) { a += line; }
                angles.Add(a);
            }
        }

        if (angles.Count == 0) { return 0d; }
        angles.Sort();
        double angle = angles[angles.Count / 2];
        // A value just under π/2 is the same direction as 0 after folding, so it is snapped to 0.
        return angle > Math.PI / 2 - 1e-6 ? 0d : angle;
    }

    /// Per-axis pitch: the median consecutive gap along each sorted axis, ignoring gaps below a
    /// fifth of the spacing guess, rather than one nearest-neighbour spacing for both axes.
    public static (double UAxis, double VAxis) EstimatePitch(
        IReadOnlyList<double> u, IReadOnlyList<double> v, double spacingGuess)
    {
        double Pitch(IReadOnlyList<double> axis)
        {
            int n = axis?.Count ?? 0;
            // With fewer than two values, or no gap above the threshold, the caller's guess is
            // returned unchanged.
            if (n < 2) { return spacingGuess; }
            var sorted = new double[n];
            for (int i = 0; i < n; ++i) { sorted[i] = axis[i]; }
            Array.Sort(sorted);
            // Gaps below a fifth of the spacing come from points sharing a lattice row or column
            // with slight jitter, not from the pitch; the 1e-9 floor also drops exact duplicates
            // when the guess is zero.
            double minGap = Math.Max(spacingGuess * 0.2, 1e-9);
            var gaps = new List<double>(n);
            for (int i = 1; i < n; ++i)
            {
                double g = sorted[i] - sorted[i - 1];
                if (g > minGap) { gaps.Add(g); }
            }

            if (gaps.Count == 0) { return spacingGuess; }
            gaps.Sort();
            return gaps[gaps.Count / 2];
        }

        return (Pitch(u), Pitch(v));
    }

    /// <summary>
    /// Median edge length over all valid triangles of a triangulation.
    /// </summary>
    public static double MedianEdgeLength(IReadOnlyList<Vec3> points, IReadOnlyList<int> triangles)
    {
        if (points == null || triangles == null || triangles.Count < 3) { return 0; }
        var lengths = new List<double>(triangles.Count);
        for (int i = 0; i + 2 < triangles.Count; i += 3)
        {
            int v0 = triangles[i], v1 = triangles[i + 1], v2 = triangles[i + 2];
            // Triangles with out-of-range indices are skipped rather than throwing.
            if (v0 < 0 || v1 < 0 || v2 < 0 || v0 >= points.Count || v1 >= points.Count || v2 >= points.Count) { continue; }
            lengths.Add(Math.Sqrt(LengthSquared(points[v0], points[v1])));
            lengths.Add(Math.Sqrt(LengthSquared(points[v1], points[v2])));
            lengths.Add(Math.Sqrt(LengthSquared(points[v2], points[v0])));
        }

        if (lengths.Count == 0) { return 0; }
        lengths.Sort();
        return lengths[lengths.Count / 2];
    }

    /// <summary>
    /// Keeps only triangles whose three edges are all no longer than maxEdge; a trailing partial
    /// triple is dropped.
    /// </summary>
    public static int[] CullLongEdges(IReadOnlyList<Vec3> points, IReadOnlyList<int> triangles, double maxEdge)
    {
        if (points == null || triangles == null) { return Array.Empty<int>(); }
        // A non-positive or non-finite limit disables culling and returns a copy of all indices,
        // including any partial triple.
        if (maxEdge <= 0 || !double.IsFinite(maxEdge))
        {
            var all = new int[triangles.Count];
            for (int i = 0; i < triangles.Count; ++i) { all[i] = triangles[i]; }
            return all;
        }

        var kept = new List<int>(triangles.Count);
        // Comparing squared lengths avoids a square root per edge.
        double maxSq = maxEdge * maxEdge;
        for (int i = 0; i + 2 < triangles.Count; i += 3)
        {
            int v0 = triangles[i], v1 = triangles[i + 1], v2 = triangles[i + 2];
            if (v0 < 0 || v1 < 0 || v2 < 0 || v0 >= points.Count || v1 >= points.Count || v2 >= points.Count) { continue; }
            if (LengthSquared(points[v0], points[v1]) > maxSq
                || LengthSquared(points[v1], points[v2]) > maxSq
                || LengthSquared(points[v2], points[v0]) > maxSq) { continue; }
            kept.Add(v0); kept.Add(v1); kept.Add(v2);
        }

        return kept.ToArray();
    }

    static double LengthSquared(Vec3 a, Vec3 b) { var d = a - b; return d.X * d.X + d.Y * d.Y + d.Z * d.Z; }
}
