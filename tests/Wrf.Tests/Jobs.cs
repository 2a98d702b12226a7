using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GrasshopperHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Wrf.Tests;

/// <summary>Runs definitions through the start's own code path with the WRF plug-in loaded; the engines'
/// stand-ins come first on PATH, and the web services' replacements are started on 127.0.0.1.</summary>
static class Jobs
{
    public static string Root { get; } = FindRoot();
    public static string Stubs => Path.Combine(Root, "stubs");

    [ModuleInitializer]
    internal static void Init()
    {
        Grasshopper.StandIn.MonoWindowsForms.Install();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    static string FindRoot([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    static readonly Lazy<Host> TheHost = new(() => new Host(new[] { typeof(WrfInfo).Assembly }));

    /// <summary>Builds and solves a definition: components as (id, name, inputs).</summary>
    public static Run Solve(params (string Id, string Name, object Inputs)[] components) =>
        Run.FromJson(TheHost.Value, JsonSerializer.Serialize(new { components = components.Select(c => new { id = c.Id, name = c.Name, inputs = c.Inputs }) }), ".");

    public static string Messages(this Run run, string id, GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Error) =>
        string.Join("\n", run.Component(id).RuntimeMessages(level));

    /// <summary>Turns a component's toggle on, as a click on its dot does, and lets the solution settle.</summary>
    public static void Toggle(this Run run, string id, string input, bool on = true)
    {
        ((GUI.GH_ToggleParam)run.Component(id).Params.Input.First(p => p.Name == input)).SetToggle(on);
        run.Settle(TimeSpan.FromSeconds(10));
    }

    /// <summary>Solves a component again (as a later solution does), over and over until <paramref name="until"/> holds.</summary>
    public static void Resolve(this Run run, string id, Func<bool>? until = null, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            run.Component(id).ExpireSolution(true);
            run.Settle(TimeSpan.FromSeconds(10));
            if (until == null || until() || DateTime.UtcNow > end) return;
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits, reading at solutions' ends, until <paramref name="until"/> holds: what a component's
    /// background work brings back comes through the solve its own finish starts.</summary>
    public static void Await(this Run run, Func<bool> until, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!run.AtSolutionEnd(until) && DateTime.UtcNow < end) Thread.Sleep(50);
    }

    /// <summary>Starts a replacement web service from stubs/services and points its setting at it.</summary>
    public static IDisposable Service(string script, string setting)
    {
        var (process, url) = GalreDor.Tests.Services.Start(script);
        Environment.SetEnvironmentVariable(setting, url + "/");
        return new Stop(process);
    }

    sealed class Stop(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
