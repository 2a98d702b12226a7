using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Clipper2Lib;

namespace GalsaNex.Site.Form;

/// <summary>
/// The road surface inside the core (ADR 0017). One Overpass query fetches the highway lines.
/// Each line is swept by a nominal class width and clipped to the core square. The summed
/// footprints and their dissolved union give two road-area ratios, and their difference is
/// what overlapping ways stack in the plan. Ways tagged as tunnels are left out of the query.
/// </summary>
public static class RoadSurface
{
    public const string TableVersion = "carriageways-v1";
    /// <summary>
    /// The fetch box reaches this far past the core on every side. The widest class is 14 m, so it
    /// sweeps 7 m to each side, well inside this margin. A way whose centreline stays outside the
    /// core but whose band reaches in is therefore still fetched.
    /// </summary>
    public const double QueryMarginM = 32.0;

    /// <summary>
    /// Nominal carriageway width per OSM highway class, in metres. The figures are an
    /// assumption, not a survey.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> WidthM =
        new Dictionary<string, double>{
            ["motorway"] = 14.0, ["trunk"] = 12.0, ["primary"] = 11.0, ["secondary"] = 10.0,
            ["tertiary"] = 8.5, ["unclassified"] = 7.0, ["residential"] = 6.5, ["living_street"] = 5.0,
            ["motorway_link"] = 7.0, ["trunk_link"] = 6.5, ["primary_link"] = 6.0,
            ["secondary_link"] = 6.0, ["tertiary_link"] = 5.5 };

    public static string Query(SiteFrame frame, double coreHalfM)
    {
        var (west, south, east, north) = frame.Bounds(coreHalfM + QueryMarginM);
        // Ordinal sorting fixes the regex order whatever order the dictionary enumerates in, so
        // the same frame always yields the same query text.
        var classes = string.Join("|", WidthM.Keys.OrderBy(k => k, System.StringComparer.Ordinal));
        // Invariant culture keeps a decimal point, not a comma, in the coordinates, at up to seven
        // decimals.
        string F(double v) => v.ToString("0.#######", CultureInfo.InvariantCulture);
        // The Overpass bbox order is south, west, north, east, which differs from the tuple order
        // returned by Bounds.
        return $"[out:json][timeout:60];way[\"highway\"~\"^({classes})$\"][\"tunnel\"!=\"yes\"]" +
               $"({F(south)},{F(west)},{F(north)},{F(east)});out geom;";
    }

    /// <summary>
    /// Ways as open centrelines in metres from the frame origin. Only ways of a known class
    /// with at least two nodes are kept.
    /// </summary>
    public static List<Way> Parse(string overpassJson, SiteFrame frame)
    {
        var ways = new List<Way>();
        using var doc = JsonDocument.Parse(overpassJson);
        if (!doc.RootElement.TryGetProperty("elements", out var elements)) return ways;
        foreach (var element in elements.EnumerateArray())
        {
            if (!element.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "way") continue;
            if (!element.TryGetProperty("tags", out var tagsEl) || !tagsEl.TryGetProperty("highway", out var classEl)) continue;
            var cls = classEl.GetString();
            if (cls == null || !WidthM.ContainsKey(cls)) continue;
            if (!element.TryGetProperty("geometry", out var geom)) continue;
            var line = new List<(double X, double Y)>();
            foreach (var node in geom.EnumerateArray())
            {
                if (!node.TryGetProperty("lat", out var lat) || !node.TryGetProperty("lon", out var lon)) continue;
                line.Add(frame.ToLocal(lon.GetDouble(), lat.GetDouble()));
            }
            // A way needs at least two nodes to be swept, and nodes lacking lat or lon have
            // already been dropped.
            if (line.Count >= 2) ways.Add(new Way(cls, line.ToArray()));
        }
        return ways;
    }

    /// <summary>
    /// The core square is <c>2 * coreHalfM</c> on each side, centred on the origin. One swept
    /// footprint per way feeds both the summed area and the dissolved surface. Run lengths per
    /// class are the centrelines clipped to the square.
    /// </summary>
    public static RoadReport Measure(IReadOnlyList<Way> ways, double coreHalfM)
    {
        var core = new PathsD { Clipper.MakePath(new[] { -coreHalfM, -coreHalfM, coreHalfM, -coreHalfM, coreHalfM, coreHalfM, -coreHalfM, coreHalfM }) };
        var report = new RoadReport { Ok = true, Ways = ways.Count,
            LengthByClass = new Dictionary<string, double>() };
        var strips = new PathsD();
        double summed = 0.0;
        foreach (var way in ways)
        {
            var path = new PathD(way.Line.Length);
            foreach (var (x, y) in way.Line) path.Add(new PointD(x, y));
            var open = new PathsD { path };
            // The band reaches half the class width to each side, for example 3.25 m for
            // residential. Butt ends stop it flush at the centreline ends.
            var band = Clipper.InflatePaths(open, WidthM[way.Class] / 2.0, JoinType.Round, EndType.Butt, 2.0, 3);
            // Each band is clipped on its own, so overlapping ways are counted once per way in the
            // summed area.
            var copy = Clipper.Intersect(band, core, FillRule.NonZero, 3);
            summed += copy.Sum(Clipper.Area);
            // The unclipped bands are kept and clipped only after the union, so the dissolved area
            // counts each point once.
            strips.AddRange(band);

            double runM = 0.0;
            for (int i = 1; i < way.Line.Length; i++) runM += ClippedLength(way.Line[i - 1], way.Line[i], coreHalfM);
            // The running class total is re-rounded after every way, so it can drift from rounding
            // once at the end by up to 0.05 m per way.
            if (runM > 0) report.LengthByClass[way.Class] = Math.Round(
                report.LengthByClass.GetValueOrDefault(way.Class) + runM, 1);
        }
        double dissolved = Clipper.Intersect(Clipper.BooleanOp(ClipType.Union, strips, null, FillRule.NonZero, 3), core, FillRule.NonZero, 3).Sum(Clipper.Area);
        report.RoadAreaM2 = Math.Round(dissolved, 1);
        // The core area is (2h)², for example h = 200 gives 160000 m². coreHalfM must be positive.
        report.Rar = dissolved / (4.0 * coreHalfM * coreHalfM);
        report.RarSummed = summed / (4.0 * coreHalfM * coreHalfM);
        return report;
    }

    /// <summary>
    /// Length of the centreline inside the core square, in closed form. The parametric speed is
    /// constant, so the length is the speed times the interval where every side holds (Liang-Barsky
    /// against the four edges at once).
    /// </summary>
    internal static double ClippedLength((double X, double Y) a, (double X, double Y) b, double half)
    {
        double t0 = 0.0, t1 = 1.0, dx = b.X - a.X, dy = b.Y - a.Y;
        foreach (var (p, q) in new[] { (-dx, a.X + half), (dx, half - a.X), (-dy, a.Y + half), (dy, half - a.Y) })
        {
            // A segment parallel to an edge and wholly outside it cannot enter the square.
            if (p == 0) { if (q < 0) return 0.0; continue; }
            double t = q / p;
            // For p < 0 the segment is entering across this edge, so t0 rises. For p > 0 it is
            // leaving, so t1 falls.
            if (p < 0) { if (t > t1) return 0.0; if (t > t0) t0 = t; }
            else { if (t < t0) return 0.0; if (t < t1) t1 = t; }
        }
        // For a = (-300, 0), b = (300, 0) and half = 200, t runs from 1/6 to 5/6, giving 600 × 2/3
        // = 400 m.
        return Math.Sqrt(dx * dx + dy * dy) * Math.Max(0.0, t1 - t0);
    }

    /// <summary>
    /// <paramref name="Line"/> in metres from the frame origin (east, north), for one OSM way.
    /// </summary>
    public sealed record Way(string Class, (double X, double Y)[] Line);
}
