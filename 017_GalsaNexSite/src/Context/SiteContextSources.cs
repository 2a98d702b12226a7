using GalsaNex.Site.Buildings;
using GalsaNex.Site.Raster;
using GalsaNex.Site.Roughness;
using GalsaNex.Site.Terrain;

namespace GalsaNex.Site.Context;

/// <summary>
/// Where a neighbourhood's context comes from: buildings, terrain, canopy height and land cover.
/// Each is a swappable delegate, so the network is a boundary rather than buried in URL
/// construction.
/// </summary>
public sealed class SiteContextSources
{
    /// <summary>
    /// Buildings, as planar footprints in the site frame.
    /// </summary>
    public Func<SiteFrame, double, CancellationToken, Task<FootprintSet>>? Buildings { get; init; }

    /// <summary>
    /// Overpass query function: takes a query and returns the JSON, the server's attribution and
    /// the data timestamp.
    /// </summary>
    public Func<string, CancellationToken, Task<(string Json, string Attribution, string? Timestamp)>>? Overpass { get; init; }

    /// <summary>
    /// OpenStreetMap buildings through an Overpass query function, which returns the JSON, the
    /// server's attribution and the data timestamp.
    /// </summary>
    public static Func<SiteFrame, double, CancellationToken, Task<FootprintSet>> OverpassBuildings(
        Func<string, CancellationToken, Task<(string Json, string Attribution, string? Timestamp)>> overpass) =>
        async (frame, half, ct) =>
        {
            // The Overpass call and its result are the only network step here, so a caller can
            // replace it through the delegate.
            var (json, attribution, timestamp) = await overpass(OsmBuildings.Query(frame, half), ct)
                .ConfigureAwait(false);
            var set = OsmBuildings.Parse(json, frame);
            var notes = new List<string>();
            // These are outlines deliberately not built, counted so the decision is on the record
            // rather than silent.
            if (set.NotSolid > 0)
                notes.Add($"{set.NotSolid} building=roof/no outline(s) left out "
                          + "(a roof on pillars is not a solid)");
            // DuplicateMembers is left out of the notes on purpose, since it is expected and no
            // data is lost.
            if (set.OpenRelations > 0)
                notes.Add($"{set.OpenRelations} multipolygon building(s) with an outer ring split "
                          + "over several ways were not stitched and are missing");
            if (set.OpenRings > 0)
                notes.Add($"{set.OpenRings} building way(s) with an open outline left out");
            return new FootprintSet(set.Footprints, "OpenStreetMap (ODbL) via Overpass, " + attribution, timestamp, notes);
        };

    /// <summary>
    /// Building footprints and predicted LoD1 heights from the Global Building Atlas.
    /// </summary>
    public static Func<SiteFrame, double, CancellationToken, Task<FootprintSet>> GlobalBuildingAtlas(
        Func<SiteFrame, double, List<GbaBuilding>>? fetch = null) =>
        (frame, half, ct) =>
        {
            // The default fetch is assigned to the captured parameter on first use, and it then
            // stays for every later call of the same delegate.
            fetch ??= (site, h) => Gba.Fetch(site, h);
            // The same query margin as the OpenStreetMap buildings, so a building astride the
            // boundary stays whole.
            var footprints = fetch(frame, half + OsmBuildings.QueryMarginM);
            var set = new FootprintSet(
                footprints.Select(b => new ContextFootprint(
                        b.Ring, b.HeightM,
                        // A missing or zero height is reported as no height at all.
                        b.HeightM is > 0 ? "predicted" : "none",
                        "gba-lod1", b.Source))
                    .ToList(),
                "GlobalBuildingAtlas LoD1 (TUM, CC BY-NC 4.0), tile " + Gba.TileFor(frame.Lat, frame.Lon),
                Timestamp: null,
                Notes: ["GBA heights are PREDICTED by a model (RMSE 1.5-8.9 m), not measured"]);
            return Task.FromResult(set);
        };

    /// <summary>
    /// Ground terrain model, as a grid in the site frame.
    /// </summary>
    public Func<SiteFrame, double, int, CancellationToken, Task<TerrainGrid>> Terrain { get; init; } =
        (site, half, n, ct) => Gedtm30.FetchAsync(site, half, n, ct: ct);

    /// <summary>
    /// Per-tile canopy range source.
    /// </summary>
    public Func<string, IRangeSource> CanopyTile { get; init; } =
        tile => new HttpRangeSource(
            $"{Canopy.CanopyZones.Bucket}/chm/{tile}.tif");

    /// <summary>
    /// Per-tile land-cover range source, at the URL <see cref="UpstreamRoughness.TileUrl"/> gives.
    /// </summary>
    public Func<string, IRangeSource> LandCoverTile { get; init; } =
        tile => new HttpRangeSource(UpstreamRoughness.TileUrl(tile));
}
