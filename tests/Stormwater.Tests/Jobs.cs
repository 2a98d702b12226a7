using System.Diagnostics;
using System.Globalization;
using GalsaNex;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GrasshopperHost;

namespace Stormwater.Tests;

/// <summary>Runs definitions through the start's own code path (<see cref="Run.FromJson"/>) with
/// the Stormwater plug-in loaded, and reads their outputs.</summary>
static class Jobs
{
    static readonly Lazy<Host> TheHost = new(() => new Host(new[] { typeof(StormwaterInfo).Assembly }));
    public static Host Host => TheHost.Value;

    /// <summary>A folder holding the terrain the definitions read: a 60 × 40 m mesh rising 3 cm/m
    /// in x and 1 cm/m in y, with a 0.6 m deep bowl centred at (35, 20).</summary>
    static readonly Lazy<string> Folder = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("stormwater-tests-").FullName;
        using var obj = new StreamWriter(Path.Combine(dir, "slope.obj"));
        const int w = 60, h = 40;
        for (int j = 0; j <= h; j++)
            for (int i = 0; i <= w; i++)
            {
                double z = 0.03 * i + 0.01 * j - 0.6 * Math.Exp(-((i - 35) * (i - 35) + (j - 20) * (j - 20)) / 60.0);
                obj.WriteLine(string.Create(CultureInfo.InvariantCulture, $"v {i} {j} {z:0.####}"));
            }
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int a = j * (w + 1) + i + 1;
                obj.WriteLine($"f {a} {a + 1} {a + w + 2} {a + w + 1}");
            }
        return dir;
    });

    public static Run Run(string json) => GrasshopperHost.Run.FromJson(Host, json, Folder.Value);

    /// <summary>Waits until a component that works in the background (a run, a fetch) has put out
    /// data or shows <paramref name="message"/>, then until the solution its finish started is over.</summary>
    public static void WaitFor(this Run run, string id, string output, string? message = null, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (run.Output(id, output).VolatileDataCount == 0 && (message == null || run.Component(id).Message != message)
               && DateTime.UtcNow < until)
            Thread.Sleep(50);
        // Solutions hold the document's lock: this returns once the one in flight is done.
        run.Document.NewSolution(false);
        run.Settle(TimeSpan.FromSeconds(10));
    }

    /// <summary>The Overpass replacement (stubs/services/overpass.py) on the sample data set, with
    /// the client's setting pointed at it before the shared client is first made.</summary>
    static readonly Lazy<Process> Server = new(() =>
    {
        var (process, url) = GalreDor.Tests.Services.Start("overpass.py", Path.Combine(GalreDor.Tests.Services.Folder, "data", "osm.json"), "0");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(); } catch (InvalidOperationException) { } };
        Environment.SetEnvironmentVariable(OverpassClient.EndpointsVariable, url + "/api/interpreter");
        return process;
    });

    /// <summary>Starts the Overpass replacement and drops any cached reply to the land-cover query
    /// around the site, so the next solve asks the replacement.</summary>
    public static void Overpass(double latitude, double longitude, double radius)
    {
        _ = Server.Value;
        OverpassClient.Shared.Cache.Remove(Stormwater.Core.LandCoverHydrology.BuildQuery(latitude, longitude, radius));
    }
}
