using Grasshopper.Kernel;
using Xunit;
using static EvvaNor.Tests.Start;

namespace EvvaNor.Tests;

/// <summary>Each EvvaNor job, run from a definition through the start (examples/GrasshopperHost).</summary>
public class JobTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("evvanor-jobs-").FullName;

    public void Dispose() { }

    [Fact]
    public void OutdoorCaseIsWrittenAndRunThroughTheEngine()
    {
        string epw = Epw(_dir);
        Box(_dir, "building.obj", 0, 0, 10, 10, 10);
        var run = Solve($$"""
            { "components": [
              { "id": "w", "name": "Weather", "inputs": { "EPW File Path": {{Json(epw)}} } },
              { "id": "air", "name": "Air Region" },
              { "id": "mo", "name": "Building Material", "inputs": { "Material": "HamstadBrick" } },
              { "id": "mi", "name": "Building Material", "inputs": { "Material": "HamstadPlaster" } },
              { "id": "b", "name": "Building Region", "inputs": { "Building Mesh": {"mesh": "building.obj"}, "Outer Material": "@mo.Material Settings", "Inner Material": "@mi.Material Settings", "Mesh Settings": "@bm.Building Mesh Settings" } },
              { "id": "bm", "name": "Building Mesh Settings" },
              { "id": "dom", "name": "Box Domain", "inputs": { "Cell Size": 5, "Refinement Box Extension": 5 } },
              { "id": "t", "name": "Timing Parameters", "inputs": { "Weather": "@w.Weather", "Start Day": 1, "Start Hour": 10, "Duration (Hours)": 2 } },
              { "id": "c", "name": "Outdoor+ Case", "inputs": { "Write": true, "Case Name": "demo", "Working Directory": {{Json(_dir)}},
                "Air Region": "@air.Air Region", "Building Region": "@b.Building Region", "Domain Parameters": "@dom.Domain Parameters", "Timing Settings": "@t.Timing Settings" } },
              { "id": "r", "name": "Case Run", "inputs": { "Case": "@c.Case", "Prepare": true } }
            ]}
            """, _dir);
        Until(run, () => Output(run, "c", "Case").Count == 1);
        var caseDir = ((EvvaNorCase)Output(run, "c", "Case").Single()).CaseDir;
        string launcherLog = Path.Combine(caseDir, "run_docker.bat.log");
        Until(run, () => File.Exists(launcherLog) && File.ReadAllText(launcherLog).Contains("Container execution complete"), 120);
        Console.WriteLine(File.ReadAllText(launcherLog).Length);
        ((GUI.GH_ToggleParam)((IGH_Component)run.Objects["r"]).Params.Input.First(p => p.Name == "Run")).SetToggle(true);
        File.Delete(launcherLog);
        run.Document.NewSolution(false);
        Until(run, () => File.Exists(launcherLog) && File.ReadAllText(launcherLog).Contains("Container execution complete"), 120);
        foreach (var id in run.Objects.Keys)
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning })
                foreach (var m in Messages(run, id, level)) Console.WriteLine($"{id} {level}: {m}");
        Console.WriteLine(string.Join("\n", Output(run, "r", "Logs")));
        Console.WriteLine(File.ReadAllText(launcherLog)[^500..]);
        Console.WriteLine(string.Join(" ", Directory.GetFileSystemEntries(caseDir)));
    }
}
