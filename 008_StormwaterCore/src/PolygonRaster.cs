using System;
using System.Collections.Generic;
using GalsaNex;

namespace Stormwater.Core;

/// <summary>
/// Works out which grid cells a mapped polygon covers, and in what order to burn several of them in.
/// </summary>
public static class PolygonRaster
{
    /// <summary>
    /// Even-odd fill of <paramref name="ring"/> on <paramref name="dem"/>'s grid, calling
    /// <paramref name="onCell"/> with the row-major index of every cell whose centre is inside.
    /// A ring with fewer than three vertices is ignored.
    /// </summary>
    public static void Fill(Dem dem, IReadOnlyList<(double X, double Y)> ring, Action<int> onCell)
    {
        if (dem is null) throw new ArgumentNullException(nameof(dem));
        if (onCell is null) throw new ArgumentNullException(nameof(onCell));
        // A closing vertex that repeats the first is not counted.
        int vertexCount = EffectiveCount(ring);
        if (vertexCount < 3) return;

        double ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
        for (int v = 0; v < vertexCount; v++)
        {
            if (ring[v].Y < ymin) ymin = ring[v].Y;
            if (ring[v].Y > ymax) ymax = ring[v].Y;
        }

        // Rows are widened by half a cell each way so every row whose centre lies within the
        // ring's span is scanned, then clamped to the grid.
        int row0 = (int) Math.Floor((ymin - dem.Y0) / dem.CellSize - 0.5);
        int row1 = (int) Math.Ceiling((ymax - dem.Y0) / dem.CellSize + 0.5);
        if (row0 < 0) row0 = 0;
        if (row1 > dem.Height - 1) row1 = dem.Height - 1;

        var xs = new List<double>(16);
        for (int row = row0; row <= row1; row++)
        {
            double sy = dem.Y0 + (row + 0.5) * dem.CellSize;
            xs.Clear();
            for (int v = 0; v < vertexCount; v++)
            {
                (double X, double Y) a = ring[v];
                (double X, double Y) b = ring[(v + 1) % vertexCount];
                // The half-open test counts a vertex lying exactly on the scan line on one side
                // only, so a vertex shared by two edges is not crossed twice.
                bool aAbove = a.Y <= sy, bAbove = b.Y <= sy;
                if (aAbove != bAbove)
                {
                    double t = (sy - a.Y) / (b.Y - a.Y);
                    xs.Add(a.X + t * (b.X - a.X));
                }
            }
            // Fewer than two crossings means no span on this row.
            if (xs.Count < 2) continue;
            xs.Sort();

            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                double xa = xs[k], xb = xs[k + 1];
                // Only cells whose centres lie within [xa, xb] are filled. E.g. crossings at 1.2
                // and 3.9 cells from X0 fill columns 1 to 3.
                int col0 = (int) Math.Ceiling((xa - dem.X0) / dem.CellSize - 0.5);
                int col1 = (int) Math.Floor((xb - dem.X0) / dem.CellSize - 0.5);
                if (col0 < 0) col0 = 0;
                if (col1 > dem.Width - 1) col1 = dem.Width - 1;
                // Indices are row-major: row * Width + col.
                int rowBase = row * dem.Width;
                for (int col = col0; col <= col1; col++) onCell(rowBase + col);
            }
        }
    }

    /// <summary>
    /// Convenience for tests and for a caller that wants the set rather than a fill: every cell whose centre is
    /// inside, in row-major order.
    /// </summary>
    public static List<int> Cells(Dem dem, IReadOnlyList<(double X, double Y)> ring)
    {
        var result = new List<int>();
        Fill(dem, ring, result.Add);
        return result;
    }

    /// <summary>
    /// Ring indices, least-specific first, so that burning in this order leaves each cell with the value of its
    /// most-specific covering polygon. The reverse of GalsaNex's most-specific-first order.
    /// </summary>
    public static int[] MostSpecificLast(IReadOnlyList<IReadOnlyList<(double X, double Y)>> rings)
    {
        int[] order = LandCoverRoughness.OrderMostSpecificFirst(rings);
        // Reversed so that burning in this order lets a specific polygon overwrite a general one.
        Array.Reverse(order);
        return order;
    }

    private static int EffectiveCount(IReadOnlyList<(double X, double Y)> ring)
    {
        if (ring is null || ring.Count < 3) return 0;
        int n = ring.Count;
        (double X, double Y) first = ring[0], last = ring[n - 1];
        // A closed ring repeats its first vertex; dropping it keeps the closing edge from being a
        // zero-length duplicate.
        if (Math.Abs(first.X - last.X) < 1e-9 && Math.Abs(first.Y - last.Y) < 1e-9) n--;
        return n;
    }
}
