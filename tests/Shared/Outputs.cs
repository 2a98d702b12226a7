using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GrasshopperHost;

namespace GalreDor.Tests;

/// <summary>Reads what a definition run through the start put out: a component by its id, an output
/// by its name, and that output's items (wrapped objects unwrapped), numbers or text.</summary>
static class Outputs
{
    public static IGH_Component Component(this Run run, string id) => (IGH_Component)run.Objects[id];

    public static IGH_Param Output(this Run run, string id, string name) => run.Component(id).Params.Output.First(p => p.Name == name);

    public static List<object> Items(this Run run, string id, string output) =>
        run.Output(id, output).VolatileData.AllData(true).Select(g => g is GH_ObjectWrapper w ? w.Value : g.ScriptVariable()).ToList();

    public static double[] Numbers(this Run run, string id, string output) => run.Items(id, output).Select(Convert.ToDouble).ToArray();

    public static T Item<T>(this Run run, string id, string output) => run.Items(id, output).OfType<T>().Single();

    public static string Text(this Run run, string id, string output) => string.Join("\n", run.Items(id, output));

    /// <summary>Reads at a solution's end, as a canvas would: a timer's solve runs on a worker thread
    /// here and clears a component's outputs before it sets them again.</summary>
    public static T AtSolutionEnd<T>(this Run run, Func<T> read)
    {
        var result = new TaskCompletionSource<T>();
        GH_Document.SolutionEndEventHandler end = (_, _) =>
        {
            try { result.TrySetResult(read()); }
            catch (Exception e) { result.TrySetException(e); }
        };
        run.Document.SolutionEnd += end;
        run.Document.ScheduleSolution(0);
        try { return result.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult(); }
        finally { run.Document.SolutionEnd -= end; }
    }

    public static string[] Messages(this Run run, string id, GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Error) =>
        run.Component(id).RuntimeMessages(level).ToArray();
}
