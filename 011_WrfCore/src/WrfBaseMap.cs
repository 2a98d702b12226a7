using System.Globalization;
using System.IO.Compression;
using System.Reflection;

namespace Wrf.Core;

/// <summary>A land polygon ring: an outline, or a hole (a lake or inland sea) in one.</summary>
public sealed record WrfBaseMapRing(IReadOnlyList<LonLat> Points, bool Hole);

/// <summary>Where a country's name goes on a map.</summary>
public sealed record WrfCountryLabel(string Name, string IsoA3, int LabelRank, LonLat At);

/// <summary>
/// The base map drawn under WRF domains and climate stations, in lon/lat: country borders ("country"),
/// coastlines ("coast"), land polygons and country labels, clipped to a view box. The data is Natural
/// Earth's 1:50m admin-0 countries and land (public domain, through the npm package world-atlas 2.0.2),
/// embedded as Resources/basemap.txt.gz; it carries no "lake", "state" or "urban" layer, so those clip
/// to nothing. A label's rank comes from the country's area (2 for the largest, 7 for the smallest).
/// </summary>
public static class WrfBaseMap
{
    private sealed record Line(string Layer, LonLat[] Points, double MinLon, double MinLat, double MaxLon, double MaxLat);

    private static readonly Lazy<(List<Line> Lines, List<(LonLat[] Ring, bool Hole, double MinLon, double MinLat, double MaxLon, double MaxLat)> Land, List<WrfCountryLabel> Labels)> Data = new(Load);

    /// <summary>The layer's lines inside the box, cut where they leave it.</summary>
    public static IEnumerable<IReadOnlyList<LonLat>> Clip(string layer, LonLat sw, LonLat ne)
    {
        foreach (var line in Data.Value.Lines)
        {
            if (line.Layer != layer || !Overlaps(line.MinLon, line.MinLat, line.MaxLon, line.MaxLat, sw, ne)) continue;
            var current = new List<LonLat>();
            for (var i = 0; i + 1 < line.Points.Length; i++)
            {
                if (!ClipSegment(line.Points[i], line.Points[i + 1], sw, ne, out var a, out var b, out var leaves))
                {
                    if (current.Count > 0) { yield return current; current = new List<LonLat>(); }
                    continue;
                }
                if (current.Count == 0) current.Add(a);
                current.Add(b);
                if (leaves) { yield return current; current = new List<LonLat>(); }
            }
            if (current.Count > 0) yield return current;
        }
    }

    /// <summary>The land polygons' rings cut to the box, holes marked.</summary>
    public static IEnumerable<WrfBaseMapRing> LandIn(LonLat sw, LonLat ne)
    {
        foreach (var (ring, hole, minLon, minLat, maxLon, maxLat) in Data.Value.Land)
        {
            if (!Overlaps(minLon, minLat, maxLon, maxLat, sw, ne)) continue;
            var clipped = ClipRing(ring, sw, ne);
            if (clipped.Count >= 3) yield return new WrfBaseMapRing(clipped, hole);
        }
    }

    public static IEnumerable<WrfCountryLabel> CountryLabelsIn(LonLat sw, LonLat ne) =>
        Data.Value.Labels.Where(l => l.At.Lon >= sw.Lon && l.At.Lon <= ne.Lon && l.At.Lat >= sw.Lat && l.At.Lat <= ne.Lat);

    private static bool Overlaps(double minLon, double minLat, double maxLon, double maxLat, LonLat sw, LonLat ne) =>
        maxLon >= sw.Lon && minLon <= ne.Lon && maxLat >= sw.Lat && minLat <= ne.Lat;

    /// <summary>Liang-Barsky: the part of segment p-q inside the box, and whether the segment leaves it after.</summary>
    private static bool ClipSegment(LonLat p, LonLat q, LonLat sw, LonLat ne, out LonLat a, out LonLat b, out bool leaves)
    {
        double t0 = 0, t1 = 1, dx = q.Lon - p.Lon, dy = q.Lat - p.Lat;
        a = p; b = q; leaves = false;
        foreach (var (pp, qq) in new[] { (-dx, p.Lon - sw.Lon), (dx, ne.Lon - p.Lon), (-dy, p.Lat - sw.Lat), (dy, ne.Lat - p.Lat) })
        {
            if (pp == 0) { if (qq < 0) return false; continue; }
            var r = qq / pp;
            if (pp < 0) { if (r > t1) return false; t0 = Math.Max(t0, r); }
            else { if (r < t0) return false; t1 = Math.Min(t1, r); }
        }
        a = new LonLat(p.Lon + t0 * dx, p.Lat + t0 * dy);
        b = new LonLat(p.Lon + t1 * dx, p.Lat + t1 * dy);
        leaves = t1 < 1;
        return true;
    }

    /// <summary>Sutherland-Hodgman against the box's four edges.</summary>
    private static List<LonLat> ClipRing(IReadOnlyList<LonLat> ring, LonLat sw, LonLat ne)
    {
        var output = ring.ToList();
        var edges = new (Func<LonLat, bool> Inside, Func<LonLat, LonLat, LonLat> Cut)[]
        {
            (p => p.Lon >= sw.Lon, (p, q) => AtLon(p, q, sw.Lon)),
            (p => p.Lon <= ne.Lon, (p, q) => AtLon(p, q, ne.Lon)),
            (p => p.Lat >= sw.Lat, (p, q) => AtLat(p, q, sw.Lat)),
            (p => p.Lat <= ne.Lat, (p, q) => AtLat(p, q, ne.Lat)),
        };
        foreach (var (inside, cut) in edges)
        {
            var input = output;
            output = new List<LonLat>(input.Count);
            for (var i = 0; i < input.Count; i++)
            {
                var current = input[i];
                var previous = input[(i + input.Count - 1) % input.Count];
                if (inside(current))
                {
                    if (!inside(previous)) output.Add(cut(previous, current));
                    output.Add(current);
                }
                else if (inside(previous)) output.Add(cut(previous, current));
            }
            if (output.Count == 0) break;
        }
        return output;
    }

    private static LonLat AtLon(LonLat p, LonLat q, double lon) =>
        new(lon, p.Lat + (q.Lat - p.Lat) * (lon - p.Lon) / (q.Lon - p.Lon));

    private static LonLat AtLat(LonLat p, LonLat q, double lat) =>
        new(p.Lon + (q.Lon - p.Lon) * (lat - p.Lat) / (q.Lat - p.Lat), lat);

    private static (List<Line>, List<(LonLat[], bool, double, double, double, double)>, List<WrfCountryLabel>) Load()
    {
        var lines = new List<Line>();
        var land = new List<(LonLat[], bool, double, double, double, double)>();
        var labels = new List<WrfCountryLabel>();
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Wrf.Core.Resources.basemap.txt.gz")
            ?? throw new InvalidOperationException("The embedded base map is missing from Wrf.Core.");
        using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
        while (reader.ReadLine() is { } text)
        {
            if (text.Length == 0 || text[0] == '#') continue;
            var f = text.Split('|');
            switch (f[0])
            {
                case "label":
                    labels.Add(new WrfCountryLabel(f[1], f[2], int.Parse(f[3], CultureInfo.InvariantCulture), Points(f[4])[0]));
                    break;
                case "land":
                    var ring = Points(f[2]);
                    land.Add((ring, f[1] == "1", ring.Min(p => p.Lon), ring.Min(p => p.Lat), ring.Max(p => p.Lon), ring.Max(p => p.Lat)));
                    break;
                default:
                    var pts = Points(f[1]);
                    lines.Add(new Line(f[0], pts, pts.Min(p => p.Lon), pts.Min(p => p.Lat), pts.Max(p => p.Lon), pts.Max(p => p.Lat)));
                    break;
            }
        }
        return (lines, land, labels);
    }

    private static LonLat[] Points(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(pair =>
        {
            var comma = pair.IndexOf(',');
            return new LonLat(double.Parse(pair[..comma], CultureInfo.InvariantCulture),
                double.Parse(pair[(comma + 1)..], CultureInfo.InvariantCulture));
        }).ToArray();
}
