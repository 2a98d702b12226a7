namespace GalsaNex;

/// <summary>Room-level indoor comfort map computed at discrete evaluation points.</summary>
public sealed record IndoorComfortMap(
    IReadOnlyList<IndoorComfortPoint> Points,
    IndoorComfortSettings Settings,
    double ControlTempC,
    double AdpiPct,
    double MeanPmv,
    double MinPmv,
    double MaxPmv,
    double MeanPpd,
    double MaxDraughtRatePct,
    double? MaxVerticalDifferenceK,
    IReadOnlyDictionary<string, double> IsoCategoryPct,
    IReadOnlyDictionary<string, double> EnCategoryPct,
    double Ashrae55CompliantPct,
    int Ashrae55ElevatedSpeedPoints,
    bool VerticalEvaluated,
    int PointsOutsidePmvRange,
    int PointsOutsideDraughtRange);
