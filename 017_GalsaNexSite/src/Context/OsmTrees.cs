using System.Globalization;
using System.Text.Json;

namespace GalsaNex.Site.Context;

/// <summary>One tree: a position and what it is said to be.</summary>
public sealed record OsmTree(
    double X,
    double Y,
    double? HeightM,
    double? CrownDiameterM,
    string Kind,
    string Id);

/// <summary>
/// Trees from OpenStreetMap.
///
/// A <c>natural=tree</c> node is one <see cref="OsmTree"/>; a <c>tree_row</c> way becomes one
/// <see cref="OsmTree"/> every <see cref="RowSpacingM"/> metres along it. Height and crown
/// diameter come from the <c>height</c> and <c>diameter_crown</c> tags where they are given.
/// </summary>
public static class OsmTrees
{
    /// <summary>
    /// Spacing, in metres, between the trees sampled along a tree row.
    /// </summary>
    public const double RowSpacingM = 8.0;

    /// <summary>Build the Overpass query. Nodes and ways within the model area.</summary>
    public static string Query(SiteFrame frame, double halfM)
    {
        static string F(double v) => v.ToString("0.#######", CultureInfo.InvariantCulture);
        var (minLon, minLat, maxLon, maxLat) = frame.Bounds(halfM);
        var box = $"({F(minLat)},{F(minLon)},{F(maxLat)},{F(maxLon)})";
        return $"[out:json][timeout:60];" +
               $"(node[\"natural\"=\"tree\"]{box};way[\"natural\"=\"tree_row\"]{box};);out geom;";
    }

    /// <summary>Parse Overpass JSON into trees in the site frame. Rows arrive already sampled.</summary>
    public static List<OsmTree> Parse(string overpassJson, SiteFrame frame)
    {
        var trees = new List<OsmTree>();
        using var doc = JsonDocument.Parse(overpassJson);
        if (!doc.RootElement.TryGetProperty("elements", out var elements)) return trees;

        foreach (var el in elements.EnumerateArray())
        {
            var type = OsmBuildings.Str(el, "type");
            // Trees get the same id fallback of 0 as buildings.
            var id = el.TryGetProperty("id", out var i) && i.TryGetInt64(out var v) ? v : 0L;
            // default has ValueKind Undefined, so an element with no tags gets no natural tag and
            // is skipped.
            var tags = el.TryGetProperty("tags", out var t) ? t : default;
            var natural = tags.ValueKind == JsonValueKind.Object ? OsmBuildings.Str(tags, "natural") : null;
            var height = tags.ValueKind == JsonValueKind.Object
                ? Positive(OsmBuildings.ParseLength(OsmBuildings.Str(tags, "height")))
                : null;
            var crown = tags.ValueKind == JsonValueKind.Object
                ? Positive(OsmBuildings.ParseLength(OsmBuildings.Str(tags, "diameter_crown")))
                : null;
            var tid = $"{type}/{id.ToString(CultureInfo.InvariantCulture)}";

            if (type == "node" && natural == "tree" &&
                el.TryGetProperty("lat", out var la) && el.TryGetProperty("lon", out var lo))
            {
                var (x, y) = frame.ToLocal(lo.GetDouble(), la.GetDouble());
                trees.Add(new OsmTree(x, y, height, crown, "tree", tid));
            }
            else if (type == "way" && natural == "tree_row" && el.TryGetProperty("geometry", out var geom))
            {
                var line = new List<(double X, double Y)>();
                foreach (var node in geom.EnumerateArray())
                {
                    if (node.ValueKind != JsonValueKind.Object ||
                        !node.TryGetProperty("lat", out var a) ||
                        !node.TryGetProperty("lon", out var b)) continue;
                    line.Add(frame.ToLocal(b.GetDouble(), a.GetDouble()));
                }
                // Every sampled tree shares the row's height, crown and id, so ids are not unique
                // within a row.
                foreach (var (x, y) in Sample(line, RowSpacingM))
                    trees.Add(new OsmTree(x, y, height, crown, "tree_row", tid));
            }
        }

        return trees;
    }

    /// <summary>Trees every <paramref name="spacing"/> metres along a polyline, starting at its first
    /// point; the last point gets a tree too when the previous one is more than half a spacing away.</summary>
    public static List<(double X, double Y)> Sample(IReadOnlyList<(double X, double Y)> line, double spacing)
    {
        var points = new List<(double X, double Y)>();
        if (line.Count == 0) return points;
        points.Add(line[0]);
        // carry is the distance already walked past the last tree when a segment ends, and it
        // carries over into the next segment.
        var carry = 0.0; // Distance since the last tree.
        for (var k = 1; k < line.Count; k++)
        {
            var (ax, ay) = line[k - 1];
            var (bx, by) = line[k];
            var segment = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // The first tree falls `spacing - carry` metres into this segment.
            var at = spacing - carry;
            // The 1e-9 tolerance keeps a tree that falls exactly on a vertex from being lost to
            // rounding.
            for (; at <= segment + 1e-9; at += spacing)
            {
                // A zero-length segment places nothing, because at is always positive by this
                // point.
                var f = segment > 0 ? at / segment : 0;
                points.Add((ax + f * (bx - ax), ay + f * (by - ay)));
            }
            // For example, with spacing 8 on a 20 m segment and carry 0, trees fall at 8 and 16,
            // and carry becomes 4.
            carry = segment - (at - spacing);
        }
        // With spacing 8, an end 5 m past the last tree gets a tree there; an end only 3 m past
        // does not.
        if (line.Count > 1 && carry > spacing / 2) points.Add(line[^1]);
        return points;
    }

    private static double? Positive(double? v) => v is > 0 ? v : null;
}
