namespace Stormwater.Core;

/// <summary>
/// Builds a hyetograph — a rainfall intensity time series — from an <see cref="IdfCurve"/> by the blocking
/// method design codes use, so a storm can be derived defensibly instead of hand-keyed.
/// </summary>
/// <remarks>
/// <para>
/// Each block's depth is the difference of the IDF depths over consecutive durations: the cumulative
/// depth at time t is D(t) and a block covering (t,+dt] receives D(t+dt)−D(t).
/// </para>
/// <para>
/// Climate uplift is applied as a multiplicative factor on each block, after the curve. The peak position
/// is a fraction of the duration measured from the start, following Keifer &amp; Chu (1957).
/// </para>
/// </remarks>
public static class DesignStorm
{
    /// <summary>Default peak position from Keifer &amp; Chu.</summary>
    public const double PeakPosition = 0.375;

    /// <summary>
    /// Builds a design storm.
    /// </summary>
    /// <param name="curve">Intensity–duration–frequency data, e.g. 100-year coefficients.</param>
    /// <param name="durationMinutes">Storm length in minutes, e.g. 180.</param>
    /// <param name="pattern">
    /// Temporal distribution. <see cref="StormPattern.Uniform"/> is a constant intensity;
    /// <see cref="StormPattern.AlternatingBlock"/> is the classic peak-balanced distribution;
    /// <see cref="StormPattern.Chicago"/> places the peak at <paramref name="peakPosition"/>.
    /// </param>
    /// <param name="blockMinutes">Time resolution in minutes. Five minutes resolves a 180-minute storm at 36 blocks.</param>
    /// <param name="climateUplift">
    /// Multiplicative allowance on rainfall, e.g. 1.2 for ~20% climate uplift. Applied to the blocks
    /// themselves, after the curve, and stated in the label; see <see cref="ClimateUplift"/>.
    /// </param>
    /// <param name="peakPosition">
    /// Where the storm's peak falls, as a fraction of the duration from the start (Keifer &amp; Chu). Only
    /// <see cref="StormPattern.Chicago"/> uses it; <see cref="StormPattern.AlternatingBlock"/> is peak-balanced
    /// by construction and <see cref="StormPattern.Uniform"/> has no peak.
    /// </param>
    public static Hyetograph Build(IdfCurve curve, double durationMinutes, StormPattern pattern = StormPattern.AlternatingBlock,
        double blockMinutes = 5, double climateUplift = 1.0, double peakPosition = PeakPosition)
    {
        if (curve == null) throw new ArgumentNullException(nameof(curve));
        if (durationMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(durationMinutes));
        if (blockMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(blockMinutes));
        if (climateUplift < 0) throw new ArgumentOutOfRangeException(nameof(climateUplift));
        if (peakPosition < 0 || peakPosition > 1) throw new ArgumentOutOfRangeException(nameof(peakPosition));

        // The block count is rounded, so the actual block length can differ from the request: 100
        // min at 30 min blocks gives 3 blocks of 33.3 min.
        var blocks = Math.Max(1, (int)Math.Round(durationMinutes / blockMinutes));
        var dtMinutes = durationMinutes / blocks;

        var label = $"{curve.ReturnPeriodYears:0.#}-year, {durationMinutes:0.#} min, {pattern}" +
            (Math.Abs(climateUplift - 1) > 1e-9 ? $", ×{climateUplift:0.##}" : "") +
            $" ({curve.Source})";

        double[] intensities;
        switch (pattern)
        {
            case StormPattern.Uniform:
                intensities = new double[blocks];
                // Uniform uses the mean intensity over the whole duration, so its total depth
                // equals the curve's depth for that duration.
                Array.Fill(intensities, curve.IntensityMmPerHour(durationMinutes));
                break;
            case StormPattern.AlternatingBlock:
                // A peak at half the duration.
                intensities = BlockPattern(curve, blocks, dtMinutes, 0.5);
                break;
            case StormPattern.Chicago:
                intensities = BlockPattern(curve, blocks, dtMinutes, peakPosition);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(pattern));
        }

        // Uplift scales every block after the pattern is built, so the peak keeps its position.
        if (Math.Abs(climateUplift - 1) > 1e-12)
            for (var i = 0; i < intensities.Length; i++) intensities[i] *= climateUplift;

        // The block length is passed in seconds.
        return new Hyetograph(intensities, dtMinutes * 60, label);
    }

    /// <summary>
    /// Block depths from the IDF difference, arranged with the largest block at the peak position and the
    /// rest alternating to either side. <paramref name="peakPosition"/> is the fraction of the duration from
    /// the start.
    /// </summary>
    private static double[] BlockPattern(IdfCurve curve, int blocks, double dtMinutes, double peakPosition)
    {
        var depths = new double[blocks];
        var prev = 0.0;
        for (var i = 0; i < blocks; i++)
        {
            var cumulative = curve.DepthMm((i + 1) * dtMinutes);
            // Negative differences are clamped to zero so a non-monotone table cannot yield
            // negative rainfall.
            depths[i] = Math.Max(0, cumulative - prev);
            prev = cumulative;
        }

        var intensity = new double[blocks];
        // With 36 blocks and 0.375 the peak goes in block 13; a position of 1 is clamped to the
        // last block.
        var peak = Math.Clamp((int)Math.Floor(peakPosition * blocks), 0, blocks - 1);
        var left = peak; var right = peak;
        for (var j = 0; j < blocks; j++)
        {
            int slot;
            // Blocks are placed in time order of their durations, right then left of the peak;
            // once one side runs out the rest fill the other.
            if (j == 0) slot = peak;
            else if (j % 2 == 1) { slot = ++right; if (slot >= blocks) slot = --left; }
            else { slot = --left; if (slot < 0) slot = ++right; }
            intensity[slot] = depths[j];
        }

        // mm per block back to mm/h intensity, the unit a Hyetograph stores.
        for (var i = 0; i < blocks; i++) intensity[i] /= dtMinutes / 60.0;
        return intensity;
    }
}
