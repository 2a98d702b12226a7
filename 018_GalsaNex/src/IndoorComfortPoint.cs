namespace GalsaNex;

/// <summary>
/// Combined indoor thermal comfort and draught-rate result for a single point.
/// </summary>
public sealed record IndoorComfortPoint(
    double Pmv,
    double Ppd,
    double OperativeTempC,
    double RelativeAirSpeed,
    double TurbulenceIntensityPct,
    bool TurbulenceAssumed,
    double DraughtRatePct,
    double? VerticalDifferenceK,
    double? VerticalPdPct,
    double? AshraeVerticalPpdPct,
    double EffectiveDraftTempK,
    bool AdpiComfortable,
    string? IsoCategory,
    string? EnCategory,
    Ashrae55Outcome Ashrae55,
    bool WithinPmvRange,
    bool WithinDraughtRange);
