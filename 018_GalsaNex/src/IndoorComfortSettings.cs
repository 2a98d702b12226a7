namespace GalsaNex;

/// <summary>
/// Occupant and control settings for combined CT/DR evaluation.
/// </summary>
public sealed record IndoorComfortSettings(
    double MetabolicRateMet = 1.2,
    double ClothingClo = 0.5,
    Posture Posture = Posture.Sitting,
    bool ApplyRelativeAirSpeed = true,
    double? ControlTempC = null);
