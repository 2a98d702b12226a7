using Xunit;
using Xunit.Abstractions;
namespace Radiance.Tests;
public class Probe(ITestOutputHelper o)
{
    [Fact]
    public void Show()
    {
        var f = Environment.GetEnvironmentVariable("PROBE_JSON");
        if (f == null) return;
        string dir = Directory.CreateTempSubdirectory("probe").FullName;
        string epw = TestEpw.Write(dir);
        var json = File.ReadAllText(f).Replace("$EPW", epw.Replace("\\", "/")).Replace("$DIR", dir);
        var wx = new GalsaNex.Weather(epw);
        json = json.Replace("\"$AIR\"", Jobs.List(wx.DryBulbTemp)).Replace("\"$RH\"", Jobs.List(wx.RelativeHumidity));
        var run = Jobs.Run(json, dir);
        var feed = Environment.GetEnvironmentVariable("PROBE_WEATHER");
        if (feed != null) foreach (var id in feed.Split(',')) run.Feed(id, "Weather", new GalsaNex.Weather(epw));
        var wait = Environment.GetEnvironmentVariable("PROBE_WAIT");
        if (wait != null) foreach (var w in wait.Split(',')) { var p = w.Split('.'); run.WaitFor(p[0], p[1]); }
        o.WriteLine(run.Report());
        var ins = Environment.GetEnvironmentVariable("PROBE_INPUTS");
        if (ins != null) foreach (var p in run.Component(ins).Params.Input) o.WriteLine($"IN {p.Name}: {string.Join(" | ", p.VolatileData.AllData(false).Select(g => g?.ToString()))}");
    }
}
