/*
 * Derives drainage rasters from one DEM in a fixed order. Run fills the surface by priority flood,
 * takes sink depth as filled minus ground, and sets D8 directions on the filled surface. It then
 * gives flat cells directions by breadth-first spread, accumulates contributing area downstream,
 * takes Horn slope from the raw ground and groups ponded cells into depressions. FlowAccumulation
 * and Downstream read the direction array, so flats must be resolved first. Every raster is a flat
 * array of the DEM's cell count, with column = index % Width, and depressions are relabelled
 * largest volume first.
 */
namespace Stormwater.Core;

/// <summary>
/// A connected group of cells that the priority-flood fill raised above the ground: a closed
/// depression and its storage.
/// </summary>
public sealed class Depression
{
    public Depression(int label, IReadOnlyList<int> cells, double areaM2, double volumeM3,
        double maxDepthM, double spillElevationM, int deepestCell)
    {
        Label = label;
        Cells = cells;
        AreaM2 = areaM2;
        VolumeM3 = volumeM3;
        MaxDepthM = maxDepthM;
        SpillElevationM = spillElevationM;
        DeepestCell = deepestCell;
    }

    /// <summary>
    /// After Run, the label is the depression's rank by filled volume, 0 being the largest, and
    /// matches DepressionOf.
    /// </summary>
    public int Label { get; }

    public IReadOnlyList<int> Cells { get; }

    public double AreaM2 { get; }

    /// <summary>The filled storage of the depression, m³.</summary>
    public double VolumeM3 { get; }

    public double MaxDepthM { get; }

    /// <summary>
    /// The highest filled value among the depression's cells.
    /// </summary>
    public double SpillElevationM { get; }

    /// <summary>
    /// The first cell in visit order that holds the maximum sink depth; a later cell of equal depth
    /// does not replace it.
    /// </summary>
    public int DeepestCell { get; }
}

/// <summary>
/// Terrain derived from one DEM: filled surface, sink depth, D8 flow direction, flow
/// accumulation, slope and depressions.
/// </summary>
public sealed class TerrainAnalysis
{
    /// <summary>
    /// Only Run builds instances; the arrays are stored by reference, so a caller that changes them
    /// changes the analysis.
    /// </summary>
    private TerrainAnalysis(
        Dem dem,
        float[] filled,
        float[] sinkDepth,
        int[] flowDirection,
        double[] accumulation,
        double[] slope,
        IReadOnlyList<Depression> depressions,
        int[] depressionOf)
    {
        Dem = dem;
        Filled = filled;
        SinkDepth = sinkDepth;
        FlowDirection = flowDirection;
        Accumulation = accumulation;
        Slope = slope;
        Depressions = depressions;
        DepressionOf = depressionOf;
    }

    public Dem Dem { get; }

    public float[] Filled { get; }

    /// <summary>
    /// Filled height minus ground height, clamped at 0; inactive cells stay 0.
    /// </summary>
    public float[] SinkDepth { get; }

    /// <summary>
    /// D8 direction index (see <see cref="Neighbours"/>) towards where this cell drains; -1 where
    /// no direction was found.
    /// </summary>
    public int[] FlowDirection { get; }

    /// <summary>
    /// Contributing area in m² per cell, as built by FlowAccumulation; 0 on inactive cells.
    /// </summary>
    public double[] Accumulation { get; }

    public double[] Slope { get; }

    public IReadOnlyList<Depression> Depressions { get; }

    /// <summary>Per-cell depression label, or -1 where the cell is not ponded.</summary>
    public int[] DepressionOf { get; }

    /// <summary>
    /// Summed afresh on every read; 0 when no depressions were found.
    /// </summary>
    public double TotalPondingCapacityM3
    {
        get
        {
            double total = 0;
            foreach (Depression depression in Depressions)
            {
                total += depression.VolumeM3;
            }

            return total;
        }
    }

    /// <summary>
    /// Throws on a null DEM; buildingsDam is passed through unchanged to the fill.
    /// </summary>
    public static TerrainAnalysis Run(Dem dem, bool buildingsDam = true)
    {
        if (dem == null)
        {
            throw new ArgumentNullException(nameof(dem));
        }

        float[] filled = PriorityFlood.Fill(dem, buildingsDam);

        // Only active cells get a depth, and any negative difference is clamped to 0.
        var sinkDepth = new float[dem.CellCount];
        for (int i = 0; i < sinkDepth.Length; i++)
        {
            if (!dem.IsActive(i))
            {
                continue;
            }

            float depth = filled[i] - dem.Z[i];
            sinkDepth[i] = depth > 0 ? depth : 0;
        }

        // Directions come from the filled surface rather than the raw ground; ResolveFlats then
        // gives directions to equal-height cells that D8 left at -1.
        int[] flowDirection = D8(dem, filled);
        ResolveFlats(dem, filled, flowDirection);

        double[] accumulation = FlowAccumulation(dem, flowDirection);
        double[] slope = HornSlope(dem);

        (List<Depression> depressions, int[] depressionOf) = LabelDepressions(dem, filled, sinkDepth);

        return new TerrainAnalysis(dem, filled, sinkDepth, flowDirection, accumulation, slope, depressions, depressionOf);
    }

    /// <summary>
    /// The raw D8 rule with no flat handling: each active cell points at its steepest lower
    /// neighbour, or -1 where no neighbour is lower. <see cref="ResolveFlats"/> fills in the rest.
    /// </summary>
    public static int[] D8(Dem dem, float[] surface)
    {
        // -1 stays on inactive cells and on cells with no strictly lower active neighbour.
        var direction = new int[dem.CellCount];
        Array.Fill(direction, -1);

        Parallel.For(0, dem.Height, row =>
        {
            for (int col = 0; col < dem.Width; col++)
            {
                int i = dem.Index(col, row);
                if (!dem.IsActive(i))
                {
                    continue;
                }

                // Starting at 0 with a strict > means equal or higher neighbours never win, and
                // among equal steepest gradients the lowest k is kept.
                double bestGradient = 0;
                int best = -1;
                for (int k = 0; k < 8; k++)
                {
                    int nc = col + Neighbours.Dx[k];
                    int nr = row + Neighbours.Dy[k];
                    if (!dem.InBounds(nc, nr))
                    {
                        continue;
                    }

                    int n = dem.Index(nc, nr);
                    if (!dem.IsActive(n))
                    {
                        continue;
                    }

                    double gradient = (surface[i] - surface[n]) / (Neighbours.Distance[k] * dem.CellSize);
                    if (gradient > bestGradient)
                    {
                        bestGradient = gradient;
                        best = k;
                    }
                }

                direction[i] = best;
            }
        });

        return direction;
    }

    /// <summary>
    /// Gives flat cells a direction: starting from every active cell that already has a direction
    /// or touches the domain edge, a breadth-first search spreads across neighbours of equal filled
    /// height, each pointing back at the cell it was reached from.
    /// </summary>
    public static void ResolveFlats(Dem dem, float[] filled, int[] flowDirection)
    {
        var queue = new Queue<int>();

        for (int row = 0; row < dem.Height; row++)
        {
            for (int col = 0; col < dem.Width; col++)
            {
                int i = dem.Index(col, row);
                if (!dem.IsActive(i))
                {
                    continue;
                }

                // Seeds are every cell D8 already directed plus every cell at or beside the domain
                // edge; an edge cell left at -1 keeps -1 and acts as an outlet, since Downstream
                // returns -1 for it.
                if (flowDirection[i] != -1 || LeavesDomain(dem, col, row))
                {
                    queue.Enqueue(i);
                }
            }
        }

        while (queue.Count > 0)
        {
            int index = queue.Dequeue();
            int col = index % dem.Width;
            int row = index / dem.Width;

            for (int k = 0; k < 8; k++)
            {
                int nc = col + Neighbours.Dx[k];
                int nr = row + Neighbours.Dy[k];
                if (!dem.InBounds(nc, nr))
                {
                    continue;
                }

                int n = dem.Index(nc, nr);
                // Cells that already hold a direction are skipped, so each cell is assigned once
                // and seeds are never overwritten.
                if (!dem.IsActive(n) || flowDirection[n] != -1)
                {
                    continue;
                }

                // Exact float equality: only neighbours at the very same filled height join the
                // flat, and an edge-adjacent neighbour is already queued as a seed of its own.
                if (filled[n] == filled[index] && !LeavesDomain(dem, nc, nr))
                {
                    // (k + 4) % 8 is taken as the reverse of direction k, so the neighbour points
                    // back at index; breadth-first order makes each flat cell drain along a
                    // fewest-steps path to a seed.
                    flowDirection[n] = (k + 4) % 8;
                    queue.Enqueue(n);
                }
            }
        }
    }

    /// <summary>
    /// True where dem.IsEdge holds or any 8-neighbour is out of grid or fails Valid (Valid, not
    /// IsActive).
    /// </summary>
    private static bool LeavesDomain(Dem dem, int col, int row)
    {
        if (dem.IsEdge(col, row))
        {
            return true;
        }

        for (int k = 0; k < 8; k++)
        {
            int nc = col + Neighbours.Dx[k];
            int nr = row + Neighbours.Dy[k];
            if (!dem.InBounds(nc, nr) || !dem.Valid[dem.Index(nc, nr)])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Contributing area per cell by topological-order accumulation of the D8 network: each
    /// cell's own area plus that of every cell that drains into it. Flow that leaves the grid is
    /// not carried anywhere.
    /// </summary>
    public static double[] FlowAccumulation(Dem dem, int[] flowDirection)
    {
        var accumulation = new double[dem.CellCount];
        var inDegree = new int[dem.CellCount];

        // First pass: every active cell starts with its own area and adds one incoming edge to its
        // in-grid active target.
        for (int i = 0; i < dem.CellCount; i++)
        {
            if (!dem.IsActive(i))
            {
                continue;
            }

            accumulation[i] = dem.CellArea;
            int direction = flowDirection[i];
            if (direction == -1)
            {
                continue;
            }

            int target = Downstream(dem, i, direction);
            if (target >= 0)
            {
                inDegree[target]++;
            }
        }

        // Kahn's topological order: a cell is released only once all its donors have pushed their
        // totals, so each total is final before it moves on. Example: a chain A to B to C on 25 m²
        // cells ends with 25, 50 and 75 m².
        var ready = new Queue<int>();
        for (int i = 0; i < dem.CellCount; i++)
        {
            if (dem.IsActive(i) && inDegree[i] == 0)
            {
                ready.Enqueue(i);
            }
        }

        while (ready.Count > 0)
        {
            int index = ready.Dequeue();
            int direction = flowDirection[index];
            if (direction == -1)
            {
                continue;
            }

            int target = Downstream(dem, index, direction);
            if (target < 0)
            {
                continue;
            }

            accumulation[target] += accumulation[index];
            if (--inDegree[target] == 0)
            {
                ready.Enqueue(target);
            }
        }

        return accumulation;
    }

    /// <summary>The in-grid neighbour <paramref name="index"/> drains into, or -1 if it leaves the grid.</summary>
    public static int Downstream(Dem dem, int index, int direction)
    {
        if (direction == -1)
        {
            return -1;
        }

        // The column comes from index % Width before stepping, so a move off the east or west edge
        // fails InBounds instead of wrapping into the next row.
        int col = index % dem.Width + Neighbours.Dx[direction];
        int row = index / dem.Width + Neighbours.Dy[direction];
        if (!dem.InBounds(col, row))
        {
            return -1;
        }

        int target = dem.Index(col, row);
        return dem.IsActive(target) ? target : -1;
    }

    /// <summary>
    /// Slope magnitude √(Zx²+Zy²) by Horn's 3×3 finite difference. Out-of-grid and invalid
    /// neighbours take the cell's own elevation.
    /// </summary>
    public static double[] HornSlope(Dem dem)
    {
        var slope = new double[dem.CellCount];

        Parallel.For(0, dem.Height, row =>
        {
            for (int col = 0; col < dem.Width; col++)
            {
                int i = dem.Index(col, row);
                if (!dem.IsActive(i))
                {
                    continue;
                }

                // Horn weights 1, 2, 1 over the three columns on either side, divided by 8 cell
                // sizes. Example: ground rising 1 m per 1 m cell eastwards gives (1+2+1) −
                // (−1−2−1) = 8, over 8 → dzdx 1, so slope is rise over run; dzdy grows with row
                // index.
                double dzdx = (Z(dem, col + 1, row - 1, i) + 2 * Z(dem, col + 1, row, i) + Z(dem, col + 1, row + 1, i)
                      - Z(dem, col - 1, row - 1, i) - 2 * Z(dem, col - 1, row, i) - Z(dem, col - 1, row + 1, i)) / (8 * dem.CellSize);
                double dzdy = (Z(dem, col - 1, row + 1, i) + 2 * Z(dem, col, row + 1, i) + Z(dem, col + 1, row + 1, i)
                             - Z(dem, col - 1, row - 1, i) - 2 * Z(dem, col, row - 1, i) - Z(dem, col + 1, row - 1, i)) / (8 * dem.CellSize);

                slope[i] = Math.Sqrt(dzdx * dzdx + dzdy * dzdy);
            }
        });

        return slope;
    }

    /// <summary>
    /// With the cell's own height substituted, the absent side adds no height difference of its
    /// own, so cells at the edge or beside invalid cells still get a slope.
    /// </summary>
    private static float Z(Dem dem, int col, int row, int fallback)
    {
        if (!dem.InBounds(col, row))
        {
            return dem.Z[fallback];
        }

        int i = dem.Index(col, row);
        return dem.Valid[i] ? dem.Z[i] : dem.Z[fallback];
    }

    private static (List<Depression> Depressions, int[] DepressionOf) LabelDepressions(
        Dem dem, float[] filled, float[] sinkDepth)
    {
        // A cell is labelled when it is queued, not when it is dequeued, so no cell enters the
        // queue twice.
        var label = new int[dem.CellCount];
        Array.Fill(label, -1);
        var raw = new List<Depression>();

        var queue = new Queue<int>();
        for (int seed = 0; seed < dem.CellCount; seed++)
        {
            if (label[seed] >= 0 || !dem.IsActive(seed) || sinkDepth[seed] <= 0)
            {
                continue;
            }

            int number = raw.Count;
            var cells = new List<int>();
            double volume = 0;
            double maxDepth = 0;
            double spill = double.NegativeInfinity;
            int deepest = seed;

            label[seed] = number;
            queue.Enqueue(seed);

            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                cells.Add(i);
                // Volume sums depth times cell area: depths 0.2, 0.5 and 0.1 m on 4 m² cells give
                // 3.2 m³, area 12 m² and maximum depth 0.5 m.
                volume += sinkDepth[i] * dem.CellArea;
                if (sinkDepth[i] > maxDepth)
                {
                    maxDepth = sinkDepth[i];
                    deepest = i;
                }

                if (filled[i] > spill)
                {
                    spill = filled[i];
                }

                int col = i % dem.Width;
                int row = i / dem.Width;
                for (int k = 0; k < 8; k++)
                {
                    int nc = col + Neighbours.Dx[k];
                    int nr = row + Neighbours.Dy[k];
                    if (!dem.InBounds(nc, nr))
                    {
                        continue;
                    }

                    int n = dem.Index(nc, nr);
                    if (label[n] < 0 && dem.IsActive(n) && sinkDepth[n] > 0)
                    {
                        label[n] = number;
                        queue.Enqueue(n);
                    }
                }
            }

            raw.Add(new Depression(number, cells, cells.Count * dem.CellArea, volume, maxDepth, spill, deepest));
        }

        // Largest filled storage first.
        raw.Sort((a, b) => b.VolumeM3.CompareTo(a.VolumeM3));

        // Labels are reassigned after sorting so that 0 is the largest. List.Sort is not stable,
        // so depressions of equal volume have no set order. New Depression objects are built
        // because Label is read-only.
        var renumbered = new int[dem.CellCount];
        Array.Fill(renumbered, -1);
        var depressions = new List<Depression>(raw.Count);
        for (int number = 0; number < raw.Count; number++)
        {
            Depression d = raw[number];
            foreach (int cell in d.Cells)
            {
                renumbered[cell] = number;
            }

            depressions.Add(new Depression(number, d.Cells, d.AreaM2, d.VolumeM3, d.MaxDepthM, d.SpillElevationM, d.DeepestCell));
        }

        return (depressions, renumbered);
    }
}
