/*
 * Tests the calculations under the Radiance jobs with hand-built input whose result can be worked
 * out by hand. Sine sol-air series feed the surface solver, three polygons and a hand-written ESO
 * file make the EnergyPlus round trip, seeded random triangles check the occlusion tree ray by ray
 * against a brute-force test, and fixed dates pin the sun. Each instance gets its own temporary
 * folder, removed in Dispose.
 */
using GalsaNex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Radiance.Tests;

/// <summary>The rules the Radiance jobs rest on: the surface-temperature solve, the thermal model
/// handed to EnergyPlus and read back, the managed occlusion tree and the sun's position.</summary>
public class RuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("radiance-rules-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A sine with a 24-hour period: hour 6 of each day is mean + swing, hour 18 is mean − swing,
    /// and the daily average is the mean.
    /// </summary>
    static double[] Daily(double mean, double swing, int days = 365) =>
        Enumerable.Range(0, days * 24).Select(h => mean + swing * Math.Sin(2 * Math.PI * h / 24)).ToArray();

    [Fact]
    public void AMasslessWallFollowsSolAirAtOnceAndMassDampsTheDailySwing()
    {
        var solAir = Daily(25, 10);
        // The layer's last two values are zero, which the name treats as massless. The test's
        // rTotal reads 0.13 and 0.04 as the two film resistances and 0.1 / 0.04 as the layer's,
        // 2.67 in all.
        var massless = new SurfaceTempAssembly("film", new[] { new SurfaceTempLayer(0.1, 0.04, 0, 0) }, 0.13, 0.04, 0.7);
        double rTotal = 0.13 + 0.04 + 0.1 / 0.04;
        var t = SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(solAir, massless, 20);
        for (int h = 0; h < 48; h++)
            Assert.Equal(solAir[h] - 0.04 * (solAir[h] - 20) / rTotal, t[h], 6);

        var wall = SurfaceTempMaterialLibrary.Get("brick_wall");
        var heavy = SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(solAir, wall, 20);
        // The range is taken on day 100, well past start-up, and must be less than the 20-degree
        // daily range of the sol-air.
        double swing = heavy.Skip(24 * 100).Take(24).Max() - heavy.Skip(24 * 100).Take(24).Min();
        // The mean must sit just under 25, pulled slightly toward the 20 °C inside.
        Assert.InRange(heavy.Average(), 24.5, 25);
        Assert.InRange(swing, 1, 19.5);
    }

    [Fact]
    public void TheGroundHoldsItsDeepLayerAtTheInsideTemperature()
    {
        // RSi 0: constant sol-air above the deep temperature pulls the face only part of the way.
        var ground = SurfaceTempMaterialLibrary.Get("grass_ground");
        // The third argument, 10 °C, sits 20 below the constant 30 of the sol-air.
        var t = SurfaceTempAdmittanceSolver.SolveSurfaceTemperature(Enumerable.Repeat(30.0, 8760).ToArray(), ground, 10);
        double r = ground.RSo + ground.Layers.Sum(l => l.Thickness / l.Conductivity);
        // In steady state the outer film takes RSo / r of the 20-degree difference, and r holds no
        // inside film.
        Assert.Equal(30 - ground.RSo * 20 / r, t[4000], 6);
    }

    [Fact]
    public void TheThermalModelIsValidEpJsonAndItsEsoMapsBackOntoThePolygons()
    {
        Vec3 V(double x, double y, double z) => new(x, y, z);
        var polys = new List<RadPolygon>
        {
            new() { Type = RadiationSurfaceType.Building, SimulationType = SimulationType.Simulated, SeenByProbes = 1,
                    Normal = V(0, 0, 1), Vertices = new[] { V(0, 0, 3), V(1, 0, 3), V(1, 1, 3) }, Name = "roof" },
            new() { Type = RadiationSurfaceType.Ground, SimulationType = SimulationType.Simulated, SeenByProbes = 1,
                    Normal = V(0, 0, 1), Vertices = new[] { V(0, 0, 0), V(5, 0, 0), V(5, 5, 0) } },
            new() { Type = RadiationSurfaceType.Building, SimulationType = SimulationType.Ambient, SeenByProbes = 1,
                    Normal = V(1, 0, 0), Vertices = new[] { V(1, 0, 0), V(1, 1, 0), V(1, 1, 3) } },
        };
        var built = EpJsonBuilder.Build(polys, 0.0);
        string file = EpJsonBuilder.WriteEpJsonFile(built, _dir, "EddySim", new EpRunPeriod { StartDayOfYear = 32, EndDayOfYear = 33 });

        var json = JObject.Parse(File.ReadAllText(file));
        var surfaces = (JObject)json["BuildingSurface:Detailed"];
        // Only the two simulated polygons become surfaces, each named by a type letter and its
        // list index; the ambient wall is left out.
        Assert.Equal(new[] { "S_0", "G_1" }, surfaces.Properties().Select(p => p.Name));
        // A named polygon gets a construction and a material that carry its own name.
        Assert.Equal("roof", (string)surfaces["S_0"]["construction_name"]);
        Assert.NotNull(json["Material"]["roof"]);
        // Day of year 32 is 1 February.
        Assert.Equal(2, (int)json["RunPeriod"]["Annual"]["begin_month"]);

        // Two environments: only the last (the run period) is kept.
        string eso = Path.Combine(_dir, "EddySimout.eso");
        // Ids 7 and 8 map to S_0 and G_1; the sizing-day values of 99 come before the run period
        // and must be dropped.
        File.WriteAllLines(eso, new[]
        {
            "Program Version,EnergyPlus",
            "7,1,S_0,Surface Outside Face Temperature [C] !Hourly",
            "8,1,G_1,Surface Outside Face Temperature [C] !Hourly",
            "End of Data Dictionary",
            "1,SIZING DAY,48,11,1,500", "7,99", "8,99",
            "1,RUN PERIOD 1,48,11,1,500", "2,1,2,1,0,1,0.00,60.00,Monday", "7,4.5", "8,2.5",
            "2,1,2,1,0,2,0.00,60.00,Monday", "7,5.5", "8,3.0",
            "End of Data",
        });
        var results = EsoReader.LoadEsoFile(eso);
        // Only the run period's two hourly values for id 7 remain.
        Assert.Equal(new[] { 4.5, 5.5 }, results[0].Values);
        Assert.Equal("Surface Outside Face Temperature", results[0].Tag);

        int mapped = EsoResultMapper.Map(polys, results, EsoResultMapper.SurfaceTempTag, new EpRunPeriod { StartDayOfYear = 32, EndDayOfYear = 33 });
        Assert.Equal(2, mapped);
        // Day 32 starts at hour 31 × 24 = 744, where the ground's first value, 2.5, lands; hours
        // outside the run period stay NaN.
        Assert.Equal(2.5f, polys[1].SurfaceTemperature[31 * 24]);
        Assert.True(float.IsNaN(polys[1].SurfaceTemperature[0]));
        // The ambient polygon has no ESO variable, so it gets no series.
        Assert.Null(polys[2].SurfaceTemperature);
    }

    [Fact]
    public void TheOcclusionTreeAgreesWithTestingEveryTriangle()
    {
        // A fixed seed makes the scene and the rays the same on every run.
        var rng = new Random(7);
        var tri = new List<double>();
        for (int t = 0; t < 600; t++)
        {
            double cx = rng.NextDouble() * 100, cy = rng.NextDouble() * 100, cz = rng.NextDouble() * 30;
            for (int k = 0; k < 3; k++)
            {
                tri.Add(cx + rng.NextDouble() * 6 - 3); tri.Add(cy + rng.NextDouble() * 6 - 3); tri.Add(cz + rng.NextDouble() * 6 - 3);
            }
        }
        var bvh = new ShadowBvh(tri);
        int hits = 0;
        for (int r = 0; r < 400; r++)
        {
            var o = new Vec3(rng.NextDouble() * 100, rng.NextDouble() * 100, rng.NextDouble() * 10);
            // The z part is at least 0.05, so every ray climbs.
            var d = new Vec3(rng.NextDouble() - 0.5, rng.NextDouble() - 0.5, rng.NextDouble() * 0.5 + 0.05).Unitized();
            bool brute = Enumerable.Range(0, tri.Count / 9).Any(t => Hit(tri, t, o, d));
            Assert.Equal(brute, bvh.IsOccluded(o, d));
            if (brute) hits++;
        }
        // A hit count between 20 and 380 means that both hits and misses were exercised.
        Assert.InRange(hits, 20, 380);
    }

    /// <summary>
    /// A Möller–Trumbore ray–triangle test: u and w are barycentric coordinates, a det near zero
    /// means the ray runs parallel to the plane, and the distance along d must exceed 1e-4 so that
    /// a hit at the origin does not count.
    /// </summary>
    static bool Hit(List<double> v, int t, Vec3 o, Vec3 d)
    {
        var a = new Vec3(v[t * 9], v[t * 9 + 1], v[t * 9 + 2]);
        Vec3 e1 = new Vec3(v[t * 9 + 3], v[t * 9 + 4], v[t * 9 + 5]) - a, e2 = new Vec3(v[t * 9 + 6], v[t * 9 + 7], v[t * 9 + 8]) - a;
        Vec3 p = Vec3.Cross(d, e2);
        double det = Vec3.Dot(e1, p);
        if (Math.Abs(det) < 1e-12) return false;
        Vec3 s = o - a;
        double u = Vec3.Dot(s, p) / det;
        Vec3 q = Vec3.Cross(s, e1);
        double w = Vec3.Dot(d, q) / det;
        return u >= 0 && w >= 0 && u + w <= 1 && Vec3.Dot(e2, q) / det > 1e-4;
    }

    [Fact]
    public void TheSunStandsWhereTheCalendarAndTheSitePutIt()
    {
        var solar = new SolarGeometry();
        // Equinox, local solar noon on the equator at the zone's meridian: overhead.
        var (_, noon) = solar.calcSolarPosition(0, 0, 2023, 3, 21, 12, 7, 0, 0);
        // Elevation is the second value of the returned pair.
        Assert.InRange(noon, 88, 90);
        // Mid-morning in Munich in June: east of south, up.
        var (az, el) = solar.calcSolarPosition(48, 11, 2023, 6, 21, 9, 0, 0, 1);
        Assert.InRange(az, 90, 130);
        Assert.InRange(el, 35, 50);
        // North 90° turns the sun from true north (+Y) onto -X.
        var v = SolarGeometry.RotateForNorth(SolarGeometry.SunVectorFrom(0, 0), 90);
        Assert.Equal(-1, v.X, 9);

        int m = 0, d = 0, h = 0;
        // 1416 hours is the end of February. The result (2,1,0) shows that the month counts from
        // 0, the day from 1 and the hour from 0, and (11,31,23) for hour 8759 confirms it.
        solar.HourOfYear_To_MDH(31 * 24 + 28 * 24, ref m, ref d, ref h);
        Assert.Equal((2, 1, 0), (m, d, h));
        solar.HourOfYear_To_MDH(8759, ref m, ref d, ref h);
        Assert.Equal((11, 31, 23), (m, d, h));
    }

    [Fact]
    public void PetIsNotAValueWhenTheBalanceHasNoRootBetweenMinus40And60()
    {
        // 50 °C air under a 90 °C radiant field in still air: the balance keeps its sign over the whole span.
        var result = new PetHoeppe.PETCalculator(new PetHoeppe.Person(35, PetHoeppe.Sex.Male, 1.75, 75, PetHoeppe.BodyPosition.Standing, 80),
            new PetHoeppe.Environment(50, 90, 50, 0.1, 1013.25, PetHoeppe.Climate.Temperate), new PetHoeppe.Clothing(0.5)).Calculate();
        // The failure comes back as a NaN result with a stress label, not as an exception.
        Assert.True(double.IsNaN(result.PET), $"PET {result.PET}");
        Assert.Equal("Solver Failed", result.ThermalStress);
    }

    [Fact]
    public void ASavedSurfaceTempResultReadsBackAndForeignBytesReadAsNothing()
    {
        var series = Daily(12.25, 3, 2);
        var result = new SurfaceTempResult(new[] { series, series.Select(v => v + 1).ToArray() }, "brick_wall", "site.epw");
        // Encode followed by Decode must restore the point count, hour count, material name and
        // values, to four decimals.
        var back = SurfaceTempResultCodec.Decode(SurfaceTempResultCodec.Encode(result));
        Assert.Equal((2, 48, "brick_wall"), (back.PointCount, back.HourCount, back.MaterialName));
        Assert.Equal(series[5] + 1, back.AnnualByPoint[1][5], 4);
        // Five unrelated bytes decode to null instead of throwing.
        Assert.Null(SurfaceTempResultCodec.Decode(new byte[] { 1, 2, 3, 4, 5 }));
    }
}
