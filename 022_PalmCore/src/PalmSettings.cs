namespace Palm.Core;

/// <summary>Run settings for a PALM case: timing, inflow weather, output selection.</summary>
public sealed class PalmSettings
{
    /// <summary>
    /// Null leaves the core count unset here; nothing in the namelist builder reads it.
    /// </summary>
    public int? Cores { get; init; }

    /// <summary>
    /// Times are in seconds; the end time counts from the end of spinup, so 3600 simulates one hour
    /// after 1800 s of spinup.
    /// </summary>
    public double EndTime { get; init; } = 3600.0;

    public double SpinupTime { get; init; } = 1800.0;

    public double OutputInterval { get; init; } = 600.0;

    public double WindSpeed { get; init; } = 3.0;

    public double WindDirection { get; init; } = 270.0;

    /// <summary>Air temperature in °C.</summary>
    public double AirTemperature { get; init; } = 20.0;

    /// <summary>
    /// Surface specific humidity written as q_surface, for example 0.008 for 8 g per kg.
    /// </summary>
    public double SurfaceHumidity { get; init; } = 0.008;

    /// <summary>Whether the biometeorology (thermal comfort) output is produced.</summary>
    public bool Comfort { get; init; } = true;

    public string OriginDateTime { get; init; } = "2023-06-21 12:00:00 +00";

    public IReadOnlyList<string> OutputVariables { get; init; } = Array.Empty<string>();

    /// <summary>Height in metres of the horizontal output cross section.</summary>
    public double SliceHeight { get; init; } = 2.0;
}
