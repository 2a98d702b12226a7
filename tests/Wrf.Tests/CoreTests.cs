/*
 * Tests the core library end to end: nesting domains and writing their namelists, round-tripping
 * map projections, parsing namelists, and building namelist.input from WPS output. It also covers
 * file format detection, checks on installed geography data, base map clipping, engine launch
 * commands and wind rotation. File-based tests write fixtures through the WrfFiles helpers into
 * fresh temporary directories and read them back through the library. Nest is the shared project
 * builder for the namelist tests.
 */
using Wrf.Core;
using Xunit;

namespace Wrf.Tests;

public class CoreTests
{
    /// <summary>
    /// Each call makes a new, uniquely named directory, so tests never see each other's files;
    /// nothing here deletes them.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("wrf-core-").FullName;

    /// <summary>
    /// Builds a square gridX by gridX project at the WrfFiles site on a Lambert grid with 1000 m
    /// innermost cells. It adds one parent per ratio, each padded by 5 parent cells on every side,
    /// so Nest(100, 3, 3) gives 1 km, 3 km and 9 km domains.
    /// </summary>
    static WrfProject Nest(int gridX, params int[] ratios)
    {
        var project = new WrfProject();
        project.SetDomains(MapProjectionType.Lambert, 1000, 1000, gridX, gridX, new LonLat(WrfFiles.Lon, WrfFiles.Lat), 30, 60, WrfFiles.Lon,
            ratios.Select(r => new WrfDomain { ParentCellSizeRatio = r, PaddingLeft = 5, PaddingRight = 5, PaddingBottom = 5, PaddingTop = 5 }).ToList());
        return project;
    }

    [Fact]
    public void ParentsNestAroundTheInnermostOnWholeParentCells()
    {
        var project = Nest(100, 3, 3);
        project.MetDataset = new MetDatasetSpec(new DateTime(2024, 1, 15), new DateTime(2024, 1, 16), 21600);
        // Resolutions follow the project's domain order, innermost first, while the namelist lists
        // domains outermost first.
        project.GeogDataResolutions.AddRange(new[] { "30s", "lowres", "lowres" });
        var geogrid = WpsNamelistBuilder.Build(project)["geogrid"];

        // 100 cells become 102 to span whole 3 km cells; the 3 km parent is 34 + 2x5 = 44, and 45 with
        // one more cell on the right, so the 9 km one covers it with 15 + 2x5.
        Assert.Equal(new long[] { 26, 46, 103 }, geogrid["e_we"].AsIntegerList());
        // Both nests start at parent cell 6: the 5 padding cells come first and the index is
        // 1-based.
        Assert.Equal(new long[] { 1, 6, 6 }, geogrid["i_parent_start"].AsIntegerList());
        // The outermost domain has no parent, so its ratio is 1.
        Assert.Equal(new long[] { 1, 3, 3 }, geogrid["parent_grid_ratio"].AsIntegerList());
        // The namelist's dx is the outermost cell size: 1000 × 3 × 3.
        Assert.Equal(9000, geogrid["dx"].AsReal());
        Assert.Equal(new[] { "lowres", "lowres", "30s" }, geogrid["geog_data_res"].AsStringList());
        // Every nest's (e_we - 1) is a whole number of its parent's cells.
        Assert.All(project.Domains.Take(2), d => Assert.Equal(0, d.PaddedSizeX % 3));
        // The outermost centre is the padded grid's, half a 3 km cell east of the site.
        var offset = project.Projection.ToXy(project.Domains[^1].CenterLonLat).X - project.Projection.ToXy(project.Domains[0].CenterLonLat).X;
        // Half of a 3000 m cell, checked to three decimal places.
        Assert.Equal(1500, offset, 3);
    }

    [Theory]
    [InlineData(MapProjectionType.Lambert, 30.0, 60.0)]
    [InlineData(MapProjectionType.Lambert, -30.0, -60.0)]
    [InlineData(MapProjectionType.Mercator, 55.0, 0.0)]
    [InlineData(MapProjectionType.PolarStereographic, 60.0, 0.0)]
    [InlineData(MapProjectionType.PolarStereographic, -60.0, 0.0)]
    public void ProjectionsInvertThemselves(MapProjectionType type, double truelat1, double truelat2)
    {
        // The centre sits in the hemisphere of the true latitudes, so southern Lambert and south
        // polar grids are tested on their own side of the equator.
        var centre = new LonLat(12.5, truelat1 > 0 ? 55 : -55);
        var project = new WrfProject();
        // An empty domain list is enough here; only the projection is used.
        project.SetDomains(type, 3000, 3000, 10, 10, centre, truelat1, truelat2, 10, Array.Empty<WrfDomain>());
        var p = new LonLat(14.25, centre.Lat + 1.5);
        var back = project.Projection.ToLonLat(project.Projection.ToXy(p));
        Assert.Equal(p.Lon, back.Lon, 6);
        Assert.Equal(p.Lat, back.Lat, 6);
        // 1.5 degrees of latitude is about 167 km on WRF's sphere, whatever the projection.
        var a = project.Projection.ToXy(new LonLat(12.5, centre.Lat));
        var b = project.Projection.ToXy(new LonLat(12.5, centre.Lat + 1.5));
        // This divides the projected distance by the arc length on a 6370 km sphere. The 0.9 to
        // 1.1 band leaves room for the map scale factor away from the true latitudes.
        Assert.InRange(Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)) / (6370000 * 1.5 * Math.PI / 180), 0.9, 1.1);
    }

    [Fact]
    public void SchemaKeepsOneDomainListsAsLists()
    {
        var project = Nest(40);
        // Written for a single domain, e_we comes out as one value, so a parser without a schema
        // reads it back as a scalar.
        var text = WpsNamelistBuilder.Build(project).Write();
        Assert.False(Namelist.Parse(text)["geogrid"]["e_we"].IsList);
        // The WPS schema marks per-domain keys, so e_we stays a list while dx stays scalar.
        var parsed = Namelist.Parse(text, NamelistSchema.Wps);
        Assert.True(parsed["geogrid"]["e_we"].IsList);
        Assert.False(parsed["geogrid"]["dx"].IsList);
    }

    [Fact]
    public void IndexedAssignmentsSetOneElementOfTheList()
    {
        // Indexes are 1-based: e_we(2) replaces the middle element, and res is built from its
        // indexed entries alone.
        var group = Namelist.Parse("&share\n e_we = 1, 2, 3,\n e_we(2) = 5,\n res(1) = 'a',\n res(2) = 'b',\n/")["share"];
        Assert.Equal(new long[] { 1, 5, 3 }, group["e_we"].AsIntegerList());
        Assert.Equal(new[] { "a", "b" }, group["res"].AsStringList());
    }

    [Fact]
    public void NamelistInputTakesGridAndLevelsFromWpsOutput()
    {
        var wps = Temp();
        var start = new DateTime(2024, 1, 15);
        // The fixture's two domains and 1 km inner spacing match Nest(30, 3) below. Its 34 levels
        // should come back as num_metgrid_levels.
        WrfFiles.Wps(wps, start, domains: 2, dx: 1000, levels: 34);
        var project = Nest(30, 3);
        project.MetDataset = new MetDatasetSpec(start, start.AddHours(12), 21600);

        var input = WrfNamelistBuilder.Build(project, WrfGeogridMetadata.Read(wps));
        Assert.Equal(new[] { 3000.0, 1000.0 }, input["domains"]["dx"].AsRealList());
        Assert.Equal(34, input["domains"]["num_metgrid_levels"].AsInteger());
        Assert.Equal(4, input["domains"]["num_metgrid_soil_levels"].AsInteger());
        Assert.Equal(21, input["physics"]["num_land_cat"].AsInteger());
        // The run is 12 hours from midnight, so each domain's end_hour is 12.
        Assert.Equal(new long[] { 12, 12 }, input["time_control"]["end_hour"].AsIntegerList());

        // A domain stack edited after geogrid no longer matches its geo_em files.
        Assert.Throws<InvalidOperationException>(() => WrfNamelistBuilder.Build(Nest(30, 3, 3), WrfGeogridMetadata.Read(wps)));
    }

    [Fact]
    public void ClassicNetCdfIsRecognisedAndRefused()
    {
        // The name follows wrfout naming, so only the file's bytes decide its format.
        var path = Path.Combine(Temp(), "wrfout_d01_2024-01-15_00:00:00");
        // The NetCDF classic magic 'CDF' followed by version byte 2, which marks the 64-bit offset
        // variant.
        File.WriteAllBytes(path, new byte[] { (byte)'C', (byte)'D', (byte)'F', 2, 0, 0, 0, 0 });
        Assert.Equal(WrfFileFormat.NetCdf3SixtyFourBitOffset, WrfFile.DetectFormat(path));
        Assert.Contains("NetCDF-3", Assert.Throws<NotSupportedException>(() => WrfFile.Open(path)).Message);
    }

    [Fact]
    public void GeographyIsCheckedPerResolutionAndTheSmallestBundleRecommended()
    {
        var geog = Temp();
        // Fakes an installed high-res mandatory bundle: each of its datasets gets a directory with
        // an index file.
        foreach (var dataset in WrfGeogCatalog.Find("geog_high_res_mandatory")!.Datasets)
        {
            Directory.CreateDirectory(Path.Combine(geog, dataset));
            File.WriteAllText(Path.Combine(geog, dataset, "index"), "type = continuous\n");
        }
        Directory.CreateDirectory(Path.Combine(geog, "topo_gmted2010_5m")); // no index: not installed

        var installation = WrfGeogInstallation.Inspect(geog);
        // The "default" and "30s" resolutions are served by the high-res bundle alone. "lowres"
        // also needs topo_gmted2010_5m, which is missing.
        Assert.True(installation.CheckFor("default").Ready);
        Assert.True(installation.CheckFor("30s").Ready);
        var (ready, missing) = installation.CheckFor("lowres");
        Assert.False(ready);
        Assert.Contains("topo_gmted2010_5m", missing);
        // Exactly one bundle is recommended, the low-res mandatory one.
        Assert.Equal("geog_low_res_mandatory", Assert.Single(WrfGeogDownloader.Recommend(installation, "lowres")).Name);
    }

    [Fact]
    public void BaseMapIsClippedToTheView()
    {
        var sw = new LonLat(5, 47);
        var ne = new LonLat(9, 50);
        var borders = WrfBaseMap.Clip("country", sw, ne).ToList();
        Assert.NotEmpty(borders);
        // The 1e-9 slack allows for rounding where lines are cut at the box edges.
        Assert.All(borders.SelectMany(l => l), p => Assert.True(p.Lon >= 5 - 1e-9 && p.Lon <= 9 + 1e-9 && p.Lat >= 47 - 1e-9 && p.Lat <= 50 + 1e-9));
        // The box is inland, so the coastline layer has nothing in it.
        Assert.Empty(WrfBaseMap.Clip("coast", sw, ne));
        // All land here: one ring, cut to the view's own corners.
        var land = WrfBaseMap.LandIn(sw, ne).Where(r => !r.Hole).ToList();
        Assert.Contains(land, r => r.Points.Any(p => p.Lon == 5 && p.Lat == 47));
        Assert.Contains(WrfBaseMap.CountryLabelsIn(new LonLat(-10, 35), new LonLat(30, 60)), l => l.IsoA3 == "DEU");
    }

    [Fact]
    public void EnginesTranslatePathsForWhereTheyRun()
    {
        // The plan skips the WPS steps and runs on 8 processes. GribDir gives the container engine
        // a host directory to mount.
        var plan = new WrfRunPlan(@"C:\Users\me\WRF\Case", @"C:\wrf", @"C:\wps", WrfSteps.Select(wps: false), 8) { GribDir = @"C:\grib" };
        var wsl = new WslWrfEngine("Ubuntu");
        // The Windows path becomes a WSL path: drive C maps to /mnt/c and backslashes turn into
        // forward slashes.
        Assert.Equal(new[] { "wsl.exe", "-d", "Ubuntu", "--", "bash", "/mnt/c/Users/me/WRF/Case/run.sh" },
            wsl.BuildLaunchCommand(plan, @"C:\Users\me\WRF\Case\run.sh"));
        var script = wsl.BuildScript(plan);
        // run_wrf lives inside the project directory, also seen through /mnt/c.
        Assert.Contains("WRF_DIR='/mnt/c/Users/me/WRF/Case/run_wrf'", script);
        Assert.Contains("mpirun -n 8 \"$WRF_DIST/main/wrf.exe\"", script);
        // real.exe runs on one process, whatever the plan's process count.
        Assert.Contains("mpirun -n 1 \"$WRF_DIST/main/real.exe\"", script);
        // With wps: false the script has no ungrib step.
        Assert.DoesNotContain("ungrib", script);

        var container = new ContainerWrfEngine("img", "podman");
        var argv = container.BuildLaunchCommand(plan, Path.Combine(plan.ProjectDir, "run.sh"));
        Assert.Equal("podman", argv[0]);
        // The host GRIB directory is mounted at /grib inside the container.
        Assert.Contains(@"C:\grib:/grib", argv);
        // The project directory appears as /case, so the script runs from there after the image
        // name.
        Assert.Equal(new[] { "img", "bash", "/case/run.sh" }, argv.TakeLast(3));
    }

    [Fact]
    public void GridRelativeWindIsRotatedToTrueNorth()
    {
        // A wind along the grid's x axis, on a grid turned 30 degrees: earth-relative it blows
        // towards east-north-east (u = 2.6, v = 1.5), so it comes from 240 degrees.
        var dir = Temp();
        WrfFiles.Wrfout(dir, new DateTime(2024, 1, 15), u10: 3f, v10: 0f, rotationDegrees: 30);
        var record = WrfSiteExtractor.Extract(WrfRun.OpenDirectory(dir), new LonLat(WrfFiles.Lon, WrfFiles.Lat)).Records.Single();
        // Rotating the vector leaves the 3 m/s speed unchanged.
        Assert.Equal(3.0, record.WindSpeedMetresPerSecond, 4);
        Assert.Equal(240.0, record.WindDirectionDegrees, 3);
    }
}
