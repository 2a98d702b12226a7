namespace Stormwater.Core;

/// <summary>
/// Options for building a <see cref="Dem"/>: how buildings are treated, their footprints, imposed breaklines
/// and the sampling density.
/// </summary>
public sealed class DemRasterOptions
{
    /// <summary>How buildings are treated. Excluded by default.</summary>
    public BuildingMode BuildingMode { get; init; }

    /// <summary>
    /// Building footprints as CRS-space polygon outlines.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Buildings { get; init; } = Array.Empty<IReadOnlyList<(double, double)>>();

    /// <summary>Breaklines imposed on the DEM before routing — kerbs, ridges, headwalls, retaining walls.</summary>
    public IReadOnlyList<Breakline> Breaklines { get; init; } = Array.Empty<Breakline>();

    /// <summary>
    /// Sub-sampling per cell edge for height sampling. 1 (one sample at the cell centre) is fine for terrain;
    /// higher values average several samples per cell.
    /// </summary>
    public int Supersample { get; init; } = 1;

    /// <summary>
    /// Smallest fraction of a cell's sub-samples that must hit for the cell to count as valid land. Used only
    /// when <see cref="Supersample"/> is above 1.
    /// </summary>
    public double MinimumHitFraction { get; init; } = 0.5;
}

/// <summary>
/// Builds a <see cref="Dem"/> from a height <see cref="IHeightSampler"/>, building footprints, and imposed
/// breaklines.
/// </summary>
public static class DemRasterizer
{
    /// <summary>
    /// Rasterises over the bounding box [<paramref name="minX"/>, <paramref name="maxX"/>] ×
    /// [<paramref name="minY"/>, <paramref name="maxY"/>] at the given cell size.
    /// </summary>
    public static DemBuildResult Build(
        IHeightSampler sampler,
        double minX, double minY, double maxX, double maxY,
        double cellSize,
        DemRasterOptions? options = null)
    {
        if (sampler is null) throw new ArgumentNullException(nameof(sampler));
        if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));
        if (maxX <= minX || maxY <= minY)
            throw new ArgumentException("DEM extent must be positive in both directions.");
        options ??= new DemRasterOptions();

        var supersample = Math.Max(1, options.Supersample);
        // Ceiling so the grid covers the whole extent: 10.5 m at 1 m cells gives 11 columns, the
        // last overhanging the box.
        var width = (int)Math.Ceiling((maxX - minX) / cellSize);
        var height = (int)Math.Ceiling((maxY - minY) / cellSize);
        var dem = new Dem(width, height, cellSize, minX, minY);

        // 1. Terrain, sampled in parallel by row. Each row writes only its own cells.
        Parallel.For(0, height, row =>
        {
            for (var col = 0; col < width; col++)
            {
                var index = row * width + col;
                var (cx, cy) = dem.CellCentre(col, row);
                // One sample at the centre; a miss leaves the cell invalid with height zero.
                if (supersample == 1)
                {
                    if (sampler.TrySampleHeight(cx, cy, out var h))
                    {
                        dem.Z[index] = (float)h;
                        dem.Valid[index] = true;
                    }
                    continue;
                }
                var sum = 0d; var hits = 0;
                for (var sj = 0; sj < supersample; sj++)
                    for (var si = 0; si < supersample; si++)
                    {
                        // Sub-sample offsets evenly spread inside the cell: with 2 they are -0.25
                        // and +0.25 of a cell.
                        var ox = (si + 0.5) / supersample - 0.5;
                        var oy = (sj + 0.5) / supersample - 0.5;
                        if (sampler.TrySampleHeight(cx + ox * cellSize, cy + oy * cellSize, out var h))
                        {
                            sum += h; hits++;
                        }
                    }
                // With 3×3 samples and the default 0.5, at least 5 must hit; the hits > 0 check
                // keeps a zero fraction from accepting a cell with no samples.
                var needed = (int)Math.Ceiling(options.MinimumHitFraction * supersample * supersample);
                if (hits >= needed && hits > 0)
                {
                    // The height is the mean of the hits only, not of all sub-samples.
                    dem.Z[index] = (float)(sum / hits);
                    dem.Valid[index] = true;
                }
            }
        });

        // 2. Buildings. Rasterised before breaklines.
        var roofCells = MarkBuildings(dem, options);

        // 3. Breaklines.
        Breakline.Apply(dem, options.Breaklines);

        // 4. Roof drainage. Kept *after* roofCells are known so the routing pass doesn't need to re-derive footprints.
        RoofRouting? roofRouting = null;
        if (options.BuildingMode == BuildingMode.RoofToGrade)
            roofRouting = BuildRoofRouting(dem, roofCells);

        return new DemBuildResult(dem, roofRouting);
    }

    private static List<int> MarkBuildings(Dem dem, DemRasterOptions options)
    {
        var roofCells = new List<int>();
        foreach (var outline in options.Buildings)
            PolygonRaster.Fill(dem, outline, index =>
            {
                // A subsequent rasterised polygon may also cover this cell; record it once.
                if (!dem.Blocked[index]) roofCells.Add(index);
                // Cells without a surveyed height can also be marked blocked here and take part in
                // roof routing.
                dem.Blocked[index] = true;
            });
        return roofCells;
    }

    private static RoofRouting BuildRoofRouting(Dem dem, List<int> roofCells)
    {
        // For each roof cell, collect the active neighbours (cells off the grid and building cells do not count).
        var roofNeighbours = new Dictionary<int, List<int>>();
        var queue = new Queue<int>();
        var roofSeed = new Dictionary<int, int>(); // blocked cell -> edge roof cell whose targets it drains to
        foreach (var roof in roofCells)
        {
            // Column and row are recovered from the row-major index.
            var col = roof % dem.Width; var row = roof / dem.Width;
            var targets = new List<int>();
            for (var n = 0; n < 8; n++)
            {
                var nc = col + Neighbours.Dx[n]; var nr = row + Neighbours.Dy[n];
                if (!dem.InBounds(nc, nr)) continue;
                var index = dem.Index(nc, nr);
                if (dem.IsActive(index)) targets.Add(index);
            }
            // A roof cell with no active ground beside it is an interior cell; the growth pass below reaches it.
            if (targets.Count == 0) continue;
            roofNeighbours[roof] = targets;
            roofSeed[roof] = roof;
            queue.Enqueue(roof);
        }

        // Grow the route inward through blocked cells. Interior roof cells take the targets of the
        // nearest edge cell; chaining cell to cell carries the rain all the way.
        while (queue.Count > 0)
        {
            var index = queue.Dequeue();
            var col = index % dem.Width; var row = index / dem.Width;
            for (var n = 0; n < 8; n++)
            {
                var nc = col + Neighbours.Dx[n]; var nr = row + Neighbours.Dy[n];
                if (!dem.InBounds(nc, nr)) continue;
                var adjacent = dem.Index(nc, nr);
                // Growth passes through any blocked cell, including breakline walls, and each cell
                // keeps the first seed that reached it, which is a nearest edge by breadth-first
                // order.
                if (!dem.Blocked[adjacent] || roofSeed.ContainsKey(adjacent)) continue;
                roofSeed[adjacent] = roofSeed[index];
                queue.Enqueue(adjacent);
            }
        }

        // Each roof cell's share is split equally across the active ground beside its edge cell. A roof cell
        // the growth pass never reached has nowhere to drain and is dropped.
        var factor = new Dictionary<int, double>();
        foreach (var roof in roofCells)
        {
            // Walls reached by growth are not roof cells, so only roof cells contribute a share.
            if (!roofSeed.TryGetValue(roof, out var seed)) continue;
            var targets = roofNeighbours[seed];
            // Each roof cell delivers one unit spread evenly: an edge cell with four active
            // neighbours gives 0.25 to each.
            var share = 1.0 / targets.Count;
            foreach (var target in targets) factor[target] = factor.GetValueOrDefault(target) + share;
        }

        var cells = new int[factor.Count]; var factors = new double[factor.Count];
        var i = 0;
        foreach (var (index, value) in factor) { cells[i] = index; factors[i] = value; i++; }
        var dropped = roofCells.Count(roof => !roofSeed.ContainsKey(roof));
        // The dropped count lets callers report how much roof area drains nowhere.
        return new RoofRouting(cells, factors, roofCells.Count, dropped);
    }
}

/// <summary>
/// The result of <see cref="DemRasterizer.Build"/>: the raster plus the optional roof-drainage pass.
/// </summary>
public sealed class DemBuildResult
{
    /// <summary>Constructs a result.</summary>
    public DemBuildResult(Dem dem, RoofRouting? roofRouting)
    {
        Dem = dem;
        RoofRouting = roofRouting;
    }

    /// <summary>The raster.</summary>
    public Dem Dem { get; }

    /// <summary>The roof-drainage pass, or null when buildings are excluded.</summary>
    public RoofRouting? RoofRouting { get; }

    /// <summary>The raster, so callers that only need a <see cref="Dem"/> are unchanged.</summary>
    public static implicit operator Dem(DemBuildResult result) => result.Dem;
}

/// <summary>How a building's roof reaches the ground around it.</summary>
public sealed class RoofRouting
{
    /// <summary>Constructs a routing.</summary>
    public RoofRouting(int[] cells, double[] factors, int roofCellCount, int droppedRoofCells)
    {
        Cells = cells;
        Factors = factors;
        RoofCellCount = roofCellCount;
        DroppedRoofCells = droppedRoofCells;
    }

    /// <summary>Destination cells — active ground adjacent to a building.</summary>
    public int[] Cells { get; }

    /// <summary>Rainfall multiplier applied at <see cref="Cells"/>; the roof cells' shares summed per cell.</summary>
    public double[] Factors { get; }

    /// <summary>Roof footprint cells, including any whose share has nowhere to go.</summary>
    public int RoofCellCount { get; }

    /// <summary>Roof cells whose rain has nowhere to go.</summary>
    public int DroppedRoofCells { get; }
}
