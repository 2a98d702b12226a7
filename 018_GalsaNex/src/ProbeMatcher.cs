using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// Pairs probe records between two schemes by their points, within a distance tolerance.
    /// <para>Lists that line up index by index within the tolerance pair in order. Otherwise each probe of
    /// the first list takes the nearest probe of the second within the tolerance, or -1 if there is none.
    /// A count mismatch without points for both lists is a refusal: matching blind by position would pair
    /// up unrelated probes. With equal counts and no points the lists are matched by index and a note
    /// says so.</para>
    /// </summary>
    public static class ProbeMatcher
    {
        /// <summary>
        /// Returns one entry per probe of a: the index into b it pairs with, or -1 when no b probe
        /// lies within the tolerance. The note stays null only when the lists line up index by
        /// index.
        /// </summary>
        public static int[] Match(double[][] a, int aCount, double[][] b, int bCount, double tolerance, out string note)
        {
            note = null;
            var match = new int[aCount];
            // Points count as present only when the array length equals the stated probe count, so
            // a partial point list falls back to the no-points path.
            bool aLoc = a != null && a.Length == aCount, bLoc = b != null && b.Length == bCount;

            if (!aLoc || !bLoc)
            {
                // Unequal counts with no points to go by cannot be paired at all, so this throws
                // rather than guess.
                if (aCount != bCount)
                    throw new ArgumentException($"The schemes have {aCount} and {bCount} probes and no probe points to match them by — wire "
                        + "the same probe points into every scheme's Velocity Amplification Factors component.");
                for (int j = 0; j < aCount; j++) match[j] = j;
                // Always true here, since the outer branch is entered only when one side lacks
                // points; the index pairing is therefore always reported.
                if (!aLoc || !bLoc)
                    note = "no probe points — matched by index (the probe lists must be in the same order).";
                return match;
            }

            // A negative tolerance is clamped to zero, which still pairs exactly coincident
            // points.
            double tol = Math.Max(tolerance, 0);
            // Whole list lines up index by index (the common case — same probe-plane sampling both sides): done.
            if (aCount == bCount)
            {
                bool identical = true;
                // A null or short point gives MaxValue from Dist, which ends the ordered check and
                // sends the lists to the grid search.
                for (int j = 0; j < aCount && identical; j++) identical = Dist(a[j], b[j]) <= tol;
                if (identical)
                {
                    for (int j = 0; j < aCount; j++) match[j] = j;
                    return match;
                }
            }

            // Order differs (or counts differ): pair by nearest point, one pass over a spatial grid with cell
            // = the tolerance — every match lies within one cell of its probe's own cell, so a 3×3×3
            // neighbourhood finds it. A B probe may serve more than one A probe.
            double cell = Math.Max(tol, 1e-9);
            // Each key is the floored cell coordinate on each axis. For example, with cell 0.5 the
            // point (1.2, -0.1, 3.0) falls in cell (2, -1, 6).
            var board = new Dictionary<(long, long, long), List<int>>();
            for (int j = 0; j < bCount; j++)
                if (b[j] != null && b[j].Length >= 3)
                {
                    // Points with fewer than three coordinates are left off the grid, so they can
                    // never be chosen as a match.
                    var k = Key(b[j], cell);
                    if (!board.TryGetValue(k, out var list)) board[k] = list = new List<int>();
                    list.Add(j);
                }

            int paired = 0;
            for (int j = 0; j < aCount; j++)
            {
                // Stays -1 when the point is unusable or nothing lies within tolerance.
                match[j] = -1;
                if (a[j] == null || a[j].Length < 3) continue;
                var k = Key(a[j], cell);
                double best = double.MaxValue;
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                for (long dz = -1; dz <= 1; dz++)
                    if (board.TryGetValue((k.Item1 + dx, k.Item2 + dy, k.Item3 + dz), out var cand))
                        foreach (int i in cand)
                        {
                            double d = Dist(a[j], b[i]);
                            // Strict less-than keeps the first candidate found on a tie, so the
                            // order in which cells and list entries are visited decides ties.
                            if (d <= tol && d < best) { best = d; match[j] = i; }
                        }
                if (match[j] >= 0) paired++;
            }
            // Reports how many of the a probes found a partner; the remaining entries are -1.
            note = $"probe points differ — matched {paired} of {aCount} by nearest point within " +
                   $"{tol.ToString("0.###", CultureInfo.InvariantCulture)}.";
            return match;
        }

        private static (long, long, long) Key(double[] p, double cell)
            => ((long)Math.Floor(p[0] / cell), (long)Math.Floor(p[1] / cell), (long)Math.Floor(p[2] / cell));

        private static double Dist(double[] p, double[] q)
        {
            // Any missing or short point counts as infinitely far, so it never passes the
            // tolerance test.
            if (p == null || q == null || p.Length < 3 || q.Length < 3) return double.MaxValue;
            double dx = p[0] - q[0], dy = p[1] - q[1], dz = p[2] - q[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
