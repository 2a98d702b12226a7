/*
 * These tests write OpenFOAM-style logs, residual tables, case files and meshes into a temporary
 * directory, then check the log parsers, residual detectors, script conventions, case templates
 * and mesh tools against them. Each instance makes its own directory in a field initializer and
 * removes it in Dispose. xUnit creates a new instance for every fact, so no test sees another
 * test's files. Most inputs are assembled from the shared Header banner plus the lines a test
 * needs, and are saved through Write.
 */
using System.Globalization;
using System.Text;
using GalsaNex.Deploy;
using Xunit;

namespace GalsaNex.Tests;

/// <summary>
/// Implements IDisposable so that xUnit calls Dispose once each test has finished.
/// </summary>
public sealed class OpenFoamTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a unique suffix to the prefix, so parallel test classes never
    /// share a folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("openfoam-tests-").FullName;

    /// <summary>
    /// The recursive delete also removes every subfolder that Write and the templates created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Creates the parent folders that the relative name needs, writes the text and returns the
    /// full path. The returned path is what the parsers and the timestamp calls receive.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Raw string literals carry the line endings of the source file, so CRLF becomes LF here.
        // Every parser therefore sees the same text on every checkout.
        File.WriteAllText(path, text.Replace("\r\n", "\n"));
        return path;
    }

    /// <summary>
    /// The trailing blank line makes appended text start on a fresh line. ParseFoamVersion reads
    /// "Version:  12" and the Build line from this banner, and tests that need a solver log replace
    /// "checkMesh" in the Exec line.
    /// </summary>
    private const string Header = """
        /*---------------------------------------------------------------------------*\
          =========                 |
          \\      /  F ield         | OpenFOAM: The Open Source CFD Toolbox
           \\    /   O peration     | Website:  https://openfoam.org
            \\  /    A nd           | Version:  12
             \\/     M anipulation  |
        \*---------------------------------------------------------------------------*/
        Build  : 12-86e126a7bc
        Exec   : checkMesh

        """;

    /// <summary>
    /// A failing report: non-orthogonality 72.5, skewness 5.2, three negative-volume cells and
    /// "Failed 2 mesh checks", which the first fact expects field by field.
    /// </summary>
    private const string FailedCheckMesh = Header + """
        Mesh stats
            points:           1210
            faces:            3100
            cells:            1000

        Checking geometry...
            Mesh non-orthogonality Max: 72.5 average: 9.1
           *Number of severely non-orthogonal (> 70 degrees) faces: 4.
         ***Max skewness = 5.2, 12 highly skew faces detected which may impair the quality of the results
         ***Zero or negative cell volume detected.  Minimum negative volume: -1e-12, Number of negative volume cells: 3

        Failed 2 mesh checks.

        End
        """;

    /// <summary>
    /// A passing report with no faces line and a "Mesh OK." line. Its skewness line ends in "OK."
    /// instead of starting with "***".
    /// </summary>
    private const string OkCheckMesh = Header + """
        Mesh stats
            points:           1210
            cells:            1000
            Mesh non-orthogonality Max: 35 average: 5
            Max skewness = 0.8 OK.

        Mesh OK.

        End
        """;

    [Fact]
    public void CheckMeshLogDrivesTheMeshQualityTier()
    {
        // Each report goes into its own subfolder under the checkMesh file name.
        var failed = OpenFOAMLogParser.ParseCheckMeshLog(Write("bad/06_checkMesh.txt", FailedCheckMesh));
        Assert.True(failed.Found);
        Assert.False(failed.MeshOk);
        Assert.Equal(2, failed.FailedChecks);
        Assert.Equal(5.2, failed.MaxSkewness);
        Assert.Equal(72.5, failed.MaxNonOrthogonality);
        Assert.Equal(3, failed.NegativeVolumeCells);
        Assert.Equal((1210, 1000), (failed.Points, failed.Cells));
        // The failed mesh must select the Hardened numerics tier; the reason text is ignored for
        // this case.
        Assert.Equal(MeshQualityTier.Hardened, MeshQualityNumerics.Choose(failed, out _));

        var ok = OpenFOAMLogParser.ParseCheckMeshLog(Write("ok/06_checkMesh.txt", OkCheckMesh));
        Assert.True(ok.MeshOk);
        Assert.Equal(0, ok.FailedChecks);
        // A clean mesh selects no tier, and its reason starts with "checkMesh OK".
        Assert.Equal(MeshQualityTier.None, MeshQualityNumerics.Choose(ok, out string reason));
        Assert.StartsWith("checkMesh OK", reason);

        // A file that does not exist yields Found false rather than an exception.
        Assert.False(OpenFOAMLogParser.ParseCheckMeshLog(Path.Combine(_dir, "none.txt")).Found);
    }

    [Fact]
    public void SolverLogGivesVersionLatestYPlusAndProgress()
    {
        // Turns the banner into a foamRun log by rewriting its Exec line.
        var log = new StringBuilder(Header.Replace("checkMesh", "foamRun -solver incompressibleFluid"));
        for (int t = 1; t <= 10; t++)
        {
            // Each of the ten steps writes a Time line and one residual line.
            log.Append(CultureInfo.InvariantCulture, $"Time = {t}\n\nsmoothSolver:  Solving for Ux, Initial residual = 0.1, Final residual = 0.01, No Iterations 2\n");
            // The yPlus block appears only at t = 5 and t = 10. At t = 10 the ground patch reads
            // min 10, max 100, average 50.
            if (t % 5 == 0)
                log.Append(CultureInfo.InvariantCulture,
                    $"yPlus yPlus write:\n    patch ground y+ : min = {t}, max = {10 * t}, average = {5 * t}\n    patch building y+ : min = 1, max = 2, average = 1.5\n");
            // ExecutionTime is 2t, so the last step reports 20 s, which becomes
            // ExecutionTimeSeconds.
            log.Append(CultureInfo.InvariantCulture, $"ExecutionTime = {2 * t} s  ClockTime = {2 * t} s\n\n");
        }
        string path = Write("case/run_01_foamRun.txt", log.ToString());

        var version = OpenFOAMLogParser.ParseFoamVersion(path)!;
        Assert.Equal(("12", "12-86e126a7bc"), (version.Version, version.Build));

        var yPlus = OpenFOAMLogParser.ParseYPlusLog(path);
        // Patches come out in the order they appear in a yPlus block.
        Assert.Equal(["ground", "building"], yPlus.Select(p => p.Patch));
        Assert.Equal((10, 100, 50), (yPlus[0].Min, yPlus[0].Max, yPlus[0].Average));   // the latest write wins

        // With 100 iterations in total, reaching Time = 10 gives progress 10 / 100 = 0.1.
        var running = OpenFOAMLogParser.ParseSimulationLog(path, new OpenFOAMLogParseOptions { TotalIterations = 100, RollingWindow = 5 });
        Assert.Equal(10, running.CurrentIteration);
        Assert.Equal(20, running.ExecutionTimeSeconds);
        Assert.Equal(0.1, running.Progress!.Value, 9);
        Assert.False(running.IsFinished);
        Assert.Equal(180, running.EstimatedRemainingSeconds!.Value, 6);   // 90 steps at 2 s each
        // The 180 s estimate prints as "~3 min left".
        Assert.Equal("~3 min left", OpenFOAMStatusFormatter.FormatRemainingTime(running));

        // Appending "End" marks the run finished. Progress then becomes 1 and the formatter
        // returns an empty string.
        File.AppendAllText(path, "End\n\n");
        var done = OpenFOAMLogParser.ParseSimulationLog(path);
        Assert.True(done.IsFinished);
        Assert.Equal(1, done.Progress);
        Assert.Equal("", OpenFOAMStatusFormatter.FormatRemainingTime(done));
        // Text with no banner gives a null version.
        Assert.Null(OpenFOAMLogParser.ParseFoamVersion(Write("empty.txt", "nothing here\n")));
    }

    [Fact]
    public void FatalErrorInASolverLogIsReported()
    {
        // The error text sits between "--> FOAM FATAL ERROR:" and "FOAM exiting", and the reported
        // message must keep the patch name from that block.
        string path = Write("run_01_foamRun.txt", Header + "Time = 1\n\n--> FOAM FATAL ERROR:\nCannot find patchField entry for ground\n\n    From function x\n\nFOAM exiting\n");
        var status = OpenFOAMLogParser.ParseSimulationLog(path);
        Assert.True(status.HasError);
        Assert.False(status.IsFinished);
        Assert.Contains("ground", status.ErrorMessage);
    }

    [Fact]
    public void MeshingWorkflowFollowsTheThreeLogs()
    {
        // The blockMesh and surfaceFeatures logs end with "End". The snappyHexMesh log has reached
        // its Morphing phase header but has not ended.
        string block = Write("mesh/01_blockMesh.txt", Header + "Writing polyMesh\nEnd\n");
        string features = Write("mesh/02_surfaceFeatures.txt", Header + "End\n");
        string snappy = Write("mesh/03_snappyHexMesh.txt", Header + "Refinement phase\n----------------\nMorphing phase\n-------------\n");
        // The blockMesh log is backdated 110 s to serve as the workflow's elapsed time. At 55 %
        // done, that rate leaves 110 × 0.45 / 0.55 = 90 s, inside the asserted 80 to 100.
        File.SetLastWriteTimeUtc(block, DateTime.UtcNow.AddSeconds(-110));

        var snapping = OpenFOAMLogParser.ParseMeshingWorkflowLogs(block, features, snappy);
        // Once the Morphing header has appeared, the phase is reported as snapping.
        Assert.Equal("snappyHexMesh: snapping", snapping.Phase);
        Assert.Equal(0.55, snapping.Progress!.Value, 9);                  // 0.10 + 0.9 * 0.5
        Assert.False(snapping.IsFinished);
        Assert.InRange(snapping.EstimatedRemainingSeconds!.Value, 80, 100); // 110 s for 55 %

        // The "Finished meshing" line and "End" complete the workflow, which then reports progress
        // 1.0.
        File.AppendAllText(snappy, "Finished meshing in = 12.5 s.\nEnd\n");
        var finished = OpenFOAMLogParser.ParseMeshingWorkflowLogs(block, features, snappy);
        Assert.True(finished.IsFinished);
        Assert.Equal(1.0, finished.Progress);

        // Overwrites the surfaceFeatures log with a fatal error and passes a snappy path that does
        // not exist. The error must be attributed to surfaceFeatures.
        Write("mesh/02_surfaceFeatures.txt", Header + "--> FOAM FATAL ERROR:\nCannot open file \"building.stl\"\n\nFOAM exiting\n");
        var failed = OpenFOAMLogParser.ParseMeshingWorkflowLogs(block, features, Path.Combine(_dir, "mesh/none.txt"));
        Assert.True(failed.HasError);
        Assert.Equal("surfaceFeatures", failed.StepName);
    }

    [Fact]
    public void ResidualsFileIsReadByHeaderWithNaGroupsAndBadRowsCounted()
    {
        // Columns are named by the "# Time ..." header. Uz holds only N/A, and the third row has
        // three columns where six are expected.
        string path = Write("residuals.dat", """
            # Residuals
            # Time          p               Ux              Uy              Uz              k
            1               1.0e+00         1.0e+00         9.0e-01         N/A             5.0e-01
            2               5.0e-01         4.0e-01         3.0e-01         N/A             2.0e-01
            3               2.0e-01         1.0e-01
            """);
        var data = Residuals.Parse(path);
        Assert.Equal(["p", "Ux", "Uy", "Uz", "k"], data.FieldNames);
        // The short third row is counted as misaligned and is left out of Iterations.
        Assert.Equal([1.0, 2.0], data.Iterations);
        // Values is indexed by field, then by row: k (index 4) at row 1 reads 0.2.
        Assert.Equal(0.2, data.Values[4][1]);
        Assert.False(Residuals.IsSolved(data.Values[3]));      // the N/A group never read a number
        Assert.True(Residuals.IsSolved(data.Values[0]));
        Assert.Equal(1, data.MisalignedRows);

        // A file with no "#" header row is rejected with FormatException.
        Assert.Throws<FormatException>(() => Residuals.Parse(Write("other.dat", "1 2 3\n")));
    }

    /// <summary>
    /// Builds 400 iterations where p comes from the given function and Ux decays as 1e-3 · 0.99^i.
    /// log10(0.99) ≈ -0.00436, so Ux falls one decade about every 230 iterations.
    /// </summary>
    private static ResidualsData Series(Func<int, double> p, int count = 400) =>
        new(Enumerable.Range(1, count).Select(i => (double)i).ToList(), ["p", "Ux"],
            [Enumerable.Range(1, count).Select(p).ToList(), Enumerable.Range(1, count).Select(i => 1e-3 * Math.Pow(0.99, i)).ToList()]);

    [Fact]
    public void PlateauNeedsEveryFieldFlatOverTheWindow()
    {
        // p flat at 1e-3, Ux still falling about a decade per 230 iterations: not plateaued.
        Assert.False(Residuals.DetectPlateau(Series(_ => 1e-3)).Plateaued);

        // Both fields swing ±10 % around fixed levels with no trend. The plateau is reported at
        // the last iteration, 400, with a log drop near zero.
        var flat = new ResidualsData(Enumerable.Range(1, 400).Select(i => (double)i).ToList(), ["p", "Ux"],
            [Enumerable.Range(1, 400).Select(i => 1e-3 * (1 + 0.1 * Math.Sin(i))).ToList(),
             Enumerable.Range(1, 400).Select(i => 2e-4 * (1 + 0.1 * Math.Cos(i))).ToList()]);
        var plateau = Residuals.DetectPlateau(flat);
        Assert.True(plateau.Plateaued);
        Assert.Equal(400, plateau.AtIteration);
        Assert.True(Math.Abs(plateau.WorstLogDrop) < 0.05);

        // A history shorter than the window is not judged.
        Assert.False(Residuals.DetectPlateau(flat, window: 500).Plateaued);
    }

    [Fact]
    public void DivergenceIsASustainedRiseAndASpikeOnlyWarns()
    {
        // Healthy is one shared instance, and Assert.Same checks that reference.
        Assert.Same(DivergenceResult.Healthy, Residuals.DetectDivergence(Series(i => 1e-2 * Math.Pow(0.99, i))));

        // p holds at 1e-4 until iteration 300 and then grows by 1.2 each iteration, rising about
        // 100 × log10(1.2) ≈ 7.9 decades by iteration 400.
        var rising = Residuals.DetectDivergence(Series(i => i <= 300 ? 1e-4 : 1e-4 * Math.Pow(1.2, i - 300)));
        Assert.True(rising.Diverged);
        Assert.Equal("p", rising.WorstField);

        // A single jump to 1 on the last iteration sets Warning but not Diverged.
        var spike = Residuals.DetectDivergence(Series(i => i == 400 ? 1 : 1e-4));
        Assert.False(spike.Diverged);
        Assert.True(spike.Warning);

        // One NaN on the last iteration is enough for Diverged.
        var nan = Residuals.DetectDivergence(Series(i => i == 400 ? double.NaN : 1e-4));
        Assert.True(nan.Diverged);
    }

    [Fact]
    public void ConvergenceCheckReadsThePlateauFromTheCaseResiduals()
    {
        // The residual table goes under postProcessing/residuals/0. It is written with invariant
        // culture and E6 notation so that decimal points never become commas.
        string caseDir = Path.Combine(_dir, "case_0");
        var rows = new StringBuilder("# Residuals\n# Time p Ux\n");
        for (int i = 1; i <= 400; i++)
            rows.Append(CultureInfo.InvariantCulture, $"{i} {1e-3 * (1 + 0.1 * Math.Sin(i)):E6} {2e-4 * (1 + 0.1 * Math.Cos(i)):E6}\n");
        Write("case_0/postProcessing/residuals/0/residuals.dat", rows.ToString());
        // A solver log sits next to the table. Source "functionObject" shows that the verdict was
        // taken from the table.
        Write("case_0/run_01_foamRun.txt", Header + "Time = 400\nsmoothSolver:  Solving for Ux, Initial residual = 2e-4, Final residual = 1e-5, No Iterations 1\n");

        var verdict = ConvergenceCheck.Check(caseDir);
        Assert.True(verdict.Plateau!.Plateaued);
        Assert.Equal("functionObject", verdict.Source);
    }

    [Fact]
    public void LatestSimulationLogIsTheNewestLogASolverWrote()
    {
        // Only log.foamRun contains a solver residual line. The checkMesh report is given a newer
        // timestamp so that choosing by time alone would pick the wrong file.
        string solver = Write("c/log.foamRun", Header + "Time = 1\nGAMG:  Solving for p, Initial residual = 1, Final residual = 0.1, No Iterations 3\n");
        string mesh = Write("c/06_checkMesh.txt", OkCheckMesh);
        File.SetLastWriteTimeUtc(solver, DateTime.UtcNow.AddMinutes(-5));
        File.SetLastWriteTimeUtc(mesh, DateTime.UtcNow);

        Assert.Equal(solver, OpenFOAMLogLocator.FindLatestSimulationLog(Path.Combine(_dir, "c")));
        // A directory that does not exist gives null.
        Assert.Null(OpenFOAMLogLocator.FindLatestSimulationLog(Path.Combine(_dir, "missing")));
    }

    [Fact]
    public void ScriptConventionsFollowTheEngine()
    {
        // BlueCFD scripts take .bat; WSL and containerized scripts take .sh.
        Assert.Equal("Meshing.bat", ScriptConventions.ScriptName(OpenFoamEngine.BlueCFD, "Meshing"));
        Assert.Equal("Meshing.sh", ScriptConventions.ScriptName(OpenFoamEngine.WSL, "Meshing"));
        Assert.Equal("Running.sh", ScriptConventions.ScriptName(OpenFoamEngine.Containerized, "Running"));

        // Without headless, BlueCFD keeps the window open with "& pause" and the container line
        // sleeps. Headless lines only echo, and on WSL the echoed text is quoted.
        Assert.EndsWith("& pause", ScriptConventions.DoneLine(OpenFoamEngine.BlueCFD, "MESHING", headless: false));
        Assert.Equal("echo === MESHING DONE ===", ScriptConventions.DoneLine(OpenFoamEngine.BlueCFD, "MESHING", headless: true));
        Assert.Equal("echo \"=== SIMULATION DONE ===\"", ScriptConventions.DoneLine(OpenFoamEngine.WSL, "SIMULATION", headless: true));
        Assert.Contains("sleep", ScriptConventions.DoneLine(OpenFoamEngine.Containerized, "SIMULATION", headless: false));
    }

    [Fact]
    public void WrapClosesGapsNarrowerThanACell()
    {
        // Six loose faces of a 2 m box, the lid lifted 0.1 m: a crack all round the top.
        var box = new STLMesh(MeshPrimitives.Rectangle(new Vec3(0, 0, 0), new Vec3(2, 0, 0), new Vec3(0, 2, 0)));
        box.Append(MeshPrimitives.Rectangle(new Vec3(0, 0, 0), new Vec3(0, 2, 0), new Vec3(0, 0, 2)));
        box.Append(MeshPrimitives.Rectangle(new Vec3(2, 0, 0), new Vec3(0, 2, 0), new Vec3(0, 0, 2)));
        box.Append(MeshPrimitives.Rectangle(new Vec3(0, 0, 0), new Vec3(2, 0, 0), new Vec3(0, 0, 2)));
        box.Append(MeshPrimitives.Rectangle(new Vec3(0, 2, 0), new Vec3(2, 0, 0), new Vec3(0, 0, 2)));
        // The lid sits at z = 2.1 instead of 2, leaving a 0.1 m crack below it.
        box.Append(MeshPrimitives.Rectangle(new Vec3(0, 0, 2.1), new Vec3(2, 0, 0), new Vec3(0, 2, 0)));
        Assert.False(MeshCheck.Analyze(box).IsWatertight);

        // A 0.25 m cell is wider than the 0.1 m crack, so the voxel wrap bridges it into one
        // closed shell.
        var wrap = MeshWrap.Wrap(box, new MeshWrapOptions { CellSize = 0.25 });
        Assert.True(wrap.Succeeded);
        Assert.Equal(1, wrap.Clusters);
        Assert.True(wrap.EnclosedVoxelsFilled > 0);
        Assert.InRange(Math.Abs(wrap.Check.Volume), 8.0, 13.0);   // the box, grown by at most a cell
    }

    /// <summary>
    /// Treats a modification log as failed when it contains "FAILED" or "was not found", matched
    /// case-sensitively.
    /// </summary>
    private static bool Failed(string log) =>
        log.Contains("FAILED", StringComparison.Ordinal) || log.Contains("was not found", StringComparison.Ordinal);

    [Fact]
    public void IndoorTemplateTakesEveryEntryOfTheCase()
    {
        // A 4 × 3 × 2.5 m room with a 0.5 m square supply in the ceiling carrying 0.05 and a 0.3 m
        // square outlet on the floor.
        var room = new Aabb(new Vec3(0, 0, 0), new Vec3(4, 3, 2.5));
        var supply = new IndoorSupplyOpening(MeshPrimitives.Rectangle(new Vec3(1, 1, 2.5), new Vec3(0.5, 0, 0), new Vec3(0, 0.5, 0)), 0.05);
        var outlet = MeshPrimitives.Rectangle(new Vec3(3, 2, 0), new Vec3(0.3, 0, 0), new Vec3(0, 0.3, 0));
        var indoor = new IndoorCaseCore("room", _dir, room, 0.25, MeshPrimitives.Box(room), null, outlet, new Setting(),
            ageOfAir: true, supplies: [supply]);

        // The log doubles as the assertion message, so a failure shows what went wrong.
        Assert.False(Failed(indoor.ModLogs.ToString()), indoor.ModLogs.ToString());
        indoor.WriteCase();
        string u = File.ReadAllText(Path.Combine(_dir, "room", "0", "U"));
        // The supply's flow rate must appear in 0/U as a volumetricFlowRate entry.
        Assert.Contains("volumetricFlowRate    0.05", u);
        Assert.Contains("residuals", File.ReadAllText(Path.Combine(_dir, "room", "system", "controlDict")));
    }

    [Fact]
    public void CampusTemplatesTakeEveryEntryOfTheCase()
    {
        // Local helper that builds a box mesh from two corners.
        STLMesh Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            MeshPrimitives.Box(new Aabb(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1)));
        // Names starting with "Veg" get a 5 m box; every other name gets a 10 m cube. The terrain
        // is a 1 m thick slab, 1000 m across, lying below z = 0.
        var campus = CampusDefaults.Build("campus", _dir, [5, 0, 0, 0, 0, 2], withTerrain: true,
            name => name.StartsWith("Veg") ? Box(30, 0, 0, 35, 5, 5) : Box(0, 0, 0, 10, 10, 10),
            terrainMesh: Box(-500, -500, -2, 500, 500, -1));

        Assert.False(Failed(campus.ModLogs.ToString()), campus.ModLogs.ToString());
        campus.WriteCase();
        string caseDir = Path.Combine(_dir, "campus");
        Assert.Contains("buildings_layer2", File.ReadAllText(Path.Combine(caseDir, "constant", "buildings", "transportProperties")));
        Assert.Contains("(0 298.15)", File.ReadAllText(Path.Combine(caseDir, "0", "air", "Tambient")));
        // The ParaView state file must point at the case's .foam file by its absolute path.
        Assert.Contains(Path.Combine(Path.GetFullPath(caseDir), "UMCfoam.foam"),
            File.ReadAllText(Path.Combine(caseDir, "main_scene.pvsm")));
    }

    [Fact]
    public void FunctionObjectsOfOneNameInTwoRegionsAreBothWritten()
    {
        // Built without terrain or vegetation. Two function objects share the name minMaxT, one in
        // each region.
        var campus = CampusDefaults.Build("campus", _dir, [5, 0, 0, 0, 0, 2], withTerrain: false,
            _ => MeshPrimitives.Box(new Aabb(new Vec3(0, 0, 0), new Vec3(10, 10, 10))), withVegetation: false);
        foreach (string region in new[] { "air", "buildings" })
            campus.Extras.Add(UserFunctionObject.FromText("minMaxT", "type fieldMinMax;\nfields (T);", region));

        campus.WriteCase();
        string controlDict = File.ReadAllText(Path.Combine(_dir, "campus", "system", "controlDict"));
        // Two fieldMinMax entries show that the second region's object did not replace the first.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(controlDict, @"type\s+fieldMinMax;").Count);
    }

    [Fact]
    public void CheckMeshFailureBesidesHighAspectRatioStaysAMeshFailure()
    {
        string log = Header + """
            Checking geometry...
                ***High aspect ratio cells found, Max aspect ratio: 1200, number of cells 4
                ***Zero or negative cell volume detected.  Minimum negative volume: -1e-12, Number of negative volume cells: 3

            Failed 2 mesh checks.

            End
            """;
        // A negative-volume failure next to a high aspect ratio must still count as a mesh
        // failure.
        var errors = CaseLogErrorParser.ParseFoamErrors(log, "checkMesh_air", "checkMesh_air.txt", "urbanMicroclimateFoam", out var warnings);
        Assert.Contains(errors, e => e.Contains("MESH FAILED"));

        // Dropping the "***" from the volume line and lowering the count to 1 leaves the aspect
        // ratio as the only failure. That failure must produce a warning, not an error.
        string aspectOnly = log.Replace("***Zero or negative", "Zero or negative").Replace("Failed 2", "Failed 1");
        Assert.DoesNotContain(CaseLogErrorParser.ParseFoamErrors(aspectOnly, "checkMesh_air", "checkMesh_air.txt", "urbanMicroclimateFoam", out warnings),
            e => e.Contains("MESH FAILED"));
        Assert.Contains(warnings, w => w.Contains("MESH WARNING"));
    }

    [Fact]
    public void PreflightReadsFieldEntriesWhoseBraceSharesTheNameLine()
    {
        // A boundary file with three patches: inlet, outlet and walls.
        Write("bf/constant/polyMesh/boundary", """
            FoamFile
            {
                format      ascii;
                class       polyBoundaryMesh;
                object      boundary;
            }
            3
            (
                inlet
                {
                    type            patch;
                    nFaces          10;
                    startFace       100;
                }
                outlet
                {
                    type            patch;
                    nFaces          10;
                    startFace       110;
                }
                walls
                {
                    type            wall;
                    nFaces          10;
                    startFace       120;
                }
            )
            """);
        // Inlet opens its brace on the name line and outlet is written on one line; walls uses the
        // usual layout.
        Write("bf/0/U", """
            FoamFile { version 2.0; format ascii; class volVectorField; object U; }
            dimensions      [0 1 -1 0 0 0 0];
            internalField   uniform (0 0 0);
            boundaryField
            {
                inlet {
                    type            fixedValue;
                    value           uniform (1 0 0);
                }
                outlet { type zeroGradient; }
                walls
                {
                    type            noSlip;
                }
            }
            """);

        var report = CasePreflight.Run(Path.Combine(_dir, "bf"));
        // No boundaryField finding means all three patches were matched to their entries.
        Assert.DoesNotContain(report.Findings, f => f.Check == "boundaryField");
    }

    [Fact]
    public void ConvergenceCheckSkipsAVelocityRowOfADivergedSolve()
    {
        string caseDir = Path.Combine(_dir, "case_nan");
        // Rows 1 and 3 have magnitudes 5 and 10 (the 3-4-5 and 6-8-10 triangles); row 2 holds
        // -nan.
        Write("case_nan/postProcessing/fieldMaxMagU/0/fieldMaxMagU.dat",
            "# Volume field value\n# Time max(U)\n1 (3 4 0)\n2 (-nan -nan -nan)\n3 (6 8 0)\n");
        Write("case_nan/run_01_foamRun.txt", Header + "Time = 3\nsmoothSolver:  Solving for Ux, Initial residual = 2e-4, Final residual = 1e-5, No Iterations 1\n");

        var verdict = ConvergenceCheck.Check(caseDir);
        // The -nan row is skipped, leaving two rows, with 10 as the latest value.
        Assert.Equal(2, verdict.VelocityCap!.Iterations);
        Assert.Equal(10, verdict.VelocityCap.Latest!.Value.MaxU, 9);
    }

    [Fact]
    public void CaseReadFromDiskWritesItsBatchFileBack()
    {
        // A plain text file under system that is not a dictionary.
        Write("batchcase/system/run.batch", "mpirun -np 4 foamRun\nreconstructPar\n");
        Util.ParseMultiRegionOFCase(Path.Combine(_dir, "batchcase"), out var containers, out _);

        // The case yields exactly one container, and it must be a TextContainer.
        var batch = Assert.IsType<TextContainer>(Assert.Single(containers));
        // Writing to a different case folder must recreate system/run.batch with its lines intact.
        Assert.True(batch.Write(Path.Combine(_dir, "copy")));
        string text = File.ReadAllText(Path.Combine(_dir, "copy", "system", "run.batch"));
        Assert.Contains("mpirun -np 4 foamRun", text);
        Assert.Contains("reconstructPar", text);
    }

    [Fact]
    public void BinaryStlWhoseHeaderBeginsWithSolidIsReadAsBinary()
    {
        // Many exporters start a binary file's header with "solid": one triangle follows it.
        var bytes = new byte[84 + 50];
        // The 80-byte header starts with "solid", the mark of an ASCII file. The triangle count
        // sits at byte 80 and the 50-byte triangle record at byte 84.
        Encoding.ASCII.GetBytes("solid exported by a CAD tool").CopyTo(bytes, 0);
        BitConverter.GetBytes(1u).CopyTo(bytes, 80);
        float[] corners = { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        // Each record is a 12-byte normal, three 12-byte corners and a 2-byte attribute, so the
        // corners start at byte 96.
        for (int i = 0; i < 9; i++) BitConverter.GetBytes(corners[i]).CopyTo(bytes, 84 + 12 + 4 * i);
        string path = Path.Combine(_dir, "part.stl");
        File.WriteAllBytes(path, bytes);

        var mesh = new STLMesh(path);
        Assert.Equal(StlFormat.Binary, mesh.StlFormat);
        Assert.Single(mesh.Faces);
        // The second corner of the only face is (1, 0, 0).
        Assert.Equal(new[] { 1.0, 0, 0 }, mesh.Vertices[mesh.Faces[0][1]]);
    }

    [Fact]
    public void FlatAndUnevenlySampledTailsAreJudged()
    {
        // Residuals stalled at one printed value are settled, not drifting.
        var stalled = new ResidualsData(Enumerable.Range(1, 400).Select(i => (double)i).ToList(), ["p", "Ux"],
            [Enumerable.Repeat(2e-4, 400).ToList(), Enumerable.Repeat(3.7e-5, 400).ToList()]);
        // Constant series give no variance, yet both fields must be checked and must not be
        // vetoed.
        var veto = PlateauStationarity.Check(stalled);
        Assert.Equal(2, veto.FieldsChecked);
        Assert.False(veto.Veto, veto.Message);

        // Ten samples, five close together and the rest 100 s apart: the window is still tested.
        double[] t = [0, 1, 2, 3, 4, 100, 200, 300, 400, 500];
        // On uneven sampling the KPSS test must still run and return a verdict other than Unknown.
        var stats = ColumnStatistics.ForColumn("T", t, t.Select(x => 300 + Math.Sin(x)).ToArray(), isTimeSeries: true);
        Assert.NotNull(stats.Kpss);
        Assert.NotEqual(SettleVerdict.Unknown, stats.Verdict);
    }

    [Fact]
    public void NestedListsWithoutNamesAreRead()
    {
        // The list holds two unnamed sublists and one unnamed dictionary.
        var dict = Util.ParseOFDictionaryNew("""
            faces
            (
                (
                    0 1 2 3
                )
                (
                    4 5 6 7
                )
                {
                    type wall;
                }
            );
            """.Split('\n'));
        // Unnamed entries are keyed by their position: "0", "1", "2".
        var faces = (Foamist)dict.GetFoamonary("faces");
        Assert.Equal(3, faces.Count());
        // An inner list returns its contents as one string through GetValue(0).
        Assert.Equal("4 5 6 7", ((Foamist)faces.GetFoamonary("1")).GetValue(0));
        Assert.Equal("wall", faces.GetFoamonary("2").GetValue("type"));
    }
}
