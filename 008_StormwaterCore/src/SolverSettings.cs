namespace Stormwater.Core;

/// <summary>
/// Settings for one solver run.
/// </summary>
public sealed class SolverSettings
{
    /// <summary>How long the rain falls and the surface drains.</summary>
    public double SimulationSeconds { get; init; } = 7200.0;

    /// <summary>Courant number for the timestep.</summary>
    public double Cfl { get; init; } = 0.7;

    /// <summary>
    /// How the edge of the grid is treated.
    /// </summary>
    public BoundaryMode Boundary { get; init; }

    /// <summary>
    /// Given no default, so it is zero unless set.
    /// </summary>
    public double DebrisFactor { get; init; }

    /// <summary>
    /// Below this depth a cell carries no water, no friction and no momentum.
    /// </summary>
    public double MinDepth { get; init; } = 1.0E-3;

    /// <summary>Upper bound on the timestep.</summary>
    public double MaxTimeStep { get; init; } = 10.0;

    /// <summary>Lower bound on the timestep.</summary>
    public double MinTimeStep { get; init; } = 0.0005;

    /// <summary>How often a full grid snapshot is kept for the playback scrubber.</summary>
    public double OutputIntervalSeconds { get; init; } = 300.0;

    /// <summary>Safety valve against a run that will not terminate.</summary>
    public int MaxSteps { get; init; } = 2000000;

    public SolverSettings() { }
}
