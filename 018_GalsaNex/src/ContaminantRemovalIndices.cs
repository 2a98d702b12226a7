namespace GalsaNex;

/// <summary>
/// Contaminant removal indices for one zone: overall, breathing zone and local values.
/// </summary>
public sealed record ContaminantRemovalIndices(double Overall, double BreathingZone,
    IReadOnlyList<double> Local);
