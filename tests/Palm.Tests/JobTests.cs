/*
 * Runs PALM Grasshopper components end to end through a shared GrasshopperHost. Each test writes a
 * JSON definition of components and wired inputs, solves it, and checks the outputs, runtime
 * messages and files on disk. Every test gets its own temporary folder as working directory or
 * case folder. Parallelization is off for the assembly because every test shares one static host,
 * and one test sets a process-wide environment variable. Some tests poll with sleeps and Settle to
 * wait for work that finishes after the solve: an Overpass fetch from a local service, and a live
 * re-read of run files.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Grasshopper.Kernel;
using GrasshopperHost;
using Palm.Core;
using Rhino.Geometry;
using Wrf.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Palm.Tests;

/// <summary>
/// Module initializers run when the module loads, before any other code in it, so Install happens
/// before the static host below loads the PALM assembly.
/// </summary>
static class Startup
{
    /// <summary>PALM Case names Windows Forms types (its menu): resolve them before any test loads it.</summary>
    [ModuleInitializer]
    internal static void Init() => Grasshopper.StandIn.MonoWindowsForms.Install();
}

/// <summary>Each PALM component run as the start runs it: a definition built, solved and read back.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// One host, built over the assembly holding PalmInfo, is shared by every test in the class.
    /// </summary>
    static readonly Host host = new([typeof(PalmInfo).Assembly]);
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh temporary
    /// folder, and Dispose deletes it recursively.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("palm-jobs-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Every test solves through the shared host; the JSON carries the whole definition.
    /// </summary>
    static Run Solve(string json) => Run.FromJson(host, json, ".");

    /// <summary>
    /// Serializing a string gives a quoted, escaped JSON literal, so the backslashes of a Windows
    /// temp path survive being spliced into a definition.
    /// </summary>
    static string Json(string text) => JsonSerializer.Serialize(text);

    [Fact]
    public void DomainSummarisesTheGridAndRejectsAnEmptyOne()
    {
        // The second Domain gets only Cells X = 0 and must be rejected.
        var run = Solve("""
            { "components": [
                { "id": "d", "name": "PALM Domain", "inputs": { "Cell Size": 4, "Cells X": 32, "Cells Y": 16, "Cells Z": 20, "Origin": {"point": [10, 20, 0]} } },
                { "id": "bad", "name": "PALM Domain", "inputs": { "Cells X": 0 } } ] }
            """);

        var domain = Assert.IsType<PalmDomain>(run.Items("d", "Domain").Single());
        // The namelist counts x and y as cells minus one (32 → 31, 16 → 15) but keeps nz at 20; Dz
        // equals the 4 m cell size.
        Assert.Equal((31, 15, 20, 4.0), (domain.NamelistNx, domain.NamelistNy, domain.NamelistNz, domain.Dz));
        // The extent follows from the cells times the size: 32·4 = 128, 16·4 = 64, top 20·4 = 80.
        // No latitude or longitude is given, so the anchor shows 52.5, 13.4.
        Assert.Equal(["grid 32 x 16 x 20 cells @ 4 m (dz 4 m)", "extent 128 x 64 m, top at 80 m", "anchor 52.5, 13.4 at model (10, 20)"],
            run.Items("d", "Summary"));
        // An invalid domain outputs no Domain item, and the reason appears as an error message.
        Assert.Empty(run.Items("bad", "Domain"));
        Assert.Contains(run.Messages("bad", GH_RuntimeMessageLevel.Error), m => m.Contains("Cells X must be at least 1"));
    }

    /// <summary>
    /// extraInputs goes right after the Buildings list and clicks right after the inputs object, so
    /// each must begin with a comma or be empty. The default domain is 10 × 8 × 12 cells of 2 m,
    /// and the box rises to 9 m.
    /// </summary>
    string CaseDefinition(string extraInputs, string domainInputs = "\"Cells X\": 10, \"Cells Y\": 8, \"Cells Z\": 12, \"Cell Size\": 2", string clicks = "") => $$"""
        { "components": [
            { "id": "d", "name": "PALM Domain", "inputs": { {{domainInputs}} } },
            { "id": "case", "name": "PALM Case", "inputs": { "Domain": "@d.Domain", "Working Directory": {{Json(_root)}},
              "Case Name": "blocks", "Buildings": [{"box": [4, 4, 0, 10, 8, 9]}]{{extraInputs}} }{{clicks}} } ] }
        """;

    [Fact]
    public void CaseOverABoxOfBuildingsWritesTheStaticDriverAndNamelist()
    {
        var run = Solve(CaseDefinition(", \"Write\": true"));
        string caseDirectory = Path.Combine(_root, "blocks");

        // The Path output points at the static driver inside the case folder named by Case Name.
        Assert.Equal(PalmCasePaths.StaticDriverPath(caseDirectory), run.Items("case", "Path").Single());
        Assert.Contains("buildings: 6 cells (1 ids)", run.Items("case", "Report"));

        var namelist = Namelist.ReadFile(PalmCasePaths.NamelistPath(caseDirectory));
        var init = namelist["initialization_parameters"];
        // The domain has 10 × 8 × 12 cells, so this traces to nx 9, ny 7, nz 12 and dx 2.
        Assert.Equal((9, 7, 12, 2.0), (init["nx"].AsInteger(), init["ny"].AsInteger(), init["nz"].AsInteger(), init["dx"].AsReal()));
        Assert.Equal("read_from_file", init["topography"].AsString());
        // No end time is given, so the namelist carries 3600 s.
        Assert.Equal(3600, namelist["runtime_parameters"]["end_time"].AsReal());

        // The box covers the cells whose centres lie in x 4..10, y 4..8: columns 2-4 of rows 2-3.
        var driver = PalmFiles.ReadClassic(PalmCasePaths.StaticDriverPath(caseDirectory));
        // buildings_2d is a flat 10 × 8 grid of 80 cells, indexed row·10 + column. Cell centres
        // are at 2·i + 1, so columns 2–4 (5, 7, 9 m) and rows 2–3 (5, 7 m) fall inside the box,
        // giving cells 22–24 and 32–34.
        var heights = (float[])driver["buildings_2d"];
        var building = Enumerable.Range(0, 80).Where(c => heights[c] > 0).ToList();
        Assert.Equal([22, 23, 24, 32, 33, 34], building);
        // Each covered cell takes the box top, 9 m, as its height.
        Assert.All(building, c => Assert.Equal(9f, heights[c]));
        Assert.All(building, c => Assert.Equal(1, ((int[])driver["building_id"])[c]));
        // A building cell carries -127 for vegetation type, while a free cell gets the default
        // class.
        Assert.Equal(-127, ((sbyte[])driver["vegetation_type"])[22]);
        Assert.Equal(PalmVocabulary.DefaultVegetationType, ((sbyte[])driver["vegetation_type"])[0]);
    }

    [Fact]
    public void ClearRemovesTheWrittenCaseButNotWhileARunLooksLive()
    {
        Solve(CaseDefinition(", \"Write\": true"));
        string caseDirectory = Path.Combine(_root, "blocks");
        // A run folder inside tmp with fresh timestamps makes the case look as if a run were in
        // progress.
        Directory.CreateDirectory(Path.Combine(PalmCasePaths.TmpDirectory(caseDirectory), "galredor.1"));

        // The reset of the Clear toggle re-solves the case, so the messages of the clear itself do
        // not outlive it: what stays on disk tells.
        Solve(CaseDefinition(", \"Clear\": true"));
        // While that folder is recent, Clear refuses, so both tmp and the namelist remain.
        Assert.True(Directory.Exists(PalmCasePaths.TmpDirectory(caseDirectory)));
        Assert.True(File.Exists(PalmCasePaths.NamelistPath(caseDirectory)));

        // EnumerateFileSystemInfos leaves out the root, so the root is appended and every entry,
        // including tmp itself, is backdated one hour.
        foreach (var entry in new DirectoryInfo(PalmCasePaths.TmpDirectory(caseDirectory)).EnumerateFileSystemInfos("*", SearchOption.AllDirectories).Append(new DirectoryInfo(PalmCasePaths.TmpDirectory(caseDirectory))))
            entry.LastWriteTimeUtc = DateTime.UtcNow.AddHours(-1);
        // Now that tmp looks stale, Clear deletes tmp and the JOBS folder, and the case no longer
        // outputs a Driver.
        var cleared = Solve(CaseDefinition(", \"Clear\": true"));
        Assert.False(Directory.Exists(PalmCasePaths.TmpDirectory(caseDirectory)));
        Assert.False(Directory.Exists(Path.Combine(caseDirectory, "JOBS")));
        Assert.Empty(cleared.Items("case", "Driver"));
    }

    [Fact]
    public void PreviewGridFromTheMenuShowsItsStrideOnTheNextSolve()
    {
        // The click is passed as a menu action on the case component, over a domain 400 cells
        // wide.
        var run = Solve(CaseDefinition("", "\"Cells X\": 400, \"Cells Y\": 4", ", \"clicks\": [\"Preview Grid\"]"));
        // The stride remark appears only on the next solve, so a second solution is forced.
        run.Document.NewSolution(true);

        Assert.Contains(run.Messages("case", GH_RuntimeMessageLevel.Remark), m => m.StartsWith("grid drawn every 2 cells"));
    }

    [Fact]
    public void LandCoverClassifiesTheOverpassPatchesOfTheDomain()
    {
        // A 128 m domain at 52.5 N 13.4 E: a pond and a housing block inside it, a lake far away.
        string data = Path.Combine(_root, "osm.json");
        // Builds a closed rectangle of five lat/lon points, repeating the first point at the end,
        // as Overpass way geometry.
        static string Ring(double lat0, double lon0, double lat1, double lon1) =>
            $"[{{\"lat\":{lat0},\"lon\":{lon0}}},{{\"lat\":{lat0},\"lon\":{lon1}}},{{\"lat\":{lat1},\"lon\":{lon1}}},{{\"lat\":{lat1},\"lon\":{lon0}}},{{\"lat\":{lat0},\"lon\":{lon0}}}]";
        File.WriteAllText(data, $$"""
            { "osm3s": { "timestamp_osm_base": "2024-05-01T00:00:00Z" }, "elements": [
              { "type": "way", "id": 1, "tags": { "landuse": "basin" }, "geometry": {{Ring(52.5001, 13.4001, 52.5004, 13.4006)}} },
              { "type": "way", "id": 2, "tags": { "landuse": "residential" }, "geometry": {{Ring(52.5006, 13.4009, 52.5009, 13.4014)}} },
              { "type": "way", "id": 3, "tags": { "natural": "water" }, "geometry": {{Ring(52.6, 13.5, 52.61, 13.51)}} } ] }
            """);
        // Starts overpass.py serving the file and returns the process and its base URL. It is
        // disposed by using and also killed in finally.
        var (overpass, url) = GalreDor.Tests.Services.Start("overpass.py", data, "0");
        using var _ = overpass;
        try
        {
            // The variable is process-wide, so it points the Overpass client at the local service
            // for this solve.
            Environment.SetEnvironmentVariable(GalsaNex.OverpassClient.EndpointsVariable, url + "/api/interpreter");

            var run = Solve($$"""
                { "components": [
                    { "id": "d", "name": "PALM Domain" },
                    { "id": "lc", "name": "PALM Land Cover", "inputs": { "Domain": "@d.Domain", "Fetch": true } },
                    { "id": "case", "name": "PALM Case", "inputs": { "Domain": "@d.Domain", "Land Cover": "@lc.Land Cover",
                      "Working Directory": {{Json(_root)}}, "Case Name": "green" } } ] }
                """);
            // The fetch completes after the solve. This polls up to 200 times, sleeping 50 ms and
            // settling, until a patch or an error appears.
            for (int i = 0; i < 200 && run.Items("lc", "Land Cover").Count == 0 && !run.Messages("lc", GH_RuntimeMessageLevel.Error).Any(); i++)
            {
                Thread.Sleep(50);
                run.Settle(TimeSpan.FromSeconds(10));
            }

            // Only the pond becomes a patch. The far lake lies outside the domain, and residential
            // has no confident class.
            var patch = Assert.IsType<PalmLandCoverPatch>(run.Items("lc", "Land Cover").Single());
            Assert.Equal((PalmSurfaceKind.Water, (sbyte)4), (patch.Kind, patch.TypeId));
            // The pond lies 7-41 m east and 11-44 m north of the domain's south-west corner.
            Assert.InRange(patch.RingXY.Min(p => p.X), 5, 9);
            Assert.InRange(patch.RingXY.Max(p => p.Y), 42, 46);
            var report = run.Items("lc", "Report").Cast<string>().ToList();
            Assert.Equal("1 patches: 0 vegetation, 0 pavement, 1 water", report[0]);
            Assert.Contains("skipped 1 x landuse=residential (no confident PALM class)", report);
            // PALM Case paints the pond onto its cells: 17 x 16 cells of 2 m.
            var caseReport = run.Items("case", "Report").Cast<string>().ToList();
            // The default domain is 64 × 64 cells of 2 m, which is 4096 cells. The pond covers 17
            // · 16 = 272 of them, and the other 3824 stay vegetation.
            Assert.Equal("vegetation: 3824 · pavement: 0 · water: 272 cells", caseReport[2]);
        }
        finally
        {
            // Killing in finally stops the service even when an assertion above throws.
            overpass.Kill();
        }
    }

    [Fact]
    public void ProgressReadsTheLiveRunControlAgainstTheNamelistsEndTime()
    {
        var domain = new PalmDomain(8, 8, 8, 2, 2, 2, 52.5, 13.4, 0, 0);
        // End time 3600 s is the denominator for progress.
        PalmNamelistBuilder.WriteToFile(domain, new PalmSettings { EndTime = 3600 }, false, PalmCasePaths.NamelistPath(_root));
        string live = Path.Combine(PalmCasePaths.TmpDirectory(_root), "galredor.4711", "RUN_CONTROL");
        Directory.CreateDirectory(Path.GetDirectoryName(live)!);
        // The last row, 00:15:00, is 900 s, and 900 / 3600 gives 0.25. The earlier row has a
        // negative time.
        File.WriteAllText(live, """
            RUN  ITER. HH:MM:SS.SS    DT(E)     UMAX     VMAX     WMAX
              0      0 -00:30:00.00   20.0000A    3.000    0.000    0.000
              0     50  00:15:00.00    2.5000D    3.200    0.020    0.030
            """);
        var run = Solve($$"""{ "components": [ { "id": "p", "name": "PALM Progress", "inputs": { "Case Folder": {{Json(_root)}}, "Live": true } } ] }""");
        // Reads each named output's single item inside AtSolutionEnd, so all values come from one
        // finished solve.
        object[] Read(params string[] outputs) => run.AtSolutionEnd(() => outputs.Select(o => run.Items("p", o).Single()).ToArray());
        Assert.Equal([0.25, 900.0, false, "palm 25%"], Read("Progress", "Simulated Time", "Done", "Status"));

        // Live re-reads the files once a second, with no new solve asked for.
        File.AppendAllText(live, "\n  0    100  00:45:00.00    2.5000D    3.200    0.020    0.030");
        // The appended row reads 00:45:00, which is 2700 s, and 2700 / 3600 gives 0.75. Polling
        // gives the once-a-second re-read up to 5 s.
        for (int i = 0; i < 100 && !Read("Progress").SequenceEqual([0.75]); i++) Thread.Sleep(50);
        Assert.Equal([0.75, "palm 75%"], Read("Progress", "Status"));

        // A DONE file in the job directory marks the run finished, which forces progress to 1.0.
        File.WriteAllText(Path.Combine(PalmCasePaths.JobDirectory(_root), "DONE"), "");
        for (int i = 0; i < 100 && !Read("Done").SequenceEqual([true]); i++) Thread.Sleep(50);
        run.Settle(TimeSpan.FromSeconds(5));
        Assert.Equal([1.0, true, "done 100%"], Read("Progress", "Done", "Status"));
    }

    [Fact]
    public void ResultsReadTheLastFrameOfTheAveragedFieldIntoAColouredMesh()
    {
        // Two frames of a 4 x 3 UTCI field; the last frame has one masked cell.
        var values = Enumerable.Range(0, 24).Select(i => 20f + i).ToArray();
        // Index 12 is the first cell of the second frame. 24 values make two frames of 4 × 3.
        values[12] = -9999f;
        // The x centres 1, 3, 5, 7 and y centres 1, 3, 5 describe 2 m cells. The times are 0 s and
        // 600 s.
        PalmFiles.WriteXyOutput(Path.Combine(PalmCasePaths.OutputDirectory(_root), "galredor_av_xy.nc"),
            [0, 600], [1, 3, 5, 7], [1, 3, 5], new() { ["bio_utci*_xy"] = values });

        var run = Solve($$"""
            { "components": [
                { "id": "d", "name": "PALM Domain", "inputs": { "Origin": {"point": [100, 200, 0]} } },
                { "id": "r", "name": "PALM Results", "inputs": { "Case Folder": {{Json(_root)}}, "Domain": "@d.Domain" } } ] }
            """);

        var field = run.Items("r", "Values").Cast<double>().ToList();
        Assert.True(double.IsNaN(field[0]));
        // The last frame holds values 12–23, which become NaN and then 20 + 13 … 20 + 23, that is
        // 33 to 43.
        Assert.Equal(Enumerable.Range(33, 11).Select(v => (double)v), field.Skip(1));
        Assert.Equal(["bio_utci*_xy"], run.Items("r", "Variables"));
        Assert.Equal([0.0, 600.0], run.Items("r", "Times"));
        var info = run.Items("r", "Info").Cast<string>().ToList();
        Assert.Equal("galredor_av_xy.nc · bio_utci*_xy · frame 2/2", info[0]);
        // The masked cell is left out of the range.
        Assert.Equal("range 33 to 43", info[1]);
        // Of the 11 valid values, six (54.5%, shown as 55%) fall in the very strong band and five
        // (45%) in the strong band of the UTCI categories.
        Assert.Equal("UTCI: 55% very strong heat stress · 45% strong heat stress", info[2]);
        var mesh = Assert.IsType<Mesh>(run.Items("r", "Mesh").Single());
        // The mesh has one face per cell, 12 in total, and the masked cell is included.
        Assert.Equal(12, mesh.Faces.Count);
        var box = mesh.GetBoundingBox(true);
        // Cells centred 1 to 7 and 1 to 5 with 2 m size span 0–8 and 0–6. Shifted by origin (100,
        // 200), the box runs from 100 to 108 and 200 to 206.
        Assert.Equal((100.0, 200.0, 108.0, 206.0), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
    }
}
