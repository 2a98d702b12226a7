namespace GalsaNex;

/// <summary>
/// Result of counting evaluation hours by a classifier function (PMV category, heat strain zone, etc.).
/// </summary>
/// <param name="HoursByCategory">Numeric category key → count of hours.</param>
/// <param name="HoursEvaluated">Number of valid hours included (denominator for %).</param>
public readonly record struct ClassifierBinResult(
    IReadOnlyDictionary<int, int> HoursByCategory,
    int HoursEvaluated);
