using System.Collections.Generic;
using System.Linq;
using GalsaNex;
using Newtonsoft.Json.Linq;

namespace Stormwater.Core;

/// <summary>A classified polygon, ready to be burned into the surface grid.</summary>
public sealed class LandCoverHydrologyPatch
{
    public LandCoverHydrologyPatch(string label, string osmTag, RunoffZone zone, long osmId,
        IReadOnlyList<(double X, double Y)> ringXY)
    {
        Label = label;
        OsmTag = osmTag;
        Zone = zone;
        OsmId = osmId;
        RingXY = ringXY;
    }

    /// <summary>Human-readable, e.g. "woodland".</summary>
    public string Label { get; }

    /// <summary>The OSM tag that matched the polygon.</summary>
    public string OsmTag { get; }

    /// <summary>The depression-storage and Manning values applied to its cells.</summary>
    public RunoffZone Zone { get; }

    /// <summary>The OSM way id.</summary>
    public long OsmId { get; }

    /// <summary>Local-metres ring.</summary>
    public IReadOnlyList<(double X, double Y)> RingXY { get; }

    public override string ToString() =>
        $"{OsmTag} -> {Label} (n = {Zone.ManningN:0.###}, S = {Zone.StorageS * 1000.0:0} mm)";
}

/// <summary>
/// Classifies the ground into runoff (depression storage) and roughness (Manning's n) by what is mapped on it.
/// </summary>
/// <remarks>
/// Soil group is chosen by the caller and applies everywhere.
/// </remarks>
public static class LandCoverHydrology
{
    /// <summary>The documented tags, in the order they are read.</summary>
    public static readonly IReadOnlyList<LandCoverHydrologyRow> TagTable = new LandCoverHydrologyRow[]
    {
        // ----- wet: a pond, a reservoir or the sea holds no rain -----
        new("natural", "water", "open water", 100, 100, 100, 100, 0.030),
        new("natural", "bay", "open water", 100, 100, 100, 100, 0.030),
        new("natural", "strait", "open water", 100, 100, 100, 100, 0.030),
        new("landuse", "reservoir", "open water", 100, 100, 100, 100, 0.030),
        new("landuse", "basin", "open water", 100, 100, 100, 100, 0.030),
        new("landuse", "salt_pond", "open water", 100, 100, 100, 100, 0.030),
        new("waterway", "riverbank", "open water", 100, 100, 100, 100, 0.030),

        // ----- impervious and built-up -----
        new("landuse", "industrial", "industrial", 81, 88, 91, 93, 0.014),
        new("landuse", "retail", "commercial", 89, 92, 94, 95, 0.013),
        new("landuse", "commercial", "commercial", 89, 92, 94, 95, 0.013),
        new("landuse", "garages", "paved", 98, 98, 98, 98, 0.012),
        new("landuse", "railway", "railway", 76, 85, 89, 91, 0.050),

        // ----- bare: a worked or borrowed ground, softer than tarmac and stonier than grass -----
        new("landuse", "construction", "bare/disturbed", 77, 86, 91, 94, 0.040),
        new("landuse", "quarry", "bare/disturbed", 77, 86, 91, 94, 0.040),
        new("landuse", "landfill", "bare/disturbed", 77, 86, 91, 94, 0.040),
        new("landuse", "brownfield", "bare/disturbed", 77, 86, 91, 94, 0.050),

        // ----- buildings and their gardens -----
        new("landuse", "residential", "residential", 61, 75, 83, 87, 0.050),
        new("landuse", "education", "institutional", 68, 79, 86, 89, 0.060),
        new("landuse", "religious", "institutional", 68, 79, 86, 89, 0.060),
        new("landuse", "military", "institutional", 68, 79, 86, 89, 0.060),
        new("landuse", "farmyard", "farmyard", 72, 82, 87, 89, 0.050),

        // ----- grassed open land -----
        new("landuse", "grass", "grass (good)", 39, 61, 74, 80, 0.240),
        new("landuse", "meadow", "meadow", 30, 58, 71, 78, 0.300),
        new("landuse", "village_green", "grass (good)", 39, 61, 74, 80, 0.240),
        new("landuse", "recreation_ground", "grass (good)", 39, 61, 74, 80, 0.240),
        new("landuse", "cemetery", "grass (good)", 39, 61, 74, 80, 0.240),
        new("landuse", "allotments", "row crops", 67, 78, 85, 89, 0.090),
        new("landuse", "greenfield", "grass (good)", 39, 61, 74, 80, 0.240),
        new("leisure", "park", "grass (good)", 39, 61, 74, 80, 0.240),
        new("leisure", "golf_course", "grass (good)", 39, 61, 74, 80, 0.200),
        new("leisure", "pitch", "grass (fair)", 49, 69, 79, 84, 0.200),

        // ----- cultivation -----
        new("landuse", "farmland", "row crops", 67, 78, 85, 89, 0.090),
        new("landuse", "orchard", "orchard/woodland", 43, 65, 76, 82, 0.200),
        new("landuse", "vineyard", "row crops", 67, 78, 85, 89, 0.090),
        // A greenhouse sheds off its glazing and its paths.
        new("landuse", "greenhouse_horticulture", "paved", 95, 95, 96, 97, 0.020),
        // Trays of plants with paths between; the trays are rows, the roughness is the trays.
        new("landuse", "plant_nursery", "row crops", 67, 78, 85, 89, 0.120),

        // ----- wooded and wild -----
        // Forest and wood are tagged interchangeably in the database, so they sit together.
        new("landuse", "forest", "woodland (good)", 30, 55, 70, 77, 0.400),
        new("natural", "wood", "woodland (good)", 30, 55, 70, 77, 0.400),
        new("natural", "scrub", "brush (good)", 30, 48, 65, 73, 0.400),
        new("natural", "heath", "brush (fair)", 35, 56, 70, 77, 0.400),
        new("natural", "moor", "brush (fair)", 35, 56, 70, 77, 0.400),
        new("natural", "grassland", "meadow", 30, 58, 71, 78, 0.300),
        new("natural", "fell", "brush (fair)", 35, 56, 70, 77, 0.300),
        new("natural", "wetland", "wetland", 85, 89, 92, 93, 0.500),

        // ----- barren -----
        new("natural", "sand", "sand", 46, 65, 77, 82, 0.050),
        new("natural", "beach", "sand", 46, 65, 77, 82, 0.050),
        new("natural", "mud", "bare/disturbed", 77, 86, 91, 94, 0.040),
        new("natural", "bare_rock", "rock", 96, 96, 96, 97, 0.030),
        new("natural", "scree", "rock", 90, 92, 94, 95, 0.050),
        new("natural", "shingle", "rock", 90, 92, 94, 95, 0.050),
        new("natural", "glacier", "rock", 96, 96, 96, 97, 0.030),
    };

    /// <summary>
    /// Classifies a set of OSM tags into a runoff zone, using the first row of the table that matches.
    /// Returns false when nothing in the table matches.
    /// </summary>
    public static bool TryClassify(IReadOnlyDictionary<string, string> tags, SoilGroup soil,
        out RunoffZone? zone, out string? label, out string? matchedTag)
    {
        foreach (LandCoverHydrologyRow row in TagTable)
        {
            // A null tag set matches nothing. Values are compared exactly and case-sensitively.
            if (tags is not null && tags.TryGetValue(row.Key, out string? value) && value == row.Value)
            {
                label = row.Label;
                matchedTag = row.Key + "=" + row.Value;
                // The first matching row wins, so table order decides between tags that both
                // appear on an element. The 0.05 is passed through as given.
                zone = RunoffZone.FromCurveNumber(row.Label, row.CurveNumber(soil), row.ManningN, 0.05);
                return true;
            }
        }
        zone = null;
        label = null;
        matchedTag = null;
        return false;
    }

    /// <summary>
    /// Reads an Overpass JSON response and returns every area the table recognises, one patch per ring read
    /// by the shared area-ring reader.
    /// </summary>
    public static List<LandCoverHydrologyPatch> Parse(string overpassJson, double anchorLat, double anchorLon,
        SoilGroup soil = SoilGroup.B)
    {
        var result = new List<LandCoverHydrologyPatch>();
        // A response without an elements array gives an empty list, not an error.
        if (JObject.Parse(overpassJson)["elements"] is not JArray elements) return result;

        foreach (JToken element in elements)
        {
            // Elements without tags, or with nothing the table knows, are skipped before their
            // geometry is read.
            Dictionary<string, string>? tags = element["tags"]?.ToObject<Dictionary<string, string>>();
            if (tags is null || !TryClassify(tags, soil, out RunoffZone? zone, out string? label, out string? matchedTag))
                continue;
            // A missing id is recorded as zero.
            long id = element.Value<long?>("id") ?? 0L;
            // One element can yield several rings, and each becomes its own patch with the same
            // classification.
            foreach (List<(double X, double Y)> ring in OsmAreaRings.Read(element, anchorLat, anchorLon))
                result.Add(new LandCoverHydrologyPatch(label!, matchedTag!, zone!, id, ring));
        }
        return result;
    }

    /// <summary>
    /// Overpass query for the areas within <paramref name="radiusMeters"/> of
    /// <paramref name="latitude"/>/<paramref name="longitude"/>, the same query as
    /// <see cref="GalsaNex.LandCoverRoughness.BuildQuery(double, double, double)"/>.
    /// </summary>
    public static string BuildQuery(double latitude, double longitude, double radiusMeters)
    {
        return LandCoverRoughness.BuildQuery(latitude, longitude, radiusMeters);
    }

    /// <summary>
    /// Clips each patch's ring to the window of <paramref name="radius"/>. A patch whose ring does not survive
    /// the clip is dropped and counted in <paramref name="clippedAway"/>. Patches are returned least-specific
    /// first via <see cref="PolygonRaster.MostSpecificLast"/>, so a woodland inside a farmland ends up over it.
    /// </summary>
    public static List<LandCoverHydrologyPatch> ClipToWindow(IEnumerable<LandCoverHydrologyPatch> patches,
        double radius, out int clippedAway)
    {
        clippedAway = 0;
        var kept = new List<LandCoverHydrologyPatch>();
        // A null sequence is treated as empty; a null patch is counted as clipped away.
        foreach (LandCoverHydrologyPatch patch in patches ?? Enumerable.Empty<LandCoverHydrologyPatch>())
        {
            List<(double X, double Y)>? clipped = patch is null ? null
                : LandCoverRoughness.ClipRingToWindow(patch.RingXY, radius);
            if (clipped is null) { clippedAway++; continue; }
            // A new patch is built because the ring is replaced; label, tag, zone and id carry
            // over.
            kept.Add(new LandCoverHydrologyPatch(patch.Label, patch.OsmTag, patch.Zone, patch.OsmId, clipped));
        }
        // Most specific last, so a smaller area inside a larger one ends up over it rather than underneath it.
        return PolygonRaster.MostSpecificLast(
                kept.Select(p => (IReadOnlyList<(double, double)>) p.RingXY).ToList())
            .Select(i => kept[i])
            .ToList();
    }

    /// <summary>
    /// Burns each patch into the surface grid in the order given. Returns the count burned.
    /// </summary>
    public static int ApplyTo(SurfaceGrid surface, Dem dem, IEnumerable<LandCoverHydrologyPatch> patches)
    {
        int applied = 0;
        foreach (LandCoverHydrologyPatch patch in patches)
        {
            // Later patches overwrite earlier ones on shared cells, so the order the caller passes
            // in decides the result.
            surface.ApplyZone(dem, patch.RingXY, patch.Zone);
            applied++;
        }
        return applied;
    }
}

/// <summary>One row of the documented OSM tag table.</summary>
public sealed class LandCoverHydrologyRow
{
    public LandCoverHydrologyRow(string key, string value, string label,
        double cnA, double cnB, double cnC, double cnD, double manningN)
    {
        Key = key;
        Value = value;
        Label = label;
        CnA = cnA;
        CnB = cnB;
        CnC = cnC;
        CnD = cnD;
        ManningN = manningN;
    }

    /// <summary>OSM key (landuse, natural, waterway, leisure).</summary>
    public string Key { get; }

    /// <summary>OSM tag value under that key.</summary>
    public string Value { get; }

    /// <summary>Human-readable name for this land cover.</summary>
    public string Label { get; }

    /// <summary>Curve number on soil group A.</summary>
    public double CnA { get; }

    /// <summary>Curve number on soil group B.</summary>
    public double CnB { get; }

    /// <summary>Curve number on soil group C.</summary>
    public double CnC { get; }

    /// <summary>Curve number on soil group D.</summary>
    public double CnD { get; }

    /// <summary>Manning's n, the roughness on this land cover. Lower runs faster.</summary>
    public double ManningN { get; }

    /// <summary>The curve number for the chosen soil group.</summary>
    public double CurveNumber(SoilGroup soil) => soil switch
    {
        SoilGroup.A => CnA,
        SoilGroup.B => CnB,
        SoilGroup.C => CnC,
        SoilGroup.D => CnD,
        _ => CnB,
    };
}
