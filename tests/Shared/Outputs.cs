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

    public static string[] Messages(this Run run, string id, GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Error) =>
        run.Component(id).RuntimeMessages(level).ToArray();
}
