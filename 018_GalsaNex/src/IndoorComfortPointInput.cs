namespace GalsaNex;

/// <summary>
/// Raw indoor point input measured or exported from CFD at one spatial location.
/// </summary>
public sealed record IndoorComfortPointInput(
    double AirTempC,
    double AirSpeed,
    double MeanRadiantTempC,
    double RelativeHumidityPct,
    double? TurbulentKineticEnergy = null,
    double? TurbulenceIntensityPct = null,
    double? HeadTempC = null,
    double? AnkleTempC = null,
    double? NeckAirTempC = null,
    double? NeckAirSpeed = null);
