namespace Stormwater.Core;

/// <summary>
/// A linear 3D feature imposed on the terrain before the solve — kerbs, ridges, headwalls, retaining wall
/// tops. A DEM is a decimation of the truth: between survey points and in small features it loses exactly
/// the ridges and gutters that govern where sheet flow goes. A TIN lets a surveyor declare those; this lets
/// the raster honour them.
/// </summary>
public sealed class Breakline
{
    /// <summary>
    /// A polyline in 3D. Z is only used in <see cref="BreaklineMode.Elevation"/>; elsewhere the footprint is
    /// what matters and Z is ignored.
    /// </summary>
    public Breakline(IReadOnlyList<(double X, double Y, double Z)> polyline, BreaklineMode mode,
        double offset = 0, double width = 0)
    {
        Polyline = polyline ?? throw new ArgumentNullException(nameof(polyline));
        Mode = mode;
        Offset = offset;
        Width = width;
    }

    /// <summary>The polyline itself.</summary>
    public IReadOnlyList<(double X, double Y, double Z)> Polyline { get; }

    /// <summary>How the cells under it are treated.</summary>
    public BreaklineMode Mode { get; }

    /// <summary>
    /// Elevation change in metres (positive = raised) added to the ground under the line in
    /// <see cref="BreaklineMode.Offset"/>: a kerb offset.
    /// </summary>
    public double Offset { get; }

    /// <summary>
    /// Corridor width in metres, centred on the line. Zero marks only the centreline cell. A wall is rarely
    /// a raster's width, and a one-cell wall leaks on the diagonal.
    /// </summary>
    public double Width { get; }

    /// <summary>Rasterises the breaklines into a DEM's height field.</summary>
    public static void Apply(Dem dem, IEnumerable<Breakline>? breaklines)
    {
        // A null sequence means no breaklines, so the DEM is left as built.
        if (breaklines is null) return;
        foreach (var breakline in breaklines)
            foreach (var (index, height) in breakline.Rasterize(dem))
            {
                // Cells off the grid stay out of the model: a breakline never raises, lowers or
                // walls a cell without a surveyed height.
                if (!dem.Valid[index]) continue;
                switch (breakline.Mode)
                {
                    // Offsets accumulate, so two offset breaklines crossing the same cell add both
                    // offsets there.
                    case BreaklineMode.Offset: dem.Z[index] += (float)breakline.Offset; break;
                    // Elevation mode replaces the height with the line's interpolated Z, so the
                    // last breakline applied to a cell wins.
                    case BreaklineMode.Elevation: dem.Z[index] = (float)height; break;
                    // Walls set only the mask and leave the height untouched, so the routing
                    // decides how a blocked cell behaves.
                    case BreaklineMode.Wall: dem.Blocked[index] = true; break;
                }
            }
    }

    /// <summary>
    /// The cells a breakline touches and, for elevation breaklines, the height it imposes there. Sampled along
    /// each segment at a third of a cell: coarse enough to be quick, fine enough that no cell the line crosses
    /// is missed.
    /// </summary>
    public IEnumerable<(int Index, double Height)> Rasterize(Dem dem)
    {
        // A single point or an empty polyline has no segment to rasterise and yields nothing.
        if (Polyline.Count < 2) yield break;
        var step = dem.CellSize / 3;
        var seen = new HashSet<int>();
        // Half the width in whole cells, rounded up: 2.5 m wide on 1 m cells gives a radius of 2,
        // a 5×5 search box trimmed to the circle below.
        var radiusCells = Width > 0 ? (int)Math.Ceiling(Width / 2 / dem.CellSize) : 0;

        for (var s = 0; s + 1 < Polyline.Count; s++)
        {
            var a = Polyline[s]; var b = Polyline[s + 1];
            var dx = b.Item1 - a.Item1; var dy = b.Item2 - a.Item2;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // At least one step, so a zero-length segment still marks the cell under its point.
            var steps = Math.Max(1, (int)Math.Ceiling(length / step));
            for (var k = 0; k <= steps; k++)
            {
                var f = (double)k / steps;
                var x = a.Item1 + f * dx;
                var y = a.Item2 + f * dy;
                var z = a.Item3 + f * (b.Item3 - a.Item3);
                // Sample points off the grid are skipped and their corridor is not searched, even
                // where part of the corridor lies on the grid.
                if (!dem.TryCellAt(x, y, out var col, out var row)) continue;

                for (var rr = -radiusCells; rr <= radiusCells; rr++)
                    for (var cc = -radiusCells; cc <= radiusCells; cc++)
                    {
                        var c = col + cc; var r = row + rr;
                        if (!dem.InBounds(c, r)) continue;
                        // The centre cell is always kept; the others only when their centre lies
                        // within half the width of the sample point.
                        if (radiusCells > 0 && (cc != 0 || rr != 0))
                        {
                            var (cx, cy) = dem.CellCentre(c, r);
                            var ddx = cx - x; var ddy = cy - y;
                            if (ddx * ddx + ddy * ddy > Width * Width / 4) continue;
                        }
                        var index = dem.Index(c, r);
                        // Each cell is yielded once, with the height of the first sample that
                        // reached it; later segments sharing a vertex do not overwrite it.
                        if (seen.Add(index)) yield return (index, z);
                    }
            }
        }
    }
}
