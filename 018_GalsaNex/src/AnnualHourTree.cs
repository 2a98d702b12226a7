using System.Runtime.CompilerServices;

namespace GalsaNex;

/// <summary>Shared layout passes that turn year-long per-probe series into per-retained-hour branches.</summary>
/// <remarks><para>Both the yearly-export sweep and the wind-field nested subcase need the same two-axis
/// gather: a year-long series per probe is annual-shaped with hours in time order, and the retained hours
/// must become contiguous branches of one length per probe. This pass runs probe-outer so each annual
/// series is read as a contiguous run and branch-inner so writes are sequential, and tiles over
/// <see cref="TileHours"/> branches; the tiles are spread across cores once the cell count reaches
/// <see cref="ParallelThreshold"/>.</para></remarks>
public static class AnnualHourTree
{
    // Branches per tile: bounds the write streams to a cache-resident block while each probe's
    // annual series is streamed once per tile.
    private const int TileHours = 64;

    // Below this many gathered cells a plain sequential pass beats the thread handoff.
    private const long ParallelThreshold = 200_000;

    /// <summary>Gathers the retained hours out of a year-long per-probe series into per-branch probe arrays — the sweep's data tree (one branch per hour, one item per probe).</summary>
    /// <param name="annual">One year-long series per probe (all the same length, hours in time order).</param>
    /// <param name="hourIndices">The retained calendar hours, oldest first.</param>
    /// <param name="project">The numeric read-off: <c>v =&gt; v</c> for raw speeds, <c>v =&gt; v * scale</c> for scaled.</param>
    public static T[][] SelectHourBranches<TValue, T>(TValue[][] annual, int[] hourIndices, Func<TValue, T> project)
    {
        if (annual is null) throw new ArgumentNullException(nameof(annual));
        if (hourIndices is null) throw new ArgumentNullException(nameof(hourIndices));
        if (project is null) throw new ArgumentNullException(nameof(project));
        var nLoc = annual.Length;
        var nHrs = hourIndices.Length;
        // Every branch is allocated before the gather. Each (hour, probe) cell is written by
        // exactly one tile, so parallel tiles never write the same cell.
        var branches = new T[nHrs][];
        for (int k = 0; k < nHrs; k++) branches[k] = new T[nLoc];
        // Ceiling division: 200 hours give 4 tiles of 64, 64, 64 and 8.
        var tiles = (nHrs + TileHours - 1) / TileHours;
        // The product is taken in long so large runs cannot overflow int. For example, 1000 probes
        // × 8760 hours = 8.76 million, well past the threshold.
        if ((long)nLoc * nHrs >= ParallelThreshold)
            Parallel.For(0, tiles, tile =>
            {
                var start = tile * TileHours;
                var end = Math.Min(start + TileHours, nHrs);
                for (int p = 0; p < nLoc; p++)
                {
                    var series = annual[p];
                    // Every hour index must lie inside each probe's series.
                    for (int k = start; k < end; k++) branches[k][p] = project(series[hourIndices[k]]);
                }
            });
        else
            for (int tile = 0; tile < tiles; tile++)
            {
                var start = tile * TileHours;
                var end = Math.Min(start + TileHours, nHrs);
                for (int p = 0; p < nLoc; p++)
                {
                    var series = annual[p];
                    for (int k = start; k < end; k++) branches[k][p] = project(series[hourIndices[k]]);
                }
            }
        return branches;
    }

    /// <summary><see cref="SelectHourBranches{TValue,T}(TValue[][],int[],Func{TValue,T})"/> over segment-shaped stores: one year-long view per probe into some year's packed values, so the field's annual rows arrive as segments.</summary>
    public static T[][] SelectHourBranches<T>(ArraySegment<float>[] annual, int[] hourIndices, Func<float, T> project)
    {
        if (annual is null) throw new ArgumentNullException(nameof(annual));
        if (hourIndices is null) throw new ArgumentNullException(nameof(hourIndices));
        if (project is null) throw new ArgumentNullException(nameof(project));
        var nLoc = annual.Length;
        var nHrs = hourIndices.Length;
        var branches = new T[nHrs][];
        for (int k = 0; k < nHrs; k++) branches[k] = new T[nLoc];
        var tiles = (nHrs + TileHours - 1) / TileHours;
        if ((long)nLoc * nHrs >= ParallelThreshold)
            Parallel.For(0, tiles, tile =>
            {
                var start = tile * TileHours;
                var end = Math.Min(start + TileHours, nHrs);
                for (int p = 0; p < nLoc; p++)
                {
                    // Indices count from the segment's Offset and must stay below its Count. They
                    // are checked only against the whole backing array.
                    var buffer = annual[p].Array!;
                    var offset = annual[p].Offset;
                    for (int k = start; k < end; k++) branches[k][p] = project(buffer[offset + hourIndices[k]]);
                }
            });
        else
            for (int tile = 0; tile < tiles; tile++)
            {
                var start = tile * TileHours;
                var end = Math.Min(start + TileHours, nHrs);
                for (int p = 0; p < nLoc; p++)
                {
                    var buffer = annual[p].Array!;
                    var offset = annual[p].Offset;
                    for (int k = start; k < end; k++) branches[k][p] = project(buffer[offset + hourIndices[k]]);
                }
            }
        return branches;
    }
}
