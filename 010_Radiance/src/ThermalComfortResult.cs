using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalsaNex;

namespace Radiance;

/// <summary>
/// One annual thermal-comfort index (PET, UTCI, …) at each probe: the hourly
/// trace plus the per-hour computation, so the UI types on this and stays
/// metric-agnostic.
/// </summary>
public abstract class ThermalComfortResult
{
    /// <summary>Metric label for output headers, e.g. "PET (hot)".</summary>
    public abstract string Metric { get; }

    /// <summary>Short name for per-probe labels and the hours column, e.g. "PET".</summary>
    public abstract string ShortName { get; }

    /// <summary>Thermal-stress bin index (0..4); per-metric cut-offs.</summary>
    public abstract int ThermalStressCategory(double value);

    protected ThermalComfortResult(ArraySegment<float>[] annualByProbe, IReadOnlyList<Vec3>? points, IReadOnlyList<Vec3>? normals)
    {
        AnnualByProbe = annualByProbe ?? throw new ArgumentNullException(nameof(annualByProbe));
        // The first probe sets the hour count for all probes; with no probes, the hour count is 0.
        HourCount = annualByProbe.Length != 0 ? annualByProbe[0].Count : 0;

        for (var p = 0; p < annualByProbe.Length; p++)
        {
            // All traces share the hour count.
            if (annualByProbe[p].Count != HourCount)
                throw new ArgumentException(
                    $"Every probe must share one hour count; probe {p} has {annualByProbe[p].Count}, " +
                    $"expected {HourCount}.", nameof(annualByProbe));
        }

        if (points != null && points.Count != annualByProbe.Length)
            throw new ArgumentException(
                $"One point per probe is required ({annualByProbe.Length} expected, got {points.Count}).",
                nameof(points));

        // Normals are indexed alongside points, so they are only accepted when points are given.
        if (normals != null && points == null)
            throw new ArgumentException("Normals without points are unusable.", nameof(normals));

        if (normals != null && normals.Count != annualByProbe.Length)
            throw new ArgumentException(
                $"One normal per probe is required ({annualByProbe.Length} expected, got {normals.Count}).",
                nameof(normals));

        Points = points;
        Normals = normals;
    }

    /// <summary>One trace per probe, every trace the same length. The value at
    /// hour <c>i</c> is the comfort index computed for that hour.</summary>
    public ArraySegment<float>[] AnnualByProbe { get; }

    /// <summary>Probe positions in the order of <see cref="AnnualByProbe"/>, or null.</summary>
    public IReadOnlyList<Vec3>? Points { get; }

    /// <summary>Probe normals in the order of <see cref="AnnualByProbe"/>, or null.</summary>
    public IReadOnlyList<Vec3>? Normals { get; }

    public int ProbeCount => AnnualByProbe.Length;

    public int HourCount { get; }

    /// <summary>All hour indices in order 0..HourCount-1.</summary>
    public int[] AllHourIndices()
    {
        var all = new int[HourCount];
        for (var i = 0; i < HourCount; i++) all[i] = i;
        return all;
    }

    /// <summary>
    /// Per probe: count of in-window hours in the 'no thermal stress' bin
    /// (category 0) and the percentage of in-window hours with a finite value
    /// (non-finite samples are excluded from both counts).
    /// </summary>
    public (int[] Hours, double[] Percent) ComfortOverHours(int[] hourIndices)
    {
        if (hourIndices == null) throw new ArgumentNullException(nameof(hourIndices));

        var hours = new int[ProbeCount];
        var percent = new double[ProbeCount];

        // An empty window yields zero hours and NaN percentages.
        if (hourIndices.Length == 0)
        {
            for (var p = 0; p < ProbeCount; p++) percent[p] = double.NaN;
            return (hours, percent);
        }

        // Each probe writes only its own slots in hours and percent, so the parallel loop needs no
        // locking.
        Parallel.For(0, ProbeCount, p =>
        {
            var comfortable = 0;
            var finite = 0;
            var series = AnnualByProbe[p];
            foreach (var h in hourIndices)
            {
                // The hour indices are not range-checked here; any index at or past HourCount
                // throws from the segment indexer.
                var v = series[h];
                if (!float.IsFinite(v)) continue;
                finite++;
                // "Comfortable" means category 0 on the subclass's scale, so it follows each
                // metric's own cut-offs.
                if (ThermalStressCategory(v) == 0) comfortable++;
            }

            hours[p] = comfortable;
            // Example: 3000 comfortable hours out of 6000 finite hours gives 50 %. A probe with no
            // finite hours gives NaN, not 0.
            percent[p] = finite > 0 ? comfortable * 100.0 / finite : double.NaN;
        });

        return (hours, percent);
    }
}
