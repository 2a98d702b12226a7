/*
 * Turns wind-run options into a Setting of OpenFOAM dictionary entries across controlDict,
 * fvSolution, fvSchemes, momentumTransport, decomposeParDict and fvConstraints, and reads a
 * recorded pedestrian height back from run folders. BuildSetting runs a fixed chain of Apply
 * steps; each adds entries to the same Setting and, when a StringBuilder is given, appends log
 * lines describing its choice. Steps shared by steady and transient runs come first. A transient
 * algorithm then hands time stepping to TransientSettings and adds pFinal, while a steady one adds
 * iteration counts, residual control, coupling, warm-up and plateau stop. The Resolve helpers map
 * loose user text onto the listed choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaNex;

public static class WindRunSettings
{
    // The p linear solvers offered; the first is the default.
    public static readonly string[] PressureSolvers = { "GAMG", "PCG" };
    // "auto" takes the numerics profile's laplacian scheme; the two named
    // schemes are user overrides that win over the profile.
    public const string AutoLaplacian = "auto";
    /// <summary>
    /// auto must stay first, because DefaultLaplacianScheme and the fallbacks of
    /// ResolveLaplacianScheme take index 0, and the profile overload treats that value as deferring
    /// to the profile.
    /// </summary>
    public static readonly string[] LaplacianSchemes = { "auto", "limited 0.5", "corrected" };

    /// <summary>The default p linear solver: the first of <see cref="PressureSolvers"/>.</summary>
    public static string DefaultPressureSolver => PressureSolvers[0];

    /// <summary>
    /// The default laplacian choice: the first of <see cref="LaplacianSchemes"/>,
    /// which defers to the numerics profile.
    /// </summary>
    public static string DefaultLaplacianScheme => LaplacianSchemes[0];

    /// <summary>
    /// The numerics profile is resolved once and shared by numerics, linear solvers, warm-up and
    /// the transient profile, so they agree on one level. On the transient branch, iterations,
    /// writeInterval, convergenceTol, warmupIterations and autoStopPlateau are not used, and the
    /// method returns before any steady-only entry is added. An unknown meshQualityPreset throws
    /// from ApplyMeshQualityPreset, so no Setting is returned.
    /// </summary>
    public static Setting BuildSetting(int iterations, int writeInterval, int keepTimeSteps, string turbulenceModel, int numCPUs, string algorithm, int numericsLevel, bool ageOfAir, bool potentialFoam = true, StringBuilder log = null, int warmupIterations = 0, bool fieldMonitors = false, bool pedestrianAverage = false, double convergenceTol = 1e-4, bool pressureCoefficient = false, bool autoStopPlateau = false, double duration = -1, double timeStep = -1, double maxCourant = -1, double averagingWindow = -1, string pressureSolver = null, string laplacianScheme = null, NumericsWeights? numerics = null, int fieldMonitorInterval = 0, string meshQualityPreset = null, double pedestrianHeight = DefaultPedestrianHeight)
    {
        var setting = new Setting();
        bool transient = SolverCouplings.IsTransient(algorithm);
        var profile = NumericsProfile.Resolve(numericsLevel, numerics);
        ApplyYPlusMonitor(setting, fieldMonitorInterval);
        ApplyPressureCoefficient(setting, pressureCoefficient, log);
        ApplyTurbulenceModel(setting, turbulenceModel, log);
        ApplyDecomposition(setting, numCPUs);
        ApplyNumerics(setting, profile, log);
        ApplyMeshQualityPreset(setting, meshQualityPreset, log);
        ApplyLinearSolvers(setting, pressureSolver, laplacianScheme, profile, transient, log);
        ApplyAgeOfAir(setting, ageOfAir, log);
        ApplyPotentialFoam(setting, potentialFoam, log);
        ApplyFieldMonitors(setting, fieldMonitors, turbulenceModel, log);
        ApplyPedestrianHeight(setting, pedestrianHeight, log);
        // The average plane gets the resolved height, so it always sits at the same z as the
        // recorded pedestrianHeight, even when the requested height was replaced by the default.
        ApplyPedestrianAverage(setting, pedestrianAverage, ResolvePedestrianHeight(pedestrianHeight), log);
        if (transient)
        {
            TransientSettings.Apply(setting, TransientProfile.Resolve(duration, timeStep, maxCourant, averagingWindow, profile.Level), TurbulenceModelProfile.For(turbulenceModel), keepTimeSteps, log);
            ApplyFinalPressureSolver(setting, pressureSolver);
            return setting;
        }
        ApplyTimeControls(setting, iterations, writeInterval, keepTimeSteps);
        ApplyResidualControl(setting, convergenceTol, turbulenceModel, log);
        ApplyCoupling(setting, algorithm, log);
        ApplyWarmup(setting, warmupIterations, iterations, profile, log);
        ApplyAutoStopPlateau(setting, autoStopPlateau, log);
        return setting;
    }

    /// <summary>Layered selector: a user linear-solver override wins, else the numerics profile's relTol.</summary>
    static void ApplyLinearSolvers(Setting setting, string pressureSolver, string laplacianScheme, NumericsProfile profile, bool transient, StringBuilder log)
    {
        var pressure = ResolvePressureSolver(pressureSolver);
        var laplacian = ResolveLaplacianScheme(laplacianScheme, profile);
        // Only the log wording depends on this. Choosing the profile's own scheme by name, in any
        // letter case, is reported as coming from the profile.
        var overridden = !string.Equals(laplacian, profile.LaplacianScheme, StringComparison.OrdinalIgnoreCase);
        var fvSolution = new Address(TopFolder.system, "fvSolution");
        // The p block carries the profile's relTol. The transient pFinal from
        // ApplyFinalPressureSolver uses the same solver choice with relTol 0.
        setting.AddEntry(new Entry(fvSolution, new EntryKey("solvers", "p"), PressureSolverBlock(pressure, profile.PressureRelTolText)));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("solvers", "U", "relTol"), profile.MomentumRelTolText));
        var fvSchemes = new Address(TopFolder.system, "fvSchemes");
        setting.AddEntry(new Entry(fvSchemes, new EntryKey("laplacianSchemes", "default"), "Gauss linear " + laplacian));
        log?.AppendLine($"Linear solvers: p {pressure}{(transient ? " (+ pFinal)" : "")} relTol {profile.PressureRelTolText}, "
            + $"U relTol {profile.MomentumRelTolText}; laplacian Gauss linear {laplacian}"
            + (overridden ? " (explicit override of the numerics profile)" : " (from the numerics profile)"));
    }

    /// <summary>Transient's per-step pFinal solver, matching ApplyLinearSolvers's choice (relTol stays 0).</summary>
    static void ApplyFinalPressureSolver(Setting setting, string pressureSolver)
    {
        // Resolving again from the same text yields the same solver as the p block, since
        // ResolvePressureSolver depends only on its input.
        var solver = ResolvePressureSolver(pressureSolver);
        var fvSolution = new Address(TopFolder.system, "fvSolution");
        setting.AddEntry(new Entry(fvSolution, new EntryKey("solvers", "pFinal"), PressureSolverBlock(solver, "0")));
    }

    /// <summary>
    /// One p-block text, shared by the p solver and the per-step pFinal.
    /// </summary>
    public static Foamonary PressureSolverBlock(string solver, string relTol)
    {
        var block = new Foamonary();
        // Any text other than GAMG, in any case, including null or an unknown name, yields the PCG
        // block. Both callers here pass the output of ResolvePressureSolver, so only the two
        // listed names arrive from them.
        if (string.Equals(solver, "GAMG", StringComparison.OrdinalIgnoreCase))
        {
            block.AddValue("solver", "GAMG");
            block.AddValue("smoother", "GaussSeidel");
            block.AddValue("tolerance", "1e-06");
        }
        else
        {
            block.AddValue("solver", "PCG");
            block.AddValue("preconditioner", "DIC");
            block.AddValue("tolerance", "1e-12");
        }
        block.AddValue("relTol", relTol);
        block.AddValue("minIter", "1");
        return block;
    }

    /// <summary>
    /// Matches trimmed text against PressureSolvers ignoring case and returns the listed spelling,
    /// so " pcg " gives PCG. Blank or unlisted text gives the first entry, GAMG.
    /// </summary>
    public static string ResolvePressureSolver(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return DefaultPressureSolver;
        }
        var trimmed = text.Trim();
        foreach (var solver in PressureSolvers)
        {
            if (string.Equals(solver, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return solver;
            }
        }
        return DefaultPressureSolver;
    }

    /// <summary>
    /// Accepts either the bare tail or the full scheme text: "Gauss linear corrected" is stripped
    /// to corrected before matching. The match ignores case but not inner spacing, so "limited
    /// 0.5" with two spaces falls back to auto, as do blank and unknown text.
    /// </summary>
    public static string ResolveLaplacianScheme(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return DefaultLaplacianScheme;
        }
        var trimmed = text.Trim();
        if (trimmed.StartsWith("Gauss linear ", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring("Gauss linear ".Length).Trim();
        }
        foreach (var scheme in LaplacianSchemes)
        {
            if (string.Equals(scheme, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return scheme;
            }
        }
        return DefaultLaplacianScheme;
    }

    /// <summary>
    /// <see cref="ResolveLaplacianScheme(string)"/> plus the profile layer:
    /// <see cref="AutoLaplacian"/> (and blank/unknown) → profile tail choice;
    /// explicit limited/corrected wins.
    /// </summary>
    public static string ResolveLaplacianScheme(string text, NumericsProfile profile)
    {
        // Blank and unknown text already resolve to auto in the one-argument overload, so they too
        // end up with the profile's scheme here.
        var named = ResolveLaplacianScheme(text);
        if (!string.Equals(named, AutoLaplacian, StringComparison.OrdinalIgnoreCase))
        {
            return named;
        }
        return profile.LaplacianScheme;
    }

    static void ApplyFieldMonitors(Setting setting, bool fieldMonitors, string turbulenceModel, StringBuilder log)
    {
        if (!fieldMonitors)
        {
            return;
        }
        // The monitored field list follows the turbulence model's second field; a second field of
        // omega, for example, gives "U p k omega nut". The min and max objects share this list,
        // while the average covers only U and p, and the per-iteration maximum covers only U.
        var profile = TurbulenceModelProfile.For(turbulenceModel);
        var fields = $"U p k {profile.SecondField} nut";
        var controlDict = new Address(TopFolder.system, "controlDict");
        setting.AddEntry(new Entry(controlDict, new EntryKey("functions", "fieldMinMag"), FieldMonitorFunctionObject.BuildExtremum("minMag", fields)));
        setting.AddEntry(new Entry(controlDict, new EntryKey("functions", "fieldMaxMag"), FieldMonitorFunctionObject.BuildExtremum("maxMag", fields)));
        setting.AddEntry(new Entry(controlDict, new EntryKey("functions", "fieldAverage"), FieldMonitorFunctionObject.BuildAverage("U p")));
        setting.AddEntry(new Entry(controlDict, new EntryKey("functions", "fieldMaxMagU"), FieldMonitorFunctionObject.BuildPerIterationMaxMag("U", true)));
        log?.AppendLine($"Field monitors: on (domain min/max-mag of {fields} + volume-average of U/p each write; max |U| every iteration)");
    }

    /// <summary>
    /// Used both as the BuildSetting parameter default and as the fallback for any height
    /// ResolvePedestrianHeight rejects.
    /// </summary>
    public const double DefaultPedestrianHeight = 1.75;
    /// <summary>
    /// The controlDict key written by ApplyPedestrianHeight and read back by ReadPedestrianHeight,
    /// so both sides use the same name.
    /// </summary>
    public const string PedestrianHeightKey = "pedestrianHeight";

    /// <summary>
    /// Clamps a requested pedestrian height to buildable: a positive ground
    /// distance, else the engineering 1.75 m pedestrian default.
    /// </summary>
    public static double ResolvePedestrianHeight(double height)
    {
        // Zero, negative values, infinity and NaN, which fails the > 0 test, all fall back to
        // 1.75; 2.0 passes through unchanged.
        if (height > 0 && !double.IsInfinity(height))
        {
            return height;
        }
        return DefaultPedestrianHeight;
    }

    static void ApplyPedestrianHeight(Setting setting, double pedestrianHeight, StringBuilder log)
    {
        var resolved = ResolvePedestrianHeight(pedestrianHeight);
        // A replaced height differs from the request and is logged. NaN also lands here, because
        // NaN never equals itself.
        if (resolved != pedestrianHeight)
        {
            log?.AppendLine($"Pedestrian height {pedestrianHeight} is not a positive length — using {DefaultPedestrianHeight} m.");
        }
        var controlDict = new Address(TopFolder.system, "controlDict");
        // The height is always recorded, with at most three decimals: 1.75 stays 1.75 and 1.23456
        // becomes 1.235.
        setting.AddEntry(new Entry(controlDict, new EntryKey(PedestrianHeightKey), resolved.ToString("0.###", CultureInfo.InvariantCulture)));
        log?.AppendLine($"Pedestrian height: {resolved.ToString("0.###", CultureInfo.InvariantCulture)} m (recorded in controlDict for the study report)");
    }

    /// <summary>
    /// The pedestrian height recorded in a run folder's `controlDict`:
    /// `pedestrianHeight` — null when absent (a case run before the standard
    /// existed) or unparseable.
    /// </summary>
    public static double? ReadPedestrianHeight(Foamonary controlDict)
    {
        if (controlDict == null || !controlDict.TryGetText(PedestrianHeightKey, out var text))
        {
            return null;
        }
        // Trailing semicolons are trimmed before parsing, so "1.75;" reads as 1.75. Zero, negative
        // and NaN values give null through the !(height > 0) test.
        if (!double.TryParse(text?.Trim().TrimEnd(';'), NumberStyles.Float, CultureInfo.InvariantCulture, out double height) || !(height > 0))
        {
            return null;
        }
        return height;
    }

    /// <summary>
    /// The pedestrian height a study was run at, read from the run folders'
    /// `controlDict`s: the study root first, then each `case_*`. Null when
    /// no run folder records one (a case run before the standard existed).
    /// </summary>
    public static double? ReadPedestrianHeightFromStudy(string studyDir)
    {
        if (string.IsNullOrWhiteSpace(studyDir) || !Directory.Exists(studyDir))
        {
            return null;
        }
        var candidates = new List<string> { studyDir };
        try
        {
            // Case folders follow the root in ordinal order ignoring case, so case_10 is tried
            // before case_2. If listing fails with an IO or access error, only the root folder is
            // tried.
            candidates.AddRange(Directory.GetDirectories(studyDir, "case_*").OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // The first folder whose controlDict yields a height wins. Folders without a controlDict,
        // or with an absent or invalid value, are skipped.
        foreach (var folder in candidates)
        {
            var controlPath = Path.Combine(folder, "system", "controlDict");
            if (!File.Exists(controlPath))
            {
                continue;
            }
            try
            {
                var height = ReadPedestrianHeight(Util.ParseOFDictionaryNew(File.ReadAllLines(controlPath)));
                if (height != null)
                {
                    return height;
                }
            }
            catch (Exception)
            {
                // A corrupt controlDict is treated as unknown, not fatal.
            }
        }
        return null;
    }

    static void ApplyPedestrianAverage(Setting setting, bool pedestrianAverage, double height, StringBuilder log)
    {
        if (!pedestrianAverage)
        {
            return;
        }
        var controlDict = new Address(TopFolder.system, "controlDict");
        setting.AddEntry(new Entry(controlDict, new EntryKey("functions", "pedestrianAverage"), FieldMonitorFunctionObject.BuildPlaneAverage(height, "U")));
        log?.AppendLine($"Pedestrian average: on (area-average of U at z={height} m each write)");
    }

    static void ApplyWarmup(Setting setting, int warmupIterations, int iterations, NumericsProfile profile, StringBuilder log)
    {
        // A negative request means an automatic length from the profile, and zero means no
        // warm-up. For example, auto with 1000 iterations and a warm-up fraction of 0.1 gives 100.
        bool auto = warmupIterations < 0;
        int effective = auto ? AutoWarmupIterations(profile, iterations) : warmupIterations;
        if (effective <= 0)
        {
            return;
        }
        // Leave at least half the phase after the warm-up for the ramp + convergence.
        if (effective >= iterations)
        {
            // For example, a warm-up of 1200 in a 1000-iteration run is cut to 500.
            effective = iterations / 2;
        }
        var controlDict = new Address(TopFolder.system, "controlDict");
        // The level and weights recorded with the length come from the same profile as the main
        // numerics entries.
        setting.AddEntry(new Entry(controlDict, new EntryKey("warmupIterations"), effective.ToString()));
        setting.AddEntry(new Entry(controlDict, new EntryKey("warmupNumericsLevel"), profile.Level.ToString()));
        setting.AddEntry(new Entry(controlDict, new EntryKey("warmupNumericsWeights"), profile.Weights.ToString()));
        log?.AppendLine($"Warm-up ramp: on ({effective} iters{(auto ? " auto" : "")}, first-order upwind + "
            + $"heavy turbulence relaxation, then ramp to {profile.BannerText})");
    }

    /// <summary>
    /// The automatic warm-up length: the profile's <see cref="NumericsProfile.WarmupFraction"/>
    /// of the run.
    /// </summary>
    public static int AutoWarmupIterations(NumericsProfile profile, int iterations)
        => (int)Math.Floor(iterations * profile.WarmupFraction + 1e-9);

    /// <summary>Wind output: <c>yPlus</c> on every write, or every <paramref name="everyIterations"/> time steps when positive.</summary>
    static void ApplyYPlusMonitor(Setting setting, int everyIterations = 0)
    {
        var yp = new Foamonary();
        yp.AddValue("type", "yPlus");
        yp.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        // everyIterations comes from BuildSetting's fieldMonitorInterval. Zero or negative ties
        // yPlus output to write times, while 50 writes it every 50 time steps.
        if (everyIterations > 0)
        {
            yp.AddValue("writeControl", "timeStep");
            yp.AddValue("writeInterval",
                everyIterations.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            yp.AddValue("writeControl", "writeTime");
        }
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("functions", "yPlus"), yp));
    }

    static void ApplyPressureCoefficient(Setting setting, bool pressureCoefficient, StringBuilder log)
    {
        if (!pressureCoefficient)
        {
            return;
        }
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("cpCoefficient"), "yes"));
        log?.AppendLine("Pressure coefficient (Cp): on");
    }

    static void ApplyAutoStopPlateau(Setting setting, bool autoStopPlateau, StringBuilder log)
    {
        if (!autoStopPlateau)
        {
            return;
        }
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("plateauAutoStop"), "yes"));
        log?.AppendLine("Auto-stop on plateau: on (stops gracefully once every residual has been flat for ~100 iterations after warm-up)");
    }

    /// <summary>SIMPLE residualControl: the run stops once every named field's
    /// residual is below the tolerance; a non-positive tolerance leaves it off.</summary>
    static void ApplyResidualControl(Setting setting, double tolerance, string turbulenceModel, StringBuilder log)
    {
        // A tolerance of zero or below adds no residualControl block at all, leaving the run to
        // its fixed iteration count.
        if (tolerance <= 0)
        {
            log?.AppendLine("Auto-stop: off (fixed iteration count)");
            return;
        }
        // Written in compact exponent form, so 0.0001 becomes 1e-4 and 0.000025 becomes 2.5e-5.
        string tol = tolerance.ToString("0.###e+0", CultureInfo.InvariantCulture);
        string[] fields = ResidualControlFields(turbulenceModel);
        var residualControl = new Foamonary();
        foreach (var field in fields)
        {
            residualControl.AddValue(field, tol);
        }
        setting.AddEntry(new Entry(new Address(TopFolder.system, "fvSolution"),
            new EntryKey("SIMPLE", "residualControl"), residualControl));
        log?.AppendLine($"Auto-stop: residualControl {tol} on {string.Join("/", fields)}");
    }

    /// <summary>
    /// The fields named in the SIMPLE residualControl: p, U and k, plus the
    /// turbulence model's second field unless that is epsilon.
    /// </summary>
    public static string[] ResidualControlFields(string turbulenceModel)
    {
        // For an epsilon model the list is p, U and k. Any other second field is appended, so a
        // second field of omega gives p, U, k and omega.
        var secondField = TurbulenceModelProfile.For(turbulenceModel).SecondField;
        if (secondField == "epsilon")
        {
            return new[] { "p", "U", "k" };
        }
        return new[] { "p", "U", "k", secondField };
    }

    static void ApplyPotentialFoam(Setting setting, bool potentialFoam, StringBuilder log)
    {
        if (!potentialFoam)
        {
            return;
        }
        // The seed-solve flag and its fvSolution corrector count are added together; with
        // potentialFoam off, neither is written.
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("potentialFoamInit"), "yes"));
        // OpenFOAM's potentialFoam default of 1 non-orthogonal corrector leaves a
        // large continuity error on a CutCellMesh, which then diverges the full
        // solver — give the seed solve the extra iterations it needs.
        setting.AddEntry(new Entry(new Address(TopFolder.system, "fvSolution"), new EntryKey("potentialFlow", "nNonOrthogonalCorrectors"), "10"));
        log?.AppendLine("Potential foam init: on (potentialFoam seeds U/p before simpleFoam)");
    }

    static void ApplyTimeControls(Setting setting, int iterations, int writeInterval, int keepTimeSteps)
    {
        var controlDict = new Address(TopFolder.system, "controlDict");
        // endTime takes the iteration count, and purgeWrite takes the number of time directories
        // to keep; both are written only on the steady path.
        setting.AddEntry(new Entry(controlDict, new EntryKey("endTime"), iterations.ToString()));
        setting.AddEntry(new Entry(controlDict, new EntryKey("writeInterval"), writeInterval.ToString()));
        setting.AddEntry(new Entry(controlDict, new EntryKey("purgeWrite"), keepTimeSteps.ToString()));
    }

    static void ApplyTurbulenceModel(Setting setting, string turbulenceModel, StringBuilder log)
    {
        var profile = TurbulenceModelProfile.For(turbulenceModel);
        // The residuals function object monitors the fields that the turbulence model profile
        // lists.
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("functions", "residuals", "fields"), profile.ResidualFields));
        var momentumTransport = new Address(TopFolder.constant, "momentumTransport");
        setting.AddEntry(new Entry(momentumTransport, new EntryKey("simulationType"), "RAS"));
        var ras = new Foamonary();
        ras.AddValue("model", profile.Model);
        ras.AddValue("turbulence", "on");
        ras.AddValue("printCoeffs", "on");
        ras.AddValue("viscosityModel", "Newtonian");
        // kMin is read by k-epsilon*, Launder-Sharma and SST alike;
        // the second field's minimum key is per-model (see the profile).
        ras.AddValue("kMin", "1e-10");
        ras.AddValue(profile.StabilizationMinKey, "1e-10");
        setting.AddEntry(new Entry(momentumTransport, new EntryKey("RAS"), ras));
        log?.AppendLine($"Turbulence model: {profile.Model} (RAS, solves k + {profile.SecondField})");
        if (profile.KOmegaInletIsUniform)
        {
            // The omega inlet is uniform while U and k get ABL profiles; since
            // nu_t = k/omega, the inlet eddy viscosity is too small near the ground.
            log?.AppendLine("WARNING: the omega inlet is UNIFORM (turbulentOmega 100), not an ABL profile — "
                + "U and k get atmBoundaryLayerInlet* profiles but Foundation OpenFOAM 12 has no omega equivalent. "
                + "Since nu_t = k/omega, the inlet eddy viscosity is far too small near the ground "
                + "(~36x at 1.5 m, ~158x at 10 m for the default Uref 5 / Zref 10 / z0 1). "
                + "The k-epsilon models do not have this limitation.");
        }
    }

    static void ApplyDecomposition(Setting setting, int numCPUs)
    {
        setting.AddEntry(new Entry(new Address(TopFolder.system, "decomposeParDict"), new EntryKey("numberOfSubdomains"), numCPUs.ToString()));
    }

    static void ApplyCoupling(Setting setting, string algorithm, StringBuilder log)
    {
        // Only SIMPLEC, in any case, sets consistent to yes. SIMPLE, null or any other name gives
        // plain SIMPLE.
        bool consistent = string.Equals(algorithm, "SIMPLEC", StringComparison.OrdinalIgnoreCase);
        setting.AddEntry(new Entry(new Address(TopFolder.system, "fvSolution"), new EntryKey("SIMPLE", "consistent"), consistent ? "yes" : "no"));
        log?.AppendLine($"Solver algorithm: {(consistent ? "SIMPLEC" : "SIMPLE")}");
    }

    static void ApplyNumerics(Setting setting, NumericsProfile profile, StringBuilder log)
    {
        var fvSolution = new Address(TopFolder.system, "fvSolution");
        var fvSchemes = new Address(TopFolder.system, "fvSchemes");
        setting.AddEntry(new Entry(fvSchemes, new EntryKey("divSchemes", "div(phi,U)"), profile.DivU));
        // Schemes and relaxation for k, epsilon and omega are all written whatever turbulence
        // model is chosen, each with the same profile value.
        foreach (var field in new[] { "div(phi,k)", "div(phi,epsilon)", "div(phi,omega)" })
        {
            setting.AddEntry(new Entry(fvSchemes, new EntryKey("divSchemes", field), profile.DivTurbulence));
        }
        foreach (var field in new[] { "grad(U)", "grad(k)", "grad(epsilon)", "grad(omega)" })
        {
            setting.AddEntry(new Entry(fvSchemes, new EntryKey("gradSchemes", field), profile.EffectiveGradSchemes));
        }
        setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "fields", "p"), profile.PressureRelaxationText));
        setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "equations", "U"), profile.MomentumRelaxationText));
        foreach (var field in new[] { "k", "epsilon", "omega" })
        {
            setting.AddEntry(new Entry(fvSolution, new EntryKey("relaxationFactors", "equations", field), profile.TurbulenceRelaxationText));
        }
        setting.AddEntry(new Entry(fvSolution, new EntryKey("SIMPLE", "nNonOrthogonalCorrectors"), profile.NonOrthogonalCorrectors.ToString()));
        var controlDict = new Address(TopFolder.system, "controlDict");
        setting.AddEntry(new Entry(controlDict, new EntryKey("numericsLevel"), profile.Level.ToString()));
        setting.AddEntry(new Entry(controlDict, new EntryKey("numericsWeights"), profile.Weights.ToString()));
        log?.AppendLine($"Numerics: {profile.BannerText} — div(phi,U) {profile.DivU}, grad {profile.EffectiveGradSchemes}, "
            + $"p relax {profile.PressureRelaxationText}, U relax {profile.MomentumRelaxationText}, "
            + $"turbulence relax {profile.TurbulenceRelaxationText}, nNonOrthogonalCorrectors {profile.NonOrthogonalCorrectors}");
    }

    /// <summary>
    /// Preset names come straight from MeshQualityPresetModes, the same list ApplyMeshQualityPreset
    /// validates against.
    /// </summary>
    public static string[] MeshQualityPresets => MeshQualityPresetModes.All;

    public static string DefaultMeshQualityPreset => "auto";

    public const string MeshQualityPresetKey = "meshQualityPreset";

    static void ApplyMeshQualityPreset(Setting setting, string mode, StringBuilder log)
    {
        // Text is normalized first and checked against MeshQualityPresetModes. An unknown preset
        // throws ArgumentException, which aborts BuildSetting.
        var resolved = MeshQualityPresetModes.Normalize(mode);
        if (!MeshQualityPresetModes.IsKnown(resolved))
        {
            throw new ArgumentException($"Mesh-quality preset '{mode}' is not one of {string.Join(", ", MeshQualityPresetModes.All)}.");
        }
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey(MeshQualityPresetKey), resolved));
        log?.AppendLine(resolved switch
        {
            "off" => "Mesh-quality preset: off — the checkMesh verdict will not move the numerics path.",
            "auto" => "Mesh-quality preset: auto — at Simulate, a mesh checkMesh called bad starts on the 'robust' numerics path, a severely skewed or inverted one on 'hardened'; the schemes stay these.",
            _ => $"Mesh-quality preset: '{resolved}' forced — every Simulate takes that numerics path whatever checkMesh says.",
        });
    }

    static void ApplyAgeOfAir(Setting setting, bool ageOfAir, StringBuilder log)
    {
        if (!ageOfAir)
        {
            return;
        }
        // Age of air needs two entries: the function object in controlDict and the limitAge
        // constraint in fvConstraints.
        setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("functions", "age"),
            AgeOfAirFunctionObject.BuildFunctionObject(true, 5, 1e-5)));
        setting.AddEntry(new Entry(new Address(TopFolder.system, "fvConstraints"),
            new EntryKey("limitAge"),
            AgeOfAirFunctionObject.BuildLimitAgeConstraint()));
        log?.AppendLine($"Age of air: on (writes the 'age' field [s] each write-time; a corrector that runs "
            + $"away is clipped at {10000} s)");
    }

    /// <summary>The readable label of a numerics weights text; text that does
    /// not parse is returned as it is.</summary>
    public static string NumericsLabel(string value)
    {
        // Text that parses as weights is labelled through the profile for those weights; anything
        // else comes back unchanged.
        if (NumericsWeights.TryParse(value, out var weights))
        {
            return NumericsProfile.ForWeights(weights).BannerText;
        }
        return value;
    }

    /// <summary>The label of a turbulence model.</summary>
    public static string TurbulenceLabel(string model) => TurbulenceModelProfile.For(model).Label;
}
