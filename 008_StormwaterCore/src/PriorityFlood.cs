using System;
using System.Collections.Generic;

namespace Stormwater.Core;

/// <summary>
/// Priority-Flood depression filling on the same D8 grid the surface solver runs on.
/// </summary>
public static class PriorityFlood
{
    /// <summary>The filled surface (no cell below its own elevation) for the given DEM.</summary>
    public static float[] Fill(Dem dem, bool buildingsDam = true)
        => FillWithDiagnostics(dem, buildingsDam).Filled;

    public static FloodResult FillWithDiagnostics(Dem dem, bool buildingsDam = true)
    {
        if (dem is null) throw new ArgumentNullException(nameof(dem));
        var filled = new float[dem.CellCount];
        // Starts from raw elevations; every active cell is later raised to at least its spill
        // level.
        Array.Copy(dem.Z, filled, dem.Z.Length);
        var closed = new bool[dem.CellCount];

        // The real outlets.
        var queue = new PriorityQueue<int, float>();
        for (int row = 0; row < dem.Height; row++)
        {
            for (int col = 0; col < dem.Width; col++)
            {
                int index = dem.Index(col, row);
                if (!dem.IsActive(index)) continue;
                if (!IsOutlet(dem, col, row, buildingsDam)) continue;
                // Outlets keep their own elevation and seed the queue, lowest popped first.
                filled[index] = dem.Z[index];
                closed[index] = true;
                queue.Enqueue(index, filled[index]);
            }
        }
        Flood(dem, filled, closed, queue);

        // Active cells the outlets did not reach form enclosed regions. Each is flooded from its cells that touch a
        // blocked cell or, when there are none, from its lowest cell. The cells involved are counted and reported.
        int enclosedCells = 0;
        // Any active cell still open here has no path to an outlet through active cells.
        for (int seed = 0; seed < dem.CellCount; seed++)
        {
            if (closed[seed] || !dem.IsActive(seed)) continue;
            List<int> region = CollectRegion(dem, closed, seed);
            enclosedCells += region.Count;

            var regionQueue = new PriorityQueue<int, float>();
            foreach (int index in region)
                if (TouchesBlocked(dem, index))
                {
                    filled[index] = dem.Z[index];
                    closed[index] = true;
                    regionQueue.Enqueue(index, filled[index]);
                }
            // With no blocked neighbour the region is sealed; starting from its lowest cell leaves
            // it unfilled above the floor.
            if (regionQueue.Count == 0)
            {
                int lowest = region[0];
                foreach (int index in region)
                    if (dem.Z[index] < dem.Z[lowest]) lowest = index;
                filled[lowest] = dem.Z[lowest];
                closed[lowest] = true;
                regionQueue.Enqueue(lowest, filled[lowest]);
            }
            Flood(dem, filled, closed, regionQueue);
        }
        return new FloodResult(filled, enclosedCells);
    }

    private static void Flood(Dem dem, float[] filled, bool[] closed,
        PriorityQueue<int, float> queue)
    {
        while (queue.Count > 0)
        {
            int index = queue.Dequeue();
            int col = index % dem.Width;
            int row = index / dem.Width;
            for (int n = 0; n < 8; n++)
            {
                int nc = col + Neighbours.Dx[n];
                int nr = row + Neighbours.Dy[n];
                if (!dem.InBounds(nc, nr)) continue;
                int neighbour = dem.Index(nc, nr);
                if (closed[neighbour] || !dem.IsActive(neighbour)) continue;
                // A neighbour below the cell it was reached from is raised to that level, which
                // fills depressions up to the spill height.
                filled[neighbour] = Math.Max(dem.Z[neighbour], filled[index]);
                // Closing on enqueue means each cell is raised once and queued once.
                closed[neighbour] = true;
                queue.Enqueue(neighbour, filled[neighbour]);
            }
        }
    }

    // A cell drains out when it lies on the grid edge or next to a cell outside the grid, an invalid cell,
    // or (when buildings do not dam) a blocked cell.
    private static bool IsOutlet(Dem dem, int col, int row, bool buildingsDam)
    {
        if (dem.IsEdge(col, row)) return true;
        for (int n = 0; n < 8; n++)
        {
            int nc = col + Neighbours.Dx[n];
            int nr = row + Neighbours.Dy[n];
            if (!dem.InBounds(nc, nr)) return true;
            int neighbour = dem.Index(nc, nr);
            // Next to invalid data counts as an outlet, so water is assumed to leave there.
            if (!dem.Valid[neighbour]) return true;
            // When buildings dam, a blocked neighbour does not drain the cell.
            if (!buildingsDam && dem.Blocked[neighbour]) return true;
        }
        return false;
    }

    private static bool TouchesBlocked(Dem dem, int index)
    {
        int col = index % dem.Width;
        int row = index / dem.Width;
        for (int n = 0; n < 8; n++)
        {
            int nc = col + Neighbours.Dx[n];
            int nr = row + Neighbours.Dy[n];
            if (dem.InBounds(nc, nr) && dem.Blocked[dem.Index(nc, nr)]) return true;
        }
        return false;
    }

    private static List<int> CollectRegion(Dem dem, bool[] closed, int seed)
    {
        var region = new List<int>();
        var visited = new HashSet<int> { seed };
        var stack = new Stack<int>();
        stack.Push(seed);
        while (stack.Count > 0)
        {
            int index = stack.Pop();
            region.Add(index);
            int col = index % dem.Width;
            int row = index / dem.Width;
            for (int n = 0; n < 8; n++)
            {
                int nc = col + Neighbours.Dx[n];
                int nr = row + Neighbours.Dy[n];
                if (!dem.InBounds(nc, nr)) continue;
                int neighbour = dem.Index(nc, nr);
                // Only open active cells join the region, so regions never include cells already
                // filled.
                if (closed[neighbour] || !dem.IsActive(neighbour)) continue;
                if (!visited.Add(neighbour)) continue;
                stack.Push(neighbour);
            }
        }
        return region;
    }
}

/// <summary>The filled surface plus the count of enclosed cells.</summary>
public sealed class FloodResult
{
    public FloodResult(float[] filled, int enclosedCells)
    {
        Filled = filled;
        EnclosedCells = enclosedCells;
    }

    /// <summary>
    /// The Priority-Flood fill: no cell sits below its own elevation.
    /// </summary>
    public float[] Filled { get; }

    /// <summary>
    /// Active cells that did not drain to any real outlet.
    /// </summary>
    public int EnclosedCells { get; }
}
