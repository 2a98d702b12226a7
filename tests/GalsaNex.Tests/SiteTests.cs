using GalsaNex.Site;
using GalsaNex.Site.Buildings;
using GalsaNex.Site.Context;
using GalsaNex.Site.Form;
using GalsaNex.Site.Raster;
using GalsaNex.Site.Terrain;
using GalsaNex.Site.Thermal;
using Xunit;

namespace GalsaNex.Tests;

/// <summary>The site jobs (017): geometry built from the data sources, and the OSM context.</summary>
public sealed class SiteTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("site-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task TerrainSheetSkyViewAndSensorsLieOnTheSampledGround()
    {
        // Ground rising 1 m per metre east, sampled as the build asks (1304 samples a side, so
        // N - 1 is not a multiple of the sheet's stride of 4), and one 20 m building.
        SkyViewInputs? sky = null;
        SiteModel? model = null;
        var sources = new SiteGeometry.Sources
        {
            Terrain = (site, half, n, ct) =>
            {
                var z = new float[n, n];
                for (int r = 0; r < n; r++)
                    for (int c = 0; c < n; c++)
                        z[r, c] = (float)(-half + 2 * half * c / (n - 1));
                return Task.FromResult(new TerrainGrid(z, half, "plane", 0));
            },
            Buildings = (site, half) => [new([(-10, -10), (10, -10), (10, 10), (-10, 10), (-10, -10)], 12, "test", null)],
            CanopyTile = null,
            LandCoverTile = null,
            SkyView = inputs => { sky = inputs; return new SkyViewSamples(inputs.GroundPoints.Select(_ => (1.0, 1.0)).ToList(), "test"); },
        };
        await SiteGeometry.BuildAsync("plane", 47, 8, _dir, sources, model: m => model = m);

        Assert.All(model!.Sheet.Vertices, v => Assert.Equal(v.X, v.Z, 0.01));
        Assert.All(sky!.GroundPoints, p => Assert.Equal(p.X, p.Z, 0.01));
        var ground = ThermalSensors.Generate(model, 100).Where(s => s.Kind == ThermalSensors.Ground).ToList();
        Assert.NotEmpty(ground);
        Assert.All(ground, s => Assert.Equal(-Math.Sqrt(0.5), s.Nx, 1e-4));
    }

    [Fact]
    public async Task BilinearResampleTakesA1mRasterOntoA2mGrid()
    {
        // An 8 x 8 float TIFF of 1 m pixels from (0, 8), each pixel holding its column index.
        string path = Path.Combine(_dir, "dsm.tif");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
            (ushort Tag, ushort Type, uint Count, uint Value)[] tags =
            [
                (256, 3, 1, 8), (257, 3, 1, 8), (258, 3, 1, 32), (259, 3, 1, 1), (273, 4, 1, 218), (277, 3, 1, 1),
                (278, 3, 1, 8), (279, 4, 1, 256), (339, 3, 1, 3), (33550, 12, 3, 146), (33922, 12, 6, 170),
            ];
            w.Write((ushort)tags.Length);
            foreach (var t in tags) { w.Write(t.Tag); w.Write(t.Type); w.Write(t.Count); w.Write(t.Value); }
            w.Write(0u);
            foreach (double d in new double[] { 1, 1, 0, 0, 0, 0, 0, 8, 0 }) w.Write(d);
            for (int i = 0; i < 64; i++) w.Write((float)(i % 8));
        }
        using var tiff = await GeoTiff.OpenAsync(new FileRangeSource(path));

        var z = await Resample.BilinearAsync(tiff, 0, 0, 8, 8, 4, 4);

        // Each 2 m cell centre lies midway between two source pixels: 0.5, 2.5, 4.5, 6.5.
        Assert.Equal(new[] { 0.5f, 2.5f, 4.5f, 6.5f }, Enumerable.Range(0, 4).Select(c => z[1, c]));
    }

    [Fact]
    public void OsmBuildingInACourtyardIsKept()
    {
        // A block with a courtyard (relation 1: outer way 10, inner way 11), and a building mapped
        // on the courtyard's own outline (way 11 carries building=yes).
        static string Ring(double s) => "[" + string.Join(",", new[] { (-s, -s), (s, -s), (s, s), (-s, s), (-s, -s) }
            .Select(p => FormattableString.Invariant($"{{\"lat\":{47 + p.Item2 * 1e-5},\"lon\":{8 + p.Item1 * 1e-5}}}"))) + "]";
        string json = $$"""
            { "elements": [
              { "type": "way", "id": 10, "geometry": {{Ring(4)}} },
              { "type": "way", "id": 11, "tags": { "building": "yes" }, "geometry": {{Ring(2)}} },
              { "type": "relation", "id": 1, "tags": { "building": "yes", "type": "multipolygon" }, "members": [
                { "type": "way", "ref": 10, "role": "outer", "geometry": {{Ring(4)}} },
                { "type": "way", "ref": 11, "role": "inner", "geometry": {{Ring(2)}} } ] } ] }
            """;
        var set = OsmBuildings.Parse(json, new SiteFrame(47, 8));

        Assert.Equal(new[] { "way/11", "relation/1" }, set.Footprints.Select(f => f.Id));
    }
}
