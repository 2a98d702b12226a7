using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Stormwater.Core;

/// <summary>One detected depression after the run: where, how big, how long.</summary>
public sealed class PondRow
{
    public PondRow(int rank, double centreX, double centreY, double areaM2, double volumeM3,
        double maxDepthM, double peakTimeSeconds, double drainTimeSeconds, double capacityM3,
        bool overflowed)
    {
        Rank = rank;
        CentreX = centreX;
        CentreY = centreY;
        AreaM2 = areaM2;
        VolumeM3 = volumeM3;
        MaxDepthM = maxDepthM;
        PeakTimeSeconds = peakTimeSeconds;
        DrainTimeSeconds = drainTimeSeconds;
        CapacityM3 = capacityM3;
        Overflowed = overflowed;
    }

    /// <summary>1 = deepest.</summary>
    public int Rank { get; }
    public double CentreX { get; }
    public double CentreY { get; }

    /// <summary>Area with water in it at the peak instant.</summary>
    public double AreaM2 { get; }

    /// <summary>Water in the depression at the peak instant, to the threshold.</summary>
    public double VolumeM3 { get; }

    /// <summary>Deepest cell ever reached in it.</summary>
    public double MaxDepthM { get; }

    /// <summary>When the depression held its maximum water. NaN if it never got wet.</summary>
    public double PeakTimeSeconds { get; }

    /// <summary>When it was first dry again after having been wet. NaN if it never drained in the run.</summary>
    public double DrainTimeSeconds { get; }

    /// <summary>Detected storage capacity, from the DEM alone.</summary>
    public double CapacityM3 { get; }

    /// <summary>True if the run put more water in than the DEM says it can hold.</summary>
    public bool Overflowed { get; }
}

/// <summary>
/// Sizes every detected depression from a run's snapshots.
/// </summary>
public static class PondingReport
{
    /// <summary>
    /// Per-depression sizing from the stored snapshots. Water counts above
    /// <paramref name="minDepthM"/>.
    /// </summary>
    public static List<PondRow> Build(StormwaterResult result, double minDepthM = 0.025,
        double minVolumeM3 = 0.5)
    {
        Dem dem = result.Dem;
        TerrainAnalysis analysis = result.Terrain;
        var rows = new List<PondRow>();

        foreach (Depression depression in analysis.Depressions)
        {
            double peakVolume = 0.0, peakArea = 0.0, peakMax = 0.0, peakTime = double.NaN;
            foreach (StormwaterSnapshot snapshot in result.Snapshots)
            {
                double volume = 0.0, area = 0.0, maxDepth = 0.0;
                foreach (int index in depression.Cells)
                {
                    double depth = snapshot.DepthM[index];
                    // A depth equal to the threshold counts as dry, matching the drain test.
                    if (depth <= minDepthM) continue;
                    volume += depth * dem.CellArea;
                    area += dem.CellArea;
                    if (depth > maxDepth) maxDepth = depth;
                }
                // Peak area, depth and time are all taken from the snapshot with the greatest
                // volume, so they describe one instant.
                if (volume > peakVolume) { peakVolume = volume; peakArea = area; peakMax = maxDepth; peakTime = snapshot.TimeSeconds; }
            }

            // The run-wide maximum depth can exceed anything a snapshot caught, so it is taken over every cell of
            // the depression too.
            double deepest = 0.0;
            foreach (int index in depression.Cells)
                if (result.MaxDepthM[index] > deepest) deepest = result.MaxDepthM[index];
            if (deepest > peakMax) peakMax = deepest;

            // Both the depth and the volume thresholds must be met; a depression that never got
            // wet enough is left out.
            if (peakMax < minDepthM || peakVolume < minVolumeM3) continue;

            (double cx, double cy) = dem.CellCentre(depression.DeepestCell % dem.Width,
                depression.DeepestCell / dem.Width);
            rows.Add(new PondRow(0, cx, cy, peakArea, peakVolume, peakMax, peakTime,
                DrainTime(result, depression, minDepthM), depression.VolumeM3,
                peakVolume > depression.VolumeM3 * 1.001));
        }

        // Sorted deepest first; ranks are then assigned in that order since the rows are
        // immutable.
        rows.Sort((a, b) => b.MaxDepthM.CompareTo(a.MaxDepthM));
        var ranked = new List<PondRow>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            PondRow r = rows[i];
            ranked.Add(new PondRow(i + 1, r.CentreX, r.CentreY, r.AreaM2, r.VolumeM3, r.MaxDepthM,
                r.PeakTimeSeconds, r.DrainTimeSeconds, r.CapacityM3, r.Overflowed));
        }
        return ranked;
    }

    // The first snapshot time at which the depression was dry again after having been wet.
    private static double DrainTime(StormwaterResult result, Depression depression, double minDepthM)
    {
        bool wasWet = false;
        foreach (StormwaterSnapshot snapshot in result.Snapshots)
        {
            bool anyWet = false;
            foreach (int index in depression.Cells)
                if (snapshot.DepthM[index] > minDepthM) { anyWet = true; break; }
            if (anyWet) wasWet = true;
            else if (wasWet) return snapshot.TimeSeconds;   // first dry instant after it had been wet
        }
        return double.NaN;
    }

    public static string ToCsv(IEnumerable<PondRow> rows)
    {
        // NaN becomes an empty field; invariant culture keeps the decimal point regardless of
        // locale.
        static string F(double v) => double.IsNaN(v) ? "" : v.ToString("0.###", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.AppendLine("rank,centre_x_m,centre_y_m,area_m2,volume_m3,max_depth_mm,peak_time_min,drain_time_min,terrain_capacity_m3,overflowed");
        foreach (PondRow r in rows)
        {
            sb.Append(r.Rank.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(F(r.CentreX)).Append(',');
            sb.Append(F(r.CentreY)).Append(',');
            sb.Append(F(r.AreaM2)).Append(',');
            sb.Append(F(r.VolumeM3)).Append(',');
            // Depth goes out in millimetres and times in minutes, as the header says.
            sb.Append(F(r.MaxDepthM * 1000.0)).Append(',');
            sb.Append(F(r.PeakTimeSeconds / 60.0)).Append(',');
            sb.Append(F(r.DrainTimeSeconds / 60.0)).Append(',');
            sb.Append(F(r.CapacityM3)).Append(',');
            sb.AppendLine(r.Overflowed ? "yes" : "no");
        }
        return sb.ToString();
    }
}
