namespace GalsaNex;

/// <summary>Well-mixed-room risk metrics, shown alongside the spatial per-seat risk.</summary>
/// <param name="TotalLossRatePerHour">Aggregate loss rate, /h.</param>
/// <param name="EffectiveRemovalM3PerHour">Effective removal air flow rate, m³/h.</param>
/// <param name="SteadyQuantaPerM3">Steady-state infectious-quanta concentration, q/m³.</param>
/// <param name="DoseSteadyQuanta">Exposure from the steady concentration.</param>
/// <param name="DoseTransientQuanta">Exposure with accumulation.</param>
/// <param name="ProbabilitySteadyPct">Infection probability from the steady dose, percent.</param>
/// <param name="ProbabilityTransientPct">Same with the transient dose.</param>
/// <param name="ExpectedNewInfections">Expected new cases.</param>
public sealed record WellMixedRisk(
    double TotalLossRatePerHour, double EffectiveRemovalM3PerHour,
    double SteadyQuantaPerM3, double DoseSteadyQuanta, double DoseTransientQuanta,
    double ProbabilitySteadyPct, double ProbabilityTransientPct, double ExpectedNewInfections);
