using System.Collections.Generic;
using GalsaNex;
using Palm.Core;

namespace Palm;

/// <summary>One classified land-cover area: its PALM surface kind and type id, the OSM tag it came from and its ring in model metres.</summary>
public sealed record PalmLandCoverPatch(PalmSurfaceKind Kind, sbyte TypeId, string OsmTag, IReadOnlyList<(double X, double Y)> RingXY)
{
    public override string ToString() => $"PALM {Kind} {TypeId} ({OsmTag}, {RingXY.Count} points)";
}

/// <summary>
/// OSM land cover → PALM surface classes. Only tags with a confident PALM class are mapped; urban blocks
/// (residential, commercial, …) and anything else are counted as skipped, never guessed at.
/// </summary>
public static class PalmClassification
{
    private static readonly Dictionary<string, (PalmSurfaceKind Kind, sbyte Id)> Classes = new()
    {
        ["natural=water"] = (PalmSurfaceKind.Water, 1),       // lake
        ["landuse=reservoir"] = (PalmSurfaceKind.Water, 1),
        ["waterway=riverbank"] = (PalmSurfaceKind.Water, 2),  // river
        ["natural=bay"] = (PalmSurfaceKind.Water, 3),         // ocean
        ["natural=strait"] = (PalmSurfaceKind.Water, 3),
        ["landuse=basin"] = (PalmSurfaceKind.Water, 4),       // pond
        ["landuse=salt_pond"] = (PalmSurfaceKind.Water, 4),
        ["natural=sand"] = (PalmSurfaceKind.Vegetation, 1),   // bare soil
        ["natural=beach"] = (PalmSurfaceKind.Vegetation, 1),
        ["landuse=brownfield"] = (PalmSurfaceKind.Vegetation, 1),
        ["landuse=construction"] = (PalmSurfaceKind.Vegetation, 1),
        ["landuse=farmland"] = (PalmSurfaceKind.Vegetation, 2), // crops / mixed farming
        ["landuse=vineyard"] = (PalmSurfaceKind.Vegetation, 2),
        ["landuse=allotments"] = (PalmSurfaceKind.Vegetation, 2),
        ["landuse=grass"] = (PalmSurfaceKind.Vegetation, 3),  // short grass
        ["landuse=village_green"] = (PalmSurfaceKind.Vegetation, 3),
        ["landuse=recreation_ground"] = (PalmSurfaceKind.Vegetation, 3),
        ["leisure=park"] = (PalmSurfaceKind.Vegetation, 3),
        ["leisure=golf_course"] = (PalmSurfaceKind.Vegetation, 3),
        ["landuse=meadow"] = (PalmSurfaceKind.Vegetation, 8), // tall grass
        ["natural=grassland"] = (PalmSurfaceKind.Vegetation, 8),
        ["natural=fell"] = (PalmSurfaceKind.Vegetation, 10),  // tundra
        ["natural=glacier"] = (PalmSurfaceKind.Vegetation, 13), // ice caps and glaciers
        ["natural=wetland"] = (PalmSurfaceKind.Vegetation, 14), // bogs and marshes
        ["natural=heath"] = (PalmSurfaceKind.Vegetation, 15), // evergreen shrubs
        ["natural=scrub"] = (PalmSurfaceKind.Vegetation, 16), // deciduous shrubs
        ["landuse=forest"] = (PalmSurfaceKind.Vegetation, 17), // mixed forest / woodland
        ["natural=wood"] = (PalmSurfaceKind.Vegetation, 17),
        ["landuse=orchard"] = (PalmSurfaceKind.Vegetation, 18), // interrupted forest
    };

    /// <summary>The patches with a PALM class, rings as given; every other tag is counted in <paramref name="unclassified"/>.</summary>
    public static List<PalmLandCoverPatch> Classify(IEnumerable<LandCoverPatch> patches, IDictionary<string, int> unclassified)
    {
        var classified = new List<PalmLandCoverPatch>();
        foreach (var patch in patches)
        {
            if (Classes.TryGetValue(patch.OsmTag ?? string.Empty, out var c))
            {
                classified.Add(new PalmLandCoverPatch(c.Kind, c.Id, patch.OsmTag!, patch.RingXY));
                continue;
            }
            var tag = patch.OsmTag ?? "(untagged)";
            unclassified[tag] = unclassified.TryGetValue(tag, out var n) ? n + 1 : 1;
        }
        return classified;
    }
}
