namespace Wrf.Core;

/// <summary>
/// Turns a scalar field into contour lines at a level.
///
/// A saddle cell, whose corners alternate above and below the level, can join
/// its edges two different ways; here each saddle case is always joined the
/// same fixed way.
/// </summary>
public static class WrfContour
{
    /// <summary>
    /// Contours of <paramref name="field"/> at <paramref name="level"/>, one path
    /// per chain of segments, in cell coordinates (x is grid column, y is grid row).
    /// </summary>
    public static List<List<(double X, double Y)>> Trace(WrfField2D field, double level)
    {
        // Each segment's ends are edge crossings in cell coordinates, so a crossing shared by two
        // neighbouring cells is computed from the same two corner values in both.
        var segments = new List<((double X, double Y) A, (double X, double Y) B)>();

        for (var y = 0; y < field.Ny - 1; y++)
        for (var x = 0; x < field.Nx - 1; x++)
        {
            var v00 = field[y, x];
            var v10 = field[y, x + 1];
            var v11 = field[y + 1, x + 1];
            var v01 = field[y + 1, x];

            // Work out where the level sits on each edge once, so the two
            // segments that share an edge are identical and Chain can join them.
            (double X, double Y) Bottom() => (x + Fraction(v00, v10, level), y);
            (double X, double Y) Right() => (x + 1, y + Fraction(v10, v11, level));
            (double X, double Y) Top() => (x + Fraction(v01, v11, level), y + 1);
            (double X, double Y) Left() => (x, y + Fraction(v00, v01, level));

            // Bit per corner above the level, counterclockwise from (x, y): for example only v10
            // and v11 above gives 2 | 4 = 6. A corner exactly equal to the level counts as below.
            var code = (v00 > level ? 1 : 0)
                     | (v10 > level ? 2 : 0)
                     | (v11 > level ? 4 : 0)
                     | (v01 > level ? 8 : 0);
            // All four corners on one side means the level never crosses this cell.
            if (code is 0 or 15) continue;

            // Each code and its complement (code ^ 15) cross the same two edges, so they share a
            // case.
            switch (code)
            {
                case 1:
                case 14: segments.Add((Left(), Bottom())); break;
                case 2:
                case 13: segments.Add((Bottom(), Right())); break;
                case 3:
                case 12: segments.Add((Left(), Right())); break;
                case 4:
                case 11: segments.Add((Right(), Top())); break;
                case 6:
                case 9: segments.Add((Bottom(), Top())); break;
                case 7:
                case 8: segments.Add((Left(), Top())); break;
                // Saddle 5 has v00 and v11 above, so it is cut off at two opposite corners. Case
                // 10 below is the mirror, cutting off v10 and v01.
                case 5: // saddle
                    segments.Add((Left(), Bottom()));
                    segments.Add((Right(), Top()));
                    break;
                case 10:
                    segments.Add((Bottom(), Right()));
                    segments.Add((Left(), Top()));
                    break;
            }
        }

        return Chain(segments);
    }

    /// <summary>Where along the edge between two corner values the level lies, 0..1.</summary>
    private static double Fraction(double a, double b, double level)
    {
        // Equal (or nearly equal) corners: the edge straddles the level only
        // because of float noise, so put the line in the middle.
        if (Math.Abs(b - a) < 1e-12) return 0.5;
        // Clamped because a corner lying exactly on the level can give a ratio just outside 0..1.
        // For example a = 2, b = 6 and level 3 gives 0.25.
        return Math.Clamp((level - a) / (b - a), 0.0, 1.0);
    }

    /// <summary>
    /// Join segments that share an end point into polylines. Points are matched
    /// after rounding to a grid fine enough that distinct crossings stay distinct.
    /// </summary>
    private static List<List<(double X, double Y)>> Chain(
        List<((double X, double Y) A, (double X, double Y) B)> segments)
    {
        var paths = new List<List<(double X, double Y)>>();
        // Marks segments already placed in a path, so each segment ends up in exactly one path.
        var used = new bool[segments.Count];

        // Every segment, listed under both of its end points.
        var byEnd = new Dictionary<(long X, long Y), List<int>>();
        for (var i = 0; i < segments.Count; i++)
        {
            // Both end points are indexed, because a neighbour may be stored with its matching
            // point as A or as B.
            Index(byEnd, Quantised(segments[i].A), i);
            Index(byEnd, Quantised(segments[i].B), i);
        }

        for (var i = 0; i < segments.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            // The seed segment becomes a two-point path and is then grown at both ends. A closed
            // contour comes back to its start and stops there, because the seed is already used.
            var chain = new List<(double X, double Y)> { segments[i].A, segments[i].B };
            // Grow from one end, then turn the chain round and grow from the other.
            GrowFrom(chain, segments, byEnd, used, true);
            // Reversing turns the first point into the last, so GrowFrom, which only appends, can
            // extend the other end.
            chain.Reverse();
            GrowFrom(chain, segments, byEnd, used, true);
            paths.Add(chain);
        }

        return paths;
    }

    /// <summary>
    /// Snaps points to 1/4096 of a cell so float noise between two computations of the same
    /// crossing does not split a path. For example 0.50001 * 4096 rounds to 2048.
    /// </summary>
    internal static (long X, long Y) Quantised((double X, double Y) p) =>
        ((long)Math.Round(p.X * 4096), (long)Math.Round(p.Y * 4096));

    /// <summary>List <paramref name="index"/> under <paramref name="key"/>.</summary>
    internal static void Index(Dictionary<(long X, long Y), List<int>> map, (long X, long Y) key, int index)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = [];
        list.Add(index);
    }

    /// <summary>
    /// Extend <paramref name="chain"/> from its last point with unused segments
    /// that touch it, until none is left.
    /// </summary>
    internal static void GrowFrom(
        List<(double X, double Y)> chain,
        List<((double X, double Y) A, (double X, double Y) B)> segments,
        Dictionary<(long X, long Y), List<int>> lookup,
        bool[] used,
        bool forward)
    {
        while (true)
        {
            var end = chain[^1];
            // A point with no entry ends the path. This cannot happen for a point taken from a
            // segment, since every end point was indexed.
            if (!lookup.TryGetValue(Quantised(end), out var candidates))
                return;
            // The first segment at this point that is not already in a chain.
            var pick = candidates.FirstOrDefault(c => !used[c], -1);
            if (pick < 0)
                return;
            used[pick] = true;
            var (a, b) = segments[pick];
            // Appends the far end of the picked segment, whichever way round it was stored.
            chain.Add(Quantised(a) == Quantised(end) ? b : a);
        }
    }
}
