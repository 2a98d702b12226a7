using System.Threading.Tasks;

namespace Radiance;

/// <summary>
/// Turns the per-hour / per-sensor illuminance matrices produced by Radiance <c>rcontrib</c>
/// into the irradiance fields on <see cref="RadProbe"/> consumed by MRT CPU Solar.
/// </summary>
public static class DdsResultMapper
{
    /// <summary>
    /// Maps the DDS results into the probes.
    /// </summary>
    /// <remarks>
    /// <c>TotalRad</c> and <c>DirRad</c> are copied from the total and direct matrices;
    /// <c>SolarGain_dMRT</c> is derived from the same results by
    /// <see cref="SolarGain.ComputeStandingFromHorizontal"/>.
    /// </remarks>
    public static void Map(IReadOnlyList<RadProbe> probes, float[][] totalIll, float[][] dirIll,
        IReadOnlyList<double> solarElevation, double groundReflectance = 0.2)
    {
        int hours = totalIll.Length;
        if (hours == 0 || dirIll.Length == 0)
            throw new InvalidOperationException("Radiance DDS returned empty illuminance matrices — check the Radiance log in Rad/output.");

        // A scene whose sensors.pts was not regenerated against the current probe set leaves
        // fewer sensor columns than probes; reject it rather than mis-attributing light to probes.
        int sensorCount = Math.Min(totalIll[0].Length, dirIll[0].Length);
        // Extra sensor columns beyond the probe count are allowed and ignored; fewer columns than
        // probes throws.
        if (sensorCount < probes.Count)
            throw new InvalidOperationException(
                $"Radiance DDS returned {sensorCount} sensor columns but {probes.Count} probes were mapped — " +
                "the sensors.pts written for the run does not match the current probes. Delete the mrt/Rad folder " +
                "and re-run so scene, sensors and results regenerate together.");

        // SolarGain derived from the same illuminance the run reported.
        var dMrt = SolarGain.ComputeStandingFromHorizontal(solarElevation, totalIll, dirIll, groundReflectance);

        // Spatial chip traversal: a fixed block of probes passes through every hour before the next
        // block. Each worker writes its disjoint probe-column block in every shared row.
        const int ProbeBlock = 64, HourBlock = 64;
        // Each slab holds one row of length hours per probe.
        var totalSlab = new FloatRowSlab(probes.Count, hours, 1 << 27);
        var dirSlab = new FloatRowSlab(probes.Count, hours, 1 << 27);
        var dMrtSlab = new FloatRowSlab(probes.Count, hours, 1 << 27);
        int chipCount = (probes.Count + ProbeBlock - 1) / ProbeBlock;
        Parallel.For(0, chipCount, chip =>
        {
            int p0 = chip * ProbeBlock, p1 = Math.Min(p0 + ProbeBlock, probes.Count);
            for (int h0 = 0; h0 < hours; h0 += HourBlock)
            {
                int h1 = Math.Min(h0 + HourBlock, hours);
                for (int h = h0; h < h1; h++)
                {
                    // Rows shorter than the probe index leave that probe's value at 0 for that
                    // hour instead of throwing.
                    var total = totalIll[h];
                    var direct = dirIll[h];
                    var mrt = dMrt[h];
                    for (int p = p0; p < p1; p++)
                    {
                        var (totalRow, totalOff) = totalSlab.RawRow(p);
                        var (dirRow, dirOff) = dirSlab.RawRow(p);
                        var (mrtRow, mrtOff) = dMrtSlab.RawRow(p);
                        if (p < total.Length) totalRow[totalOff + h] = total[p];
                        if (p < direct.Length) dirRow[dirOff + h] = direct[p];
                        if (p < mrt.Length) mrtRow[mrtOff + h] = mrt[p];
                    }
                }
            }
            // Each chip publishes only its own probes, so no two workers assign to the same probe.
            for (int p = p0; p < p1; p++)
            {
                var probe = probes[p];
                probe.TotalRad = totalSlab.Row(p);
                probe.DirRad = dirSlab.Row(p);
                probe.SolarGain_dMRT = dMrtSlab.Row(p);
            }
        });
    }
}
