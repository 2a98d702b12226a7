namespace GalsaNex;

/// <summary>
/// The answer <see cref="FunctionObjectReplay.For"/> gives for one function object type:
/// whether it can be run against an already-solved case.
/// </summary>
public sealed class ReplayVerdict
{
    public ReplayVerdict(ReplayKind kind, string why)
    {
        Kind = kind;
        // A null reason is stored as empty, so Why is never null.
        Why = why ?? string.Empty;
    }

    public ReplayKind Kind { get; }

    /// <summary>
    /// Why the object cannot be replayed or means something else when replayed; empty when
    /// there is nothing to say.
    /// </summary>
    public string Why { get; }

    /// <summary>
    /// True for any kind but <see cref="ReplayKind.NotReplayable"/>.
    /// </summary>
    /// <remarks>
    /// Whether the case names the module a <see cref="ReplayKind.NeedsSolverModule"/>
    /// object needs is decided by <see cref="PostProcessSolverModule.Refuse"/>.
    /// </remarks>
    public bool CanRun => Kind != ReplayKind.NotReplayable;

    /// <summary>
    /// Shorthand for the one kind whose answer is "after the module is known".
    /// </summary>
    public bool RequiresSolverModule => Kind == ReplayKind.NeedsSolverModule;
}

/// <summary>
/// Whether a function object's post-hoc run means the same as running it during a solve.
/// </summary>
/// <remarks>
/// Every route that runs function objects over an already-solved case asks here.
/// </remarks>
public static class FunctionObjectReplay
{
    /// <summary>One answer every route shares.</summary>
    public static ReplayVerdict For(string? type)
    {
        // A blank or missing type is treated as replayable.
        if (string.IsNullOrWhiteSpace(type)) return Fine;
        // Matching is ordinal and case-sensitive, so only surrounding whitespace is forgiven.
        var key = type.Trim();

        // Lookups run in this order, so a type named in two maps takes its verdict from the
        // earlier one.
        if (RunControl.TryGetValue(key, out var why)) return new(ReplayKind.NotReplayable, why);
        if (NeedsTheSolver.TryGetValue(key, out why)) return new(ReplayKind.NotReplayable, why);
        if (Reinterpreted.TryGetValue(key, out why)) return new(ReplayKind.DifferentMeaning, why);
        if (NeedsModel.TryGetValue(key, out why))
            return new(ReplayKind.NeedsSolverModule, why
                + " The replay command must carry -solver <module>, taken from the case's own controlDict; without it the run aborts before writing anything.");
        return Fine;
    }

    /// <summary>
    /// Every type any of the four maps names.
    /// </summary>
    public static IReadOnlyCollection<string> KnownTypes =>
        [.. RunControl.Keys, .. NeedsTheSolver.Keys, .. Reinterpreted.Keys, .. NeedsModel.Keys];

    /// <summary>
    /// One shared instance serves every replayable answer.
    /// </summary>
    private static readonly ReplayVerdict Fine = new(ReplayKind.Replayable, string.Empty);

    /// <summary>
    /// Controls a solve rather than measuring one.
    /// </summary>
    private static readonly Dictionary<string, string> RunControl = new(StringComparer.Ordinal)
    {
        ["setTimeStep"] = "it sets the solver's time step — there is no solver to set it on.",
        ["setDeltaT"] = "it sets the solver's time step — there is no solver to set it on.",
        ["stopAt"] = "it ends a running solve.",
        ["stopAtFile"] = "it ends a running solve.",
        ["stopAtClockTime"] = "it ends a running solve.",
        ["abort"] = "it aborts a running solve.",
        ["timeActivatedFileUpdate"] = "it swaps case files as a solve advances.",
        ["removeRegisteredObject"] = "it manages the solver's object registry.",
        ["runTimeControl"] = "it steers a running solve.",
    };

    /// <summary>
    /// Reports on state that exists only while the solver runs.
    /// </summary>
    private static readonly Dictionary<string, string> NeedsTheSolver = new(StringComparer.Ordinal)
    {
        ["residuals"] = "a residual is produced by the linear solve; no written field carries one.",
        ["solverInfo"] = "it reports the linear solver's own per-iteration statistics.",
        ["cumulativeContErr"] = "it accumulates continuity error across the solve's own steps.",
        ["time"] = "it reports the solve's wall-clock timing.",
        ["timeStep"] = "it reports the solve's own time-step history.",
    };

    /// <summary>
    /// Executes cleanly and writes a correctly-shaped file that is quietly wrong. See the
    /// Why strings for the field each computes over the written times.
    /// </summary>
    private static readonly Dictionary<string, string> Reinterpreted = new(StringComparer.Ordinal)
    {
        ["fieldAverage"] = "post-hoc it averages over the TIMES WRITTEN TO DISK, not over every step the solver took, so with a coarse writeInterval the mean is built from a handful of samples.",
        ["movingAverage"] = "post-hoc it averages over the times written to disk, not over the solver's own steps.",
        ["valueAverage"] = "post-hoc it averages over the times written to disk, not over the solver's own steps.",
    };

    /// <summary>
    /// Derives something from the momentum transport, and must be told which model to look
    /// in; without it OpenFOAM reports "No valid model for viscous stress calculation".
    /// The refusal turns on whether the CASE names a module, not on the type alone.
    /// </summary>
    private static readonly Dictionary<string, string> NeedsModel = new(StringComparer.Ordinal)
    {
        ["forces"] = "it needs the momentum-transport model to compute viscous stress.",
        ["forceCoeffs"] = "it needs the momentum-transport model to compute viscous stress.",
        ["yPlus"] = "it needs the momentum-transport model to evaluate the wall distance.",
        ["wallShearStress"] = "it needs the momentum-transport model to compute wall shear.",
        ["turbulenceIntensity"] = "it needs the momentum-transport model.",
        ["wallHeatTransferCoeff"] = "it needs the thermophysical model.",
        ["power"] = "it needs the momentum-transport model.",
    };
}
