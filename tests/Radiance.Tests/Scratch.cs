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

    static void Wire(GH_Component to, int i, GH_Component from, int o) => to.Params.Input[i].AddSource(from.Params.Output[o]);

    [Fact]
    public void Mrt()
    {
        string dir = Directory.CreateTempSubdirectory("scr").FullName;
        string epw = TestEpw.Write(dir);
        Radiance.ToolPaths.RadianceDir = "/work/main/stubs/bin/radiance";
        Radiance.ToolPaths.EnergyPlusDir = "/work/main/stubs/bin/energyplus";
        var doc = new GH_Document();
        var box = new Box(new BoundingBox(0, 0, 0, 10, 10, 10)).ToBrep();
        var ground = Mesh.CreateFromPlane(new Plane(new Point3d(5, 5, 0), Vector3d.ZAxis), new Interval(-20, 20), new Interval(-20, 20), 4, 4);
        var sen = new Radiance.BELNEREN.MrtSensorsBELNEREN(); doc.AddObject(sen, false);
        Set(sen, 0, new Point3d(5, -3, 0), new Point3d(5, 13, 0)); Set(sen, 1, new Vector3d(0, 0, 1));
        var s1 = new Radiance.BELNEREN.MrtSurfaceBELNEREN(); doc.AddObject(s1, false);
        Set(s1, 0, box); Set(s1, 1, "Building");
        var s2 = new Radiance.BELNEREN.MrtSurfaceBELNEREN(); doc.AddObject(s2, false);
        Set(s2, 0, ground); Set(s2, 1, "Ground");
        var st = new Radiance.BELNEREN.MrtSettingsBELNEREN(); doc.AddObject(st, false);
        var vf = new Radiance.BELNEREN.MrtViewFactorsBELNEREN(); doc.AddObject(vf, false);
        Wire(vf, 0, s1, 0); Wire(vf, 0, s2, 0); Wire(vf, 1, sen, 0); Set(vf, 4, true);
        var so = new Radiance.BELNEREN.MrtSolveBELNEREN(); doc.AddObject(so, false);
        Set(so, 0, dir); Wire(so, 1, vf, 0); Set(so, 2, epw); Wire(so, 3, st, 0); Set(so, 5, true);
        doc.NewSolution(true);
        for (int i = 0; i < 600 && (vf.Params.Output[0].VolatileDataCount == 0 || so.Params.Output[1].VolatileDataCount == 0); i++) Thread.Sleep(100);
        Thread.Sleep(300);
        Dump(sen); Dump(s1); Dump(st); Dump(vf); Dump(so);
    }
}
