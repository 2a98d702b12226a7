namespace GalsaNex;

using System;

/// <summary>
/// Standard effective temperature (SET) from the two-node model, the
/// ASHRAE 55 applicability envelope, and the SET thermal-sensation bands.
/// </summary>
public static class StandardEffectiveTemperature
{
    /// <summary>Default metabolic rate, met.</summary>
    public const double DefaultMet = 1.2;

    /// <summary>Default clothing insulation, clo.</summary>
    public const double DefaultClo = 0.5;

    /// <summary>
    /// SET (°C) for given air and mean-radiant temperatures (°C), air speed
    /// (m/s), relative humidity (%), metabolic rate (met), clothing (clo)
    /// and pressure (Pa), from the two-node model. NaN when any of the
    /// temperatures, speed, humidity, met or clo is non-finite.
    /// </summary>
    public static double Outdoor(
        double taC,
        double mrtC,
        double v,
        double rhPercent,
        double met = DefaultMet,
        double clo = DefaultClo,
        double pressurePa = 101325.0)
    {
        // Pressure is not checked here and goes on to the solver unchanged.
        if (!double.IsFinite(taC) || !double.IsFinite(mrtC) || !double.IsFinite(v) ||
            !double.IsFinite(rhPercent) || !double.IsFinite(met) || !double.IsFinite(clo))
        {
            return double.NaN;
        }

        // The fixed arguments 1.8258 and the rest are passed through as given. The result is taken
        // as standing posture whatever the caller's conditions.
        return GaggeTwoNode.Solve(taC, mrtC, v, rhPercent,
            met, clo, 0.0, 1.8258, pressurePa,
            Posture.Standing, 90.0, 500.0, default, 59).Set;
    }

    /// <summary>
    /// <c>true</c> when the inputs lie inside the ASHRAE 55 range: air and
    /// mean-radiant temperature 10–40 °C, air speed 0–2 m/s, 1–4 met and
    /// 0–1.5 clo.
    /// </summary>
    public static bool InsideAshrae55Envelope(double taC, double mrtC, double v, double met, double clo) =>
        taC >= 10.0 && taC <= 40.0 &&
        mrtC >= 10.0 && mrtC <= 40.0 &&
        v >= 0.0 && v <= 2.0 &&
        met >= 1.0 && met <= 4.0 &&
        clo >= 0.0 && clo <= 1.5;

    /// <summary>Index into <see cref="SensationNames"/> for a SET (°C); −1 for NaN.</summary>
    public static int SensationBand(double setC)
    {
        // NaN fails every comparison below and would otherwise fall through to band 0, so it is
        // caught first.
        if (double.IsNaN(setC)) return -1;
        // Scanning from the warmest bound down returns the highest band whose lower bound the
        // value reaches. Bounds must stay ascending and match SensationNames in length.
        for (var i = SensationLowerBounds.Length - 1; i >= 0; i--)
        {
            if (setC >= SensationLowerBounds[i]) return i;
        }
        // Not reached for non-NaN input, because the first bound is negative infinity and matches
        // everything else.
        return 0;
    }

    /// <summary>Thermal-sensation name for a SET (°C), or "invalid value".</summary>
    public static string SensationName(double setC)
    {
        var band = SensationBand(setC);
        // −1 is the only negative band value and maps to the fallback text.
        return band >= 0 ? SensationNames[band] : "invalid value";
    }

    /// <summary>Lower SET bound (°C) of each sensation band.</summary>
    public static readonly double[] SensationLowerBounds =
        { double.NegativeInfinity, 10.0, 14.5, 17.5, 22.2, 25.6, 30.0, 34.5, 37.5 };

    /// <summary>Sensation band names, coldest first.</summary>
    public static readonly string[] SensationNames =
        { "Very cold", "Cold", "Cool", "Slightly cool", "Comfortable", "Slightly warm", "Warm", "Hot", "Very hot" };
}
