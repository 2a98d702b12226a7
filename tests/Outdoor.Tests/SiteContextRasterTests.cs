using System.Text.Json;
using Rhino.Geometry;
using Xunit;

namespace Outdoor.Tests;

/// <summary>Site Context's raster layers, read by range requests from stubs/services/rasters.py, whose data set
/// (stubs/services/data/site_rasters.json) puts at 47 N, 8 E a 30 m hill (radius 400 m) on a 450 m base rising
/// 2 % to the north, an 18 m canopy patch of radius 30 m at (-60, -50), built land at the centre, grass around,
/// forest 1.6 km east and a lake 1.6 km west.</summary>
public class SiteContextRasterTests
{
    [Fact]
    public void SiteContextReadsTerrainCanopyAndLandCoverFromTheRasters()
    {
        var run = Jobs.Run("""
            { "components": [ { "id": "sc", "name": "Site Context", "inputs": { "Latitude": 47.0, "Longitude": 8.0, "Radius": 100,
              "Buildings": false, "Terrain": true, "Trees": true, "Land Cover": true, "Fetch": true } } ] }
            """);
        run.WaitFor("sc", "Report", 60);
        var report = JsonDocument.Parse(run.Text("sc", "Report")).RootElement;
        Assert.Empty(run.Messages("sc", Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning));

        // The hill's top is the site; the terrain (±200 m) falls to the south-west corner and peaks a
        // little north of the centre, where the slope lifts it.
        Assert.Equal(480, run.Numbers("sc", "Site Elevation").Single(), 0.1);
        var terrain = ((Mesh)run.Items("sc", "Terrain").Single()).GetBoundingBox(true);
        Assert.Equal(446 + 30 * Math.Exp(-0.25) - 480, terrain.Min.Z, 0.3);
        Assert.Equal(1.08, terrain.Max.Z, 0.1);

        // The canopy patch is one cluster of 4 m columns over its 2827 m².
        var trees = report.GetProperty("trees");
        Assert.Equal(1, trees.GetProperty("n_canopy_clusters").GetInt32());
        Assert.InRange(trees.GetProperty("n_canopy_columns").GetInt32() * 16, 2600, 3300);

        // Ground zones by the classes under them, and the upwind z0 between the lake and the forest.
        Assert.Subset(new HashSet<string> { "core_built", "core_grass", "core_tree", "ring_grass" },
            run.Items("sc", "Land Cover").Select(c => c.ToString()!).ToHashSet());
        var z0 = run.Numbers("sc", "z0 per Direction");
        Assert.InRange(z0[0], 0.0299, 0.0301);
        Assert.True(z0[2] > 0.1 && z0[6] < 0.01, string.Join(", ", z0));
    }
}
