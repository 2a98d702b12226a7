namespace GalsaNex;

/// <summary>
/// Psychrometric relations mirrored from GalsaNex's porous runtime
/// (<c>HamMoistureModel.{getExactSaturationPressure,getCapillaryPressure}</c>), so the C# layer and the
/// solver agree and a sorption fixture has an in-process oracle.
/// </summary>
public static class HamPsychrometrics
{
    /// <summary>rho_w — the water density the runtime's moisture conversions assume (kg/m³).</summary>
    public const double WaterDensity = 1000.0;

    /// <summary>R_v — specific gas constant of water vapour (J/(kg·K)).</summary>
    public const double VapourGasConstant = 461.52390129744987;

    /// <summary>
    /// Exact saturation vapour pressure (Pa): p_sat = exp(65.8094 − 7066.27/T − 5.976·ln T), the runtime's
    /// fit — valid along the liquid band the HAM runtime supports.
    /// </summary>
    public static double SaturationVapourPressure(double temperatureK)
    {
        // The fit is only checked for 100–1000 K; it is not limited to the liquid band here.
        RequireTemperature(temperatureK);
        return Math.Exp(65.8094 - 7066.27 / temperatureK - 5.976 * Math.Log(temperatureK));
    }

    /// <summary>Vapour pressure (Pa) at a temperature and relative humidity (0–1).</summary>
    public static double VapourPressure(double temperatureK, double relativeHumidity)
    {
        // Only RH is checked here; the temperature is checked inside SaturationVapourPressure.
        RequireHumidity(relativeHumidity);
        return SaturationVapourPressure(temperatureK) * relativeHumidity;
    }

    /// <summary>Relative humidity (0–1) from a temperature and vapour pressure (Pa).</summary>
    public static double RelativeHumidity(double temperatureK, double vapourPressure)
    {
        // There is no upper bound, so a supersaturated pressure returns RH above 1.
        if (vapourPressure < 0)
            throw new ArgumentException("Vapour pressure cannot be negative.");
        // The temperature check happens inside the saturation call.
        return vapourPressure / SaturationVapourPressure(temperatureK);
    }

    /// <summary>
    /// Capillary pressure (Pa, a suction — negative below saturation) from a temperature and relative
    /// humidity: p_c = rho_w·R_v·T·ln(RH) — Kelvin's law. RH must lie in
    /// (0, 1]: RH = 0 would be infinite suction.
    /// </summary>
    public static double CapillaryPressure(double temperatureK, double relativeHumidity)
    {
        RequireTemperature(temperatureK);
        RequireHumidity(relativeHumidity);
        // RequireHumidity already admits 0, so this excludes it separately; ln(0) would be −∞.
        if (relativeHumidity <= 0)
            throw new ArgumentException("Relative humidity must be > 0 — RH = 0 is infinite suction.");
        // Example: at 293.15 K and RH 0.5, p_c ≈ 1000·461.52·293.15·(−0.693) ≈ −9.38e7 Pa.
        return WaterDensity * VapourGasConstant * temperatureK * Math.Log(relativeHumidity);
    }

    /// <summary>Relative humidity (0–1] whose Kelvin suction at <paramref name="temperatureK"/> is
    /// <paramref name="pc"/> (Pa, a suction — ≤ 0): the inverse of <see cref="CapillaryPressure"/>,
    /// RH = exp(pc/(rho_w·R_v·T)).</summary>
    public static double RelativeHumidityFromCapillaryPressure(double temperatureK, double pc)
    {
        RequireTemperature(temperatureK);
        // Zero is allowed and gives RH = 1; a positive pc would give RH above 1.
        if (pc > 0)
            throw new ArgumentException("Capillary pressure is a suction — it is <= 0.");
        return Math.Exp(pc / (WaterDensity * VapourGasConstant * temperatureK));
    }

    /// <summary>
    /// The range is wider than ChtBoundarySpec's (0, 1000], so a value like 50 K passes there and
    /// fails here.
    /// </summary>
    private static void RequireTemperature(double t)
    {
        // 100 K floor: below it this correlation has no physical meaning (and catches a °C value);
        // 1000 K ceiling.
        if (t < 100 || t > 1000)
            throw new ArgumentException($"Temperature {t} K is not physical (did a °C value miss the conversion?).");
    }

    private static void RequireHumidity(double rh)
    {
        // Both ends are inclusive; callers needing RH > 0 check that themselves.
        if (rh < 0 || rh > 1)
            throw new ArgumentException($"Relative humidity {rh} is outside 0-1 (a percentage that missed /100?).");
    }
}
