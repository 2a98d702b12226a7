using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;
using Xunit.Abstractions;

namespace Pelnovex.Tests;

public class Scratch(ITestOutputHelper output)
{
    [Fact]
    public void Experiment() { Grasshopper.StandIn.MonoWindowsForms.Install(); Run(); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Run()
    {
        var config = Directory.CreateTempSubdirectory("pelnovex-scratch-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var doc = new GH_Document();
        var canvas = (GH_Canvas)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(GH_Canvas));
        canvas.Document = doc;
        try { ((object)canvas).GetType().GetMethod("Invalidate", Type.EmptyTypes)!.Invoke(canvas, null); output.WriteLine("invalidate ok"); } catch (Exception e) { output.WriteLine("invalidate " + e.GetType().Name); }
        try { ((object)canvas).GetType().GetMethod("Refresh", Type.EmptyTypes)!.Invoke(canvas, null); output.WriteLine("refresh ok"); } catch (Exception e) { output.WriteLine("refresh " + e.GetType().Name); }
        Instances.ActiveCanvas = canvas;
        var component = new PelnovexBELNEREN();
        component.CreateAttributes();
        doc.AddObject(component, false);
        doc.NewSolution(false);
        Thread.Sleep(2500);
        foreach (var f in Directory.GetFiles(config, "*", SearchOption.AllDirectories)) output.WriteLine(f);
        output.WriteLine(component.Message);
    }
}
