namespace Stormwater.Core;

/// <summary>
/// Flood hazard from depth and speed. The hazard rating is <c>HR = d × (v + 0.5) + DF</c> with depth d in
/// metres, speed v in m/s and a debris factor DF.
/// </summary>
public static class HazardRating
{
    /// <summary>The hazard rating for a cell: <c>d × (v + 0.5) + DF</c>.</summary>
    public static double Rating(double depthM, double speedMs, double debrisFactor = 0.0) =>
        depthM * (speedMs + 0.5) + debrisFactor;

    /// <summary>
    /// The hazard band for a cell. A cell shallower than 0.025 m reads None regardless of its rating; a NaN
    /// depth lets the rating decide. Otherwise: None when the rating is 0 or less; Low &lt; 0.75;
    /// Moderate &lt; 1.25; Significant &lt; 2.5; Extreme ≥ 2.5.
    /// </summary>
    public static HazardBand Band(double hazardRating, double depthM = double.NaN)
    {
        // The depth threshold wins over the rating, so shallow fast flow with a debris factor
        // still reads None.
        if (!double.IsNaN(depthM) && depthM < 0.025) return HazardBand.None;
        // Bands are half-open: a rating of exactly 0.75 is Moderate, 2.5 is Extreme.
        if (hazardRating <= 0) return HazardBand.None;
        if (hazardRating < 0.75) return HazardBand.Low;
        if (hazardRating < 1.25) return HazardBand.Moderate;
        if (hazardRating < 2.5) return HazardBand.Significant;
        return HazardBand.Extreme;
    }

    /// <summary>A short public-facing label for a band, matching its presentation legend.</summary>
    public static string Describe(HazardBand band) => band switch
    {
        HazardBand.None => "No hazard",
        HazardBand.Low => "Low — caution",
        HazardBand.Moderate => "Moderate — dangerous for some (children, elderly, infirm)",
        HazardBand.Significant => "Significant — dangerous for most people",
        HazardBand.Extreme => "Extreme — dangerous for all, including emergency services",
        _ => "Unknown",
    };

    /// <summary>Per-cell band for a result, using each cell's peak hazard and depth. Non-active cells keep the default band.</summary>
    public static HazardBand[] Bands(StormwaterResult result)
    {
        var bands = new HazardBand[result.MaxHazard.Length];
        for (var i = 0; i < bands.Length; i++)
            if (result.Dem.IsActive(i)) bands[i] = Band(result.MaxHazard[i], result.MaxDepthM[i]);
        return bands;
    }

    /// <summary>Area (CRS units squared) of active ground in each band for a result.</summary>
    public static Dictionary<HazardBand, double> AreaByBand(StormwaterResult result)
    {
        var totals = new Dictionary<HazardBand, double>();
        // Every band is listed, even those with no area, so callers see a zero rather than a
        // missing key.
        foreach (var band in Enum.GetValues<HazardBand>()) totals[band] = 0;
        var bands = Bands(result);
        for (var i = 0; i < bands.Length; i++)
            if (result.Dem.IsActive(i)) totals[bands[i]] += result.Dem.CellArea;
        return totals;
    }
}
