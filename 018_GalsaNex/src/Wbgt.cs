namespace GalsaNex;

/// <summary>
/// Wet bulb globe temperature (ISO 7243) and the Japanese heat-stroke warning bands.
/// </summary>
public static class Wbgt
{
    /// <summary>Globe diameter [m] of the standard black globe.</summary>
    public const double GlobeDiameter = 0.15;

    /// <summary>Globe emissivity.</summary>
    public const double GlobeEmissivity = 0.95;

    /// <summary>Globe centre height [m].</summary>
    public const double GlobeHeight = 1.1;

    /// <summary>熱中症警戒アラートの基準値 [°C].</summary>
    public const double HeatStrokeAlertThreshold = 33.0;

    /// <summary>熱中症特別警戒アラートの基準値 [°C].</summary>
    public const double SpecialHeatStrokeAlertThreshold = 35.0;

    /// <summary>
    /// Lifts 10 m wind to the height of the globe by the logarithmic wind profile
    /// with a roughness length of 0.01 m.
    /// </summary>
    public static double WindAtGlobeFrom10m(double wind10m, double height = GlobeHeight)
        => wind10m * Math.Log10(height / 0.01) / Math.Log10(1000.0);

    /// <summary>
    /// Globe temperature [°C] from air temperature, mean radiant temperature [°C] and
    /// the wind speed at globe height: the globe's heat balance is solved in closed form
    /// and refined by two Newton steps. A negative or NaN wind gives NaN; still air
    /// gives the mean radiant temperature.
    /// </summary>
    public static double GlobeTemperature(double taC, double mrtC, double windAtGlobe)
    {
        if (double.IsNaN(windAtGlobe) || windAtGlobe < 0.0) return double.NaN;
        if (windAtGlobe == 0.0) return mrtC;

        double taK = taC + 273.15;
        double mrtK = mrtC + 273.15;
        // The globe's heat balance Tg⁴ + k·Tg = Tr⁴ + k·Ta is a quartic in kelvin; k folds the
        // convective coefficient (wind^0.6 over diameter^0.4) into the radiative term.
        double k = 1.1e8 * Math.Pow(windAtGlobe, 0.6)
                         / (GlobeEmissivity * Math.Pow(GlobeDiameter, 0.4));
        // With c as the constant term the quartic reads Tg⁴ + k·Tg + c = 0, which the resolvent
        // cubic below solves by Ferrari's method.
        double c = -(mrtK * mrtK * mrtK * mrtK) - k * taK;
        double d2 = 12.0 * c;
        double r = 27.0 * k * k;
        // The square root needs r² ≥ 4·d2³; since c is negative for any positive kelvin input, d2
        // is negative and the radicand stays positive.
        double cube = Math.Cbrt((r + Math.Sqrt(r * r - 4.0 * d2 * d2 * d2)) / 2.0);
        double y0 = 0.5 * Math.Sqrt((cube + d2 / cube) / 3.0);
        double tgk = -y0 + 0.5 * Math.Sqrt(-4.0 * y0 * y0 + k / y0);

        // The closed form loses digits through cancellation, so two Newton steps on the same
        // quartic restore precision; a non-finite start skips them and passes through.
        for (int i = 0; i < 2 && double.IsFinite(tgk); i++)
        {
            double fTg = tgk * tgk * tgk * tgk + k * tgk + c;
            // The derivative 4Tg³ + k is positive for positive Tg, so the step never divides by
            // zero in the physical range.
            tgk -= fTg / (4.0 * tgk * tgk * tgk + k);
        }

        return tgk - 273.15;
    }

    /// <summary>
    /// Wet bulb temperature [°C] (Stull 2011). <paramref name="rhPercent"/> is relative
    /// humidity in percent; see <see cref="StullValid"/> for the range of the fit.
    /// </summary>
    public static double WetBulbStull(double taC, double rhPercent)
    {
        double rh = rhPercent;
        // The fit is only meaningful inside StullValid's range; outside it a number is still
        // returned, so callers must check the range themselves.
        return taC * Math.Atan(0.151977 * Math.Sqrt(rh + 8.313659))
             + Math.Atan(taC + rh)
             - Math.Atan(rh - 1.676331)
             + 0.00391838 * Math.Pow(rh, 1.5) * Math.Atan(0.023101 * rh)
             - 4.686035;
    }

    /// <summary>
    /// True where the Stull expression is valid: −20…50 °C and 5…99 % relative humidity.
    /// </summary>
    public static bool StullValid(double taC, double rhPercent)
        => taC >= -20.0 && taC <= 50.0 && rhPercent >= 5.0 && rhPercent <= 99.0;

    /// <summary>
    /// Outdoor WBGT [°C] from air temperature [°C], relative humidity [%], wind at
    /// globe height [m/s] and mean radiant temperature [°C].
    /// <para>
    /// WBGT = 0.7 Tw + 0.2 Tg + 0.1 Td.
    /// </para>
    /// </summary>
    public static double Outdoor(double taC, double rhPercent, double windAtGlobe, double mrtC)
    {
        double tg = GlobeTemperature(taC, mrtC, windAtGlobe);
        return Combine(WetBulbStull(taC, rhPercent), tg, taC);
    }

    /// <summary>WBGT [°C] from the three already-evaluated temperatures.</summary>
    public static double Combine(double wetBulbC, double globeC, double taC)
        => 0.7 * wetBulbC + 0.2 * globeC + 0.1 * taC;

    /// <summary>
    /// Lower bounds [°C] of the five 熱中症予防 warning bands.
    /// </summary>
    public static readonly double[] JapanBandLowerBounds = { double.NegativeInfinity, 21, 25, 28, 31 };

    /// <summary>Names of the 5 bands, lowest first.</summary>
    public static readonly string[] JapanBandNames =
        { "Almost safe", "Caution", "Warning", "Severe warning", "Danger" };

    /// <summary>Index of the highest band whose lower bound is ≤ <paramref name="wbgtC"/> (0 = ほぼ安全 … 4 = 危険, NaN = −1).</summary>
    public static int JapanBand(double wbgtC)
    {
        if (double.IsNaN(wbgtC)) return -1;
        // Scanning from the top band down returns the highest bound met; the first bound is −∞, so
        // every non-NaN value is caught and the final return is never reached.
        for (int i = JapanBandLowerBounds.Length - 1; i >= 0; i--)
            if (wbgtC >= JapanBandLowerBounds[i]) return i;
        return 0;
    }

    /// <summary>
    /// NaN maps to −1, which would index out of range, so it is turned into text here.
    /// </summary>
    public static string JapanBandName(double wbgtC)
        => JapanBand(wbgtC) is var i && i >= 0 ? JapanBandNames[i] : "invalid value";
}
