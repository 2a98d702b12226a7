namespace Stormwater.Core;

/// <summary>
/// Flowline generation, either from a velocity field over the simulated depth and speed, or from
/// the terrain's D8 drainage network.
/// </summary>
public static class Streamlines
{
    /// <summary>
    /// Seeds a line every <paramref name="seedSpacingM"/> wherever the speed is significant and
    /// follows the velocity field until the line leaves the domain, the water goes quiet or the
    /// velocity vanishes.
    /// </summary>
    public static List<Flowline> FromVelocity(
        Dem dem, float[] speed, float[] depth, double[] u, double[] v,
        double seedSpacingM = 10, double minSpeedMs = 0.02, double maxLengthM = 500)
    {
        var lines = new List<Flowline>();

        // Half a cell per step keeps each line from skipping over a cell. With 2 m cells the step
        // is 1 m, so a 500 m limit allows at most 500 steps.
        double stepM = dem.CellSize * 0.5;

        // Seed spacing is rounded to whole cells and never drops below one. For example, 10 m
        // spacing on 2 m cells gives a stride of 5, and 1 m spacing on 2 m cells gives a stride of
        // 1.
        int stride = Math.Max(1, (int)Math.Round(seedSpacingM / dem.CellSize));

        // Starting at half a stride puts seeds near the middle of each block instead of along the
        // grid edge.
        for (int row = stride / 2; row < dem.Height; row += stride)
        {
            for (int col = stride / 2; col < dem.Width; col += stride)
            {
                int startIndex = dem.Index(col, row);
                // A seed on an inactive cell or in slow water would end at once, so it is skipped
                // before any lists are allocated.
                if (!dem.IsActive(startIndex) || speed[startIndex] < minSpeedMs)
                {
                    continue;
                }

                var points = new List<(double, double, double)>();
                var magnitude = new List<double>();

                (double x, double y) = dem.CellCentre(col, row);
                double travelledM = 0;

                while (travelledM < maxLengthM)
                {
                    if (!dem.TryCellAt(x, y, out int currentCol, out int currentRow))
                    {
                        break;                                  // has left the computed domain
                    }

                    int i = dem.Index(currentCol, currentRow);
                    if (!dem.IsActive(i))
                    {
                        break;                                  // open boundary
                    }

                    double here = speed[i];
                    if (here < minSpeedMs)
                    {
                        break;                                  // the water has gone quiet
                    }

                    // The point's height is the water surface, ground plus depth, not the bare
                    // ground.
                    points.Add((x, y, dem.Z[i] + depth[i]));
                    magnitude.Add(here);

                    double uHere = u[i];
                    double vHere = v[i];
                    double length = Math.Sqrt(uHere * uHere + vHere * vHere);
                    if (length < 1e-9)
                    {
                        break;                                  // a closed depression
                    }

                    // Midpoint step: the direction is taken half a step ahead of the current point.
                    double proposedX = x + uHere / length * stepM * 0.5;
                    double proposedY = y + vHere / length * stepM * 0.5;

                    if (!dem.TryCellAt(proposedX, proposedY, out int nextCol, out int nextRow))
                    {
                        break;
                    }

                    int nextIndex = dem.Index(nextCol, nextRow);
                    if (!dem.IsActive(nextIndex))
                    {
                        break;
                    }

                    // The final step uses the direction sampled at the half-step point, not the
                    // starting direction. This lets lines follow curving flow more closely than a
                    // simple forward step would.
                    double upU = u[nextIndex];
                    double upV = v[nextIndex];
                    double upLength = Math.Sqrt(upU * upU + upV * upV);
                    if (upLength < 1e-9)
                    {
                        break;
                    }

                    x += upU / upLength * stepM;
                    y += upV / upLength * stepM;
                    // The distance counted is the step length, not the actual displacement, so
                    // maxLengthM limits the number of steps.
                    travelledM += stepM;
                }

                // A line needs at least two points to draw a segment. Seeds that stop on their
                // first step give no line.
                if (points.Count >= 2)
                {
                    lines.Add(new Flowline(points, magnitude));
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Follows the D8 flow directions of an analysed terrain from seeds spaced
    /// <paramref name="seedSpacingM"/> apart, wherever the accumulated area is large enough.
    /// </summary>
    public static List<Flowline> FromTerrain(
        TerrainAnalysis terrain, double seedSpacingM = 10,
        double minAccumulationM2 = 0, double maxLengthM = 1000)
    {
        Dem dem = terrain.Dem;
        var lines = new List<Flowline>();

        int stride = Math.Max(1, (int)Math.Round(seedSpacingM / dem.CellSize));

        for (int row = stride / 2; row < dem.Height; row += stride)
        {
            for (int col = stride / 2; col < dem.Width; col += stride)
            {
                int startIndex = dem.Index(col, row);
                if (!dem.IsActive(startIndex) || terrain.Accumulation[startIndex] < minAccumulationM2)
                {
                    continue;
                }

                var points = new List<(double, double, double)>();
                var magnitude = new List<double>();
                // A D8 network that has been cut or edited can contain cycles. Seen stops the walk
                // on the first cell it reaches twice.
                var seen = new HashSet<int>();

                int index = startIndex;
                double travelledM = 0;

                while (travelledM < maxLengthM && seen.Add(index))
                {
                    // This assumes the index is laid out row by row, index = row · Width + col.
                    int currentCol = index % dem.Width;
                    int currentRow = index / dem.Width;
                    (double x, double y) = dem.CellCentre(currentCol, currentRow);

                    // Filled, not raw: the line runs along the filled drainage surface.
                    points.Add((x, y, terrain.Filled[index]));
                    magnitude.Add(terrain.Accumulation[index]);

                    int direction = terrain.FlowDirection[index];
                    int next = TerrainAnalysis.Downstream(dem, index, direction);
                    if (next < 0)
                    {
                        break;
                    }

                    // Diagonal moves count their longer length, which is why travel is measured
                    // from the direction table.
                    travelledM += Neighbours.Distance[direction] * dem.CellSize;
                    index = next;
                }

                if (points.Count >= 2)
                {
                    lines.Add(new Flowline(points, magnitude));
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Velocity from depth and speed rasters: downhill along the free-surface slope, at the
    /// simulated speed.
    /// </summary>
    public static (double[] U, double[] V) ReconstructVelocity(Dem dem, float[] depth, float[] speed)
    {
        var u = new double[dem.CellCount];
        var v = new double[dem.CellCount];

        // Slope drives the <i>direction</i>, the simulated speed the <i>magnitude</i>.
        Parallel.For(0, dem.Height, row =>
        {
            for (int col = 0; col < dem.Width; col++)
            {
                int i = dem.Index(col, row);
                // Cells with no speed keep u = v = 0. FromVelocity then ends any line that reaches
                // them.
                if (!dem.IsActive(i) || speed[i] <= 0)
                {
                    continue;
                }

                // Central difference of the free surface. An inactive or out-of-grid neighbour
                // contributes the cell's own surface.
                double surfaceEast = Surface(dem, depth, col + 1, row, i);
                double surfaceWest = Surface(dem, depth, col - 1, row, i);
                double surfaceNorth = Surface(dem, depth, col, row + 1, i);
                double surfaceSouth = Surface(dem, depth, col, row - 1, i);

                // West minus east makes the vector point downhill, towards the lower free surface.
                // For example, a west surface of 10.2 and an east surface of 10.0 with 1 m cells
                // give du = +0.1.
                double du = (surfaceWest - surfaceEast) / (2 * dem.CellSize);
                double dv = (surfaceSouth - surfaceNorth) / (2 * dem.CellSize);
                double length = Math.Sqrt(du * du + dv * dv);

                // On a flat free surface there is no direction, so the cell is left at zero
                // velocity even when its speed is nonzero.
                if (length < 1e-12)
                {
                    continue;
                }

                u[i] = du / length * speed[i];
                v[i] = dv / length * speed[i];
            }
        });

        return (u, v);
    }

    /// <summary>
    /// The fallback uses the cell's own surface, so that side contributes no gradient. This keeps
    /// edges and inactive neighbours from creating false slopes.
    /// </summary>
    private static double Surface(Dem dem, float[] depth, int col, int row, int fallback)
    {
        if (!dem.InBounds(col, row))
        {
            return dem.Z[fallback] + depth[fallback];
        }

        int i = dem.Index(col, row);
        return dem.IsActive(i) ? dem.Z[i] + depth[i] : dem.Z[fallback] + depth[fallback];
    }
}
