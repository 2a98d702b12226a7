using System.Collections.Generic;

namespace GUI.Library;

/// Climate-classification rules: the thresholds a strategy tests a sample against, and
/// which wet-bulb-based strategies need the extra psychrometric computation.
public sealed record ClimateStrategy
(
    /// Strategy name as shown on the legend.
    ///
    /// Nominal classification label for the chart legend and threshold lookup
    string Name,

    /// Legend swatch colour as 0xAARRGGBB.
    ///
    /// 32-bit ARGB -- legend and marker colour
    uint Argb,

    /// Whether the strategy is passive.
    ///
    /// True -> Passive strategy
    bool Passive,

    /// Inclusive lower bound, dry-bulb temperature (degrees C).
    ///
    /// Length -> Minimum dry-bulb temperature (degrees C)
    double MinTempC = double.NegativeInfinity,

    /// Inclusive upper bound, dry-bulb temperature (degrees C).
    ///
    /// Length -> Maximum dry-bulb temperature (degrees C)
    double MaxTempC = double.PositiveInfinity,

    /// Inclusive lower bound, humidity ratio (kg water / kg dry air).
    ///
    /// Ratio (kg H2O / kg dry air) -> Minimum humidity ratio
    double MinHumidityRatio = 0.0,

    /// Inclusive upper bound, humidity ratio (kg water / kg dry air).
    ///
    /// Ratio (kg H2O / kg dry air) -> Maximum humidity ratio
    double MaxHumidityRatio = double.PositiveInfinity,

    /// Inclusive lower bound, relative humidity (percent).
    ///
    /// Percent -> Minimum relative humidity (percent)
    double MinRhPercent = 0.0,

    /// Inclusive upper bound, relative humidity (percent).
    ///
    /// Percent -> Maximum relative humidity (percent)
    double MaxRhPercent = 100.0,

    /// Inclusive upper bound, wet-bulb temperature (degrees C).
    ///
    /// Length -> Maximum wet-bulb temperature (degrees C)
    double MaxWetBulbC = double.PositiveInfinity
)
{
    /// Note -> Whether the strategy uses wet-bulb temperature to test.
    public bool NeedsWetBulb => !double.IsPositiveInfinity(MaxWetBulbC);

    /// Note -> Whether the strategy contains the sample.
    ///
    /// Celsius -> Sample dry-bulb temperature (degrees Celsius)
    /// Percentage -> Sample relative humidity (Percentage)
    /// Humidity -> Sample humidity ratio (kg per kg)
    /// True -> Whether the sample fits this strategy
    public bool Contains(double tempC, double rhPercent, double humidityRatio, double wetBulbC) =>
        tempC >= MinTempC && tempC <= MaxTempC
        && humidityRatio >= MinHumidityRatio && humidityRatio <= MaxHumidityRatio
        && rhPercent >= MinRhPercent && rhPercent <= MaxRhPercent
        && (double.IsPositiveInfinity(MaxWetBulbC) || wetBulbC <= MaxWetBulbC);
}

/// Note -> Givoni strategy rows and the first-match classifier.
public static class ClimateStrategies
{
    /// Step -> Passive-cooling humidity cap (kg water / kg dry air)
    public const double PassiveCoolingHumidityCap = 0.017;

    /// Returns index of first Givoni row the sample fits, or -1 for dead area.
    public static int Classify(IReadOnlyList<ClimateStrategy> strategies,
                               double tempC, double rhPercent, double humidityRatio, double pressurePa = 101325)
    {
        // A null list classifies every sample as dead area, index -1.
        if (strategies is null) return -1;
        // NaN marks the wet-bulb as not yet computed. It is computed at most once per sample, and
        // only when a row that needs it is reached, because rows without a wet-bulb limit never
        // read it.
        var wetBulb = double.NaN;
        for (var i = 0; i < strategies.Count; i++)
        {
            var strategy = strategies[i];
            if (strategy.NeedsWetBulb && double.IsNaN(wetBulb)) wetBulb = Psychrometrics.WetBulbC(tempC, rhPercent, pressurePa);
            // The first row that contains the sample wins, so the list order decides overlaps.
            // Example: 27 °C at 0.008 kg/kg fits both Comfort and Natural ventilation and returns
            // Comfort's index 0, since both bounds are inclusive.
            if (strategy.Contains(tempC, rhPercent, humidityRatio, wetBulb)) return i;
        }
        // A sample no row contains returns -1. With Cooling and Heating last, this happens only
        // when one of the earlier rows cannot take a sample that both of those also miss.
        return -1;
    }

    /// The comfort zone; listed first in Givoni.
    public static readonly ClimateStrategy Comfort =
        new("Comfort", 0xFF4C9A6B, Passive: true, MinTempC: 20.0, MaxTempC: 27.0, MinHumidityRatio: 0.004, MaxHumidityRatio: 0.012);

    /// Order-dependent on purpose: a sample inside several rows resolves to the row
    /// listed FIRST that contains it.
    public static readonly IReadOnlyList<ClimateStrategy> Givoni = new[]
    {
        Comfort,
        new ClimateStrategy("Internal heat gains",      0xFFC8A23C, Passive: true, MinTempC: 14.5, MaxTempC: 20.0, MinHumidityRatio: 0.004, MaxHumidityRatio: 0.012),
        new ClimateStrategy("Passive solar heating",    0xFFE08A2E, Passive: true, MinTempC: 10.5, MaxTempC: 14.5, MinHumidityRatio: 0.004, MaxHumidityRatio: 0.012),
        new ClimateStrategy("Natural ventilation",      0xFF3E8FC4, Passive: true, MinTempC: 27.0, MaxTempC: 32.0, MinHumidityRatio: 0.0, MaxHumidityRatio: 0.017),
        new ClimateStrategy("Thermal mass",             0xFF2E6E9E, Passive: true, MinTempC: 27.0, MaxTempC: 33.0, MinHumidityRatio: 0.0, MaxHumidityRatio: 0.017),
        new ClimateStrategy("Mass + night ventilation", 0xFF6C63B5, Passive: true, MinTempC: 27.0, MaxTempC: 36.0, MinHumidityRatio: 0.0, MaxHumidityRatio: 0.017),
        new ClimateStrategy("Direct evaporative cooling", 0xFF34A0A4, Passive: true, MinTempC: 27.0, MaxRhPercent: 100.0, MaxWetBulbC: 22.0),
        new ClimateStrategy("Indirect evaporative cooling", 0xFF4FBFA8, Passive: true, MinTempC: 27.0, MaxRhPercent: 100.0, MaxWetBulbC: 24.0),
        new ClimateStrategy("Humidification",           0xFF9C7AB8, Passive: false, MinTempC: 10.5, MaxTempC: 27.0, MinHumidityRatio: 0.0, MaxHumidityRatio: 0.004),
        new ClimateStrategy("Dehumidification",         0xFFD87FA6, Passive: false, MinTempC: 20.0, MaxTempC: 27.0, MinHumidityRatio: 0.012),
        new ClimateStrategy("Cooling + dehumidification", 0xFF8C3A6B, Passive: false, MinTempC: 27.0, MaxHumidityRatio: double.PositiveInfinity, MinHumidityRatio: 0.012),
        new ClimateStrategy("Cooling",                  0xFFC94F4F, Passive: false, MinTempC: 27.0),
        new ClimateStrategy("Heating",                  0xFF7A6A5F, Passive: false, MaxTempC: 20.0)
    };
}
