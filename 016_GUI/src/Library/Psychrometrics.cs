using System;

namespace GUI.Library;

/// <summary>
/// Psychrometric properties of moist air, from which a climate file's dry-bulb
/// temperature and relative humidity values are placed on a psychrometric chart.
///
/// <para>
/// The saturation vapour pressure is the Hyland–Wexler formulation, the standard
/// used by ASHRAE for HVAC psychrometrics (ASHRAE Handbook —
/// Fundamentals, chapter on psychrometrics; coefficients given under
/// "Saturation Pressure over Liquid Water and Ice"). It distinguishes ice from
/// supercooled water, so the curve is the published one below freezing as well as
/// above it.
/// </para>
/// </summary>
public static class Psychrometrics
{
    /// <summary>Standard atmospheric pressure at sea level [Pa].</summary>
    public const double StandardPressure = 101_325.0;

    /// <summary>Ratio of the molar masses of water vapour and dry air.</summary>
    private const double MolarMassRatio = 0.621_945;

    // Hyland–Wexler coefficients: over ice below 0 °C, over liquid water above.
    private const double I1 = -5674.5359, I2 = 6.3925247, I3 = -0.009677843,
                         I4 = 6.2215701e-7, I5 = 2.0747825e-9, I6 = -9.484024e-13, I7 = 4.1635019;
    private const double W1 = -5800.2206, W2 = 1.3914993, W3 = -0.048640239,
                         W4 = 4.1764768e-5, W5 = -1.4452093e-8, W6 = 6.5459673;

    /// <summary>
    /// Saturation vapour pressure of water [Pa] at dry-bulb temperature
    /// <paramref name="tempC"/> [°C]. NaN for NaN input or a temperature at or
    /// below absolute zero.
    ///
    /// Hyland–Wexler, as published in the ASHRAE Handbook: the ice or water form
    /// is chosen by the temperature, and absolute temperature is used throughout.
    /// </summary>
    public static double SaturationPressure(double tempC)
    {
        var t = tempC + 273.15;
        // Kelvin at or below zero would break the 1/t and log terms.
        if (t <= 0 || double.IsNaN(t)) return double.NaN;

        // The choice between the ice and water forms depends on the Celsius sign, so exactly 0 °C
        // uses the water form.
        return tempC < 0
            ? Math.Exp(I1 / t + I2 + I3 * t + I4 * t * t + I5 * t * t * t + I6 * t * t * t * t + I7 * Math.Log(t))
            : Math.Exp(W1 / t + W2 + W3 * t + W4 * t * t + W5 * t * t * t + W6 * Math.Log(t));
    }

    /// <summary>
    /// Humidity ratio W [kg/kg] of moist air from dry-bulb temperature
    /// <paramref name="tempC"/> [°C] and relative humidity [%] at the site's
    /// pressure.
    ///
    /// <para>
    /// Relative humidity is clamped to [0,100]; an implausible pressure falls back
    /// to standard sea-level pressure.
    /// </para>
    /// </summary>
    public static double HumidityRatio(double tempC, double relativeHumidityPercent,
                                       double pressurePa = StandardPressure)
    {
        if (double.IsNaN(tempC) || double.IsNaN(relativeHumidityPercent)) return double.NaN;
        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;

        var phi = Math.Min(100, Math.Max(0, relativeHumidityPercent)) / 100.0;
        var pv = phi * SaturationPressure(tempC);
        if (double.IsNaN(pv)) return double.NaN;

        // Guard the denominator against φ = 100 % at the very top of the range.
        pv = Math.Min(pv, p * 0.95);
        return MolarMassRatio * pv / (p - pv);
    }

    /// <summary>
    /// Relative humidity [%] recovered from a dry-bulb temperature and a humidity
    /// ratio [kg/kg] at the site's pressure — the inverse of
    /// <see cref="HumidityRatio"/>. Returned in [0,100].
    /// </summary>
    public static double RelativeHumidityPercent(
        double tempC,
        double humidityRatio,
        double pressurePa = StandardPressure)
    {
        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;
        var pws = SaturationPressure(tempC);
        // Unusable input gives 0 % rather than NaN, so callers always get a drawable value.
        if (double.IsNaN(pws) || pws <= 0 || humidityRatio <= 0) return 0.0;
        var pv = p * humidityRatio / (MolarMassRatio + humidityRatio);
        return Math.Min(100.0, 100.0 * pv / pws);
    }

    /// <summary>
    /// A pressure is usable only if it lies between 31 kPa and 120 kPa: 0
    /// (missing), the 999999 sentinel (missing), or clearly unphysical values are
    /// rejected.
    /// </summary>
    public static bool IsPlausiblePressure(double pressurePa)
        => pressurePa >= 31_000 && pressurePa <= 120_000;

    /// <summary>
    /// Dew point temperature [°C] from dry-bulb temperature <paramref name="tempC"/>
    /// [°C] and relative humidity [%] — the temperature the air has to be cooled to
    /// for its vapour to begin condensing.
    ///
    /// Found by inverting <see cref="SaturationPressure"/>: the dew point is the
    /// temperature whose saturation pressure is the vapour pressure the air
    /// actually holds, φ × Pws(tdb). The pressure does not enter the result. NaN
    /// for NaN input or for zero relative humidity.
    /// </summary>
    public static double DewPointC(double tempC, double relativeHumidityPercent,
                                   double pressurePa = StandardPressure)
    {
        if (double.IsNaN(tempC) || double.IsNaN(relativeHumidityPercent)) return double.NaN;

        var phi = Math.Min(100, Math.Max(0, relativeHumidityPercent)) / 100.0;
        if (phi <= 0) return double.NaN; // dry air has no dew point

        var target = phi * SaturationPressure(tempC);

        // Bisect on the saturation curve itself rather than invert its algebraic
        // form. Pws is monotonic, so 80 halvings of a generous bracket resolve the
        // dew point far below display precision, over ice as well as over water.
        var lo = -100.0;
        // The upper bound is at least 100 °C, so any target below saturation at 100 °C stays
        // inside the bracket.
        var hi = Math.Max(tempC, 100.0);
        for (var i = 0; i < 80; i++)
        {
            var mid = (lo + hi) / 2;
            // Pws rising with temperature means a low value moves the lower bound up.
            if (SaturationPressure(mid) < target) lo = mid;
            else hi = mid;
        }
        return (lo + hi) / 2;
    }

    /// <summary>
    /// Wet-bulb temperature [°C] — the temperature at which the air, cooled
    /// adiabatically by evaporating liquid water into itself, reaches saturation.
    /// It lies between the dew point and the dry-bulb.
    ///
    /// Found by bisecting on the saturated humidity ratio until it matches the
    /// ratio of the air, at the site's pressure.
    /// </summary>
    public static double WetBulbC(double tempC, double relativeHumidityPercent,
                                  double pressurePa = StandardPressure)
    {
        if (double.IsNaN(tempC) || double.IsNaN(relativeHumidityPercent)) return double.NaN;

        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;
        var w = HumidityRatio(tempC, relativeHumidityPercent, p);
        if (double.IsNaN(w)) return double.NaN;

        // The bracket runs from the dew point (−100 °C when there is none) up to
        // the dry-bulb.
        var lo = DewPointC(tempC, relativeHumidityPercent, p);
        // With zero humidity there is no dew point, so the bracket starts at −100 °C.
        if (double.IsNaN(lo)) lo = -100;
        var hi = tempC;

        for (var i = 0; i < 80; i++)
        {
            var mid = (lo + hi) / 2;
            // The saturated ratio rises with the wet-bulb guess, so one below the air's W means
            // the wet-bulb lies higher.
            if (SaturatedHumidityRatioAt(mid, tempC, p) < w) lo = mid;
            else hi = mid;
        }
        return (lo + hi) / 2;
    }

    /// <summary>
    /// Humidity ratio [kg/kg] of air at dry-bulb <paramref name="tempC"/> whose
    /// wet-bulb temperature is <paramref name="wetBulbC"/>, solved directly rather
    /// than through <see cref="WetBulbC"/>'s bisection. Never negative.
    /// </summary>
    public static double HumidityRatioAtWetBulb(double tempC, double wetBulbC,
                                                double pressurePa = StandardPressure)
    {
        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;
        return Math.Max(0, SaturatedHumidityRatioAt(wetBulbC, tempC, p));
    }

    /// <summary>
    /// Specific volume [m³/kg of dry air] of the moist air.
    ///
    /// v = 0.287042 × (t + 273.15) × (1 + 1.607858 W) / (p / 1000).
    /// </summary>
    public static double SpecificVolume(double tempC, double humidityRatio,
                                        double pressurePa = StandardPressure)
    {
        var p = IsPlausiblePressure(pressurePa) ? pressurePa : StandardPressure;
        return 0.287042 * (tempC + 273.15) * (1 + 1.607858 * humidityRatio) / (p / 1000.0);
    }

    /// <summary>
    /// Enthalpy [kJ/kg of dry air] of the moist air.
    ///
    /// h = 1.006 t + W (2501 + 1.86 t). The first term is the sensible heat of the
    /// dry air; the second is the water vapour's — its latent heat at 0 °C plus its
    /// own sensible heat.
    /// </summary>
    public static double Enthalpy(double tempC, double humidityRatio)
        => 1.006 * tempC + humidityRatio * (2501 + 1.86 * tempC);

    /// <summary>
    /// Barometric pressure at elevation <paramref name="elevationM"/> [m] — the
    /// EnergyPlus "Standard Barometric Pressure" correlation.
    /// </summary>
    public static double PressureAtElevation(double elevationM)
        => StandardPressure * Math.Pow(1 - 2.25577e-5 * elevationM, 5.2559);

    /// <summary>
    /// Humidity ratio W [kg/kg] of air whose wet-bulb temperature is
    /// <paramref name="wetBulbC"/>, given the dry-bulb <paramref name="tempC"/> of
    /// the same air, from the saturated humidity ratio at the wet-bulb.
    ///
    /// Below 0 °C the ice form of the balance is used.
    /// </summary>
    private static double SaturatedHumidityRatioAt(double wetBulbC, double tempC, double pressurePa)
    {
        var pwsWb = SaturationPressure(wetBulbC);
        // Same 95 % cap as HumidityRatio, so the denominator cannot reach zero.
        var saturatedAtWb = MolarMassRatio * pwsWb / (pressurePa - Math.Min(pwsWb, pressurePa * 0.95));

        // The water and ice forms use different latent-heat constants, chosen by the wet-bulb
        // sign, with 0 °C itself using the water form.
        return wetBulbC >= 0
            ? ((2501 - 2.326 * wetBulbC) * saturatedAtWb - 1.006 * (tempC - wetBulbC))
              / (2501 + 1.86 * tempC - 4.186 * wetBulbC)
            : ((2830 - 0.24 * wetBulbC) * saturatedAtWb - 1.006 * (tempC - wetBulbC))
              / (2830 + 1.86 * tempC - 2.1 * wetBulbC);
    }
}
