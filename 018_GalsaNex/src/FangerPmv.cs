namespace GalsaNex;

/// <summary>
/// Result of Fanger PMV evaluation for one hourly comfort solution.
/// </summary>
/// <param name="Pmv">Predicted mean vote (-3 cold … +3 hot).</param>
/// <param name="Ppd">Predicted percentage dissatisfied (%).</param>
/// <param name="ClothingSurfaceTemp">Iterated clothing surface temperature (°C).</param>
/// <param name="Converged">Whether the clothing-surface iteration converged.</param>
public readonly record struct PmvResult(
    double Pmv,
    double Ppd,
    double ClothingSurfaceTemp,
    bool Converged);

/// <summary>
/// Fanger PMV/PPD thermal comfort for occupied spaces (ISO 7730:2005 / ASHRAE 55 equations).
/// </summary>
public static class FangerPmv
{
    /// <summary>1 met = 58.15 W/m².</summary>
    public const double MetToWattsPerM2 = 58.15;

    /// <summary>1 clo = 0.155 m²K/W.</summary>
    public const double CloToM2KPerW = 0.155;

    private const int MaxIterations = 150;
    private const double IterationTolerance = 0.00015;

    /// <summary>
    /// Evaluates PMV and PPD for one occupant / representative hour.
    /// </summary>
    /// <param name="metabolicRateMet">Metabolic rate (met).</param>
    /// <param name="externalWorkMet">External work (met), typically 0.</param>
    /// <param name="clothingClo">Clothing insulation (clo).</param>
    /// <param name="airTempC">Indoor air temperature (°C).</param>
    /// <param name="meanRadiantTempC">Mean radiant temperature (°C).</param>
    /// <param name="airVelocityMs">Relative air velocity at occupied zone (m/s).</param>
    /// <param name="relativeHumidityPct">Relative humidity (%), 0–100.</param>
    public static PmvResult Evaluate(
        double metabolicRateMet,
        double externalWorkMet,
        double clothingClo,
        double airTempC,
        double meanRadiantTempC,
        double airVelocityMs,
        double relativeHumidityPct)
    {
        double vapourPressurePa = VapourPressurePa(airTempC, relativeHumidityPct);
        return EvaluateWithVapourPressure(
            metabolicRateMet,
            externalWorkMet,
            clothingClo,
            airTempC,
            meanRadiantTempC,
            airVelocityMs,
            vapourPressurePa);
    }

    /// <summary>
    /// Variant using water vapour partial pressure (Pa) instead of RH — for heat strain replacement.
    /// </summary>
    public static PmvResult EvaluateWithVapourPressure(
        double metabolicRateMet,
        double externalWorkMet,
        double clothingClo,
        double airTempC,
        double meanRadiantTempC,
        double airVelocityMs,
        double vapourPressurePa)
    {
        // Every input is checked for NaN and infinity before any physics runs, so a bad value
        // throws with its own parameter name.
        foreach (var (name, value) in new (string Name, double Value)[]
                 {
                     (nameof(metabolicRateMet), metabolicRateMet),
                     (nameof(externalWorkMet), externalWorkMet),
                     (nameof(clothingClo), clothingClo),
                     (nameof(airTempC), airTempC),
                     (nameof(meanRadiantTempC), meanRadiantTempC),
                     (nameof(airVelocityMs), airVelocityMs),
                     (nameof(vapourPressurePa), vapourPressurePa),
                 })
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentException($"{name} must be a finite number (got {value}).", name);
            }
        }

        if (clothingClo < 0.0)
        {
            throw new ArgumentException("Clothing insulation cannot be negative.", nameof(clothingClo));
        }

        if (airVelocityMs < 0.0)
        {
            throw new ArgumentException("Air velocity cannot be negative.", nameof(airVelocityMs));
        }

        double metabolicRateWattsPerM2 = metabolicRateMet * MetToWattsPerM2;
        double externalWorkWattsPerM2 = externalWorkMet * MetToWattsPerM2;
        // Net heat production excludes external work; the respiration terms below still use gross
        // metabolic rate.
        double metabolicRate = metabolicRateWattsPerM2 - externalWorkWattsPerM2;

        double clothingInsulationM2KPerW = clothingClo * CloToM2KPerW;
        // The clothing area factor switches formula at 0.078 m²K/W (about 0.5 clo); the two
        // branches give nearly the same value there (about 1.10).
        double clothingAreaFactor = clothingInsulationM2KPerW <= 0.078
            ? 1.0 + 1.29 * clothingInsulationM2KPerW
            : 1.05 + 0.645 * clothingInsulationM2KPerW;

        // The forced-convection coefficient from air speed is kept as a floor, and the loop uses
        // whichever is larger, free or forced convection.
        double convectiveHeatTransferCoefficient = 12.1 * Math.Sqrt(airVelocityMs);
        double initConvectiveHeatTransferCoefficient = convectiveHeatTransferCoefficient;

        // Temperatures go to kelvin with 273 rather than 273.15 here and in the conversion back,
        // so the offsets cancel.
        double airTempKelvin = airTempC + 273.0;
        double radiantTempKelvin = meanRadiantTempC + 273.0;

        double targetSkinTemp = airTempKelvin + (35.5 - airTempC) / (3.5 * ((6.45 * clothingInsulationM2KPerW) + 0.1));

        double p1 = clothingInsulationM2KPerW * clothingAreaFactor;
        double p2 = p1 * 3.96;
        double p3 = p1 * 100.0;
        double p4 = p1 * airTempKelvin;
        double p5 = 308.7 - (0.028 * metabolicRate) + (p2 * Math.Pow(radiantTempKelvin / 100.0, 4.0));

        // The iteration works on kelvin/100. Starting the previous value at twice the current one
        // keeps the first convergence check from passing.
        double skinTempIter = targetSkinTemp / 100.0;
        double skinTempIterPrev = targetSkinTemp / 50.0;
        bool converged = false;

        for (int i = 0; i <= MaxIterations; i++)
        {
            if (Math.Abs(skinTempIter - skinTempIterPrev) <= IterationTolerance)
            {
                converged = true;
                break;
            }

            // Each step averages the previous and current estimates to damp oscillation in the
            // fourth-power radiation term.
            skinTempIterPrev = (skinTempIterPrev + skinTempIter) / 2.0;
            convectiveHeatTransferCoefficient = Math.Max(
                2.38 * Math.Pow(Math.Abs(100.0 * skinTempIterPrev - airTempKelvin), 0.25),
                initConvectiveHeatTransferCoefficient);

            // The loop can run MaxIterations+1 times; if it never meets the tolerance, the last
            // estimate is still used and Converged stays false.
            skinTempIter = (
                p5 +
                (p4 * convectiveHeatTransferCoefficient) -
                (p2 * Math.Pow(skinTempIterPrev, 4.0))) /
                (100.0 + (p3 * convectiveHeatTransferCoefficient));
        }

        double clothingSurfaceTempC = (100.0 * skinTempIter) - 273.0;

        double diffusionSweatLoss = 0.00305 * (5733.0 - (6.99 * metabolicRate) - vapourPressurePa);
        // Sweat loss applies only above 1 met of net activity; e.g. a net 70 W/m² gives
        // 0.42*(70-58.15)=4.98 W/m².
        double sweatSecretionLoss = metabolicRate > FangerPmv.MetToWattsPerM2
            ? 0.42 * (metabolicRate - FangerPmv.MetToWattsPerM2)
            : 0.0;
        double latentHeatLoss = 0.000017 * metabolicRateWattsPerM2 * (5867.0 - vapourPressurePa);
        double dryRespiration = 0.0014 * metabolicRateWattsPerM2 * (34.0 - airTempC);

        double radiativeHeatLoss = 3.96 * clothingAreaFactor *
            (Math.Pow(skinTempIter, 4.0) - Math.Pow(radiantTempKelvin / 100.0, 4.0));
        double convectiveHeatLoss = clothingAreaFactor * convectiveHeatTransferCoefficient *
            (clothingSurfaceTempC - airTempC);

        double heatLoss =
            diffusionSweatLoss + sweatSecretionLoss + latentHeatLoss + dryRespiration +
            radiativeHeatLoss + convectiveHeatLoss;

        // The sensitivity factor times the heat load gives PMV; a positive value means heat
        // production exceeds loss (warm side).
        double pmv = ((0.303 * Math.Exp(-0.036 * metabolicRateWattsPerM2)) + 0.028) * (metabolicRate - heatLoss);
        double ppd = PpdFromPmv(pmv);

        return new PmvResult(pmv, ppd, clothingSurfaceTempC, converged);
    }

    /// <summary>
    /// Computes Predicted Percentage Dissatisfied (%) from PMV.
    /// </summary>
    public static double PpdFromPmv(double pmv)
    {
        // PPD bottoms out at 5% when PMV is 0 and is symmetric in PMV.
        return 100.0 - (95.0 * Math.Exp(-0.03353 * Math.Pow(pmv, 4.0) - 0.2179 * pmv * pmv));
    }

    /// <summary>
    /// Water vapour partial pressure (Pa) from dry bulb temperature (°C) and relative humidity (%).
    /// </summary>
    public static double VapourPressurePa(double airTempC, double relativeHumidityPct)
    {
        // Pressure is in Pa; RH is a percentage, so 100% gives the full saturation pressure times
        // 10 from the kPa-based exponential.
        return relativeHumidityPct * 10.0 * Math.Exp(16.6536 - (4030.183 / (airTempC + 235.0)));
    }

    /// <summary>
    /// ISO 7730 comfort category (A/B/C) from PPD.
    /// </summary>
    public static string Category(double ppd)
    {
        // Thresholds are inclusive: a PPD of exactly 6.0 is A, and of 10.0 is B.
        return ppd switch
        {
            <= 6.0 => "A",
            <= 10.0 => "B",
            <= 15.0 => "C",
            _ => "Outside",
        };
    }

    /// <summary>
    /// Whether inputs are within the standard range for direct PMV application.
    /// </summary>
    public static bool IsWithinStandardRange(
        double metabolicRateMet,
        double clothingClo,
        double airTempC,
        double meanRadiantTempC,
        double airVelocityMs,
        double vapourPressurePa)
    {
        double metabolicRateWattsPerM2 = metabolicRateMet * MetToWattsPerM2;

        return metabolicRateWattsPerM2 is >= 46.0 and <= 232.0 &&
               clothingClo >= 0.0 && clothingClo <= 2.0 &&
               airTempC is >= 10.0 and <= 30.0 &&
               meanRadiantTempC is >= 10.0 and <= 40.0 &&
               airVelocityMs is >= 0.0 and <= 1.0 &&
               vapourPressurePa >= 0.0 && vapourPressurePa <= 2700.0;
    }
}
