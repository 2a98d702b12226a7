using System.Globalization;
using GalsaNex.Site.Buildings;
using GalsaNex.Site.Canopy;
using GalsaNex.Site.Mesh;
using GalsaNex.Site.Roughness;
using GalsaNex.Site.Terrain;

namespace GalsaNex.Site.Context;

public static class SiteContext
{
    public const int FormatVersion = 1;
    /// <summary>
    /// Height given to an OSM tree with no height tag in SeatTree, and quoted in the tree layer's
    /// detail text.
    /// </summary>
    public const double DefaultTreeHeightM = 10;
    /// <summary>Crown radius when only the tree height is known: 0.3 times
    /// it, bounded to the plausible range for a mapped tree.</summary>
    public const double CrownRadiusPerHeight = 0.3;
    /// <summary>
    /// Worked through SeatTree's clamp: a 10 m tree gets a 3 m radius, a 4 m tree gets 1.2 m raised
    /// to 1.5 m, and a 30 m tree gets 9 m cut to 8 m.
    /// </summary>
    public const double MinCrownRadiusM = 1.5;
    public const double MaxCrownRadiusM = 8;
    /// <summary>
    /// Vertex count of the polygon ring that TreeCrown extrudes.
    /// </summary>
    public const int CrownSides = 12;
    /// <summary>Largest number of terrain samples per side; a terrain radius
    /// that would need more is refused.</summary>
    public const int MaxTerrainSamples = 801;

    /// <summary>Sample spacing and count for a square that half-extends
    /// <paramref name="terrainHalfM"/> around a site at <paramref name="lat"/>.
    /// <c>null</c> beyond <see cref="MaxTerrainSamples"/>.</summary>
    public static (double SpacingM, int N)? TerrainSampling(double terrainHalfM, double lat)
    {
        // Longitude 0 is enough here because only the metres per degree of longitude at this
        // latitude is read.
        var frame = new SiteFrame(lat, 0);
        // The 110540 cap limits cellM to at most 27.635 m, and the value shrinks where a degree of
        // longitude is shorter.
        double cellM = 0.00025 * Math.Min(frame.MetresPerDegLon, 110540);
        // Spacing grows as terrainHalfM / 200 with a 4 m floor and a ceiling of 0.95 cellM (at
        // most about 26.25 m): a 500 m half-extent gives 2.5, raised to 4 m, and a 2000 m one
        // gives 10 m.
        double spacingM = Math.Min(Math.Max(4, 2 * terrainHalfM / 400), 0.95 * cellM);
        // Samples span the full width 2 * terrainHalfM inclusive of both edges: a 500 m
        // half-extent at 4 m gives 250 intervals and 251 samples.
        int n = (int)Math.Ceiling(2 * terrainHalfM / spacingM) + 1;
        // Spacing is recomputed so n - 1 equal intervals cover the width exactly, for example 501
        // m gives 252 samples 1002 / 251 ≈ 3.992 m apart.
        return n > MaxTerrainSamples ? null : (2 * terrainHalfM / (n - 1), n);
    }

    // ------------------------------------------------------------------ fetch

    /// <summary>Wind directions sampled by default (0..315 deg): N, NE, ..., NW.</summary>
    public static readonly double[] DefaultDirections = { 0, 45, 90, 135, 180, 225, 270, 315 };

    /// <summary>Everything a site keeps from the network, per layer.</summary>
    public static async Task<SiteContextResult> FetchAsync(
        ContextRequest request,
        SiteContextSources sources,
        IProgress<ContextProgress>? progress = null,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        // A non-null string from Validate is the reason the request is refused, and nothing is
        // fetched.
        string? err = request.Validate();
        if (err != null)
        {
            throw new ArgumentException(err, nameof(request));
        }

        var frame = new SiteFrame(request.Lat, request.Lon);
        ContextLayers want = request.Layers;
        double radius = request.RadiusM;
        double terrainRadius = request.EffectiveTerrainRadiusM;

        // Layers lists each single requested flag by name, leaving out the None and All
        // combinations, and the fetch time is written in invariant culture.
        var report = new SiteContextReport
        {
            Lat = request.Lat,
            Lon = request.Lon,
            RadiusM = radius,
            TerrainRadiusM = terrainRadius,
            FetchedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture),
            Layers = Enum.GetValues<ContextLayers>()
                .Where(l => l != ContextLayers.None && l != ContextLayers.All && want.HasFlag(l))
                .Select(l => l.ToString())
                .ToList(),
        };

        // -------- progress accounting: one share per stage actually requested
        var stages = new List<string>();
        // Only the count of this list is used, as the denominator of every progress report.
        if (want.HasFlag(ContextLayers.Terrain)) { stages.Add("terrain"); }
        if (want.HasFlag(ContextLayers.Buildings)) { stages.Add("buildings"); }
        if (want.HasFlag(ContextLayers.Trees)) { stages.Add("trees"); }
        if (want.HasFlag(ContextLayers.LandCover)) { stages.Add("land cover"); }
        int done = 0;
        // Reported as a stage starts, with done counting the stages already finished: with all
        // four layers this gives (0,4,terrain), (1,4,buildings), (2,4,trees), (3,4,land cover),
        // then (4,4,done).
        void StageDone(string name) => progress?.Report(new ContextProgress(done, stages.Count, name));

        (double spacing, int n) = TerrainSampling(terrainRadius, request.Lat) ??
            throw new ArgumentException(string.Create(CultureInfo.InvariantCulture,
                $"Terrain Radius {terrainRadius:0} m needs more than {MaxTerrainSamples} GEDTM30 samples per side " +
                $"at latitude {request.Lat:0.#}; reduce it."));

        // The sampling above is computed and may throw even when terrain is not requested, because
        // the flat grid uses the same n, and grid is assigned on every path that reaches the later
        // stages.
        TerrainGrid grid;
        TriMesh? ground = null;
        // Set only once the DTM source has returned a grid; it decides the building seat depth and
        // whether a terrain mesh is returned.
        bool groundResolved = false;
        if (want.HasFlag(ContextLayers.Terrain))
        {
            StageDone("terrain");
            report.Terrain = new LayerReport
            {
                Source = "GEDTM30 bare-earth DTM, 30 m (OpenGeoHub)",
                Licence = "CC BY 4.0",
                Detail = string.Create(CultureInfo.InvariantCulture,
                    $"{n} x {n} samples, {spacing:0.##} m apart, bilinear"),
            };
            try
            {
                grid = await sources.Terrain(frame, terrainRadius, n, ct).ConfigureAwait(false);
                groundResolved = true;
                ground = Mesh.Extrude.TerrainSheet(grid, 1);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log?.Invoke($"GEDTM30 unavailable ({ex.Message}); using flat ground");
                report.Terrain.Ok = false;
                report.Terrain.Error = $"{ex.GetType().Name}: {ex.Message}";
                report.Terrain.Detail = "FLAT ground used instead (never another DEM: the ones within reach are surface models that contain the buildings)";
                grid = TerrainGrid.Flat(n, terrainRadius, "flat-fallback");
            }
            done++;
        }
        else
        {
            // Without the terrain layer a flat grid still provides the ground for seating and for
            // the land-cover sheet.
            grid = TerrainGrid.Flat(n, terrainRadius, "flat");
        }
        // Buildings are seated 20 m deep only on a resolved DTM; on flat ground the depth is 0.
        // The value is passed to Massing.Seat and recorded in the building report.
        double buildingSeatDepthM = groundResolved ? 20 : 0;

        // -------- buildings
        List<ContextBuilding> buildings = new();
        if (want.HasFlag(ContextLayers.Buildings))
        {
            StageDone("buildings");
            var br = new BuildingLayerReport
            {
                SeatDepthM = buildingSeatDepthM,
                FallbackHeightM = request.FallbackHeightM > 0 ? request.FallbackHeightM : null,
            };
            report.Buildings = br;
            if (sources.Buildings == null)
            {
                br.Ok = false;
                br.Error = "no building source configured";
            }
            else
            {
                try
                {
                    FootprintSet fs = await sources.Buildings(frame, radius, ct).ConfigureAwait(false);
                    br.Source = fs.Source;
                    // The licence is chosen from the source string: ODbL unless the name contains
                    // GlobalBuildingAtlas.
                    br.Licence = fs.Source.Contains("GlobalBuildingAtlas", StringComparison.Ordinal)
                        ? "CC BY-NC 4.0"
                        : "ODbL";
                    br.DataTimestamp = fs.Timestamp;
                    // Source notes are appended to the site-wide report, not to the building
                    // layer's.
                    foreach (string note in fs.Notes)
                    {
                        report.Notes.Add(note);
                    }

                    buildings = BuildBuildings(fs.Footprints, grid, radius, request.FallbackHeightM,
                        buildingSeatDepthM, br);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log?.Invoke($"buildings unavailable ({ex.Message})");
                    br.Ok = false;
                    br.Error = $"{ex.GetType().Name}: {ex.Message}";
                }
            }
            done++;
        }

        // -------- trees
        List<ContextCrown> crowns = new();
        List<ContextTree> trees = new();
        if (want.HasFlag(ContextLayers.Trees))
        {
            StageDone("trees");
            var tr = new TreeLayerReport
            {
                Source = "Meta/WRI canopy height map, 1 m (Tolan et al. 2024) + OpenStreetMap natural=tree / tree_row",
                Licence = "CC BY 4.0 (canopy), ODbL (OSM)",
                Detail = string.Create(CultureInfo.InvariantCulture,
                         $"crowns from {0.41:0.##} x height to the top, {4:0} m columns, one mesh per 4-connected cluster; " +
                         $"mapped trees without a height tag are {DefaultTreeHeightM:0} m"),
            };
            report.Trees = tr;
            // Stays null if the canopy raster is missing or fails, and SeatTree then marks no OSM
            // tree as covered, so every OSM tree is considered for its own crown.
            CanopyZones.CanopyColumns? canopy = null;

            // Canopy raster first: its columns are what decides which OSM
            // trees are already covered.
            if (sources.CanopyTile != null)
            {
                try
                {
                    // The canopy is sampled on 4 m cells and half is snapped to res * 2 m: radius
                    // 301 gives 150.5, which Math.Round takes to 150, so half is 300.
                    int res = (int)Math.Round(2 * radius / 4);
                    double half = res * 4 / 2.0; // snap to the sampling grid
                    (float[,] Height, List<string> Tiles) raster = await CanopyZones
                        .FetchAsync(frame, half, res, sources.CanopyTile, ct).ConfigureAwait(false);
                    // Columns are set on the same terrain grid, real or flat, at the 4 m cell size
                    // used for res.
                    canopy = CanopyZones.Columns(raster.Height, grid, half, 4);
                    foreach ((TriMesh mesh, _, double topZ) in CanopyZones.Clusters(canopy))
                    {
                        crowns.Add(new ContextCrown(mesh, "canopy-map", topZ));
                    }
                    tr.CanopyOk = true;
                    tr.CanopyTiles = raster.Tiles;
                    tr.CanopyColumns = canopy.Count;
                    // At this point crowns holds only canopy clusters, because OSM crowns are
                    // added after.
                    tr.CanopyClusters = crowns.Count;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log?.Invoke($"canopy map unavailable ({ex.Message})");
                    tr.CanopyError = $"{ex.GetType().Name}: {ex.Message}";
                }
            }
            else tr.CanopyError = "no canopy source configured";

            if (sources.Overpass != null)
            {
                try
                {
                    (string json, string src, _) = await sources.Overpass(OsmTrees.Query(frame, radius), ct)
                        .ConfigureAwait(false);
                    tr.OsmSource = src;
                    foreach (OsmTree tree in OsmTrees.Parse(json, frame))
                    {
                        // OSM trees are kept only inside the square ±radius core, the same extent
                        // the buildings are clipped to.
                        if (Math.Abs(tree.X) > radius || Math.Abs(tree.Y) > radius)
                        {
                            continue;
                        }
                        ContextTree t = SeatTree(tree, grid, canopy);
                        trees.Add(t);
                        if (t.HeightKind == "default")
                        {
                            tr.OsmTreesDefaultHeight++;
                        }
                        // A tree already inside a canopy cluster gets no
                        // crown of its own.
                        if (t.CoveredByCanopy)
                        {
                            tr.OsmTreesUnderCanopy++;
                            continue;
                        }
                        // TreeCrown returns null for a tree shorter than about 1.7 m, and such a
                        // tree stays in trees without a crown.
                        TriMesh? crown = TreeCrown(t);
                        if (crown != null)
                        {
                            crowns.Add(new ContextCrown(crown, "osm-tree", t.GroundZ + t.HeightM));
                        }
                    }
                    tr.OsmOk = true;
                    // Counts every kept tree, including those under canopy and those with no
                    // crown.
                    tr.OsmTrees = trees.Count;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log?.Invoke($"OSM trees unavailable ({ex.Message})");
                    tr.OsmError = $"{ex.GetType().Name}: {ex.Message}";
                }
            }
            else tr.OsmError = "no Overpass source configured";

            // The layer counts as successful if either source was read, with each source's own
            // error kept separately.
            tr.Ok = tr.CanopyOk || tr.OsmOk;
            if (!tr.Ok)
            {
                tr.Error = "neither the canopy map nor OSM trees could be read";
            }
            done++;
        }

        // -------- land cover
        List<ContextZone> zones = new();
        // One null per requested direction, so Z0PerDirection always matches Directions in length
        // and stays all null if land cover is skipped or fails.
        List<double?> z0 = request.Directions.Select(_ => (double?)null).ToList();
        if (want.HasFlag(ContextLayers.LandCover))
        {
            StageDone("land cover");
            // The upstream sectors run from the terrain edge out to 3000 m beyond it, and
            // SectorOuterM records that outer bound.
            report.LandCover = new LandCoverLayerReport
            {
                Source = "ESA WorldCover 2021 v200, 10 m",
                Licence = "CC BY 4.0",
                Detail = string.Create(CultureInfo.InvariantCulture,
                         $"ground: terrain triangles classed by the pixel under their centroid, inside ±{radius:0} m by the " +
                         $"RESOLVED table, beyond it by the upstream one; inlet: log-mean z0 over {3000:0} m at ±{15:0} deg beyond the terrain"),
                Directions = request.Directions.ToList(),
                SectorInnerM = terrainRadius,
                SectorOuterM = terrainRadius + 3000,
            };
            if (sources.LandCoverTile == null)
            {
                report.LandCover.Ok = false;
                report.LandCover.Error = "no land-cover source configured";
            }
            else
            {
                try
                {
                    (LandCoverRaster raster, List<string> tiles) = await Roughness.UpstreamRoughness
                        .ReadRasterAsync(frame, terrainRadius + 3000, sources.LandCoverTile, ct)
                        .ConfigureAwait(false);
                    report.LandCover.Tiles = tiles;
                    report.LandCover.FracNoData = Math.Round(Roughness.UpstreamRoughness.FractionNoData(raster), 4);
                    // A site built without terrain reads the land cover on the
                    // flat-ground stand-in: never a second DEM.
                    TriMesh gmesh = ground ?? Mesh.Extrude.TerrainSheet(grid, 1);
                    // Each resolver gates on its own layer: a site built
                    // without buildings or canopy has no such columns.
                    report.LandCover.BuildingsResolved = buildings.Count > 0;
                    // Counts crowns from both the canopy map and OSM trees, so OSM crowns alone
                    // make the canopy count as resolved.
                    report.LandCover.CanopyResolved = crowns.Count > 0;
                    (GroundCoverReport groundCover, List<GroundCover.Piece> pieces) =
                        GroundCover.Classify(gmesh, raster, radius,
                            terrainRadius * Math.Sqrt(2) + 1,
                            report.LandCover.CanopyResolved, report.LandCover.BuildingsResolved);
                    // Pieces and the report's zones are paired by index, and each zone takes its
                    // area fraction from the matching report entry.
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        zones.Add(new ContextZone(pieces[i].Region, pieces[i].Code, pieces[i].Class,
                            pieces[i].Z0, pieces[i].Mesh, groundCover.Zones[i].AreaFraction));
                    }
                    report.LandCover.FracUnclassified = groundCover.FracUnclassified;
                    report.LandCover.CoreZ0LogMean = groundCover.CoreZ0LogMean;
                    report.LandCover.RingZ0LogMean = groundCover.RingZ0LogMean;
                    for (int i = 0; i < request.Directions.Count; i++)
                    {
                        // Each direction's z0 comes from the sector starting at the terrain edge.
                        z0[i] = Roughness.UpstreamRoughness
                            .Sector(raster, terrainRadius, request.Directions[i]).Z0;
                    }
                    report.LandCover.Z0PerDirection = z0.ToList();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log?.Invoke($"land cover unavailable ({ex.Message})");
                    report.LandCover.Ok = false;
                    report.LandCover.Error = $"{ex.GetType().Name}: {ex.Message}";
                }
            }
            done++;
        }

        // The final report always carries done equal to the number of requested stages, because
        // each stage increments it whether or not it failed.
        progress?.Report(new ContextProgress(done, stages.Count, "done"));
        return new SiteContextResult
        {
            Request = request,
            TerrainGrid = grid,
            Terrain = want.HasFlag(ContextLayers.Terrain) && groundResolved ? ground : null,
            CentreElevationM = grid.CentreElevationM,
            Buildings = buildings,
            Crowns = crowns,
            Trees = trees,
            Zones = zones,
            Z0PerDirection = z0,
            Report = report,
        };
    }

    /// <summary>Clips every footprint to the core, gives it a height and seats
    /// it on the terrain with <see cref="Buildings.Massing.Seat"/>. A building
    /// with no measured height (and no fallback) is counted, not given a
    /// made-up one.</summary>
    public static List<ContextBuilding> BuildBuildings(
        IReadOnlyList<ContextFootprint> footprints,
        TerrainGrid terrain,
        double half,
        double fallbackHeightM,
        double seatDepthM,
        BuildingLayerReport report)
    {
        // Fetched counts every footprint supplied; the footprints then end up dropped for no
        // height, outside, degenerate or built.
        report.Fetched = footprints.Count;
        var inCore = new List<((double X, double Y)[] Box, double Height, ContextFootprint Source, string Kind)>();
        foreach (ContextFootprint fp in footprints)
        {
            double h;
            string kind;
            // A measured height must be positive to be used; otherwise a positive fallback is
            // applied, and if there is none the footprint is dropped.
            if (fp.HeightM is double raw && raw > 0)
            {
                h = raw;
                kind = fp.HeightKind;
            }
            else if (fallbackHeightM > 0)
            {
                h = fallbackHeightM;
                kind = "fallback";
            }
            else
            {
                report.NoHeightDropped++;
                continue;
            }
            (double X, double Y)[]? clipped = Buildings.Massing.ClipToCore(fp.Ring, half);
            if (clipped == null)
            {
                report.Outside++;
                continue;
            }
            // Heights below 0.5 m are raised to 0.5 m, so every prism has some thickness.
            inCore.Add((clipped, Math.Max(h, 0.5), fp, kind));
        }

        // Seat may return fewer prisms than it received.
        List<Prism> seated = Buildings.Massing.Seat(
            inCore.Select(b => (b.Box, b.Height)), terrain, seatDepthM);
        // Keys compare by array reference, so a prism's Ring finds its source only if Seat returns
        // the same clipped array instance it was given.
        var byBox = new Dictionary<(double X, double Y)[], int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < inCore.Count; i++)
        {
            byBox[inCore[i].Box] = i;
        }

        var accepted = new List<ContextBuilding>();
        // Footprints that Seat did not return are counted as outside.
        report.Outside += inCore.Count - seated.Count;
        foreach (Prism prism in seated)
        {
            // A prism that Extrude.Prism cannot mesh is counted as degenerate and left out.
            TriMesh? mesh = Mesh.Extrude.Prism(prism.Ring, prism.BaseZ, prism.TopZ);
            if (mesh == null)
            {
                report.Degenerate++;
                continue;
            }
            (_, double height, ContextFootprint src, string kind) = inCore[byBox[prism.Ring]];
            accepted.Add(new ContextBuilding(prism.Ring, prism.BaseZ, prism.TopZ, prism.GroundRefZ,
                prism.TopZ - prism.GroundRefZ, kind, src.Source, src.Id, mesh));
            // Tallies how many accepted buildings used each height kind, for example measured
            // kinds versus fallback.
            report.HeightKinds[kind] = report.HeightKinds.GetValueOrDefault(kind) + 1;
        }
        report.Built = accepted.Count;
        return accepted;
    }

    /// <summary>An OSM tree seated on the same surface and, if the canopy map
    /// already covers it, linked to the column it sits in.</summary>
    public static ContextTree SeatTree(
        OsmTree t, TerrainGrid terrain, CanopyZones.CanopyColumns? canopy)
    {
        double height = t.HeightM ?? DefaultTreeHeightM;
        // A mapped crown diameter is halved and used unbounded; only the height-derived radius is
        // clamped.
        double crownRadius = t.CrownDiameterM is double d
            ? d / 2
            : Math.Clamp(CrownRadiusPerHeight * height, MinCrownRadiusM, MaxCrownRadiusM);
        return new ContextTree(t.X, t.Y, GroundAt(terrain, t.X, t.Y), height, crownRadius,
            t.HeightM != null ? "osm:height" : "default", t.Kind, t.Id,
            canopy?.CoversPoint(t.X, t.Y) ?? false);
    }

    /// <summary>A tree as a closed mesh: crown from 0.41 of the height to the
    /// top, 12-sided. <c>null</c> if the crown would be shorter than a metre.</summary>
    public static TriMesh? TreeCrown(ContextTree tree)
    {
        // The crown spans the upper 0.59 of the height, so it is under 1 m, and no mesh is made,
        // when the height is under about 1.69 m.
        double baseZ = tree.GroundZ + 0.41 * tree.HeightM;
        double topZ = tree.GroundZ + tree.HeightM;
        if (topZ - baseZ < 1)
        {
            return null;
        }
        // The ring is a regular polygon of CrownSides vertices placed anticlockwise from the +x
        // axis.
        var ring = new (double X, double Y)[CrownSides];
        for (int i = 0; i < CrownSides; i++)
        {
            double theta = 2 * Math.PI * i / CrownSides;
            ring[i] = (tree.X + tree.CrownRadiusM * Math.Cos(theta),
                       tree.Y + tree.CrownRadiusM * Math.Sin(theta));
        }
        return Mesh.Extrude.Prism(ring, baseZ, topZ);
    }

    /// <summary>Ground elevation at <paramref name="x"/>,<paramref name="y"/>
    /// (site frame, metres), by the same bilinear rule as the grid itself.</summary>
    public static double GroundAt(TerrainGrid g, double x, double y)
    {
        int n = g.N;
        // A single-sample grid is a constant surface.
        if (n < 2)
        {
            return g.Z[0, 0];
        }
        // Maps x from [-HalfM, HalfM] onto sample indices [0, n-1], clamping points outside to the
        // edge: HalfM 500 with n 251 puts x = 0 at index 125.
        double fx = Math.Clamp((x + g.HalfM) * (n - 1) / (2 * g.HalfM), 0, n - 1);
        double fy = Math.Clamp((y + g.HalfM) * (n - 1) / (2 * g.HalfM), 0, n - 1);
        // Capping at n - 2 keeps i0 + 1 in range at the far edge, where fx = n - 1 gives tx = 1.
        int i0 = Math.Min((int)fx, n - 2);
        int j0 = Math.Min((int)fy, n - 2);
        double tx = fx - i0;
        double ty = fy - j0;
        // Z is indexed [row by y, column by x]: the result blends along x within each row, then
        // between the two rows by ty.
        return (1 - ty) * ((1 - tx) * g.Z[j0, i0] + tx * g.Z[j0, i0 + 1])
             + ty * ((1 - tx) * g.Z[j0 + 1, i0] + tx * g.Z[j0 + 1, i0 + 1]);
    }
}
