using System.Text.Json;
using GalsaNex.Site.Buildings;
using GalsaNex.Site.Canopy;
using GalsaNex.Site.Form;
using GalsaNex.Site.Mesh;
using GalsaNex.Site.Raster;
using GalsaNex.Site.Roughness;
using GalsaNex.Site.Terrain;

namespace GalsaNex.Site;

/// <summary>
/// Real topography and real buildings for a sensor site. Terrain and buildings are written as
/// separate STL surfaces, together with a JSON report.
/// </summary>
public static class SiteGeometry
{
    /// <summary>Half the 1008 m computational core: 504. Footprints are clipped here.</summary>
    public const double CoreHalfM = 504;
    /// <summary>Terrain buffer beyond the core on either side: 800 m.</summary>
    public const double BufferM = 800;
    /// <summary>Terrain sample spacing: 2 m.</summary>
    public const double StepM = 2;
    /// <summary>Terrain sheet stride: 4.</summary>
    public const int TerrainStride = 4;
    /// <summary>Fixed embedment below the lowest terrain node: 20 m.</summary>
    public const double SeatDepthM = 20;

    /// <summary>
    /// The optional data providers. Tests supply fakes through them instead of the network fetchers.
    /// </summary>
    public sealed class Sources
    {
        /// <summary>GEDTM30 ground model. Throws when the source is unreachable.</summary>
        public Func<SiteFrame, double, int, CancellationToken, Task<TerrainGrid>> Terrain { get; init; }
            = static (site, half, n, ct) => Gedtm30.FetchAsync(site, half, n, ct: ct);

        /// <summary>GBA footprints.</summary>
        public Func<SiteFrame, double, List<GbaBuilding>> Buildings { get; init; }
            = static (site, half) => Gba.Fetch(site, half, null, 300);

        /// <summary>Canopy height tile source for a tile name, or null when there is no canopy layer.</summary>
        public Func<string, IRangeSource> CanopyTile { get; init; }
            = static tile => new HttpRangeSource(
                CanopyZones.Bucket + "/chm/" + tile + ".tif",
                null, null, 4);

        /// <summary>Land cover tile source for a tile name, or null when there is no land cover layer.</summary>
        public Func<string, IRangeSource> LandCoverTile { get; init; }
            = static tile => new HttpRangeSource(UpstreamRoughness.TileUrl(tile), null, null, 4);

        /// <summary>
        /// Road line features, their source and the OSM timestamp of the fetched extract.
        /// </summary>
        public Func<string, CancellationToken, Task<(string Json, string Source, string Timestamp)>> Roads { get; init; }

        /// <summary>
        /// The per-direction sky-view field, or null when it is not available; then the site has no SVF.
        /// </summary>
        public Func<GalsaNex.Site.Form.SkyViewInputs, GalsaNex.Site.Form.SkyViewSamples> SkyView { get; init; }
    }

    /// <summary>
    /// Fetch terrain and buildings for a site and write its geometry.
    /// </summary>
    /// <param name="site">Site name, used for file names.</param>
    /// <param name="lat">Site latitude, decimal degrees.</param>
    /// <param name="lon">Site longitude, decimal degrees.</param>
    /// <param name="outDir">Directory for the STL files and the JSON report.</param>
    /// <param name="sources">Data providers; defaults to the network fetchers.</param>
    /// <param name="strictTerrain">
    /// Fail rather than continue on flat ground when the DEM is unreachable.
    /// </param>
    /// <param name="model">Receives the in-memory geometry the files were just written from.</param>
    public static async Task<SiteReport> BuildAsync(
        string site, double lat, double lon, string outDir, Sources sources = null,
        bool strictTerrain = false, Action<string> log = null,
        CancellationToken ct = default, Action<SiteModel> model = null)
    {
        sources ??= new Sources();
        var frame = new SiteFrame(lat, lon);
        Directory.CreateDirectory(outDir);

        // Terrain covers the core plus its buffer: the footprints it serves are clipped to CoreHalfM.
        const double halfT = CoreHalfM + BufferM;
        // With halfT = 1304 and StepM = 2, n = 1304 samples per side of the 2608 m patch.
        var n = (int)Math.Round(2 * halfT / StepM);
        TerrainGrid terrain;
        try
        {
            // Cancellation is excluded from the fallback below, so a cancelled run always
            // propagates instead of silently building on flat ground.
            terrain = await sources.Terrain(frame, halfT, n, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!strictTerrain && ex is not OperationCanceledException)
        {
            log?.Invoke("GEDTM30 unavailable (" + ex.Message + "); using flat ground");
            // The flat grid keeps the same n and halfT, so everything downstream sees the same
            // extent whether or not the DEM answered.
            terrain = TerrainGrid.Flat(n, halfT, "flat-fallback");
        }

        // The fetch radius of 520 m is a little wider than CoreHalfM, so footprints straddling the
        // core edge are fetched and then clipped, not lost.
        var fetched = sources.Buildings(frame, 520);
        var footprints = new List<((double X, double Y)[] Ring, double HeightM)>();
        var formBuildings = new List<FormBuilding>();
        var varianceM = new List<double>();
        foreach (var b in fetched)
        {
            // Footprints with no height or a non-positive height are dropped before clipping; they
            // never count as seated or degenerate.
            if (b.HeightM is null || b.HeightM <= 0) continue;
            var clipped = Massing.ClipToCore(b.Ring, CoreHalfM);
            // A null clip means the footprint lies wholly outside the core.
            if (clipped is null) continue;
            // The 0.5 m floor cannot lower a positive height; it only lifts very small ones to
            // half a metre.
            footprints.Add((clipped, Math.Max(b.HeightM.Value, 0.5)));
            // The form list gets the same clipped ring and height as the footprint list, so urban
            // form measures exactly the solids that are seated.
            formBuildings.Add(new FormBuilding(clipped, Math.Max(b.HeightM.Value, 0.5), b.Variance));
            if (b.Variance is { } v) varianceM.Add(v);
        }

        // Seating places each base SeatDepthM below the ground, so prisms stay embedded in the
        // terrain sheet.
        var seated = Massing.Seat(footprints, terrain, SeatDepthM);
        var buildings = new TriMesh();
        var solids = new List<Prism>();
        var degenerate = 0;
        foreach (var p in seated)
        {
            var prism = Extrude.Prism(p.Ring, p.BaseZ, p.TopZ);
            // A prism that cannot be extruded is counted and left out of both the mesh and the
            // solids, so BuildingsIn can exceed the prism count.
            if (prism is null)
            {
                degenerate++;
                continue;
            }

            buildings.Append(prism);
            solids.Add(p);
        }

        var sheet = Extrude.TerrainSheet(terrain, TerrainStride);
        var terrainStl = Path.Combine(outDir, site + "_terrain.stl");
        sheet.WriteBinaryStl(terrainStl, "galredor site geometry");

        string buildingsStl = null;
        // No buildings STL is written when every footprint was dropped or degenerate; the report
        // is still written and the run fails at the end.
        if (buildings.Faces.Count > 0)
        {
            buildingsStl = Path.Combine(outDir, site + "_buildings.stl");
            buildings.WriteBinaryStl(buildingsStl, "galredor site geometry");
        }

        // The range is taken over the full terrain grid, not the strided sheet; the sheet's own
        // minimum is reported separately.
        float zMin = float.MaxValue, zMax = float.MinValue;
        for (var i = terrain.Z.GetLowerBound(0); i <= terrain.Z.GetUpperBound(0); i++)
            for (var j = terrain.Z.GetLowerBound(1); j <= terrain.Z.GetUpperBound(1); j++)
            {
                var v = terrain.Z[i, j];
                zMin = Math.Min(zMin, v);
                zMax = Math.Max(zMax, v);
            }

        // Sorting lets the median and P90 below be read by index; for 10 values the median is
        // element 5 and P90 is element 9.
        varianceM.Sort();
        var report = new SiteReport
        {
            Site = site, Lat = lat, Lon = lon,
            BuildingsStl = buildingsStl, TerrainStl = terrainStl,
            Dem = terrain.Source,
            BuildingsFetched = fetched.Count, BuildingsIn = seated.Count,
            DegenerateFootprints = degenerate,
            FacesBuildings = buildings.Faces.Count, FacesTerrain = sheet.Faces.Count,
            // Footprints are seated per prism, not unioned into one body.
            BuildingsUnioned = false,
            TerrainPatchM = Math.Round(2 * halfT), TerrainStrideM = 8,
            TerrainZMin = zMin, TerrainZMax = zMax, TerrainStlZMin = sheet.ZRange().Item1,
            CentreElevationM = terrain.CentreElevationM,
            // Below both the lowest seated base and the ground itself.
            SlabBaseZ = Math.Min(zMin - SeatDepthM - 10,
                seated.Count > 0 ? seated.Min(p => p.BaseZ) - 10 : zMin),
            BuildingsZMax = seated.Count > 0 ? seated.Max(p => p.TopZ) : null,
            HeightVarMedian = varianceM.Count > 0 ? Math.Round(varianceM[varianceM.Count / 2], 2) : null,
            HeightVarP90 = varianceM.Count > 0
                ? Math.Round(varianceM[Math.Min(varianceM.Count - 1, (int)(0.9 * varianceM.Count))], 2)
                : null,
            HeightVarMax = varianceM.Count > 0 ? Math.Round(varianceM[^1], 2) : null,
            HighVariance = varianceM.Count > 0 ? varianceM.Count(v => v > 25) : null
        };

        // Canopy is a data layer: when the tile is present the case gets trees; when it fails
        // the case is built without them.
        if (sources.CanopyTile is not null)
        {
            // A canopy failure is recorded in the report and logged, but the build goes on; only
            // cancellation escapes.
            try
            {
                var (canopy, canopyStl) = await CanopyZones.BuildAsync(frame, terrain,
                    Path.Combine(outDir, site + "_canopy.stl"), sources.CanopyTile, ct).ConfigureAwait(false);
                report.Canopy = canopy;
                report.CanopyStl = canopyStl;
                // Vegetation is classed once per site, by latitude.
                report.Vegetation = canopyStl is not null
                    ? VegetationClass.ForLatitude(lat)
                    : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log?.Invoke("canopy unavailable (" + ex.Message + "); the case will be built without trees");
                report.Canopy = new CanopyReport { Ok = false, Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        // Land cover is a data layer: when the tile is present the inlet roughness is a measurement,
        // and when it is absent the inlet uses the default z0.
        LandCoverRaster landCover = null;
        if (sources.LandCoverTile is not null)
        {
            try
            {
                var (directions, provenance, raster) = await UpstreamRoughness
                    .FetchWithRasterAsync(frame, sources.LandCoverTile, ct).ConfigureAwait(false);
                report.Z0ByDirection = directions;
                report.Z0Provenance = provenance;
                landCover = raster;
                // Ground cover is built from the terrain sheet and needs to know whether a canopy
                // surface exists, so canopy has to be processed first.
                report.GroundCover = GroundCover.Build(sheet, raster, CoreHalfM, halfT,
                    report.CanopyStl is not null, outDir, site);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log?.Invoke("upstream roughness unavailable (" + ex.Message + "); the inlet will use the default z0");
                report.Z0Provenance = new RoughnessReport { Ok = false, Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        // Urban form is measured from the building footprints; roads and sky view are added when available.
        report.UrbanForm = UrbanForm.Plan(formBuildings, CoreHalfM);
        if (sources.Roads is not null)
        {
            try
            {
                var (raw, source, timestamp) = await sources.Roads(RoadSurface.Query(frame, CoreHalfM), ct)
                    .ConfigureAwait(false);
                var roads = RoadSurface.Measure(RoadSurface.Parse(raw, frame), CoreHalfM);
                roads.Source = source;
                roads.OsmTimestamp = timestamp;
                report.UrbanForm.Roads = roads;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log?.Invoke("roads unavailable (" + ex.Message + "); the site has no road area ratio");
                report.UrbanForm.Roads = new RoadReport { Ok = false, Error = ex.GetType().Name + ": " + ex.Message };
            }
        }
        // Sky view is sampled against the building mesh, so it is skipped when no building faces
        // exist.
        if (sources.SkyView is not null && buildings.Faces.Count > 0)
        {
            try
            {
                // The denominator is returned alongside the inputs and must go to Reduce with the
                // sampled field.
                var inputs = SkyViewSampling.Inputs(footprints.Select(f => f.Ring).ToList(), terrain, buildings,
                    sheet, out var denominator);
                report.UrbanForm.SkyView = SkyViewSampling.Reduce(sources.SkyView(inputs), denominator);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log?.Invoke("sky view unavailable (" + ex.Message + "); the site has no SVF");
                report.UrbanForm.SkyView = new SkyViewReport { Ok = false, Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
        var jsonPath = Path.Combine(outDir, site + ".json");
        // Writing to a .part file and moving it over the target means a reader never sees a partly
        // written report.
        File.WriteAllText(jsonPath + ".part", json);
        File.Move(jsonPath + ".part", jsonPath, overwrite: true);

        // The model is handed over after the files are written, including when the run is about to
        // throw for lack of buildings.
        model?.Invoke(new SiteModel(terrain, solids, buildings, sheet, landCover, report.CanopyStl));

        // The exception carries the full report, so callers can still read terrain, canopy and
        // roughness results for a site without buildings.
        if (buildingsStl is null)
            throw new NoBuildingsException(
                site + ": no usable building (" + fetched.Count + " fetched, "
                + seated.Count + " in the core, " + degenerate + " degenerate)", report);
        return report;
    }
}
