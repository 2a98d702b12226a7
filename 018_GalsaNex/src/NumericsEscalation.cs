using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalsaNex.Deploy;

namespace GalsaNex;

/// <summary>
/// The solve's response to a convergence failure.
///
/// THE LADDER ESCALATES THE NUMERICS PATH, NOT THE DISCRETIZATION. A rung may change the under-relaxation,
/// the correctors, the linear-solver tolerances and the potentialFoam warm-up, but every rung keeps the
/// configured schemes — a retry may change how a solution is reached, never what it means
/// (see <see cref="DiscretizationIsConstant"/>).
/// </summary>
public static class NumericsEscalation
{
    /// <summary>
    /// Default scales of 1.0 with HoldCorrectors false leave the path as the weights give it,
    /// because WithHardenedPath then returns the profile unchanged.
    /// </summary>
    public sealed record Rung(string Name, NumericsWeights PathWeights, bool ForcePotentialFoam = false,
        double WarmupScale = 1.0, double RelaxationScale = 1.0, bool HoldCorrectors = false,
        bool AfterBlowupOnly = false);

    /// <summary>
    /// Rung 1 is the speed corner, rung 2 the default level-4 path, rungs 3..5 the robustness corner — the
    /// last two forcing a potentialFoam start, lengthening the warm-up and only used after a blow-up.
    /// Only the PATH weights move between rungs; the discretization is the configured profile's throughout.
    /// </summary>
    public static IReadOnlyList<Rung> Rungs { get; } = new Rung[]
    {
        new("fast", NumericsWeights.SpeedCorner),
        new("default", NumericsWeights.ForLevel(4)),
        new("robust", NumericsWeights.RobustnessCorner),
        // A robustness corner can still get bad initial conditions on a very bad geometry, so the 4th rung
        // also forces potentialFoam and doubles the warm-up.
        new("hardened", NumericsWeights.RobustnessCorner, ForcePotentialFoam: true, WarmupScale: 2.0,
            AfterBlowupOnly: true),
        // ...and when THAT still diverges, escalate the PATH harder with no discretization change: scale the
        // under-relaxation by two thirds so each restart takes gentler steps, triple the warm-up, and hold the
        // non-orthogonal correctors at their robustness value instead of converging them down.
        new("last-resort", NumericsWeights.RobustnessCorner, ForcePotentialFoam: true, WarmupScale: 3.0,
            RelaxationScale: 2.0 / 3.0, HoldCorrectors: true, AfterBlowupOnly: true),
    };

    /// <summary>The path weights of each rung, in ladder order.</summary>
    public static IReadOnlyList<NumericsWeights> PathRungs { get; } = Rungs.Select(r => r.PathWeights).ToArray();

    /// <summary>
    /// Matches the number of rungs, so a full run climbs every rung once. Attempts beyond the
    /// ladder keep reusing the last rung.
    /// </summary>
    public const int DefaultAttempts = 5;

    /// <summary>
    /// Attempts are 1-based and clamped, so 0 or a negative attempt gets "fast" and any attempt
    /// past the ladder gets "last-resort".
    /// </summary>
    public static Rung RungFor(int attempt) => Rungs[Clamp(attempt)];

    public static string RungName(int attempt) => RungFor(attempt).Name;

    /// <summary>The path weights of this attempt's rung.</summary>
    public static NumericsWeights PathWeightsFor(int attempt) => RungFor(attempt).PathWeights;

    /// <summary>
    /// The numerics profile for one linear-solve attempt: the configured profile's DISCRETIZATION kept exactly, with
    /// the rung's path (relaxation, correctors, tolerances, warm-up) applied on top. No configured profile means level 4.
    /// </summary>
    public static NumericsProfile ProfileFor(int attempt, NumericsProfile? configured)
    {
        // Same level-4 fallback as DiscretizationIsConstant, so its comparison checks against the
        // profile actually used here.
        configured ??= NumericsProfile.ForLevel(4);
        var rung = RungFor(attempt);
        // The path is built from the rung's weights alone and then hardened. Its schemes are
        // discarded by WithPathOf on the next line.
        var path = NumericsProfile.ForWeights(rung.PathWeights).WithHardenedPath(
            rung.RelaxationScale, rung.WarmupScale, rung.HoldCorrectors);
        // Schemes, Level and Weights come from the configured profile, and only relaxation,
        // correctors, tolerances and warm-up come from the path.
        return configured.WithPathOf(path);
    }

    /// <summary>
    /// Example output: "attempt 2/5 · numerics path 'default' · p …".
    /// </summary>
    public static string Describe(int attempt, int attempts, NumericsProfile? configured) =>
        $"attempt {attempt}/{attempts} · numerics path '{RungName(attempt)}' · {DescribePath(attempt, configured)}";

    /// <summary>The path of one rung, in the shape the history and the web app show.</summary>
    public static string DescribePath(int attempt, NumericsProfile? configured)
    {
        // The warm-up is shown only when it is lengthened. "0.#" prints 2.0 as "×2", with a '.'
        // decimal point in every culture.
        static string StartOf(Rung r) => (r.ForcePotentialFoam ? "potentialFoam start · " : "")
            + (r.WarmupScale > 1.0 ? $"warm-up ×{r.WarmupScale.ToString("0.#", CultureInfo.InvariantCulture)} · " : "");
        // The text comes from the same ProfileFor that feeds the restamp, so the history shows the
        // values that are written.
        var profile = ProfileFor(attempt, configured);
        return $"p {profile.PressureRelaxationText} / U {profile.MomentumRelaxationText} / turb {profile.TurbulenceRelaxationText} · " +
               $"{profile.NonOrthogonalCorrectors} corrector{(profile.NonOrthogonalCorrectors == 1 ? "" : "s")} · " +
               $"relTol p {profile.PressureRelTolText} / U {profile.MomentumRelTolText} · " +
               StartOf(RungFor(attempt)) + $"schemes unchanged ({profile.DivU})";
    }

    /// <summary>
    /// The correctness test: no rung may change what any solution MEANS. For every rung, the schemes this model
    /// writes into the case — div(phi,U), div(turb), gradSchemes, laplacianSchemes — must be identical to the
    /// configured profile's. Relaxation factors, correctors and solver tolerances are allowed to move.
    /// </summary>
    public static bool DiscretizationIsConstant(NumericsProfile? configured, out string? difference)
    {
        // Stays null when every rung keeps the schemes.
        difference = null;
        var atConfigured = configured ?? NumericsProfile.ForLevel(4);
        // One attempt per rung, since Clamp maps 1..Rungs.Count onto the rungs one-to-one.
        for (int attempt = 1; attempt <= Rungs.Count; attempt++)
        {
            var escalated = ProfileFor(attempt, configured);
            // The checks short-circuit, so only the first differing scheme of the first offending
            // rung is reported.
            if (Differs("div(phi,U)", atConfigured.DivU, escalated.DivU, attempt, ref difference)
                || Differs("div turbulence", atConfigured.DivTurbulence, escalated.DivTurbulence, attempt, ref difference)
                || Differs("gradSchemes", atConfigured.EffectiveGradSchemes, escalated.EffectiveGradSchemes, attempt, ref difference)
                || Differs("laplacianSchemes", atConfigured.LaplacianScheme, escalated.LaplacianScheme, attempt, ref difference))
                return false;
        }
        return true;
    }

    internal static bool Differs(string knob, string a, string b, int attempt, ref string? difference)
    {
        // Ordinal comparison, so a change in case or whitespace alone counts as a different
        // scheme.
        if (string.Equals(a, b, StringComparison.Ordinal)) return false;
        difference = $"{knob}: the study is configured for '{a}', rung {attempt} would write '{b}'";
        return true;
    }

    // ------------------------------------------------------------------ the decision

    private static readonly string[] StructuralTags =
    {
        "AGGLOMERATION FAILED", "MISSING INPUT", "INVALID FILE NAME", "MISSING SOLVER MODULE",
    };

    /// <summary>
    /// Every one of these fields gets the same TurbulenceRelaxation, whichever turbulence model the
    /// case uses.
    /// </summary>
    private static readonly string[] TurbulenceFields = { "k", "epsilon", "omega" };

    /// <summary>
    /// Whether a finished attempt is accepted, retried on the next rung, or fatal. Structural errors are fatal
    /// before anything else; a potentialFoam crash turns any verdict short of acceptance into an escalation.
    /// </summary>
    public static EscalationDecision Decide(ConvergenceStatus status, IReadOnlyList<string> parsedErrors,
        out string why, bool solverReportedConverged = true, int iterationsLogged = -1,
        StepTimeoutCause? stoppedBy = null, bool residualsRising = false, string? potentialFoamCrash = null)
    {
        // This runs before the status is looked at, so a structural error is fatal even for a
        // Converged run.
        var structural = FirstStructuralError(parsedErrors);
        if (structural is not null) { why = $"not a numerics failure — {structural}"; return EscalationDecision.Fatal; }

        var decision = DecideOnSolve(status, parsedErrors, out why, solverReportedConverged,
            iterationsLogged, stoppedBy, residualsRising);

        // The rungs after this one start from the uniform field when potentialFoam crashes, so a verdict that
        // does not accept the solve is escalated and names the crash.
        if (potentialFoamCrash is not null && decision != EscalationDecision.Accept)
        {
            // Keeps the solve's own reason after the crash text, so both causes reach the history.
            why = $"potentialFoam crashed before the solve ({potentialFoamCrash.Trim()}) — the rungs after this one " +
                  $"start from the uniform field without it; the solve itself: {why}";
            // This also overrides a Fatal verdict from the solve, e.g. a start-up failure, into an
            // escalation.
            return EscalationDecision.Escalate;
        }

        return decision;
    }

    private static EscalationDecision DecideOnSolve(ConvergenceStatus status, IReadOnlyList<string> parsedErrors,
        out string why, bool solverReportedConverged,
        int iterationsLogged, StepTimeoutCause? stoppedBy, bool residualsRising)
    {
        switch (status)
        {
            case ConvergenceStatus.Converged:
                // Converged may only mean "reached endTime". A retry must not accept that as the
                // deliverable — the solver has to have printed that the SOLUTION converged.
                if (!solverReportedConverged)
                {
                    why = "the solver reached endTime without printing that the solution converged";
                    return EscalationDecision.Escalate;
                }
                why = "converged"; return EscalationDecision.Accept;
            case ConvergenceStatus.Diverging:
                // Residuals rising. A gentler, better-initialised path is exactly what helps.
                why = "residuals diverged"; return EscalationDecision.Escalate;
            case ConvergenceStatus.Plateaued:
                // Residuals flat but above control: escalate to a path that damps more.
                why = "residuals plateaued above residualControl"; return EscalationDecision.Escalate;
            case ConvergenceStatus.Stopped:
                // Only an explicit 0 is a start-up failure. The default -1 (count unknown) falls
                // through to the crash check and escalates.
                if (iterationsLogged == 0)
                {
                    why = "the solver ended before its first iteration — a start-up failure, which no path knob is read early enough to fix";
                    return EscalationDecision.Fatal;
                }
                var crash = FirstCrash(parsedErrors);
                why = crash is not null
                    ? $"the solver crashed mid-run ({crash}) — a start that diverges is what a harder path is for"
                    : "the solver stopped without meeting residualControl";
                return EscalationDecision.Escalate;
            case ConvergenceStatus.Running:
                // Here an unknown count (-1) is fatal as well as 0, because a still-running log
                // with no iteration gives nothing to judge.
                if (iterationsLogged <= 0)
                {
                    why = iterationsLogged == 0
                        ? "the solver was stopped before its first iteration — a start-up failure, which no path knob is read early enough to fix"
                        : "the solver log has no End line and no iteration to judge from";
                    return EscalationDecision.Fatal;
                }
                // Example: "at least 1 iteration", "at least 12 iterations".
                var logged = $"at least {iterationsLogged} iteration{(iterationsLogged == 1 ? "" : "s")}";
                // A solve that had the whole budget and was still iterating with healthy residuals is too slow
                // for the budget, not a numerics failure — no rung would help it.
                if (stoppedBy == StepTimeoutCause.RanThroughout && !residualsRising)
                {
                    why = "the solver had the whole step budget, was iterating with healthy residuals and had logged "
                          + logged + " when the budget killed it — too slow for the budget, not a numerics failure: " +
                          "give the case more cores or raise --step-timeout";
                    return EscalationDecision.Fatal;
                }
                // No known cause keeps the generic wording.
                why = stoppedBy switch
                {
                    StepTimeoutCause.RanThroughout =>
                        "the solver's residuals were rising when the step budget killed it, after " + logged + " — a start that diverges is what a harder path is for",
                    StepTimeoutCause.MostlyPaused =>
                        "the machine, not the numerics, was paused under a solver that had logged " + logged + " when the step budget killed it — the retry takes the next rung",
                    _ => "the solver was stopped from outside after logging " + logged + ", before it could end",
                };
                return EscalationDecision.Escalate;
            // Any other status, including one with no residuals and no log.
            default:
                why = "no residual history and no solver log to judge from";
                return EscalationDecision.Fatal;
        }
    }

    /// <summary>
    /// The first solver-side crash, for a run that ended as Stopped — the error text from its "CRASH" or
    /// "MPI ABORT" marker on, so the reason can name it.
    /// </summary>
    internal static string? FirstCrash(IReadOnlyList<string>? parsedErrors)
    {
        if (parsedErrors is null) return null;
        foreach (var error in parsedErrors)
        {
            if (error is null) continue;
            // Each error is searched for "CRASH" first and "MPI ABORT" only if that is absent. The
            // first error in list order with either marker wins.
            var i = error.IndexOf("CRASH", StringComparison.Ordinal);
            if (i < 0) i = error.IndexOf("MPI ABORT", StringComparison.Ordinal);
            // Text before the marker is dropped, so the reason starts at the marker.
            if (i >= 0) return error[i..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Case-sensitive substring match against each tag. The whole trimmed error is returned, not
    /// just the tag.
    /// </summary>
    public static string? FirstStructuralError(IReadOnlyList<string>? parsedErrors)
    {
        if (parsedErrors is null) return null;
        foreach (var error in parsedErrors)
        {
            if (error is null) continue;
            foreach (var tag in StructuralTags)
                if (error.Contains(tag, StringComparison.Ordinal)) return error.Trim();
        }
        return null;
    }

    // ------------------------------------------------------------------ the path override

    /// <summary>
    /// The foamDictionary commands that write a rung onto a case directory — p, U, the turbulence fields,
    /// the corrector count and both tolerances — each appending its output to the log.
    /// </summary>
    public static IReadOnlyList<string> RestampCommands(NumericsProfile profile, string? log)
    {
        if (profile is null) throw new ArgumentNullException(nameof(profile));
        // Every command uses tee -a with 2>&1, so stderr is kept and repeated restamps accumulate
        // in the one log.
        log ??= "run_00r_restamp.txt";

        // Entry and value are wrapped in double quotes, so a value such as "limited 0.5" stays one
        // shell argument.
        string Set(string dict, string entry, string value, string e) =>
            $"foamDictionary {dict} -entry \"{entry}\" -set \"{value}\" 2>&1 | tee -a {e}";

        // Only path knobs are written. Schemes, the converged corrector count and the warm-up
        // fraction never appear in these commands.
        var commands = new List<string>
        {
            Set("system/fvSolution", "relaxationFactors/fields/p", profile.PressureRelaxationText, log),
            Set("system/fvSolution", "relaxationFactors/equations/U", profile.MomentumRelaxationText, log),
        };
        foreach (var field in TurbulenceFields)
            commands.Add(Set("system/fvSolution", "relaxationFactors/equations/" + field,
                profile.TurbulenceRelaxationText, log));
        commands.Add(Set("system/fvSolution", "SIMPLE/nNonOrthogonalCorrectors",
            profile.NonOrthogonalCorrectors.ToString(CultureInfo.InvariantCulture), log));
        commands.Add(Set("system/fvSolution", "solvers/p/relTol", profile.PressureRelTolText, log));
        commands.Add(Set("system/fvSolution", "solvers/U/relTol", profile.MomentumRelTolText, log));
        return commands;
    }

    /// <summary>
    /// Converts the 1-based attempt to a 0-based index, e.g. 0 → 0, 3 → 2, 9 → 4.
    /// </summary>
    private static int Clamp(int attempt) => Math.Clamp(attempt, 1, Rungs.Count) - 1;
}
