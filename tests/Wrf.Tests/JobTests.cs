using Grasshopper.Kernel;
using Wrf.Core;
using Xunit;

namespace Wrf.Tests;

/// <summary>Each WRF component run as the start runs it: a definition built, solved and read back.</summary>
public class JobTests : IDisposable
{
    const string Start = "2024-01-15_00:00:00", End = "2024-01-15_12:00:00";
    readonly string _root = Directory.CreateTempSubdirectory("wrf-jobs-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    string Case => Path.Combine(_root, "Atl");

    static (string, string, object) Domain => ("domain", "WRF Domain",
        new Dictionary<string, object> { ["Latitude"] = WrfFiles.Lat, ["Longitude"] = WrfFiles.Lon, ["Cell Size"] = 3000, ["Grid X"] = 31, ["Grid Y"] = 30, ["Nest Ratios"] = new[] { 3 } });

    [Fact]
    public void DefinitionRunsFromDomainThroughTheModelToProbeAndWeather()
    {
        using var nomads = Jobs.Service("nomads.py", "GALREDOR_NOMADS_URL");
        var geog = Directory.CreateDirectory(Path.Combine(_root, "geog")).FullName;
        // What an earlier WPS half left in run_wps: namelist.input is built from it.
        WrfFiles.Wps(Path.Combine(Case, "run_wps"), new DateTime(2024, 1, 15), domains: 2, dx: 1000 * 3);
        var where = new Dictionary<string, object> { ["Working Directory"] = _root, ["Case Name"] = "Atl" };
        object With(params (string, object)[] more) => more.Aggregate(new Dictionary<string, object>(where), (d, kv) => { d[kv.Item1] = kv.Item2; return d; });

        var run = Jobs.Solve(
            Domain,
            ("namelist", "WRF Namelist", With(("Project", "@domain.Project"), ("Geog Data Path", geog), ("Start", Start), ("End", End), ("Interval", 21600), ("Write", true))),
            ("met", "WRF Met Data", With(("Start", Start), ("End", End), ("Interval", 6))),
            ("run", "WRF Run", With(("WRF Distribution", Path.Combine(Jobs.Stubs, "bin", "wrf", "WRF")), ("WPS Distribution", Path.Combine(Jobs.Stubs, "bin", "wrf", "WPS")), ("Engine", "WSL"), ("Ranks", 2))),
            ("probe", "WRF Probe", new Dictionary<string, object> { ["Case Folder"] = "@run.Case Folder", ["Domain"] = 1, ["Field"] = "Air temperature 2 m (degC)" }),
            ("weather", "WRF Weather", new Dictionary<string, object> { ["Case Folder"] = "@run.Case Folder", ["Domain"] = 1, ["Latitude"] = WrfFiles.Lat, ["Longitude"] = WrfFiles.Lon, ["Time Zone"] = -5 }),
            ("abl", "WRF ABL", new Dictionary<string, object> { ["Series"] = "@weather.Series" }),
            ("progress", "WRF Progress", new Dictionary<string, object> { ["Case Folder"] = "@run.Case Folder" }));

        // The 31-cell grid grew to 33 to span whole 9 km cells; both namelists are on disk.
        Assert.Contains("enlarged from 31x30 to 33x30", run.Messages("domain", GH_RuntimeMessageLevel.Remark));
        Assert.Equal(2, run.Items("domain", "Summary").Count);
        var wps = Namelist.ReadFile(Path.Combine(Case, "run_wps", "namelist.wps"), NamelistSchema.Wps);
        Assert.Equal(new long[] { 22, 34 }, wps["geogrid"]["e_we"].AsIntegerList());
        var input = Namelist.ReadFile(Path.Combine(Case, "run_wrf", "namelist.input"), NamelistSchema.Wrf);
        Assert.Equal(new[] { 9000.0, 3000.0 }, input["domains"]["dx"].AsRealList());
        Assert.Equal(3, run.Items("met", "Files").Count);

        // Fetch the GRIB files from the NOMADS replacement, then launch the run through the stand-ins.
        run.Toggle("met", "Fetch");
        run.Resolve("met", seconds: 5, until: () => Directory.Exists(Path.Combine(Case, "grib")) && Directory.GetFiles(Path.Combine(Case, "grib"), "gfs.*").Count(f => !f.EndsWith(".partial")) == 3);
        Assert.True(run.Items("met", "Status").Contains("Already downloaded: 3 of 3"), string.Join("\n", run.Items("met", "Status")) + run.Messages("met") + string.Join(",", Directory.Exists(Path.Combine(Case, "grib")) ? Directory.GetFiles(Path.Combine(Case, "grib")) : new[]{"nogrib"}) + Environment.GetEnvironmentVariable("GALREDOR_NOMADS_URL"));
        run.Toggle("run", "Run");
        Assert.Contains("wsl.exe -- bash", run.Item<string>("run", "Command"));
        run.Resolve("run", () => File.Exists(Path.Combine(Case, "run_wrf", "rsl.error.0001")) && File.ReadAllText(Path.Combine(Case, "run_wrf", "rsl.error.0000")).Contains("SUCCESS COMPLETE WRF"));
        run.Resolve("run", () => run.Items("run", "Status").Contains("Last run: completed"), 10);
        Assert.Contains("Last run: completed", run.Items("run", "Status"));
        Assert.True(File.Exists(Path.Combine(Case, "run_wps", "FILE:2024-01-15_12")));

        // The model's history files, as WRF writes them.
        for (var h = 0; h <= 12; h += 6)
            WrfFiles.Wrfout(Path.Combine(Case, "run_wrf"), new DateTime(2024, 1, 15, h, 0, 0), t2: 280f + h);
        run.Resolve("probe");
        var values = run.Items("probe", "Values").Select(Convert.ToDouble).ToList();
        Assert.Equal(30, values.Count);
        Assert.All(values, v => Assert.Equal(18.85, v, 2));
        var weather = run.Item<GalsaNex.Weather>("weather", "Weather");
        // 00Z on 15 January is 19:00 local on the 14th at UTC-5: hour of year 14 * 24 + 19.
        Assert.Equal(14 * 24 + 19 + 1, run.Item<int>("weather", "Start HOY"));
        Assert.Equal(6.85, weather.DryBulbTemp[14 * 24 + 19], 2);
        Assert.Equal(5.0, run.Items("abl", "Speed").Select(Convert.ToDouble).Single(), 2);
        Assert.True(run.Item<bool>("progress", "Done"));
    }
}
