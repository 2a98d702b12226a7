using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GrasshopperHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Outdoor.Tests;

/// <summary>Runs definitions through the start's own code path (<see cref="Run.FromJson"/>) with the
/// Outdoor plug-in (and EvvaNor's Weather component) loaded, and reads their outputs.</summary>
static class Jobs
{
    /// <summary>Windows Forms types (menus) resolve from Mono before any plug-in type loads; the
    /// caches the components keep under the home folder go to a folder of the tests.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Grasshopper.StandIn.MonoWindowsForms.Install();
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("outdoor-home-").FullName);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The web services' replacements, set before the code first reads its settings.
        var (weather, weatherUrl) = GalreDor.Tests.Services.Start("weather.py");
        var (overpass, overpassUrl) = GalreDor.Tests.Services.Start("overpass.py", Path.Combine(GalreDor.Tests.Services.Folder, "data", "osm.json"), "0");
        var (rasters, rastersUrl) = GalreDor.Tests.Services.Start("rasters.py");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { weather.Kill(); overpass.Kill(); rasters.Kill(); };
        Environment.SetEnvironmentVariable("GALREDOR_ONEBUILDING_URL", weatherUrl + "/onebuilding/");
        Environment.SetEnvironmentVariable("GALREDOR_ENERGYPLUS_URL", weatherUrl + "/energyplus/");
        Environment.SetEnvironmentVariable("GALREDOR_OPENMETEO_URL", weatherUrl + "/v1/archive");
        Environment.SetEnvironmentVariable("GALREDOR_ISD_URL", weatherUrl + "/isd");
        Environment.SetEnvironmentVariable("GALREDOR_OVERPASS_URL", overpassUrl + "/api/interpreter");
        Environment.SetEnvironmentVariable("GALREDOR_GEDTM30_URL", rastersUrl + "/gedtm30.tif");
        Environment.SetEnvironmentVariable("GALREDOR_CANOPY_URL", rastersUrl + "/canopy");
        Environment.SetEnvironmentVariable("GALREDOR_WORLDCOVER_URL", rastersUrl + "/worldcover");
    }

    static readonly Lazy<Host> TheHost = new(() => new Host(new[] { typeof(GalreDorInfo).Assembly, typeof(EvvaNor.UMFInfo).Assembly }));
    public static Host Host => TheHost.Value;

    public static string Root { get; } = Here();
    static string Here([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    public static string NewFolder() => Directory.CreateTempSubdirectory("outdoor-tests-").FullName;

    public static Run Run(string json, string? folder = null) => GrasshopperHost.Run.FromJson(Host, json, folder ?? ".");

    public static string Json(string text) => JsonSerializer.Serialize(text);

    /// <summary>Sets a tree of numbers (one branch per array) as an input's values, as a wired tree
    /// would arrive, and solves again.</summary>
    public static void SetTree(this Run run, string id, string input, params double[][] branches)
    {
        var param = run.Component(id).Params.Input.First(p => p.Name == input);
        var set = param.GetType().GetMethods().First(m => m.Name == "SetPersistentData"
            && m.GetParameters()[0].ParameterType is { IsGenericType: true } t && t.GetGenericTypeDefinition() == typeof(Grasshopper.Kernel.Data.GH_Structure<>));
        var type = set.GetParameters()[0].ParameterType;
        var tree = Activator.CreateInstance(type)!;
        var append = type.GetMethod("Append", new[] { type.GetGenericArguments()[0], typeof(Grasshopper.Kernel.Data.GH_Path) })!;
        for (int b = 0; b < branches.Length; b++)
            foreach (var v in branches[b]) append.Invoke(tree, new object[] { new GH_Number(v), new Grasshopper.Kernel.Data.GH_Path(b) });
        set.Invoke(param, new[] { tree });
        param.ExpireSolution(false);
        run.Document.NewSolution(false);
        run.Settle(TimeSpan.FromSeconds(10));
    }

    /// <summary>Waits until a component that works in the background has put out data on
    /// <paramref name="output"/>, then until the solution its finish started is over.</summary>
    public static void WaitFor(this Run run, string id, string output, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (run.Output(id, output).VolatileDataCount == 0 && DateTime.UtcNow < until)
        {
            Thread.Sleep(50);
            run.Settle(TimeSpan.FromSeconds(5));
        }
        run.Document.NewSolution(false);
        run.Settle(TimeSpan.FromSeconds(10));
    }

    /// <summary>An EnergyPlus weather file for a year at 47 N, 8 E: air temperature with a yearly and a
    /// daily swing, humidity against it, and wind turning by 37° an hour at 3–5 m/s.</summary>
    public static string WriteEpw(string folder, string name = "site.epw")
    {
        var sb = new StringBuilder();
        sb.AppendLine("LOCATION,Testville,ZH,CHE,Made by the tests,066600,47.00,8.01,1.0,450.0");
        foreach (var line in new[] { "DESIGN CONDITIONS,0", "TYPICAL/EXTREME PERIODS,0", "GROUND TEMPERATURES,0",
                     "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0", "COMMENTS 1,tests", "COMMENTS 2,tests", "DATA PERIODS,1,1,Data,Sunday, 1/ 1,12/31" })
            sb.AppendLine(line);
        int h = 0;
        for (int month = 1; month <= 12; month++)
            for (int day = 1; day <= DateTime.DaysInMonth(2019, month); day++)
                for (int hour = 1; hour <= 24; hour++, h++)
                {
                    double t = Math.Round(10 - 8 * Math.Cos(2 * Math.PI * h / 8760.0) + 4 * Math.Sin(2 * Math.PI * (hour - 9) / 24), 1);
                    double rh = Math.Round(70 - 20 * Math.Sin(2 * Math.PI * (hour - 9) / 24));
                    double speed = Math.Round(3 + 2 * Math.Pow(Math.Sin(h * 0.37), 2), 1);
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                        $"2019,{month},{day},{hour},60,?9?9?9?9E0?9?9?9?9?9?9?9?9?9?9?9?9?9?9?9*9*9?9?9?9,{t},{t - 5},{rh},96000,0,0,300,0,0,0,0,0,0,0,{h * 37 % 360},{speed},5,5,9999,99999,9,999999999,10,0.1,0,88,0.2,0,1"));
                }
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, sb.ToString());
        return path;
    }

}
