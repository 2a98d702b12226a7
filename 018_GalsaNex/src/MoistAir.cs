using System;

namespace GalsaNex;

/// <summary>
/// Moist-air psychrometrics in one pure place: saturation vapour pressure over ice and water
/// (the Hyland–Wexler equations used by ASHRAE), humidity ratio, relative humidity and vapour
/// pressure. The humidity ratio conversion uses the ratio of the molar masses of water and dry
/// air, 0.621945.
/// </summary>
public static class MoistAir
{
    /// <summary>Standard atmosphere (Pa) — the fallback when no plausible pressure is given.</summary>
    public const double StandardPressure = 101325.0;

    /// <summary>The molar-mass ratio of water to dry air.</summary>
    public const double MolarMassRatio = 0.621945;

    // Hyland–Wexler coefficients over ice (below 0 °C).
    private const double I1 = -5.6745359e3;
    private const double I2 = 6.3925247;
    private const double I3 = -9.677843e-3;
    private const double I4 = 6.2215701e-7;
    private const double I5 = 2.0747825e-9;
    private const double I6 = -9.484024e-13;
    private const double I7 = 4.1635019;

    // Hyland–Wexler coefficients over liquid water (0 °C and above).
    private const double W1 = -5.8002206e3;
    private const double W2 = 1.3914993;
    private const double W3 = -4.8640239e-2;
    private const double W4 = 4.1764768e-5;
    private const double W5 = -1.4452093e-8;
    private const double W6 = 6.5459673;

    /// <summary>
    /// Saturation vapour pressure (Pa) at <paramref name="tempC"/>: over ice below 0 °C, over
    /// water at or above it. NaN at or below absolute zero, or for NaN input.
    /// </summary>
    public static double SaturationPressure(double tempC)
    {
        // Converting to kelvin first lets one test reject anything at or below absolute zero.
        var t = tempC + 273.15;
        if (t <= 0.0 || double.IsNaN(t))
        {
            return double.NaN;
        }

        // The branch tests tempC, not t, so exactly 0 °C uses the water equation.
        var lnPws = tempC < 0.0
            ? I1 / t + I2 + I3 * t + I4 * t * t + I5 * t * t * t + I6 * t * t * t * t + I7 * Math.Log(t)
            : W1 / t + W2 + W3 * t + W4 * t * t + W5 * t * t * t + W6 * Math.Log(t);
        return Math.Exp(lnPws);
    }

    /// <summary>
    /// True when <paramref name="pressurePa"/> lies within 31–120 kPa; any other pressure is
    /// replaced by <see cref="StandardPressure"/>.
    /// </summary>
    public static bool IsPlausiblePressure(double pressurePa)
    {
        // Bounds are inclusive; NaN fails both comparisons and so falls back to standard pressure.
        return pressurePa >= 31000 && pressurePa <= 120000;
    }

    /// <summary>
    /// Humidity ratio W (kg vapour / kg dry air) of air at <paramref name="tempC"/>, relative
    /// humidity <paramref name="relativeHumidityPercent"/> (clamped to 0..100), at
    /// <paramref name="pressurePa"/>. The reverse of <see cref="RelativeHumidityPercent"/>.
    /// </summary>
    public static double HumidityRatio(double tempC, double relativeHumidityPercent, double pressurePa = StandardPressure)
    {
        if (double.IsNaN(tempC) || double.IsNaN(relativeHumidityPercent))
        {
            return double.NaN;
        }
        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;
        // Out-of-range humidity is clamped rather than rejected: 120 % reads as saturated, -5 % as
        // dry.
        var phi = Math.Min(100.0, Math.Max(0.0, relativeHumidityPercent)) / 100.0;
        var pv = phi * SaturationPressure(tempC);
        if (double.IsNaN(pv))
        {
            return double.NaN;
        }
        // Cap the vapour pressure at 95% of the total so the ratio stays finite.
        pv = Math.Min(pv, p * 0.95);
        // With the 95 % cap, W is at most 0.621945 × 0.95 / 0.05 ≈ 11.8, never infinite.
        return MolarMassRatio * pv / (p - pv);
    }

    /// <summary>
    /// Relative humidity percent of air at <paramref name="tempC"/> carrying
    /// <paramref name="humidityRatio"/> (kg vapour / kg dry air) at <paramref name="pressurePa"/>.
    /// </summary>
    public static double RelativeHumidityPercent(double tempC, double humidityRatio, double pressurePa = StandardPressure)
    {
        if (double.IsNaN(tempC) || double.IsNaN(humidityRatio))
        {
            return double.NaN;
        }
        var ps = SaturationPressure(tempC);
        // Below absolute zero, or with no vapour, the result is 0 % rather than NaN.
        if (double.IsNaN(ps) || ps <= 0.0 || humidityRatio <= 0.0)
        {
            return 0.0;
        }
        // This inverts HumidityRatio only while its 95 % cap did not bite; a capped ratio does not
        // return the original humidity.
        return 100.0 * VapourPressure(humidityRatio, pressurePa) / ps;
    }

    /// <summary>
    /// Vapour pressure (Pa) of a mixture carrying <paramref name="humidityRatio"/> kg vapour per kg
    /// dry air at <paramref name="pressurePa"/>.
    /// </summary>
    public static double VapourPressure(double humidityRatio, double pressurePa = StandardPressure)
    {
        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;
        if (humidityRatio <= 0.0 || double.IsNaN(humidityRatio))
        {
            return 0.0;
        }
        // Inverse of W = 0.621945·pv/(p−pv): e.g. W = 0.01 at 101325 Pa gives pv ≈ 1603 Pa.
        return p * humidityRatio / (MolarMassRatio + humidityRatio);
    }
}
