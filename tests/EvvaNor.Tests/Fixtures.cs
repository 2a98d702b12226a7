using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Grasshopper.Kernel;
using GrasshopperHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvaNor.Tests;

/// <summary>The start's host with this plug-in, the stand-ins on PATH, and the files a test makes.</summary>
static class Start
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Here(), "../../../stubs"));
    public static Host Plugins { get; private set; } = null!;

    static string Here([CallerFilePath] string path = "") => path;

    [ModuleInitializer]
    internal static void Init()
    {
        Grasshopper.StandIn.MonoWindowsForms.Install();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The user's settings, template snapshots and caches go to a folder of the test run.
        string home = Path.Combine(Path.GetTempPath(), "evvanor-tests-home");
        if (Directory.Exists(home)) Directory.Delete(home, true);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (Directory.Exists(home)) Directory.Delete(home, true); };
        Plugins = new Host(new[] { typeof(UMFInfo).Assembly, typeof(TestBoolean).Assembly });
    }

    /// <summary>
    /// Places components in a solved definition, as dropping them on the canvas does: each input
    /// wired ("@id.Output") or set (a JSON value), then the document solved.
    /// </summary>
    public static void Place(Run run, string dir, params (string Id, IGH_Component Component, (string Input, string Value)[] Inputs)[] components)
    {
        foreach (var (id, component, inputs) in components)
        {
            run.Objects[id] = component;
            run.Document.AddObject(component, false);
            foreach (var (input, value) in inputs)
            {
                var param = component.Params.Input.First(p => p.Name == input);
                if (value.StartsWith('@'))
                {
                    var (source, output) = (value[1..value.IndexOf('.')], value[(value.IndexOf('.') + 1)..]);
                    param.AddSource(((IGH_Component)run.Objects[source]).Params.Output.First(p => p.Name == output));
                }
                else param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) })!
                    .Invoke(param, new object[] { new[] { Run.Value(JsonDocument.Parse(value).RootElement, dir) } });
            }
        }
        run.Document.NewSolution(false);
        run.Settle(TimeSpan.FromSeconds(60));
    }

    public static Run Solve(string json, string dir)
    {
        var run = Run.FromJson(Plugins, json, dir);
        Assert.Empty(run.Problems);
        return run;
    }

    /// <summary>Settles the document until <paramref name="done"/> holds: work a component hands to a background task ends with a scheduled solve.</summary>
    public static void Until(Run run, Func<bool> done, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Thread.Sleep(50);
            run.Settle(TimeSpan.FromSeconds(seconds));
        }
        Assert.True(done(), "timed out");
    }

    public static string Json(string text) => JsonSerializer.Serialize(text);

    /// <summary>A two-day EPW (2 and 3 July) with a daily temperature swing.</summary>
    public static string Epw(string dir)
    {
        var sb = new StringBuilder("LOCATION,Testville,XX,NA,Test,000000,47.5,8.5,1.0,400\n");
        foreach (var h in new[] { "DESIGN CONDITIONS,0", "TYPICAL/EXTREME PERIODS,0", "GROUND TEMPERATURES,0", "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0", "COMMENTS 1,", "COMMENTS 2,", "DATA PERIODS,1,1,Data,Sunday, 1/ 1,12/31" })
            sb.Append(h).Append('\n');
        for (int d = 1; d <= 2; d++)
            for (int h = 1; h <= 24; h++)
            {
                double t = 20 + 8 * Math.Sin((h - 9) / 24.0 * 2 * Math.PI);
                double ghi = Math.Max(0, 700 * Math.Sin((h - 6) / 12.0 * Math.PI));
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"2020,7,{d},{h},60,?,{t:0.0},10.0,{50 + h % 5},98000,0,0,300,{ghi:0},0,0,0,0,0,0,{h * 15 % 360},{2 + h % 3:0.0},5,5,20,77777,9,999999999,20,0.1,0,88,0.2,0,1\n"));
            }
        string path = Path.Combine(dir, "site.epw");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>A closed box as OBJ.</summary>
    public static string Box(string dir, string name, double x0, double y0, double x1, double y1, double height)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, string.Create(CultureInfo.InvariantCulture, $"""
            v {x0} {y0} 0
            v {x1} {y0} 0
            v {x1} {y1} 0
            v {x0} {y1} 0
            v {x0} {y0} {height}
            v {x1} {y0} {height}
            v {x1} {y1} {height}
            v {x0} {y1} {height}
            f 1 4 3 2
            f 5 6 7 8
            f 1 2 6 5
            f 2 3 7 6
            f 3 4 8 7
            f 4 1 5 8

            """));
        return name;
    }
}

/// <summary>A Boolean Toggle wired on: a component that turns its own Run toggle off after acting keeps reading true from the wire.</summary>
internal sealed class TestBoolean : GH_Component
{
    public TestBoolean() : base("Test True", "True", "A wired true.", "Tests", "Tests") { }
    public override Guid ComponentGuid => new("8A2C41D7-6E0B-4F59-A1C3-5D7E9B2F4A61");
    protected override void RegisterInputParams(GH_InputParamManager pManager) { }
    protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
        pManager.AddBooleanParameter("Value", "V", "True.", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da) => da.SetData(0, true);
}
