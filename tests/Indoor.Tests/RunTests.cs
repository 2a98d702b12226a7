using GalsaNex;
using Grasshopper.Kernel;
using GrasshopperHost;
using Xunit;

namespace Indoor.Tests;

/// <summary>The Indoor, species and CHT cases meshed and solved by Run ("02 | Outdoor": Run All, serial) on the
/// container engine's stand-ins (stubs/bin/docker, wt.exe, openfoam12, openfoam), then read back through the
/// case, Read Results and Probe.</summary>
public class RunTests : HostTests
{
    static readonly Host RunHost = new([typeof(IndoorInfo).Assembly, typeof(Outdoor.GalreDorInfo).Assembly]);

    // Openings of 1 x 0.5 m, which the room's 0.5 m background cells resolve: 0.5 m/s in is 0.25 m³/s.
    public RunTests()
    {
        Quad("supply.obj", (0, 1, 1.5), (0, 2, 1.5), (0, 2, 2), (0, 1, 2));
        Quad("exhaust.obj", (4, 1, 0.5), (4, 2, 0.5), (4, 2, 1), (4, 1, 1));
    }

    static string RunAll(string caseId) =>
        $$"""{ "id": "run_{{caseId}}", "name": "Run", "subcategory": "02 | Outdoor", "inputs": { "Case": "@{{caseId}}.Case", "Run All": true, "Parallel": false } }""";

    /// <summary>Solves the definition, whose Runs start their containers in a terminal, and waits for each case's container to end.</summary>
    void SolveAndWait(string json, params string[] cases)
    {
        Solve(json, RunHost);
        foreach (var log in cases.Select(c => Path.Combine(Dir, c, "run_docker.bat.log")))
        {
            var until = DateTime.UtcNow.AddMinutes(5);
            while (!File.Exists(log) || !File.ReadAllText(log).Contains("Container execution complete"))
            {
                Assert.True(DateTime.UtcNow < until, "No end of the run in " + log);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>The 4 x 3 x 2.5 m room with those openings and age of air, at cell size 0.125 m (background 0.5 m).</summary>
    static string Room(bool write) => $$"""
        { "id": "in", "name": "Indoor Inlet", "inputs": { "Surface": {"mesh": "supply.obj"}, "Speed": 0.5 } },
        { "id": "out", "name": "Indoor Outlet", "inputs": { "Surface": {"mesh": "exhaust.obj"} } },
        { "id": "case", "name": "Indoor Case", "inputs": { "Case Name": "room", "Working Directory": $DIR, "Room": {"box": [0, 0, 0, 4, 3, 2.5]},
          "Cell Size": 0.125, "Inlets": "@in.Inlet", "Outlets": "@out.Outlet", "Age of Air": true, "Write": {{(write ? "true" : "false")}} } }
        """;

    [Fact]
    public void RunMeshesTheRoomAndReadResultsReadsItsFlowAndExhaustAge()
    {
        SolveAndWait($$"""{ "components": [ {{Room(true)}}, {{RunAll("case")}} ] }""", "room");

        var run = Solve($$"""
            { "components": [ {{Room(false)}},
                { "id": "flow", "name": "Read Results", "inputs": { "Case": "@case.Case", "Dataset": "exhaustFlow" } },
                { "id": "age", "name": "Read Results", "inputs": { "Case": "@case.Case", "Dataset": "exhaustAge" } } ],
              "until": ["@flow.Values", "@age.Values"] }
            """, RunHost);
        // The room's own 8 x 6 x 5 cells, the openings meshed to the area drawn, nothing of the outer box left.
        Assert.Equal("On disk · 240 cells", run.Component("case").Message);
        Assert.Empty(run.Messages("case", GH_RuntimeMessageLevel.Warning).Concat(run.Messages("case")));
        Assert.Equal(["exhaustAge/surfaceFieldValue.dat", "exhaustFlow/surfaceFieldValue.dat", "supplyFlow/surfaceFieldValue.dat"], run.Items("age", "Datasets"));
        // 0.25 m³/s leaves the 30 m³ room, mixed: the air is 120 s old at the exhaust.
        Assert.Equal(0.25, run.Numbers("flow", "Values").Last(), 9);
        Assert.Equal(120, run.Numbers("age", "Values").Last(), 6);
    }

    [Fact]
    public void SpeciesAndChtRunsGiveProbesTheirCo2AndWallTemperatures()
    {
        const string Cases = """
            { "id": "man", "name": "Manikin", "inputs": { "Position": {"point": [2, 1.5, 0]} } },
            { "id": "sp", "name": "Indoor Species Case", "inputs": { "Case Name": "sp", "Working Directory": $DIR, "Room": {"box": [0, 0, 0, 4, 3, 2.5]},
              "Manikin": "@man.Manikin", "Vent": {"point": [4, 1.5, 2]}, "Duration": 10, "Write": WRITE } },
            { "id": "brickMat", "name": "CHT Material", "inputs": { "Material": "Brick" } },
            { "id": "epsMat", "name": "CHT Material", "inputs": { "Material": "Insulation (EPS)" } },
            { "id": "brick", "name": "CHT Solid", "inputs": { "Geometry": {"box": [0, 0, 0, 0.2, 1, 1]}, "Name": "brick", "Material": "@brickMat.Material" } },
            { "id": "eps", "name": "CHT Solid", "inputs": { "Geometry": {"box": [0.2, 0, 0, 0.3, 1, 1]}, "Name": "eps", "Material": "@epsMat.Material" } },
            { "id": "cold", "name": "CHT Boundary", "inputs": { "Face": "X- (west)", "Type": "Fixed Temperature", "Temperature": -5 } },
            { "id": "warm", "name": "CHT Boundary", "inputs": { "Face": "X+ (east)", "Type": "Fixed Temperature", "Temperature": 20 } },
            { "id": "cht", "name": "CHT Case", "inputs": { "Case Name": "wall", "Working Directory": $DIR, "Solids": ["@brick.Solid", "@eps.Solid"],
              "Boundaries": ["@cold.Boundary", "@warm.Boundary"], "Write": WRITE } }
            """;
        SolveAndWait($$"""{ "components": [ {{Cases.Replace("WRITE", "true")}}, {{RunAll("sp")}}, {{RunAll("cht")}} ] }""", "sp", "wall");

        var run = Solve($$"""
            { "components": [ {{Cases.Replace("WRITE", "false")}},
                { "id": "co2", "name": "Probe", "inputs": { "Case": "@sp.Case", "Points": [{"point": [1, 1.5, 1.2]}], "Field": "CO2", "Probe Name": "room", "Run": true } },
                { "id": "t", "name": "Probe", "inputs": { "Case": "@cht.Case", "Points": [{"point": [0.025, 0.5, 0.5]}, {"point": [0.175, 0.5, 0.5]}],
                  "Field": "T", "Region": "brick", "Probe Name": "brickT", "Run": true } } ],
              "until": ["@co2.Values", "@t.Values"] }
            """, RunHost);
        // The room holds its ambient 400 ppm; the brick, from 10 °C, cools towards the -5 °C outside face.
        Assert.Equal(IndoorSpeciesCase.PpmToMassFraction(400), run.Numbers("co2", "Values").Single(), 10);
        var t = run.Numbers("t", "Values");
        Assert.True(268.15 < t[0] && t[0] < t[1] && t[1] < 283.15, string.Join(" ", t));
    }
}
