namespace GalsaNex;

using System;

/// <summary>
/// Local thermal-discomfort metrics (draught rate, vertical air-temperature
/// difference, operative temperature, effective draft temperature) using
/// ISO 7730 / ASHRAE 55 constants.
/// </summary>
public static class LocalDiscomfort
{
    /// <summary>Default turbulence intensity, %.</summary>
    public const double DefaultTurbulenceIntensityPct = 40.0;

    /// <summary>Lower clamp of the draught model's air speed, m/s.</summary>
    public const double DraughtMinimumSpeed = 0.05;

    /// <summary>ASHRAE 55 vertical-difference dissatisfaction limit.</summary>
    public const double AshraeVerticalPpdLimit = 5.0;

    // ADPI effective draft temperature constants.
    public const double EdtSpeedSlopeKPerMps = 7.655293088363954;
    /// <summary>
    /// Reference speed for the effective draft temperature; a local speed equal to it adds no speed
    /// term.
    /// </summary>
    public const double EdtReferenceSpeed = 0.1524;               // 30 fpm
    /// <summary>
    /// Lower edge of the ADPI comfort band in kelvin, exclusive in IsAdpiComfortable.
    /// </summary>
    public const double EdtLowerK = -1.6666666666666667;
    /// <summary>
    /// Upper edge of the ADPI comfort band in kelvin, also exclusive.
    /// </summary>
    public const double EdtUpperK = 1.1111111111111112;
    /// <summary>
    /// Local speed must stay strictly below this for a point to count as ADPI-comfortable.
    /// </summary>
    public const double EdtMaxSpeed = 0.3556;

    /// <summary>
    /// Draught rate DR (%) (ISO 7730):
    /// DR = (34 − t_a)(v − 0.05)^0.62 (0.37·v·Tu + 3.14), with v clamped to
    /// at least 0.05 m/s and the result to at most 100 %. A local air
    /// temperature at or above 34 °C gives DR = 0. Speed and turbulence
    /// intensity must be non-negative; inputs must be finite.
    /// </summary>
    public static double DraughtRate(
        double localAirTempC,
        double meanAirSpeed,
        double turbulenceIntensityPct)
    {
        RequireFinite(localAirTempC, nameof(localAirTempC));
        RequireFinite(meanAirSpeed, nameof(meanAirSpeed));
        RequireFinite(turbulenceIntensityPct, nameof(turbulenceIntensityPct));
        if (meanAirSpeed < 0.0)
            throw new ArgumentException("Air speed cannot be negative.", nameof(meanAirSpeed));
        if (turbulenceIntensityPct < 0.0)
            throw new ArgumentException("Turbulence intensity cannot be negative.", nameof(turbulenceIntensityPct));

        // Clamping before the subtraction keeps the base of the 0.62 power at zero or above;
        // slower air counts as 0.05 m/s and gives DR = 0.
        var v = Math.Max(meanAirSpeed, DraughtMinimumSpeed);
        var deltaT = 34.0 - localAirTempC;
        // At or above 34 °C the factor would turn the rate negative, so the rate is floored at
        // zero here.
        if (deltaT <= 0.0) return 0.0;

        // Example: 20 °C, 0.25 m/s, Tu 40 % gives 14 · 0.2^0.62 · (3.7 + 3.14), about 35.9 %. Only
        // the upper end is capped at 100.
        return Math.Min(
            deltaT * Math.Pow(v - DraughtMinimumSpeed, 0.62) * (0.37 * v * turbulenceIntensityPct + 3.14),
            100.0);
    }

    /// <summary>
    /// Local turbulence intensity Tu (%) from turbulent kinetic energy (m²/s²)
    /// and mean air speed (m/s): Tu = 100 · sqrt(2k/3) / U. With U at or
    /// below zero the intensity is undefined and NaN is returned. Inputs
    /// must be finite; k must be non-negative.
    /// </summary>
    public static double TurbulenceIntensityFromK(double k, double meanAirSpeed)
    {
        RequireFinite(k, nameof(k));
        RequireFinite(meanAirSpeed, nameof(meanAirSpeed));
        if (k < 0.0) throw new ArgumentException("Turbulent kinetic energy cannot be negative.", nameof(k));
        // Zero or negative mean speed would divide by zero or flip the sign, so NaN marks the
        // intensity as undefined rather than throwing.
        if (meanAirSpeed <= 0.0) return double.NaN;

        // Example: k = 0.015 m²/s² and U = 0.5 m/s give sqrt(0.01) = 0.1 and Tu = 20 %.
        return 100.0 * Math.Sqrt(2.0 * k / 3.0) / meanAirSpeed;
    }

    /// <summary>
    /// Vertical-difference dissatisfaction PD (%) for a head-minus-ankle air
    /// temperature difference (K):
    /// PD = 100 / (1 + exp(5.76 − 0.856 · deltaT)). Non-finite input throws.
    /// </summary>
    public static double VerticalDifferencePd(double headMinusAnkleK)
    {
        RequireFinite(headMinusAnkleK, nameof(headMinusAnkleK));
        // Logistic curve: a 0 K difference gives about 0.3 %, and 6.73 K gives 50 %.
        return 100.0 / (1.0 + Math.Exp(5.76 - 0.856 * headMinusAnkleK));
    }

    /// <summary>
    /// PPD (%) from the thermal sensation vote and the vertical temperature
    /// gradient in K/m:
    /// (c/(1 + c) − 0.345)·100 with c = exp(0.13(TSV − 1.91)² + 0.15·gradient − 1.6).
    /// Non-finite inputs throw.
    /// </summary>
    public static double AshraeVerticalGradientPpd(double thermalSensation, double gradientKPerM)
    {
        RequireFinite(thermalSensation, nameof(thermalSensation));
        RequireFinite(gradientKPerM, nameof(gradientKPerM));
        var c = Math.Exp(0.13 * Math.Pow(thermalSensation - 1.91, 2) + 0.15 * gradientKPerM - 1.6);
        // Subtracting 0.345 lets the result go below zero when c is small; it is not clamped.
        return (c / (1.0 + c) - 0.345) * 100.0;
    }

    /// <summary>
    /// Evaluation-height triple <c>(ankle, abdomen, head)</c> in metres above
    /// the floor: standing 0.1, 1.1, 1.7; otherwise (sitting) 0.1, 0.6, 1.1.
    /// </summary>
    public static (double ankleM, double abdomenM, double headM) Heights(Posture posture) =>
        posture switch
        {
            Posture.Standing => (0.1, 1.1, 1.7),
            _ => (0.1, 0.6, 1.1),
        };

    /// <summary>
    /// ISO 7730 operative temperature (°C) from air and mean-radiant
    /// temperatures (°C) and local air speed (m/s): A = sqrt(10·v);
    /// t_o = (A·t_a + t_r)/(1 + A). Speed must be finite and non-negative.
    /// </summary>
    public static double OperativeTemperatureIso(double airTempC, double meanRadiantTempC, double airSpeed)
    {
        RequireFinite(airTempC, nameof(airTempC));
        RequireFinite(meanRadiantTempC, nameof(meanRadiantTempC));
        RequireFinite(airSpeed, nameof(airSpeed));
        if (airSpeed < 0.0) throw new ArgumentException("Air speed cannot be negative.", nameof(airSpeed));

        // Example: v = 0.1 m/s gives A = 1, so t_o is the plain mean of air and radiant
        // temperature.
        var a = Math.Sqrt(10.0 * airSpeed);
        return (airTempC * a + meanRadiantTempC) / (1.0 + a);
    }

    /// <summary>
    /// ASHRAE 55 operative temperature (°C): the weighted average of air and
    /// mean-radiant temperature (°C), with the weight on air 0.5 for air
    /// speed &lt; 0.2 m/s, 0.6 at 0.2–0.6 m/s, and 0.7 above. Inputs must be
    /// finite.
    /// </summary>
    public static double OperativeTemperatureAshrae(double airTempC, double meanRadiantTempC, double airSpeed)
    {
        RequireFinite(airTempC, nameof(airTempC));
        RequireFinite(meanRadiantTempC, nameof(meanRadiantTempC));
        RequireFinite(airSpeed, nameof(airSpeed));

        // Band edges belong to the upper band: exactly 0.2 m/s takes 0.6 and exactly 0.6 m/s takes
        // 0.7. Negative speed is not rejected and falls in the 0.5 band.
        double weightOnAir = airSpeed < 0.2 ? 0.5 : airSpeed < 0.6 ? 0.6 : 0.7;
        return weightOnAir * airTempC + (1.0 - weightOnAir) * meanRadiantTempC;
    }

    /// <summary>
    /// Relative air speed: air speed (m/s) increased by 0.3·(metabolic rate − 1)
    /// for metabolic rates above 1 met (unchanged otherwise), rounded to
    /// three decimals (toward the even digit). Inputs must be finite.
    /// </summary>
    public static double RelativeAirSpeed(double airSpeed, double metabolicRateMet)
    {
        RequireFinite(airSpeed, nameof(airSpeed));
        RequireFinite(metabolicRateMet, nameof(metabolicRateMet));
        // At or below 1 met the speed is returned unrounded; only the raised speed is rounded.
        return metabolicRateMet <= 1.0
            ? airSpeed
            : Math.Round(airSpeed + 0.3 * (metabolicRateMet - 1.0), 3, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Effective draft temperature (K) for a local air speed (m/s):
    /// θ = (t_x − t_c) − EdtSpeedSlopeKPerMps·(v_x − EdtReferenceSpeed),
    /// where t_x and t_c are local and control air temperatures (°C).
    /// Inputs must be finite.
    /// </summary>
    public static double EffectiveDraftTemperature(double localAirTempC, double controlTempC, double localAirSpeed)
    {
        RequireFinite(localAirTempC, nameof(localAirTempC));
        RequireFinite(controlTempC, nameof(controlTempC));
        RequireFinite(localAirSpeed, nameof(localAirSpeed));

        // Example: 1 K warmer than control at 0.3 m/s gives 1 − 7.655·0.1476, about −0.13 K.
        return localAirTempC - controlTempC - EdtSpeedSlopeKPerMps * (localAirSpeed - EdtReferenceSpeed);
    }

    /// <summary>
    /// <c>true</c> if the effective draft temperature is between EdtLowerK
    /// and EdtUpperK and the local air speed is below EdtMaxSpeed.
    /// </summary>
    public static bool IsAdpiComfortable(double effectiveDraftTempK, double localAirSpeed) =>
        effectiveDraftTempK > EdtLowerK && effectiveDraftTempK < EdtUpperK && localAirSpeed < EdtMaxSpeed;

    private static void RequireFinite(double v, string name)
    {
        // double.IsFinite would also do; infinities are rejected along with NaN.
        if (double.IsNaN(v) || double.IsInfinity(v))
            throw new ArgumentException($"{name} must be a finite number (got {v}).", name);
    }
}
