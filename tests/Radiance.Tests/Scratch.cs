using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using Xunit.Abstractions;

namespace Radiance.Tests;

static class StartupScratch
{
    [ModuleInitializer]
    internal static void Init() => Grasshopper.StandIn.MonoWindowsForms.Install();
}

public class Scratch
{
    readonly ITestOutputHelper _out;
    public Scratch(ITestOutputHelper o) => _out = o;

    void Dump(GH_Component c)
    {
        foreach (var m in c.RuntimeMessages(GH_RuntimeMessageLevel.Error)) _out.WriteLine("ERR " + m);
        foreach (var m in c.RuntimeMessages(GH_RuntimeMessageLevel.Warning)) _out.WriteLine("WARN " + m);
        foreach (var m in c.RuntimeMessages(GH_RuntimeMessageLevel.Remark)) _out.WriteLine("REM " + m);
        foreach (var p in c.Params.Output)
            _out.WriteLine($"{p.Name}: {string.Join(", ", p.VolatileData.AllData(true).Take(6).Select(g => g?.ToString()))}");
    }

    static void Set(GH_Component c, int i, params object[] values)
    {
        dynamic p = c.Params.Input[i];
        p.SetPersistentData(values);
    }

    [Fact]
    public void SunHours()
    {
        string dir = Directory.CreateTempSubdirectory("scr").FullName;
        var w = new GalsaNex.Weather(TestEpw.Write(dir));
        var doc = new GH_Document();
        var c = new Radiance.BELNEREN.SunHoursBELNEREN();
        doc.AddObject(c, false);
        Set(c, 0, new Box(new BoundingBox(0, 0, 0, 10, 10, 10)).ToBrep());
        Set(c, 1, new Point3d(5, -3, 1), new Point3d(5, 13, 1), new Point3d(-30, 5, 1));
        Set(c, 3, new GH_ObjectWrapper(w));
        doc.NewSolution(true);
        Dump(c);
    }

    [Fact]
    public void Others()
    {
        string dir = Directory.CreateTempSubdirectory("scr").FullName;
        var w = new GalsaNex.Weather(TestEpw.Write(dir));
        var doc = new GH_Document();
        var box = new Box(new BoundingBox(0, 0, 0, 10, 10, 10)).ToBrep();
        var sh = new Radiance.BELNEREN.ShadowBELNEREN(); doc.AddObject(sh, false);
        Set(sh, 0, box); Set(sh, 1, new Point3d(5, -3, 0.1), new Point3d(5, 13, 0.1)); Set(sh, 3, new GH_ObjectWrapper(w)); Set(sh, 4, 4000, 4010, 4020);
        var si = new Radiance.BELNEREN.SolarIrradiationBELNEREN(); doc.AddObject(si, false);
        Set(si, 0, box); Set(si, 1, new Point3d(5, -3, 0.1), new Point3d(5, 13, 0.1)); Set(si, 3, new GH_ObjectWrapper(w));
        var v = new Radiance.BELNEREN.VscBELNEREN(); doc.AddObject(v, false);
        Set(v, 0, box); Set(v, 1, new Point3d(5, -3, 1), new Point3d(5, -30, 1)); Set(v, 2, new Vector3d(0, 1, 0), new Vector3d(0, 1, 0));
        doc.NewSolution(true);
        Dump(sh); Dump(si); Dump(v);
    }
}
