namespace GalsaNex;

/// <summary>Whole-year statistics of a year-long series per probe, the way the Wind Design Analysis summary reports them.</summary>
/// <remarks>Kept with the annual-shaped arrays rather than in the viewer's renderer, so both the yearly
/// export and the wind-field nested subcase can pin the statistics without a UI reference.</remarks>
public static class AnnualStatistics
{
    // At or above this many gathered elements per run, the cores pay for the fork/join handoff.
    private const long ParallelThreshold = 200_000;

    /// <summary>Mean, minimum and maximum per probe from its year-long series; a NaN hour makes that probe's statistics NaN.</summary>
    /// <param name="annual">One year-long series per probe (all the same length, hours in time order).</param>
    /// <param name="hourIndices">The hours to order by, oldest first. Float addition is not associative, so the mean sums in this order.</param>
    public static (double[] Mean, double[] Min, double[] Max) PerLocation(double[][] annual, int[] hourIndices) =>
        PerLocation(annual, hourIndices, (series, hours, identity) =>
        {
            // Math.Min and Math.Max pass NaN through, so one NaN hour turns sum, min and max all
            // to NaN.
            double sum = 0, min = double.PositiveInfinity, max = double.NegativeInfinity;
            for (int j = 0; j < hours.Length; j++)
            {
                // The identity path reads series[j] directly and skips the index lookup. The
                // result is the same.
                var v = series[identity ? j : hours[j]];
                sum += v; min = Math.Min(min, v); max = Math.Max(max, v);
            }
            // The mean divides by the retained hour count, not the series length. Hours 2, 4 and 9
            // give 5.
            return (sum / hours.Length, min, max);
        });

    /// <summary>The same statistics off per-probe annual float arrays.</summary>
    public static (double[] Mean, double[] Min, double[] Max) PerLocation(float[][] annual, int[] hourIndices) =>
        PerLocation(annual, hourIndices, (series, hours, identity) =>
        {
            double sum = 0, min = double.PositiveInfinity, max = double.NegativeInfinity;
            for (int j = 0; j < hours.Length; j++)
            {
                // Each float is widened before adding, so the sum accumulates in double.
                double v = series[identity ? j : hours[j]];
                sum += v; min = Math.Min(min, v); max = Math.Max(max, v);
            }
            return (sum / hours.Length, min, max);
        });

    /// <summary>The same statistics off per-probe segment-shaped annual stores (see <see cref="AnnualHourTree.SelectHourBranches{T}"/>).</summary>
    public static (double[] Mean, double[] Min, double[] Max) PerLocation(ArraySegment<float>[] annual, int[] hourIndices) =>
        PerLocation(annual, hourIndices, (series, hours, identity) =>
        {
            var buffer = series.Array!;
            var offset = series.Offset;
            double sum = 0, min = double.PositiveInfinity, max = double.NegativeInfinity;
            for (int j = 0; j < hours.Length; j++)
            {
                // The hour index is relative to the segment start.
                double v = buffer[offset + (identity ? j : hours[j])];
                sum += v; min = Math.Min(min, v); max = Math.Max(max, v);
            }
            return (sum / hours.Length, min, max);
        });

    // One probe's mean/min/max over its retained annual hours; the probe axis is spread across cores for
    // runs past the threshold. An hour list of 0..n-1 indexes as identity.
    private static (double[] Mean, double[] Min, double[] Max) PerLocation<TSeries>(
        TSeries[] annual, int[] hourIndices, Func<TSeries, int[], bool, (double Mean, double Min, double Max)> reduceRow)
    {
        if (annual is null) throw new ArgumentNullException(nameof(annual));
        if (hourIndices is null) throw new ArgumentNullException(nameof(hourIndices));
        var nLoc = annual.Length;
        var mean = new double[nLoc];
        var min = new double[nLoc];
        var max = new double[nLoc];
        // Without this early return, an empty list would leave min at +∞ and max at −∞ rather than
        // NaN.
        if (hourIndices.Length == 0)
        {
            // with no retained hours every probe's statistics are NaN
            Array.Fill(mean, double.NaN); Array.Fill(min, double.NaN); Array.Fill(max, double.NaN);
            return (mean, min, max);
        }
        // Checked once and shared by all probes. {0,1,2} is identity; {1,2,3} is not.
        var identity = IsIdentity(hourIndices);
        // Each parallel iteration writes only its own probe's slot, so no locking is needed.
        if ((long)nLoc * hourIndices.Length >= ParallelThreshold)
            Parallel.For(0, nLoc, p =>
            {
                var (row, rowMin, rowMax) = reduceRow(annual[p], hourIndices, identity);
                mean[p] = row; min[p] = rowMin; max[p] = rowMax;
            });
        else
            for (int p = 0; p < nLoc; p++)
            {
                var (row, rowMin, rowMax) = reduceRow(annual[p], hourIndices, identity);
                mean[p] = row; min[p] = rowMin; max[p] = rowMax;
            }
        return (mean, min, max);
    }

    private static bool IsIdentity(int[] hourIndices)
    {
        for (int j = 0; j < hourIndices.Length; j++) if (hourIndices[j] != j) return false;
        return true;
    }
}
