using System;
using System.Collections.Generic;
using System.Linq;

namespace Wrf.Core;

/// <summary>
/// Total sky cover from surface shortwave: the clearness index against a clear-sky model, with the hours
/// that carry no signal of their own filled in.
/// </summary>
public static class CloudCover
{
    private const double KastenCoefficient = 0.75d;
    private const double KastenExponent = 3.4d;

    /// <summary>
    /// Cloud cover proxy from the clearness ratio: cloud fraction = ((1 − Kc) / 0.75)^(1/3.4), where
    /// Kc = GHI / (clear-sky GHI) — the inverse of Kasten's Kc = 1 − 0.75·N^3.4.
    /// Returns null when the clear-sky irradiance is 20 W/m2 or less.
    /// </summary>
    public static double? FromClearnessIndex(double globalHorizontal, double clearSkyGlobalHorizontal)
    {
        // Below 20 W/m2 of clear-sky irradiance the clearness ratio is mostly noise amplified by division,
        // so return null and let FillNight take over.
        if (clearSkyGlobalHorizontal <= 20)
            return null;

        // The ratio is clamped so that brighter-than-clear hours read as cover 0 rather than going
        // negative.
        var kc = Math.Clamp(globalHorizontal / clearSkyGlobalHorizontal, 0, 1);
        // For example Kc = 0.5 gives (0.5/0.75)^(1/3.4) ≈ 0.667^0.294 ≈ 0.89.
        return Math.Clamp(Math.Pow(Math.Clamp((1 - kc) / KastenCoefficient, 0, 1), 1 / KastenExponent), 0, 1);
    }

    /// <summary>Haurwitz (1945) clear-sky global horizontal irradiance, W/m2, at a given solar altitude (degrees).
    /// Returns 0 for non-positive altitude (the sun is at or below the horizon).</summary>
    public static double HaurwitzClearSky(double solarAltitudeDegrees)
    {
        if (solarAltitudeDegrees <= 0) return 0;

        var sinA = Math.Sin(solarAltitudeDegrees * Math.PI / 180);
        // For example, at 90° altitude this is 1098·e^−0.059 ≈ 1035 W/m2.
        return 1098 * sinA * Math.Exp(-0.059 / sinA);
    }

    /// <summary>
    /// Fills the hours that have no cloud-cover value of their own (nights, low sun) by carrying the last
    /// value forward. Hours before the first value take that first value; a series with no value at all
    /// takes <paramref name="fallback"/> throughout.
    /// </summary>
    public static double[] FillNight(IReadOnlyList<double?> daytimeValues, double fallback = 0.5)
    {
        var filled = new double[daytimeValues.Count];
        var daytimeValidValues = daytimeValues.Where(value => value.HasValue)
            .Select(value => value!.Value).ToList();
        // The series mean seeds the running value, but the leading-gap pass below replaces it.
        var runningValue = daytimeValidValues.Count > 0 ? daytimeValidValues.Average() : fallback;
        for (var i = 0; i < daytimeValues.Count; i++)
        {
            if (daytimeValues[i].HasValue)
                runningValue = daytimeValues[i]!.Value;
            filled[i] = runningValue;
        }

        // If there is no value, FirstOrDefault gives index 0. The guard below skips that case.
        var firstReliable = daytimeValues
            .Select((v, i) => (v, i))
            .FirstOrDefault(p => p.v.HasValue).i;
        // Leading hours take the first real value rather than the mean, so a run that starts at
        // night has no false step at dawn.
        if (daytimeValues.Count > 0 && !daytimeValues[0].HasValue && daytimeValidValues.Count > 0)
            for (var i = 0; i < firstReliable; i++)
                filled[i] = daytimeValues[firstReliable]!.Value;

        return filled;
    }
}
