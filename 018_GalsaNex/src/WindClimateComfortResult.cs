namespace GalsaNex;

/// <summary>
/// Wind-comfort results for one period: a category per probe, the exceedances, and the threshold table used.
/// </summary>
public sealed class WindClimateComfortResult
{
    /// <summary>
    /// One entry per probe; null where no threshold category applies.
    /// </summary>
    public WindComfortThreshold?[] Categories { get; init; }
    public double[,] Exceedance { get; init; }
    public IReadOnlyList<WindComfortThreshold> Table { get; init; }
    public string PeriodLabel { get; init; }
}
