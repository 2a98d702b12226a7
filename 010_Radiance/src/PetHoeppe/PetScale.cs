namespace Radiance.PetHoeppe;

/// <summary>
/// PET thermal-stress band boundaries, mode-aware.
/// </summary>
/// <remarks>
/// The physics (metabolic rate, evaporative cooling) does not vary by region. Only the band boundaries differ:
/// <c>Temperate</c> uses the Western European convention (18-23 °C optimum);
/// <c>Humid</c> uses the Asian convention (26-30 °C optimum). This lets you compare simulations
/// from both regions and see how the same numbers are read differently against each regional band.
/// </remarks>
public static class PetScale
{
    /// <summary>
    /// Maps a numeric PET value to a mode-aware categorical scale value (-4…+4).
    /// </summary>
    /// <param name="petValue">The numeric PET value in °C.</param>
    /// <param name="climate">The regional convention (temperate Europe or humid tropical).</param>
    /// <returns>A category value in [-4, 4].</returns>
    public static int ThermalStressCategory(double petValue, Climate climate) => climate switch
    {
        Climate.Temperate => petValue switch
        {
            < 4.0 => -4,
            < 8.0 => -3,
            < 13.0 => -2,
            < 18.0 => -1,
            <= 23.0 => 0,
            <= 29.0 => 1,
            <= 35.0 => 2,
            <= 41.0 => 3,
            _ => 4,
        },
        _ => petValue switch
        {
            < 14.0 => -4,
            < 18.0 => -3,
            < 22.0 => -2,
            < 26.0 => -1,
            <= 30.0 => 0,
            <= 34.0 => 1,
            <= 38.0 => 2,
            <= 42.0 => 3,
            _ => 4,
        },
    };

    /// <summary>Maps a categorical integer (-4…+4) to a human-readable name.</summary>
    /// <remarks>
    /// The label is the same vocabulary in both climates — only the underlying numeric window
    /// differs.
    /// </remarks>
    public static string CategoryName(int category) => category switch
    {
        -4 => "Extreme cold stress",
        -3 => "Strong cold stress",
        -2 => "Moderate cold stress",
        -1 => "Slight cold stress",
        0 => "No thermal stress",
        1 => "Slight heat stress",
        2 => "Moderate heat stress",
        3 => "Strong heat stress",
        4 => "Extreme heat stress",
        _ => "Unknown",
    };

    /// <summary>Human-readable metric label suitable for axis titles and legends.</summary>
    public static string MetricName(Climate climate) => $"PET ({climate})";
}
