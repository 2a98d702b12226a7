using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GrasshopperHost;
using GUI;
using Rhino.Geometry;
using Xunit;

namespace Outdoor.Tests;

/// <summary>
/// The wind case pipeline (issue 6), run from definitions as the start runs them: the case set-up
/// components, the Outdoor Case, Run, Probe and the rest, with the container engine's stand-ins
/// (stubs/bin/docker, wt.exe, openfoam12, mpirun) doing the OpenFOAM steps.
/// </summary>
public class WindCaseTests
{
    /// <summary>The Outdoor plug-in alone, so that its component names are not shadowed by another part's.</summary>
    static readonly Lazy<Host> WindHost = new(() => new Host(new[] { typeof(GalreDorInfo).Assembly }));

    static WindCaseTests()
    {
        // The container CLI the engine resolves: the stand-in, not a docker binary that may be installed.
        Environment.SetEnvironmentVariable("GALREDOR_CONTAINER_CLI", Path.Combine(Jobs.Root, "stubs", "bin", "docker"));
    }

    const string BuildingObj = "v 0 0 0\nv 20 0 0\nv 20 20 0\nv 0 20 0\nv 0 0 15\nv 20 0 15\nv 20 20 15\nv 0 20 15\n"
        + "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";

    static Run RunWind(string folder, string components)
    {
        File.WriteAllText(Path.Combine(folder, "building.obj"), BuildingObj);
        var run = Run.FromJson(WindHost.Value, "{ \"components\": [" + components.Replace("$DIR", folder.Replace("\\", "/")) + "] }", folder);
        Assert.Empty(run.Problems);
        return run;
    }

    /// <summary>ABL 5 m/s at 10 m over z0 1 m, a small box domain of 10 m cells with uniform grading, 200 iterations on 2 CPUs.</summary>
    const string CaseSetup = """
        { "id": "abl", "name": "Atmospheric Boundary Layer", "inputs": { "Wind Directions": [0, 90], "Wind Speed": 5 } },
        { "id": "dom", "name": "Box Domain", "inputs": { "Cell Size": 10, "Front Extension": 30, "Back Extension": 60, "Side Extension": 30, "Top Extension": 30 } },
        { "id": "ms", "name": "Mesh Settings", "inputs": { "Adaptive Grading": false } },
        { "id": "rs", "name": "Run Settings", "inputs": { "Iterations": 200, "Write Interval": 100, "CPU Count": 2 } },
        { "id": "case", "name": "Outdoor Case", "inputs": { "Case Name": "blocks", "Working Directory": "$DIR",
            "Boundary Conditions": "@abl.Boundary Conditions", "Domain Parameters": "@dom.Domain Parameters", "Buildings": {"mesh": "building.obj"},
            "Mesh Settings": "@ms.Mesh Settings", "Run Settings": "@rs.Run Settings", "Write": true } }
        """;

    static void WaitForFile(string path, string text, int seconds = 300)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (File.Exists(path) && File.ReadAllText(path).Contains(text)) return;
            Thread.Sleep(200);
        }
        Assert.Fail($"{path} never said '{text}':\n" + (File.Exists(path) ? File.ReadAllText(path) : "(no file)"));
    }

    static void WaitForOutput(Run run, string id, string output, int seconds = 120)
    {
        var param = run.Component(id).Params.Output.First(p => p.Name == output);
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (param.VolatileDataCount == 0 && DateTime.UtcNow < until)
        {
            Thread.Sleep(200);
            run.Settle(TimeSpan.FromSeconds(5));
        }
        run.Settle(TimeSpan.FromSeconds(10));
    }

    static void Press(Run run, string id, string toggle)
    {
        var param = (GH_ToggleParam)run.Component(id).Params.Input.First(p => p.Name == toggle);
        param.SetToggle(true);
        run.Settle(TimeSpan.FromSeconds(10));
    }

    /// <summary>The equilibrium ABL speed at height z over z0 1 m: 5 m/s at 10 m.</summary>
    static double LogLaw(double z) => 5 * Math.Log((z + 1) / 1) / Math.Log((10 + 1) / 1.0);

    [Fact]
    public void WindChain_WritesMeshesSolvesAndProbesTheCase()
    {
        var dir = Jobs.NewFolder();
        var run = RunWind(dir, CaseSetup + """
            , { "id": "run", "name": "Run", "inputs": { "Case": "@case.Case", "Run All": true } },
              { "id": "probe", "name": "Probe", "inputs": { "Case": "@case.Case", "Probe Name": "street",
                  "Points": [{"point": [10, -30, 4]}, {"point": [10, -30, 26]}, {"point": [10, 10, 5]}] } }
            """);
        var study = Path.Combine(dir, "blocks");
        Assert.Contains("Scripts folder: " + Path.Combine(study, "Scripts"), run.Text("case", "Write Logs"));
        Assert.Contains("Terminal window opened for container command", run.Text("run", "Logs"));

        // The run goes on in the terminal (wt.exe): blockMesh ... foamRun in the container stand-in.
        WaitForFile(Path.Combine(study, "mesh_000", "run_docker.bat.log"), "Container execution complete");
        Assert.Contains("=== MESH + SIMULATION DONE ===", File.ReadAllText(Path.Combine(study, "mesh_000", "run_docker.bat.log")));
        foreach (var mesh in new[] { "mesh_000", "mesh_090" })
            Assert.Contains("Mesh OK.", File.ReadAllText(Path.Combine(study, mesh, "06_checkMesh.txt")));
        Assert.True(Directory.Exists(Path.Combine(study, "case_090", "200")));

        Press(run, "probe", "Run");
        WaitForOutput(run, "probe", "Values");
        Assert.Equal(new[] { "case_000", "case_090" }, run.Text("probe", "Sub-Results").Split('\n'));
        // The points hold the log-law inflow of the cell they fall in (centres at 5 m and 25 m), blowing
        // towards -y (from 0°) and -x (from 90°); the point inside the building is in no cell.
        var values = run.Component("probe").Params.Output[0].VolatileData;
        Vector3d?[] Branch(int c) => values.get_Branch(new Grasshopper.Kernel.Data.GH_Path(c, 0, 0)).Cast<GH_ObjectWrapper>()
            .Select(w => w?.Value is Vector3d v ? v : (Vector3d?)null).ToArray();
        var case000 = Branch(0);
        var case090 = Branch(1);
        Console.WriteLine($"case folder: {study}\nrun: {File.ReadLines(Path.Combine(study, "mesh_000", "run_docker.bat.log")).First(l => l.Contains("DONE"))}\n"
            + $"probe values: case_000 {string.Join(" ", case000)}; case_090 {string.Join(" ", case090)}");
        Assert.Equal(-LogLaw(5), case000[0]!.Value.Y, 4);
        Assert.Equal(-LogLaw(25), case000[1]!.Value.Y, 4);
        Assert.Equal(0, case000[0]!.Value.X, 6);
        Assert.Equal(-LogLaw(25), case090[1]!.Value.X, 4);
        Assert.Null(case000[2]);
        Assert.Contains(run.Messages("probe", GH_RuntimeMessageLevel.Warning), m => m.StartsWith("1 of 3 probe point(s) are not inside the mesh"));
    }
}
