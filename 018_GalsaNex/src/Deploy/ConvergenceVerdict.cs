using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex.Deploy;

/// <summary>
/// The outcome of checking whether a running case has converged.
/// </summary>
public sealed class ConvergenceVerdict
{
    public ConvergenceStatus Status { get; init; }

    /// <summary>The case directory the verdict is about.</summary>
    public string CaseDir { get; init; }

    /// <summary>
    /// Null when no residuals file was located for the case.
    /// </summary>
    public string? ResidualsFile { get; init; }
    public string? SolverLog { get; init; }

    /// <summary>Which check declared convergence.</summary>
    public string? ConvergedBy { get; init; }

    public string? Source { get; init; }
    /// <summary>
    /// Nullable, so "not known" stays apart from time zero. EndTime is the configured end, while
    /// LatestTimeOnDisk is what was actually written.
    /// </summary>
    public double? LastIteration { get; init; }
    public double? EndTime { get; init; }

    /// <summary>The latest time directory actually on disk — distinct from EndTime.</summary>
    public double? LatestTimeOnDisk { get; init; }

    /// <summary>How many iterations were parsed from the log.</summary>
    public int IterationsParsed { get; init; }

    /// <summary>The solver's own convergence report, when there is one.</summary>
    public bool SolverReportedConverged { get; init; }
    /// <summary>
    /// SolverError and SolverCrashed are kept as separate flags from SolverEnded, so a run can end
    /// normally, end with an error, or stop without a clean end.
    /// </summary>
    public bool SolverEnded { get; init; }
    public bool SolverError { get; init; }
    public bool SolverCrashed { get; init; }

    public PlateauResult? Plateau { get; init; }
    public DivergenceResult? Divergence { get; init; }
    public StationarityVeto? Stationarity { get; init; }
    public FieldStationarityResult? FieldStationarity { get; init; }
    public MaxVelocityMonitor.CapEngagement? VelocityCap { get; init; }
    public string Message { get; init; }

    /// <summary>
    /// Exit-code convention: 0 converged, 3 plateaued, 4 diverging, 5 running,
    /// 6 solver stopped early, 7 can't tell.
    /// </summary>
    public int ExitCode => Status switch
    {
        ConvergenceStatus.Converged => 0,
        ConvergenceStatus.Plateaued => 3,
        ConvergenceStatus.Diverging => 4,
        ConvergenceStatus.Running => 5,
        ConvergenceStatus.Stopped => 6,
        _ => 7,
    };

    /// <summary>
    /// -1 means no count was recorded, as distinct from zero iterations.
    /// </summary>
    public int SolverIterationsLogged { get; init; } = -1;

    public IReadOnlyDictionary<string, double> LastResiduals { get; init; } = new Dictionary<string, double>();
}
