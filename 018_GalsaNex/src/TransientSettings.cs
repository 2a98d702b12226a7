/*
 * Writes a PIMPLE transient setup into a Setting as entries for controlDict, fvSchemes and
 * fvSolution. Every number comes from an already resolved TransientProfile, and the turbulence
 * profile supplies the second field's name. Apply builds the three addresses once and passes them
 * to private helpers, each of which only adds entries. It then logs a summary, plus a note for
 * each value the profile flagged as defaulted.
 */
using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>
/// Applies a run's transient (PIMPLE) settings to a case: time controls, the time derivative
/// scheme, the PIMPLE dictionary, the final solvers, relaxation factors and field averaging.
/// </summary>
public static class TransientSettings
{
    /// <summary>
    /// When log is null nothing is logged, because every log write goes through the
    /// null-conditional operator; keepTimeSteps becomes controlDict's purgeWrite.
    /// </summary>
    public static void Apply(Setting setting, TransientProfile profile, TurbulenceModelProfile turbulence, int keepTimeSteps, StringBuilder log = null)
    {
        var controlDict = new Address(TopFolder.system, "controlDict");
        var fvSolution = new Address(TopFolder.system, "fvSolution");
        var fvSchemes = new Address(TopFolder.system, "fvSchemes");
        ApplyTimeControls(setting, profile, keepTimeSteps, controlDict);
        ApplyTimeDerivative(setting, profile, fvSchemes);
        ApplyPimple(setting, profile, fvSolution);
        ApplyFinalSolvers(setting, turbulence, fvSolution);
        ApplyRelaxation(setting, turbulence, fvSolution);
        ApplyAveraging(setting, profile, turbulence, controlDict);
        log?.AppendLine($"Solver algorithm: PIMPLE ({profile.Summary})");
        // TransientProfile.Resolve sets these flags: a duration that is not above zero becomes 600
        // s, and a missing window becomes half the duration.
        if (profile.DurationWasDefaulted)
            log?.AppendLine($"Duration not set - defaulted to {TransientProfile.Num(profile.Duration)} s. Set it from the domain flow-through time (L/U); several flow-throughs are needed before the statistics settle.");
        if (profile.AveragingWindowWasDefaulted)
            log?.AppendLine($"Averaging window not set - defaulted to {TransientProfile.Num(profile.AveragingWindow)} s " +
                $"({TransientProfile.DefaultWindowFraction:P0} of the run). The window damps the start-up " +
                $"transient exponentially; it does not exclude it (OpenFOAM 12 fieldAverage has no timeStart).");
    }

    /// <summary>
    /// deltaT is only the starting step: with adjustTimeStep on, the solver changes the step to
    /// keep maxCo and caps it at maxDeltaT. Example: a 600 s run gives writeInterval 600/20 = 30 s
    /// and maxDeltaT max(0.01, 3) = 3 s.
    /// </summary>
    private static void ApplyTimeControls(Setting setting, TransientProfile p, int keepTimeSteps, Address controlDict)
    {
        setting.AddEntry(new Entry(controlDict, new EntryKey("stopAt"), "endTime"));
        setting.AddEntry(new Entry(controlDict, new EntryKey("endTime"), TransientProfile.Num(p.Duration)));
        setting.AddEntry(new Entry(controlDict, new EntryKey("deltaT"), TransientProfile.Num(p.TimeStep)));
        setting.AddEntry(new Entry(controlDict, new EntryKey("writeControl"), "adjustableRunTime"));
        setting.AddEntry(new Entry(controlDict, new EntryKey("writeInterval"), TransientProfile.Num(p.WriteInterval)));
        setting.AddEntry(new Entry(controlDict, new EntryKey("adjustTimeStep"), "yes"));
        setting.AddEntry(new Entry(controlDict, new EntryKey("maxCo"), TransientProfile.Num(p.MaxCourant)));
        setting.AddEntry(new Entry(controlDict, new EntryKey("maxDeltaT"), TransientProfile.Num(p.MaxDeltaT)));
        // keepTimeSteps is cast to double for the entry value; in OpenFOAM, purgeWrite keeps only
        // that many written times, and 0 keeps all of them.
        setting.AddEntry(new Entry(controlDict, new EntryKey("purgeWrite"), (double)keepTimeSteps));
    }

    private static void ApplyTimeDerivative(Setting setting, TransientProfile p, Address fvSchemes)
    {
        setting.AddEntry(new Entry(fvSchemes, new EntryKey("ddtSchemes", "default"), p.DdtScheme));
    }

    /// <summary>
    /// pRefCell and pRefValue fix the pressure level at cell 0 to 0. The outer corrector count is 2
    /// on numerics levels up to 3 and 3 above that.
    /// </summary>
    private static void ApplyPimple(Setting setting, TransientProfile p, Address fvSolution)
    {
        var pimple = new Foamonary();
        pimple.AddValue("momentumPredictor", "yes");
        pimple.AddValue("nOuterCorrectors", Int(p.OuterCorrectors));
        pimple.AddValue("nCorrectors", Int(p.Correctors));
        pimple.AddValue("nNonOrthogonalCorrectors", Int(p.NonOrthogonalCorrectors));
        pimple.AddValue("pRefCell", Int(0));
        pimple.AddValue("pRefValue", Int(0));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("PIMPLE"), pimple));
    }

    /// <summary>
    /// PIMPLE uses the Final solvers on the last outer corrector. Tolerance 1e-12 with relTol 0 and
    /// minIter 1 forces at least one tight iteration. The last entry is epsilonFinal or omegaFinal,
    /// depending on the model.
    /// </summary>
    private static void ApplyFinalSolvers(Setting setting, TurbulenceModelProfile turbulence, Address fvSolution)
    {
        AddFinalSolver(setting, fvSolution, "pFinal", "PCG", "DIC");
        AddFinalSolver(setting, fvSolution, "UFinal", "PBiCGStab", "DILU");
        AddFinalSolver(setting, fvSolution, "kFinal", "PBiCGStab", "DILU");
        AddFinalSolver(setting, fvSolution, $"{turbulence.SecondField}Final", "PBiCGStab", "DILU");
    }

    private static void AddFinalSolver(Setting setting, Address fvSolution, string field, string solver, string preconditioner)
    {
        var entry = new Foamonary();
        entry.AddValue("solver", solver);
        entry.AddValue("preconditioner", preconditioner);
        entry.AddValue("tolerance", "1e-12");
        entry.AddValue("relTol", "0");
        entry.AddValue("minIter", Int(1));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("solvers", field), entry));
    }

    /// <summary>
    /// A factor of 1 leaves the final-iteration fields and equations unrelaxed; the field names
    /// match those in ApplyFinalSolvers.
    /// </summary>
    private static void ApplyRelaxation(Setting setting, TurbulenceModelProfile turbulence, Address fvSolution)
    {
        setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "fields", "pFinal"), "1"));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "equations", "UFinal"), "1"));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "equations", "kFinal"), "1"));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "equations", $"{turbulence.SecondField}Final"), "1"));
    }

    private static void ApplyAveraging(Setting setting, TransientProfile p, TurbulenceModelProfile turbulence, Address controlDict)
    {
        // The fieldAverage function object, built for the averaging window and the model's second field.
        setting.AddEntry(new Entry(controlDict, new EntryKey("functions", "fieldAverage"),
            FieldAverageFunctionObject.Build(p.AveragingWindow, turbulence.SecondField)));
    }

    /// <summary>
    /// Uses invariant culture, so integers are formatted the same way as the values written through
    /// TransientProfile.Num.
    /// </summary>
    private static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);
}
