using System;
using System.Threading.Tasks;

namespace GalsaNex;

/// <summary>
/// Annual wind and TKE assembly: merges hourly weather data with per-wind-direction
/// CFD response fields into per-hour, per-control-point annual outputs, using a
/// neutral log-law height scaling and angular-distance weighting between the
/// simulated directions.
/// </summary>
public static class WindSystem
{
    private const double VonKarmanConstant = 0.41;
    private const int HoursPerYear = 8760;

    /// <summary>Project the reference wind speed with height (ABL log law,
    /// neutral stability, terrain-UNINFLUENCED reference), direction-independent.</summary>
    public static double ScaleABL(double refVelocity, double refHeight, double z0, double targetHeight)
    {
        // The von Karman constant cancels, so this is refVelocity * ln((targetHeight + z0) / z0) /
        // ln((refHeight + z0) / z0); for example 5 m/s at 10 m with z0 = 0.1 gives about 5 * 2.944
        // / 4.615 = 3.19 m/s at 1.8 m. z0 must be positive or the logarithms are undefined.
        return VonKarmanConstant * refVelocity / Math.Log((refHeight + z0) / z0)     // -> u* (per wind speed)
               / VonKarmanConstant * Math.Log((targetHeight + z0) / z0);            // -> u_target
    }

    /// <summary>Smallest angle between two compass directions, in [0, 180]. The
    /// circular-safe metric: in <c>[0, 360)</c> the raw difference 359 vs 1 reads
    /// 358 and picks the wrong sub-sector on the 359 -> 0 wrap.</summary>
    public static int AngularDistance(int dir1, int dir2)
    {
        // Math.Abs runs before the modulo, so a negative input still lands in [0, 360); for
        // example 359 vs 1 gives 358, folded below to 2.
        int diff = Math.Abs(dir1 - dir2) % 360;
        return diff <= 180 ? diff : 360 - diff;
    }

    /// <summary>
    /// Index of the nearest simulated direction that is below the weather direction.
    /// If no such direction exists, wrap to the largest simulated direction.
    /// </summary>
    public static int NextLowerIndex(int[] simulatedDirs, int weatherDir)
    {
        // Seeded from element 0, so an empty simulatedDirs throws IndexOutOfRangeException.
        int maximum = simulatedDirs[0];
        int maximumIndex = 0;
        // Despite the name this tracks the largest direction strictly below weatherDir;
        // int.MinValue lets any real direction beat the seed.
        int minimumGreaterThan = int.MinValue;
        int minimumGreaterThanIndex = -1;

        for (int it = 0; it < simulatedDirs.Length; it++)
        {
            int entry = simulatedDirs[it];
            if (entry > maximum)
            {
                maximum = entry;
                maximumIndex = it;
            }

            // Strict less-than: a direction equal to weatherDir is never its own lower neighbour,
            // so callers test for an exact match first.
            if (entry < weatherDir && entry > minimumGreaterThan)
            {
                minimumGreaterThan = entry;
                minimumGreaterThanIndex = it;
            }
        }

        // With no lower direction, wrap across 0 to the largest simulated direction; for example
        // dirs {30, 90, 330} and weather 10 give 330.
        return minimumGreaterThanIndex == -1 ? maximumIndex : minimumGreaterThanIndex;
    }

    /// <summary>
    /// Index of the nearest simulated direction that is above the weather direction.
    /// If no such direction exists, wrap to the smallest simulated direction.
    /// </summary>
    public static int NextHigherIndex(int[] simulatedDirs, int weatherDir)
    {
        int minimum = simulatedDirs[0];
        int minimumIndex = 0;
        // Despite the name this tracks the smallest direction strictly above weatherDir.
        int maximumLessThan = int.MaxValue;
        int maximumLessThanIndex = -1;

        for (int it = 0; it < simulatedDirs.Length; it++)
        {
            int entry = simulatedDirs[it];
            if (entry < minimum)
            {
                minimum = entry;
                minimumIndex = it;
            }

            if (entry > weatherDir && entry < maximumLessThan)
            {
                maximumLessThan = entry;
                maximumLessThanIndex = it;
            }
        }

        // With no higher direction, wrap across 360 to the smallest one; for example dirs {30, 90,
        // 330} and weather 350 give 30.
        return maximumLessThanIndex == -1 ? minimumIndex : maximumLessThanIndex;
    }

    /// <summary>The simulated direction that exactly matches (mod 360) the weather
    /// direction, or <c>-1</c>.</summary>
    public static int ExactIndex(int[] simulatedDirs, int weatherDir)
    {
        for (int it = 0; it < simulatedDirs.Length; it++)
        {
            // Double modulo, so a negative simulated direction still normalises.
            if (((simulatedDirs[it] % 360) + 360) % 360 == weatherDir)
            {
                return it;
            }
        }

        // Only the simulated side is normalised; weatherDir must already be in [0, 360) to match.
        return -1;
    }

    /// <summary>The nearest simulated direction index on the circle (exact match wins).</summary>
    public static int ClosestIndex(int[] simulatedDirs, int weatherDir)
    {
        // This exact test compares raw values without normalising, unlike ExactIndex.
        int exact = Array.IndexOf(simulatedDirs, weatherDir);
        if (exact >= 0)
        {
            return exact;
        }

        // Circular: never cross the 359-deg -> 0-deg boundary the long way.
        int lowerIndex = NextLowerIndex(simulatedDirs, weatherDir);
        int higherIndex = NextHigherIndex(simulatedDirs, weatherDir);
        // On a tie the lower direction wins.
        return AngularDistance(weatherDir, simulatedDirs[lowerIndex])
            > AngularDistance(weatherDir, simulatedDirs[higherIndex])
            ? higherIndex
            : lowerIndex;
    }

    /// <summary>
    /// Per-hour bracketing indices and weights. For each direction the bracketing
    /// pair is applied with inverse-ANGULAR-distance weights summing to 1; an exact
    /// simulated direction takes weight 1. With <paramref name="interpolate"/> off,
    /// the single nearest direction takes weight 1.
    /// </summary>
    public static (int[] lowIdx, int[] highIdx, double[] lowWt, double[] highWt) ComputeHourlyWeights(
        int[] weatherDirs, int[] simulatedDirs, bool interpolate)
    {
        var n = weatherDirs.Length;
        var lowIdx = new int[n];
        var highIdx = new int[n];
        var lowWt = new double[n];
        var highWt = new double[n];

        // Results depend only on the normalised direction, so each of the 360 degrees is solved
        // once and reused for every hour with that heading.
        var dirIdx = new int[360];
        var lowIdxTable = new int[360];
        var highIdxTable = new int[360];
        var lowWtTable = new double[360];
        var highWtTable = new double[360];
        var tableReady = new bool[360];

        for (var it = 0; it < n; it++)
        {
            // Double modulo maps negative or above-360 weather directions into [0, 360) for the
            // table lookup.
            var dir = ((weatherDirs[it] % 360) + 360) % 360;
            if (!tableReady[dir])
            {
                if (!interpolate)
                {
                    var j = ClosestIndex(simulatedDirs, dir);
                    // The no-interpolation path puts the same index in both slots with weights 1
                    // and 0, so callers can always blend two slots.
                    dirIdx[dir] = j;
                    lowIdxTable[dir] = j;
                    highIdxTable[dir] = j;
                    lowWtTable[dir] = 1;
                    highWtTable[dir] = 0;
                }
                else
                {
                    var exact = ExactIndex(simulatedDirs, dir);
                    if (exact >= 0)
                    {
                        // Exact simulated direction: a single direction at full weight.
                        lowIdxTable[dir] = exact;
                        highIdxTable[dir] = exact;
                        lowWtTable[dir] = 1;
                        highWtTable[dir] = 0;
                    }
                    else
                    {
                        var lo = NextLowerIndex(simulatedDirs, dir);
                        var hi = NextHigherIndex(simulatedDirs, dir);
                        var lowDir = simulatedDirs[lo];
                        var highDir = simulatedDirs[hi];
                        lowIdxTable[dir] = lo;
                        highIdxTable[dir] = hi;

                        // With a single simulated direction both searches return it, and the
                        // bracket collapses.
                        if (lowDir == highDir)
                        {
                            // The bracket degenerates to one direction: apply it once.
                            lowWtTable[dir] = 1;
                            highWtTable[dir] = 0;
                        }
                        else
                        {
                            var dLow = (double)AngularDistance(dir, lowDir);
                            var dHigh = (double)AngularDistance(dir, highDir);
                            var total = dLow + dHigh;
                            // The weights sum to 1 and the nearer direction gets more; for example
                            // 10 between 0 and 40 gives dLow 10, dHigh 30, so the low weight is
                            // 0.75 and the high weight 0.25. total is nonzero here since an exact
                            // match was handled above.
                            lowWtTable[dir] = 1.0 - (dLow / total);
                            highWtTable[dir] = 1.0 - (dHigh / total);
                        }
                    }
                }

                tableReady[dir] = true;
            }

            lowIdx[it] = lowIdxTable[dir];
            highIdx[it] = highIdxTable[dir];
            lowWt[it] = lowWtTable[dir];
            highWt[it] = highWtTable[dir];
        }

        return (lowIdx, highIdx, lowWt, highWt);
    }

    /// <summary>
    /// Annual wind speed per control point and hour: the hourly reference speed,
    /// scaled to the probe height with the neutral log law, times the Draft Factor
    /// blended between the bracketing simulated directions.
    /// </summary>
    /// <param name="spatialFactors">Draft Factors [controlPoint, direction] (see
    /// <see cref="ComputeSpatialFactors"/>).</param>
    /// <param name="simulatedDirs">The simulated wind directions, in degrees.</param>
    /// <param name="weatherWindSpeed">The hourly reference speed; at most 8760 hours are used.</param>
    /// <param name="weatherWindDir">The matching hourly reference directions, in degrees.</param>
    /// <param name="zRef">The height of the UNINFLUENCED reference wind speed [m].</param>
    /// <param name="z0">The reference terrain roughness length [m], > 0.</param>
    /// <param name="probeHeight">The probe height [m].</param>
    /// <param name="interpolate">False: one direction per hour (an exact match, else
    /// the nearest); true: the two bracketing directions blended by angular distance.</param>
    /// <returns>[controlPoint][hour] result vectors.</returns>
    public static float[][] ComputeAnnualWindSpeed(
        double[,] spatialFactors,
        int[] simulatedDirs,
        double[] weatherWindSpeed,
        int[] weatherWindDir,
        double zRef,
        double z0,
        double probeHeight = 1.8,
        bool interpolate = true)
    {
        var n0 = spatialFactors.GetLength(0);
        // Output is capped at one non-leap year; extra hours are ignored. weatherWindDir must have
        // at least this many entries.
        var hours = Math.Min(weatherWindSpeed.Length, HoursPerYear);

        var (lowIdx, highIdx, lowWt, highWt) = ComputeHourlyWeights(weatherWindDir, simulatedDirs, interpolate);

        var epwScaled = new double[hours];
        for (var r = 0; r < hours; r++)
        {
            // The height scaling is hourly and shared by all control points, so it is done once
            // outside the parallel loop.
            epwScaled[r] = ScaleABL(weatherWindSpeed[r], zRef, z0, probeHeight); // one per hour, not per control point
        }

        var windSpeed = new float[n0][];
        // Each iteration writes only its own row and reads shared arrays, so rows can fill in
        // parallel without locks.
        Parallel.For(0, n0, r =>
        {
            var windSpeed_n = new float[hours];
            for (var l = 0; l < hours; l++)
            {
                // spatialFactors columns must be in the same order as simulatedDirs, since the
                // weight indices point into that array.
                var spatialFactor = (spatialFactors[r, lowIdx[l]] * lowWt[l]) + (spatialFactors[r, highIdx[l]] * highWt[l]);
                windSpeed_n[l] = (float)(epwScaled[l] * spatialFactor);
            }

            windSpeed[r] = windSpeed_n;
        });
        return windSpeed;
    }

    /// <summary>
    /// Annual TKE per control point and hour: k = kDir * (u_scaled / uRef_scaled)^2
    /// for each bracketing direction, both speeds scaled to the probe height with the
    /// neutral log law, then blended with the same weights as the wind routine and
    /// clamped at zero.
    /// </summary>
    /// <param name="kPerDir">The per-direction TKE [controlPoint, direction],
    /// in simulated-direction order.</param>
    /// <param name="uRefPerDir">The reference speed of each simulated direction.</param>
    /// <exception cref="ArgumentException"><paramref name="uRefPerDir"/> has fewer
    /// entries than there are simulated directions.</exception>
    public static float[][] ComputeAnnualTke(
        double[,] kPerDir,
        int[] simulatedDirs,
        double[] weatherWindSpeed,
        int[] weatherWindDir,
        double[] uRefPerDir,
        double zRef,
        double z0,
        double probeHeight = 1.8,
        bool interpolate = true)
    {
        var n0 = kPerDir.GetLength(0);
        var n1 = kPerDir.GetLength(1);
        var hours = Math.Min(weatherWindSpeed.Length, HoursPerYear);
        // Checked before any work so a short array fails with a clear argument error instead of an
        // index error inside the parallel loop.
        if (uRefPerDir == null || uRefPerDir.Length < n1)
        {
            throw new ArgumentException("one reference speed per simulated direction is required", nameof(uRefPerDir));
        }

        var (lowIdx, highIdx, lowWt, highWt) = ComputeHourlyWeights(weatherWindDir, simulatedDirs, interpolate);

        // Per-direction reference speeds are scaled with the same log law as the hourly speed, so
        // the ratio below compares speeds at one height.
        var uRefAtProbe = new double[n1];
        for (var k = 0; k < n1; k++)
        {
            uRefAtProbe[k] = ScaleABL(uRefPerDir[k], zRef, z0, probeHeight);
        }

        var epwScaled = new double[hours];
        for (var r = 0; r < hours; r++)
        {
            epwScaled[r] = ScaleABL(weatherWindSpeed[r], zRef, z0, probeHeight);
        }

        var tke = new float[n0][];
        Parallel.For(0, n0, r =>
        {
            var tke_n = new float[hours];
            for (var l = 0; l < hours; l++)
            {
                var dirLow = lowIdx[l];
                var dirHigh = highIdx[l];
                // TKE scales with speed squared; for example kDir 0.5 with an hourly to reference
                // ratio of 2 gives 2.0. A zero or negative reference speed contributes 0 rather
                // than dividing by it.
                var kLow = uRefAtProbe[dirLow] > 0 ? kPerDir[r, dirLow] * Sq(epwScaled[l] / uRefAtProbe[dirLow]) : 0;
                var kHigh = uRefAtProbe[dirHigh] > 0 ? kPerDir[r, dirHigh] * Sq(epwScaled[l] / uRefAtProbe[dirHigh]) : 0;
                // The clamp keeps the blended TKE non-negative even if a negative input k appears.
                tke_n[l] = (float)Math.Max(kLow * lowWt[l] + kHigh * highWt[l], 0);
            }

            tke[r] = tke_n;
        });
        return tke;
    }

    private static double Sq(double x) => x * x;

    /// <summary>
    /// Spatial (Draft) Factors for the annual routines: the CFD speed at a control
    /// point divided by the UNINFLUENCED reference speed scaled to the probe height
    /// with the same log-law height ratio the wind routine uses.
    /// </summary>
    /// <param name="cfdSpeeds">[controlPoint, direction] speeds read back at the probe
    /// height, in simulated-direction order.</param>
    /// <param name="uRefPerDir">The UNINFLUENCED reference speed of each simulated
    /// direction.</param>
    public static double[,] ComputeSpatialFactors(
        double[,] cfdSpeeds,
        double[] uRefPerDir,
        double zRef,
        double z0,
        double probeHeight = 1.8)
    {
        var np = cfdSpeeds.GetLength(0);
        var dirCount = cfdSpeeds.GetLength(1);
        // Log-law ratio that scales a unit reference from z_ref to the probe height,
        // the same height correction ScaleABL applies.
        var scale = Math.Log((probeHeight + z0) / z0) / Math.Log((zRef + z0) / z0);
        var denom = new double[dirCount];
        for (var c = 0; c < dirCount; c++)
        {
            var v = uRefPerDir[c] * scale;
            // A floor of 1e-10 avoids division by zero for a zero reference speed, at the cost of
            // a very large factor.
            denom[c] = v < 1e-10 ? 1e-10 : v;
        }

        var factors = new double[np, dirCount];
        Parallel.For(0, np, p =>
        {
            for (var c = 0; c < dirCount; c++)
            {
                factors[p, c] = cfdSpeeds[p, c] / denom[c];
            }
        });
        return factors;
    }

    /// <summary>Annual Draft Factors per control point and hour: the spatial factor
    /// blended between the bracketing simulated directions (at most 8760 hours).</summary>
    public static float[][] ComputeAnnualFactors(
        double[,] spatialFactors,
        int[] simulatedDirs,
        int[] weatherWindDir,
        bool interpolate = true)
    {
        int np = spatialFactors.GetLength(0);
        // Hours come from the direction array here, since no speed array is passed.
        int hours = Math.Min(weatherWindDir.Length, HoursPerYear);
        var (lowIdx, highIdx, lowWt, highWt) = ComputeHourlyWeights(weatherWindDir, simulatedDirs, interpolate);
        var factors = new float[np][];
        Parallel.For(0, np, r =>
        {
            var factor_n = new float[hours];
            for (int l = 0; l < hours; l++)
            {
                factor_n[l] = (float)(spatialFactors[r, lowIdx[l]] * lowWt[l]
                    + spatialFactors[r, highIdx[l]] * highWt[l]);
            }
            factors[r] = factor_n;
        });
        return factors;
    }
}
