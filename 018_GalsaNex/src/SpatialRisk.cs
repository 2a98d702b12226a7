namespace GalsaNex;

/// <summary>Per-seat infection risk via the quanta model.</summary>
/// <param name="QuantaPerM3">Per-seat infectious-quanta concentration, in q / m^3.</param>
/// <param name="ProbabilityPct">Per-seat infection probability, in percent.</param>
/// <param name="MeanProbabilityPct">Seat mean.</param>
/// <param name="MaxProbabilityPct">Worst (hottest) seat.</param>
/// <param name="WellMixedEquivalentPct">Field-wide reference single-value probability.</param>
/// <param name="MassBalanceRatio">Mass balance ratio — the record's integration check (~1.0).</param>
/// <param name="ScaledBy">Basis the record was scaled by.</param>
public sealed record SpatialRisk(
    IReadOnlyList<double> QuantaPerM3, IReadOnlyList<double> ProbabilityPct,
    double MeanProbabilityPct, double MaxProbabilityPct, double WellMixedEquivalentPct,
    double MassBalanceRatio, TracerScalingBasis ScaledBy = TracerScalingBasis.Emitter);
