/*
 * Drives the plug-in's components through the Grasshopper host. Each test hands Run a JSON graph
 * of components, inputs, "@id.Output" wires and menu clicks, then reads the outputs back by
 * component id and parameter name. P, Box and List come in from Jobs through the static using and
 * write geometry and numbers into that JSON. Each test gets its own temporary folder with a
 * weather file written into it, and paths use forward slashes so they can sit inside JSON strings.
 * The tests cover MRT with tree canopies, the surface-temperature solve and its saved cache, UTCI
 * and PET, plug-in loading and the engine setup components.
 */
using System.IO.Compression;
using GalsaNex;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper;
using GrasshopperHost;
using Xunit;
using static Radiance.Tests.Jobs;

// The host stand-in keeps process-wide state (component server, scheduled solutions).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Radiance.Tests;

/// <summary>The all-in-one MRT, tree canopies, the surface-temperature solve, UTCI from a weather
/// file, and the start loading the plug-in.</summary>
public class MoreJobTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("radiance-more-").FullName;
    readonly string _epw;

    /// <summary>
    /// Backslashes would start escape sequences once the path is spliced into JSON, so they become
    /// forward slashes.
    /// </summary>
    public MoreJobTests() => _epw = TestEpw.Write(_dir).Replace('\\', '/');

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MrtAllInOneRaycastsAndATreeCrownShadesTheProbeBehindIt()
    {
        // A crown south of probe 0 (the noon sun passes through it); probe 1 is in the open.
        var run = Run($$"""
            { "components": [
              { "id": "sen", "name": "MRT Sensors", "inputs": { "Sensors": [{{P(5, -5, 0)}}, {{P(5, -30, 0)}}], "Normal": [{{P(0, 0, 1)}}] } },
              { "id": "bld", "name": "MRT Surface", "inputs": { "Geometry": {{Box(0, 0, 0, 10, 10, 10)}}, "Type": "Building" } },
              { "id": "ts", "name": "Tree Settings", "inputs": { "Evergreen": true } },
              { "id": "tr", "name": "MRT Surface", "inputs": { "Geometry": {{Box(-5, -12, 3, 15, -7, 9)}}, "Type": "Tree", "Material": "@ts.Material" } },
              { "id": "set", "name": "MRT Settings", "inputs": { "Radiance Reflections": false, "EnergyPlus Surfaces": false } },
              { "id": "all", "name": "MRT", "inputs": { "Working Directory": "{{_dir.Replace('\\', '/')}}", "Surfaces": ["@bld.Surface", "@tr.Surface"],
                "Sensors": "@sen.Sensors", "EPW": "{{_epw}}", "Settings": "@set.Settings", "Run": true }, "clicks": ["Show sky dome"] } ] }
            """, _dir);
        // Blocks until the MRT component has produced its Result.
        run.WaitFor("all", "Result");
        // The message gives the canopy's face count and the transmittance that the evergreen Tree
        // Settings give it.
        Assert.Equal("Tree · 72 faces · τ 0.03", run.Component("tr").Message);
        var mrt = run.Item<MrtResult>("all", "Result");
        // 3996 = 166 × 24 + 12, hour 12 of the 167th day, in June; the probe under the crown must
        // be more than 5 degrees cooler than the open one.
        Assert.True(mrt.AnnualByProbe[1][3996] > mrt.AnnualByProbe[0][3996] + 5);
        // The sky dome output is filled because the Show sky dome click turned it on.
        Assert.NotNull(run.Item<Rhino.Geometry.Mesh>("all", "Sky Dome"));
    }

    [Fact]
    public void ALegacyTreeSurfaceIsAnOpaqueCrown()
    {
        var run = Run($$"""
            { "components": [ { "id": "tr", "name": "MRT Surface", "inputs": { "Geometry": {{Box(-5, -12, 3, 15, -7, 9)}}, "Type": "Tree" },
              "clicks": ["Opaque tree canopy (legacy)"] } ] }
            """, _dir);
        // With the legacy click the tree surface carries no canopy, and the message drops the
        // transmittance.
        Assert.Null(run.Item<MrtSurface>("tr", "Surface").Canopy);
        Assert.Equal("Tree · 72 faces", run.Component("tr").Message);
    }

    [Fact]
    public void SurfaceTempSolvesTheYearForTheMaterialAndDeconstructReadsTheHour()
    {
        // A west wall and the roof of the box.
        var run = Run($$"""
            { "components": [
              { "id": "mat", "name": "SurfaceTemp Material", "inputs": { "MaterialList": "concrete_roof" } },
              { "id": "st", "name": "SurfaceTemp (FFT)", "inputs": { "Points": [{{P(0, 5, 5)}}, {{P(5, 5, 10)}}], "Vectors": [{{P(-1, 0, 0)}}, {{P(0, 0, 1)}}],
                "EPW": "{{_epw}}", "Material": "@mat.Material", "Run": true } },
              { "id": "dst", "name": "Deconstruct SurfaceTemp", "inputs": { "Result": "@st.Result", "HOY": [3997] } } ] }
            """, _dir);
        var result = run.Item<SurfaceTempResult>("st", "Result");
        // Two points, a full year of 8760 hours, and the material name taken from the library
        // entry.
        Assert.Equal((2, 8760, "concrete_roof"), (result.PointCount, result.HourCount, result.MaterialName));
        var noon = run.Numbers("dst", "Mean");
        var weather = new Weather(_epw);
        // At that hour the roof (index 1) must be warmer than the wall and more than 10 degrees
        // above the air.
        Assert.True(noon[1] > noon[0] && noon[1] > weather.DryBulbTemp[3996] + 10);
        // Over the year the wall sits between the outdoor air and the 22 °C indoors.
        Assert.InRange(result.AnnualByPoint[0].Average(), weather.DryBulbTemp.Average(), 22);
        // The solved year is saved with the document until the menu turns that off.
        string Saved()
        {
            var archive = new GH_Archive();
            archive.CreateNewRoot(true);
            archive.AppendObject((GH_ISerializable)run.Objects["st"], "st");
            return archive.Serialize_Xml();
        }
        Assert.Contains("SurfaceTempCacheBlob", Saved());
        // Click returns true only when it found the menu item; toggling it stops the blob being
        // written.
        Assert.True(Menus.Click(run.Objects["st"], "Save results in file"));
        Assert.DoesNotContain("SurfaceTempCacheBlob", Saved());
    }

    [Fact]
    public void UtciFromTheWeatherFileAlone()
    {
        // Only the weather file is wired in; air temperature, humidity and the rest come from it.
        var run = Run($$"""{ "components": [ { "id": "uw", "name": "UTCI (Weather)", "inputs": { "EPW": "{{_epw}}" } } ] }""", _dir);
        var utci = run.Numbers("uw", "UTCI");
        Assert.Equal(8760, utci.Length);
        // Comfort Hours must equal the count of hours whose UTCI lies between 9 and 26, inclusive.
        Assert.Equal(utci.Count(u => u >= 9 && u <= 26), run.Numbers("uw", "Comfort Hours").Single());
    }

    [Fact]
    public void TheStartLoadsThePlugInWithoutAnAssemblyInfoAndRunsItsPriorities()
    {
        // Loads the plug-in from the test output folder; List returns one line per component in
        // the form category > subcategory > name.
        var host = Host.FromFolder(AppContext.BaseDirectory);
        string list = host.List();
        Assert.Contains("GalreDor > 06 | MRT > MRT View Factors", list);
        Assert.Contains("GalreDor > 05 | Sun · Shadow · Daylight > Sun Hours", list);
        // GalreDor.Shared.WidgetParamPriority registers the shared widget parameters.
        Assert.Contains(Instances.ComponentServer.ObjectProxies, p => p.Desc.Name == "Dropdown");
    }

    [Fact]
    public void TheSetupComponentsSeeTheCatalogueAndTheEngineStandIns()
    {
        // Both components run with no inputs.
        var run = Run("""{ "components": [ { "id": "s", "name": "GalreDor Setup" }, { "id": "ie", "name": "Install Engines" } ] }""", _dir);
        // SetupCatalogPriority registered the catalogue when the host loaded the plug-in.
        Assert.Matches(@"^Ready — \d+ capabilities", run.Text("s", "Status"));
        // Radiance and EnergyPlus are found where ToolPaths points (the stand-ins).
        string logs = run.Text("ie", "Logs");
        // Neither engine is named in the logs, so neither needed installing.
        Assert.DoesNotContain("Radiance", logs);
        Assert.DoesNotContain("EnergyPlus", logs);
    }

    [Fact]
    public void InstallEnginesNamedByItsGuidInstallsRadianceFromTheReleaseHost()
    {
        // EvvaNor's Install Engines has the same name: a saved file names Radiance's by its GUID.
        var releases = Path.Combine(_dir, "releases");
        // The folder tree follows the GitHub release download path (owner, repository,
        // releases/download, tag), and the archive is placed under the tag.
        var tag = Directory.CreateDirectory(Path.Combine(releases, "LBNL-ETA", "Radiance", "releases", "download", ToolPaths.RadianceReleaseTag)).FullName;
        // The archive holds a single entry, which the last assertion looks for after unpacking.
        using (var zip = ZipFile.Open(Path.Combine(tag, ToolPaths.RadianceArchiveName), ZipArchiveMode.Create))
            zip.CreateEntry("radiance/bin/oconv");
        // The service is started over the releases folder, and its URL goes into
        // GALREDOR_GITHUB_URL for the run.
        var (service, url) = Services.Start("github.py", releases, "0");
        using var _ = service;
        // The finally block kills the service and clears the variable even when the run fails;
        // environment variables are process-wide and would otherwise reach later tests.
        try
        {
            Environment.SetEnvironmentVariable("GALREDOR_GITHUB_URL", url);
            // The component is given by GUID alone; the next line checks which component the GUID
            // resolved to.
            var run = Run("""{ "components": [ { "id": "ie", "guid": "A7B3C8D2-4E5F-6A7B-8C9D-0E1F2A3B4C5D", "inputs": { "Install Radiance": true } } ] }""", _dir);
            Assert.Equal("Install Engines", run.Objects["ie"].Name);
        }
        finally
        {
            service.Kill();
            Environment.SetEnvironmentVariable("GALREDOR_GITHUB_URL", null);
        }
        // The archive unpacks under the install folder, in the Radiance subfolder, and keeps its
        // own radiance/bin path.
        Assert.True(File.Exists(Path.Combine(ToolPaths.InstallDir, ToolPaths.RadianceFolderName, "radiance", "bin", "oconv")));
    }

    [Fact]
    public void PetRunClickedOnceTheMrtResultShowsSolvesEachSensor()
    {
        var weather = new Weather(_epw);
        // The probes stand 3 m south and 3 m north of the building. The PET toggle clicks Run once
        // MRT Solve's Result exists, and the run stops when Deconstruct UTCI has a Mean.
        var run = Run($$"""
            { "components": [
              { "id": "sen", "name": "MRT Sensors", "inputs": { "Sensors": [{{P(5, -3, 0)}}, {{P(5, 13, 0)}}], "Normal": [{{P(0, 0, 1)}}] } },
              { "id": "bld", "name": "MRT Surface", "inputs": { "Geometry": {{Box(0, 0, 0, 10, 10, 10)}}, "Type": "Building" } },
              { "id": "set", "name": "MRT Settings", "inputs": { "Radiance Reflections": false, "EnergyPlus Surfaces": false } },
              { "id": "vf", "name": "MRT View Factors", "inputs": { "Surfaces": "@bld.Surface", "Sensors": "@sen.Sensors", "Run": true } },
              { "id": "so", "name": "MRT Solve", "inputs": { "Working Directory": "{{_dir.Replace('\\', '/')}}", "VF Model": "@vf.VF Model", "EPW": "{{_epw}}", "Settings": "@set.Settings", "Run": true } },
              { "id": "pe", "name": "PET (Simulation)", "inputs": { "MRT": "@so.Result", "Air Temperature": {{List(weather.DryBulbTemp)}}, "Relative Humidity": {{List(weather.RelativeHumidity)}} },
                "clicks": [{ "toggle": "Run", "after": ["@so.Result"] }] },
              { "id": "du", "name": "Deconstruct UTCI", "inputs": { "Result": "@pe.Result", "HOY": [3997] } } ],
              "until": ["@du.Mean"] }
            """, _dir);
        // One mean per sensor at HOY 3997.
        Assert.Equal(2, run.Numbers("du", "Mean").Length);
    }

    [Fact]
    public void MrtSolveLeavesTheEngineOfTheSettingsItSharesAsItWas()
    {
        // This solve asks for the containerised engine on settings that another solve could share.
        var run = Run($$"""
            { "components": [
              { "id": "sen", "name": "MRT Sensors", "inputs": { "Sensors": [{{P(5, -3, 0)}}], "Normal": [{{P(0, 0, 1)}}] } },
              { "id": "bld", "name": "MRT Surface", "inputs": { "Geometry": {{Box(0, 0, 0, 10, 10, 10)}}, "Type": "Building" } },
              { "id": "set", "name": "MRT Settings", "inputs": { "Radiance Reflections": false, "EnergyPlus Surfaces": false } },
              { "id": "vf", "name": "MRT View Factors", "inputs": { "Surfaces": "@bld.Surface", "Sensors": "@sen.Sensors", "Run": true } },
              { "id": "so", "name": "MRT Solve", "inputs": { "VF Model": "@vf.VF Model", "EPW": "{{_epw}}", "Settings": "@set.Settings", "Engine": "Containerized", "Run": true } } ],
              "until": ["@so.Result"] }
            """, _dir);
        // Another solve wired to the same MRT Settings still reads its own (native) engine choice.
        Assert.False(run.Item<MrtSettings>("set", "Settings").UseContainerEngines);
    }

    [Fact]
    public void UtciReadsAnHourTreeOnlyAsFarAsTheWeatherReaches()
    {
        // {hour}(probes): three probes for the two weather hours, and a short branch past them.
        var run = Run("""{ "components": [ { "id": "ut", "name": "UTCI (Simulation)", "inputs": { "Air Temperature": [25, 25], "Relative Humidity": [50, 50], "Run": true } } ] }""", _dir);
        var tree = new Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo>();
        for (int hour = 0; hour < 4; hour++)
            foreach (double mrt in hour < 3 ? new[] { 30.0, 31.0, 32.0 } : new[] { 30.0 })
                tree.Append(new Grasshopper.Kernel.Types.GH_Number(mrt), new Grasshopper.Kernel.Data.GH_Path(hour));
        ((Grasshopper.Kernel.GH_PersistentParam<Grasshopper.Kernel.Types.IGH_Goo>)run.Component("ut").Params.Input[0]).SetPersistentData(tree);
        // Expiring with recompute set schedules a new solution; Settle waits up to ten seconds for
        // it.
        run.Component("ut").ExpireSolution(true);
        run.Settle(TimeSpan.FromSeconds(10));

        // No warnings or errors come from the branch past the weather hours, and three
        // comfort-hour values come out, as many as the probes in the full branches.
        Assert.Empty(run.Messages("ut"));
        Assert.Equal(3, run.Numbers("ut", "Comfort Hours").Length);
    }
}
