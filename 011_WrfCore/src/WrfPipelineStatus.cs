namespace Wrf.Core;

/// <summary>What WPS and WRF are doing, inferred from the files they have written.</summary>
public sealed class WrfPipelineStatus(string phase, double progress, bool isFinished, bool hasError,
    string? detail, double? wrfFraction)
{
    /// <summary>The script or the model that is working, or the one that stopped.</summary>
    public string Phase { get; } = phase;

    /// <summary>0..1.</summary>
    public double Progress { get; } = progress;

    /// <summary>WRF reported success; safe to read wrfout_d0N_* from this point.</summary>
    public bool IsFinished { get; } = isFinished;

    /// <summary>A script or the model logged a failure.</summary>
    public bool HasError { get; } = hasError;

    /// <summary>
    /// Human-readable note, such as the error line or the simulated time. It is null for most
    /// phases.
    /// </summary>
    public string? Detail { get; } = detail;

    /// <summary>Within WRF itself, 0..1, when it is running. The pipeline reserves its first 20% for the stages before it.</summary>
    public double? WrfFraction { get; } = wrfFraction;
}
