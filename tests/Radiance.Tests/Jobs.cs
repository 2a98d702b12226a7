using System.Globalization;
using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GrasshopperHost;

namespace Radiance.Tests;

/// <summary>Runs definitions through the start's own code path (<see cref="Run.FromJson"/>) with
/// the Radiance plug-in loaded, and reads their outputs.</summary>
static class Jobs
{
    [ModuleInitializer]
    internal static void Init()
    {
        Grasshopper.StandIn.MonoWindowsForms.Install();
        // Engine installs (ToolPaths.InstallDir, under the user's config folder) go to a folder of the tests.
        var config = Directory.CreateTempSubdirectory("radiance-config-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(config, true);
        // The engines' stand-ins, through the code's own settings.
        ToolPaths.RadianceDir = Path.Combine(Root(), "stubs", "bin", "radiance");
        ToolPaths.EnergyPlusDir = Path.Combine(Root(), "stubs", "bin", "energyplus");
    }

    static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    static readonly Lazy<Host> TheHost = new(() => new Host(new[] { typeof(MrtSettings).Assembly }));

    public static Run Run(string json, string dir) => GrasshopperHost.Run.FromJson(TheHost.Value, json, dir);

    /// <summary>Gives an input an object the definition format has no word for (a weather record
    /// from another plug-in) and solves again, as a wire from that component would.</summary>
    public static void Feed(this Run run, string id, string input, object value)
    {
        var c = run.Component(id);
        dynamic param = c.Params.Input.First(p => p.Name == input);
        param.SetPersistentData(new object[] { new GH_ObjectWrapper(value) });
        c.ExpireSolution(true);
    }

    /// <summary>Waits for a component that solves on a worker (a Run toggle) to put out data.</summary>
    public static void WaitFor(this Run run, string id, string output, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (run.Output(id, output).VolatileDataCount == 0 && DateTime.UtcNow < until) Thread.Sleep(50);
        run.Settle(TimeSpan.FromSeconds(10));
        Thread.Sleep(100);
    }

    public static string P(double x, double y, double z) =>
        string.Create(CultureInfo.InvariantCulture, $"{{\"point\":[{x},{y},{z}]}}");

    public static string Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        string.Create(CultureInfo.InvariantCulture, $"{{\"box\":[{x0},{y0},{z0},{x1},{y1},{z1}]}}");

    public static string List(IEnumerable<double> values) =>
        "[" + string.Join(",", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))) + "]";
}
