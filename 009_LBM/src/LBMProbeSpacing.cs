using System;

namespace LBM;

/// <summary>
/// What the solver will <b>actually</b> sample after auto-spacing resolution.
/// </summary>
public readonly record struct LBMProbeSpacingResolution(
    double Spacing,
    bool WasAuto,
    bool CoarsenedForCount,
    bool FinerThanGrid,
    long ProbeCount);

/// <summary>
/// Pure probe-density auto-spacing: when no spacing is requested, start from the grid
/// spacing and double it until the probe count fits the budget.
/// </summary>
/// <remarks>
/// The count is linear in <c>area / spacing^2</c>, so an uncapped spacing at grid
/// resolution could ask for a very large number of points on a large extent.
/// </remarks>
public static class LBMAutoProbeSpacing
{
    /// <summary>Default probe-count budget.</summary>
    public const long DefaultMaxProbes = 200_000;

    /// <param name="requested">0 or less = auto.</param>
    /// <param name="gridSpacing">Grid <c>DX</c> (world m); the auto search starts from this.</param>
    /// <param name="extentX">Probe-AABB raster extent X (m).</param>
    /// <param name="extentY">Probe-AABB raster extent Y (m).</param>
    /// <param name="maxProbes">Budget the auto spacing must fit under.</param>
    public static LBMProbeSpacingResolution Resolve(double requested, double gridSpacing, double extentX, double extentY, long maxProbes = DefaultMaxProbes)
    {
        // A NaN, zero, negative or infinite grid spacing falls back to 1 m so the doubling loop
        // below has a finite positive start.
        if (!(gridSpacing > 0) || double.IsInfinity(gridSpacing)) gridSpacing = 1;
        if (maxProbes < 1) maxProbes = 1;

        // An explicit finite spacing is used as given, even past the budget; only the
        // finer-than-grid flag reports it.
        if (requested > 0 && !double.IsInfinity(requested))
            return new LBMProbeSpacingResolution(requested, false, false, requested < gridSpacing, Count(requested, extentX, extentY));

        var spacing = gridSpacing;
        var coarsened = false;
        // The 64-step cap bounds the loop if the count never drops under the budget. Example: grid
        // 1 m on a 1000 x 1000 m extent gives 1001 x 1001 = 1,002,001 probes; 2 m gives 251,001; 4
        // m gives 251 x 251 = 63,001, under 200,000, so spacing ends at 4.
        for (var i = 0; i < 64 && Count(spacing, extentX, extentY) > maxProbes; i++)
        {
            spacing *= 2;
            coarsened = true;
        }
        return new LBMProbeSpacingResolution(spacing, true, coarsened, false, Count(spacing, extentX, extentY));
    }

    /// <summary>The raster placement count for the given extents and spacing.</summary>
    public static long Count(double spacing, double extentX, double extentY)
    {
        if (!(spacing > 0) || double.IsInfinity(spacing)) return 0;
        // Both edges of the extent are sampled, hence the 1 + floor. The 1e-9 keeps an exact
        // multiple such as 10 / 0.1 from flooring one short through rounding. Negative extents
        // count as one row.
        var nx = 1L + (long)Math.Floor(Math.Max(0, extentX) / spacing + 1e-9);
        var ny = 1L + (long)Math.Floor(Math.Max(0, extentY) / spacing + 1e-9);
        return nx * ny;
    }
}
