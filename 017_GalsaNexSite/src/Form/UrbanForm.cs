using System.Text.Json.Serialization;

namespace GalsaNex.Site.Form;

/// <summary>
/// Urban-form descriptors of the buildings in the plot: coverage, heights,
/// wall and frontal area ratios. Every ratio divides by the plot area.
/// </summary>
public sealed class UrbanFormReport
{
    [JsonPropertyName("plot_area_m2")] public double PlotAreaM2 { get; set; }
    [JsonPropertyName("n_buildings")] public int Buildings { get; set; }

    /// <summary>
    /// Built-up area ratio: the <b>union</b> of footprint areas over the
    /// plot. Overlapping footprints count once; <see cref="BcrSummed"/> is
    /// the double-counting sum.
    /// </summary>
    [JsonPropertyName("bcr")] public double Bcr { get; set; }
    [JsonPropertyName("bcr_summed")] public double BcrSummed { get; set; }

    /// <summary>Footprint-area-weighted mean building height.</summary>
    [JsonPropertyName("bht_m")] public double BhtM { get; set; }
    /// <summary>Σ(footprint area × height) over the plot.</summary>
    [JsonPropertyName("bdr_m")] public double BdrM { get; set; }
    /// <summary>Wall area over the plot: Σ(perimeter × height) / plot.</summary>
    [JsonPropertyName("vr_ring")] public double VrRing { get; set; }
    /// <summary>Wall area over the plot with the stretches shared with neighbours removed.</summary>
    [JsonPropertyName("vr_exposed")] public double VrExposed { get; set; }

    [JsonPropertyName("party_wall_tolerance_m")] public double PartyWallToleranceM { get; set; }

    /// <summary>Open area over half the exposed wall length; null when there is none.</summary>
    [JsonPropertyName("open_space_width_m")] public double? OpenSpaceWidthM { get; set; }
    /// <summary>Aspect ratio <see cref="BhtM"/> / <see cref="OpenSpaceWidthM"/>; null when there is no open-space width.</summary>
    [JsonPropertyName("ar")] public double? Ar { get; set; }

    /// <summary>Frontal area index λF per upstream direction.</summary>
    [JsonPropertyName("lambda_f_by_direction")]
    public Dictionary<string, double>? LambdaFByDirection { get; set; }

    /// <summary>Smallest of the per-direction λF.</summary>
    [JsonPropertyName("lambda_f_min")] public double? LambdaFMin { get; set; }
    /// <summary>Largest of the per-direction λF.</summary>
    [JsonPropertyName("lambda_f_max")] public double? LambdaFMax { get; set; }

    /// <summary>σ of <see cref="BhtM"/> propagated from the building height variances.</summary>
    [JsonPropertyName("bht_sigma_m")] public double? BhtSigmaM { get; set; }
    /// <summary>σ of <see cref="BdrM"/> propagated from the building height variances.</summary>
    [JsonPropertyName("bdr_sigma_m")] public double? BdrSigmaM { get; set; }
    /// <summary>σ of <see cref="VrRing"/> propagated from the building height variances.</summary>
    [JsonPropertyName("vr_ring_sigma")] public double? VrRingSigma { get; set; }

    /// <summary>How many buildings carried a valid height variance.</summary>
    [JsonPropertyName("n_with_height_variance")] public int WithVariance { get; set; }

    [JsonPropertyName("roads")] public RoadReport? Roads { get; set; }

    [JsonPropertyName("sky_view")] public SkyViewReport? SkyView { get; set; }

    [JsonPropertyName("heights")] public string Heights { get; set; } =
        "as meshed: GBA predicted, floored at the massing minimum";

    /// <summary>Declared rather than promised: the building reader keeps exterior rings only.</summary>
    [JsonPropertyName("courtyards")] public string Courtyards { get; set; } =
        "absent, as meshed: the building reader keeps exterior rings only";
}

/// <summary>
/// One building: its footprint ring, its height in metres, and the variance
/// of that height in m², null when unknown.
/// </summary>
public readonly record struct FormBuilding(
    (double X, double Y)[] Ring,
    double HeightM,
    double? Variance);

/// <summary>
/// Urban-form descriptors of the plot. Every ratio divides by the plot area.
/// </summary>
public static class UrbanForm
{
    /// <summary>
    /// Distance within which a neighbour's wall counts as a party wall.
    /// </summary>
    public const double PartyWallToleranceM = 0.25;

    public static UrbanFormReport Plan(
        IReadOnlyList<FormBuilding> buildings,
        double coreHalfM)
    {
        // The plot is a square of side 2·coreHalfM, so coreHalfM = 100 gives 200 × 200 = 40 000
        // m².
        var plot = 4.0 * coreHalfM * coreHalfM;

        var rings = new Clipper2Lib.PathsD(buildings.Count);
        var footprints = new double[buildings.Count];
        var perimeters = new double[buildings.Count];
        var facades = new Facade[buildings.Count];

        for (var i = 0; i < buildings.Count; i++)
        {
            var b = buildings[i];
            var ring = ToPath(b.Ring);
            rings.Add(ring);
            // Clipper's area is signed by winding direction, so the absolute value gives the
            // footprint whichever way the ring runs.
            footprints[i] = Math.Abs(Clipper2Lib.Clipper.Area(ring));
            perimeters[i] = Perimeter(b.Ring);
            facades[i] = new Facade(ring, b.HeightM);
        }

        var report = new UrbanFormReport
        {
            PlotAreaM2 = plot,
            Buildings = buildings.Count,
            PartyWallToleranceM = PartyWallToleranceM
        };

        // With no buildings, λF is still written with 0 for every direction, the σ fields stay
        // null, and the other ratios stay 0.
        if (buildings.Count == 0)
        {
            // No footprints landed in the plot: the bare open ground.
            FrontalArea(report, Array.Empty<Facade>(), plot);
            return report;
        }

        // Sums behind the height ratios and their propagated variances.
        var summedArea = 0.0;
        var weightedHeight = 0.0;
        var weightedVolume = 0.0;
        var summedVariance = 0.0;   // Σ a²σ² over buildings that carry σ²
        var summedVolume = 0.0;     // Σ p²σ² over buildings that carry σ²
        var withVariance = 0;
        for (var i = 0; i < buildings.Count; i++)
        {
            var b = buildings[i];
            var h = b.HeightM;
            summedArea += footprints[i];
            weightedHeight += footprints[i] * h;
            weightedVolume += perimeters[i] * h;

            // This matches only a non-null variance of at least zero, so null, negative and NaN
            // variances are all skipped and do not count towards WithVariance.
            if (b.Variance is { } variance and >= 0.0)
            {
                withVariance++;
                summedVariance += footprints[i] * footprints[i] * variance;
                summedVolume += perimeters[i] * perimeters[i] * variance;
            }
        }

        // The union merges overlapping footprints so shared ground counts once, which keeps Bcr at
        // or below BcrSummed. The 3 is the rounding precision in decimal places.
        var plotInt = Clipper2Lib.Clipper.BooleanOp(
            Clipper2Lib.ClipType.Union, rings, null,
            Clipper2Lib.FillRule.NonZero, 3);
        // Union areas are signed, so any hole the union leaves between buildings subtracts from
        // the covered area.
        var inPlot = plotInt.Sum(p => Clipper2Lib.Clipper.Area(p));
        report.Bcr = inPlot / plot;
        report.BcrSummed = summedArea / plot;

        // Whole-plot ratios over the summed footprint areas; BhtM is the
        // area-weighted mean height itself.
        report.BhtM = summedArea > 0.0 ? weightedHeight / summedArea : 0.0;
        report.BdrM = weightedHeight / plot;
        report.VrRing = weightedVolume / plot;
        report.WithVariance = withVariance;

        // Buildings without a variance add nothing to the sums, so each σ reflects only the
        // buildings that carry one.
        if (withVariance > 0)
        {
            // The variance of a weighted sum Σw·h of independent heights is
            // Σw²σ², so each σ is its square root over the ratio's divisor.
            report.BhtSigmaM = summedArea > 0.0
                ? Math.Sqrt(summedVariance) / summedArea : null;
            // BdrM is Σ(a·h)/plot, so its σ is √Σ(a²σ²) over the same plot divisor.
            report.BdrSigmaM = Math.Sqrt(summedVariance) / plot;
            // VrRing weights heights by perimeter instead of area, so it uses the Σp²σ² sum.
            report.VrRingSigma = Math.Sqrt(summedVolume) / plot;
        }

        // Wall area the way the wind feels it: the façade a party wall hides
        // must not count as exposed. For each building, the exposed wall is
        // its perimeter with every stretch a neighbour sits against cut out;
        // the neighbours are tested pairwise, which is quadratic.
        var exposedVolume = 0.0;
        var sheltered = new double[buildings.Count];
        var boxes = buildings.Select(b => Box(b.Ring)).ToArray();
        // Both orders of each pair are visited. Each building thus loses its own side of a shared
        // wall, measured along its own ring.
        for (var i = 0; i < buildings.Count; i++)
        for (var j = 0; j < buildings.Count; j++)
        {
            // Bounding boxes widened by the tolerance skip pairs too far apart to share a wall
            // before any clipping is done.
            if (i == j || !Near(boxes[i], boxes[j], PartyWallToleranceM)) continue;
            var stretches = StretchesAlong(rings[i], rings[j], PartyWallToleranceM);
            var along = Length(stretches);
            if (along <= 0.0) continue;

            sheltered[i] += along;
            // Only the height both buildings reach is hidden; the taller one's wall above the
            // lower roof stays exposed. A 10 m and a 25 m building sharing 8 m of wall each lose 8
            // × 10 = 80 m².
            var sharedHeight = Math.Min(buildings[i].HeightM,
                                        buildings[j].HeightM);
            exposedVolume += along * sharedHeight;

            // Hide the covered stretches from the frontal area too.
            foreach (var (a, b) in stretches)
                facades[i].Hide(a, b, sharedHeight);
        }

        // This is clamped at zero because stretches hidden by several neighbours can add up to
        // more than the wall area.
        report.VrExposed = Math.Max(
            0.0, weightedVolume - exposedVolume) / plot;

        FrontalArea(report, facades, plot);

        // Open area over half the exposed wall gives the uniform gap width.
        var wall = 0.0;
        for (var i = 0; i < buildings.Count; i++)
            wall += Math.Max(0.0, perimeters[i] - sheltered[i]);

        if (wall > 0.0 && plot > inPlot)
        {
            // This divides open area by half the exposed wall length. For example, a 40 000 m²
            // plot with 10 000 m² built and 2 000 m of exposed wall gives 30 000 / 1 000 = 30 m.
            report.OpenSpaceWidthM = (plot - inPlot) / (wall / 2.0);
            report.Ar = report.BhtM / report.OpenSpaceWidthM;
        }

        return report;
    }

    /// <summary>
    /// Metres of <paramref name="ring"/> that run along
    /// <paramref name="other"/> within <paramref name="tolerance"/>: the part
    /// of a wall a party wall hides.
    /// </summary>
    internal static double LengthAlong(Clipper2Lib.PathD ring,
        Clipper2Lib.PathD other, double tolerance)
        => Length(StretchesAlong(ring, other, tolerance));

    /// <summary>
    /// The parts of <paramref name="ring"/> a party wall in
    /// <paramref name="other"/> hides, as the segments themselves, so the
    /// hidden façade can also be taken out of the frontal area.
    /// </summary>
    internal static List<(Clipper2Lib.PointD A, Clipper2Lib.PointD B)> StretchesAlong(
        Clipper2Lib.PathD ring, Clipper2Lib.PathD other, double tolerance)
    {
        var result = new List<(Clipper2Lib.PointD, Clipper2Lib.PointD)>();

        // The other footprint is grown by the tolerance. Any part of this ring inside that band
        // lies within the tolerance of the neighbour. The 2.0 is the miter limit and the 3 is the
        // precision.
        var buffer = Clipper2Lib.Clipper.InflatePaths(
            new Clipper2Lib.PathsD { other }, tolerance,
            Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon, 2.0, 3);
        if (buffer.Count == 0) return result;

        // Close the ring so the clip also sees its last wall.
        var open = new Clipper2Lib.PathD(ring);
        open.Add(ring[0]);

        var clip = new Clipper2Lib.ClipperD(3);
        // The ring goes in as an open subject, so the intersection returns the wall segments
        // themselves rather than an area.
        clip.AddOpenSubject(new Clipper2Lib.PathsD { open });
        clip.AddClip(buffer);

        var closed = new Clipper2Lib.PathsD();
        var opened = new Clipper2Lib.PathsD();
        clip.Execute(Clipper2Lib.ClipType.Intersection,
            Clipper2Lib.FillRule.NonZero, closed, opened);

        // A wall that only crosses the band, such as one meeting the neighbour at a corner, also
        // yields clipped pieces. RunsAlong discards those whose direction does not match the
        // neighbour's nearest wall.
        foreach (var run in opened)
        for (var i = 1; i < run.Count; i++)
        {
            // Keep only the edges that run along the other building's walls.
            if (RunsAlong(run[i - 1], run[i], other))
                result.Add((run[i - 1], run[i]));
        }

        return result;
    }

    static double Length(List<(Clipper2Lib.PointD A, Clipper2Lib.PointD B)> stretches)
    {
        var total = 0.0;
        foreach (var (a, b) in stretches) total += Distance(a, b);
        return total;
    }

    /// <summary>
    /// λF: for each upstream direction, the wall area facing the wind,
    /// projected onto the flow, over the plot.
    /// </summary>
    private static void FrontalArea(
        UrbanFormReport report,
        IReadOnlyList<Facade> facades,
        double plot)
    {
        var byDirection = new Dictionary<string, double>(
            Roughness.UpstreamRoughness.Directions.Length);

        foreach (var direction in Roughness.UpstreamRoughness.Directions)
        {
            // Directions are in degrees clockwise from +y. 0° gives the unit vector (0, 1) and 90°
            // gives (1, 0).
            var rad = direction * Math.PI / 180.0;
            var ux = Math.Sin(rad);
            var uy = Math.Cos(rad);

            var frontal = 0.0;
            foreach (var face in facades) frontal += face.Frontal(ux, uy);

            byDirection[Roughness.UpstreamRoughness.Key(direction)] = frontal / plot;
        }

        report.LambdaFByDirection = byDirection;
        report.LambdaFMin = byDirection.Values.Min();
        report.LambdaFMax = byDirection.Values.Max();
    }

    static bool RunsAlong(Clipper2Lib.PointD a, Clipper2Lib.PointD b,
        Clipper2Lib.PathD other)
    {
        var midX = (a.x + b.x) / 2.0;
        var midY = (a.y + b.y) / 2.0;
        var dirX = b.x - a.x;
        var dirY = b.y - a.y;
        var segLen = Math.Sqrt(dirX * dirX + dirY * dirY);
        // A zero-length piece has no direction to compare.
        if (segLen < 1e-9) return false;

        var best = double.MaxValue;
        var bestDx = 0.0;
        var bestDy = 0.0;

        for (var i = 0; i < other.Count; i++)
        {
            var p = other[i];
            var q = other[(i + 1) % other.Count];
            var ex = q.x - p.x;
            var ey = q.y - p.y;
            var len2 = ex * ex + ey * ey;
            if (len2 < 1e-18) continue;

            var t = ((midX - p.x) * ex + (midY - p.y) * ey) / len2;
            // Only walls whose span contains the projection of the midpoint are candidates. The
            // small slack keeps a midpoint at a wall's end from being lost to rounding.
            if (t < -1e-9 || t > 1 + 1e-9) continue;

            var dx = p.x + t * ex - midX;
            var dy = p.y + t * ey - midY;
            var d = dx * dx + dy * dy;
            if (d < best)
            {
                best = d;
                bestDx = ex;
                bestDy = ey;
            }
        }

        var bestLen = Math.Sqrt(bestDx * bestDx + bestDy * bestDy);
        // No wall of the other ring lies beside the midpoint, so the piece is not kept.
        if (bestLen <= 0.0) return false;

        var cos = Math.Abs(dirX * bestDx + dirY * bestDy) / (segLen * bestLen);
        // A |cos| of at least 0.9 means the piece and the wall are within about 26° of parallel,
        // in either direction along the wall.
        return cos >= 0.9;
    }

    internal static Clipper2Lib.PathD ToPath((double X, double Y)[] ring)
    {
        // A ring that repeats its first vertex at the end loses the repeat.
        var n = ring.Length;
        // A repeated closing vertex would otherwise add a zero-length edge, since the path is
        // treated as closed anyway.
        if (n > 1 && ring[0] == ring[n - 1]) n--;
        var path = new Clipper2Lib.PathD(n);
        for (var i = 0; i < n; i++) path.Add(new Clipper2Lib.PointD(ring[i].X, ring[i].Y));
        return path;
    }

    internal static double Perimeter((double X, double Y)[] ring)
    {
        var n = ring.Length;
        // The perimeter wraps from the last vertex back to the first itself, so a repeated closing
        // vertex is dropped to avoid counting it twice.
        if (n > 1 && ring[0] == ring[n - 1]) n--;

        var p = 0.0;
        for (var i = 0; i < n; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % n];
            p += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
        return p;
    }

    static double Distance(Clipper2Lib.PointD a, Clipper2Lib.PointD b)
        => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    static (double MinX, double MinY, double MaxX, double MaxY) Box((double X, double Y)[] ring)
        => (ring.Min(p => p.X), ring.Min(p => p.Y), ring.Max(p => p.X), ring.Max(p => p.Y));

    static bool Near(
        (double MinX, double MinY, double MaxX, double MaxY) a,
        (double MinX, double MinY, double MaxX, double MaxY) b, double t)
        => a.MinX - t <= b.MaxX && b.MinX - t <= a.MaxX &&
           a.MinY - t <= b.MaxY && b.MinY - t <= a.MaxY;

    /// <summary>
    /// One building's walls, with their outward normals and areas, as the
    /// wind meets them.
    /// </summary>
    private sealed class Facade
    {
        // One entry per wall, in ring order.
        readonly Clipper2Lib.PointD[] _from;
        readonly Clipper2Lib.PointD[] _to;
        readonly double[] _nx;
        readonly double[] _ny;
        readonly double[] _area;

        public Facade(Clipper2Lib.PathD ring, double heightM)
        {
            var n = ring.Count;
            _from = new Clipper2Lib.PointD[n];
            _to = new Clipper2Lib.PointD[n];
            _nx = new double[n];
            _ny = new double[n];
            _area = new double[n];

            var sum = 0.0;
            for (var i = 0; i < n; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % n];
                sum += a.x * b.y - b.x * a.y;
            }
            // The shoelace sum is positive for counter-clockwise rings. The sign flips the normals
            // so they point outward for either winding. For a counter-clockwise square, the bottom
            // edge (1, 0) gets normal (0, −1).
            var sign = sum >= 0 ? 1.0 : -1.0;

            for (var i = 0; i < n; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % n];

                var edgeX = b.x - a.x;
                var edgeY = b.y - a.y;
                var len = Math.Sqrt(edgeX * edgeX + edgeY * edgeY);

                _from[i] = a;
                _to[i] = b;
                // A zero-length wall keeps a zero normal and zero area, so it never adds frontal
                // area.
                if (len < 1e-12) continue;

                _nx[i] = sign * edgeY / len;
                _ny[i] = -sign * edgeX / len;
                _area[i] = len * heightM;
            }
        }

        /// <summary>Remove the part of this wall that a neighbour's party wall covers.</summary>
        public void Hide(Clipper2Lib.PointD a, Clipper2Lib.PointD b,
            double heightM)
        {
            var midX = (a.x + b.x) / 2.0;
            var midY = (a.y + b.y) / 2.0;

            var best = -1;
            var bestDist = double.MaxValue;
            for (var i = 0; i < _area.Length; i++)
            {
                var d = DistanceToSegment(midX, midY, _from[i], _to[i]);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            // The hidden area is taken from the wall nearest the stretch's midpoint. That wall's
            // area can go negative; Frontal clamps it at zero.
            if (best >= 0) _area[best] -= Distance(a, b) * heightM;
        }

        public double Frontal(double ux, double uy)
        {
            var frontal = 0.0;
            for (var i = 0; i < _area.Length; i++)
            {
                var facing = _nx[i] * ux + _ny[i] * uy;
                // Walls facing away from the direction vector, or parallel to it, contribute
                // nothing.
                if (facing <= 0.0) continue;

                // The wall area is scaled by the cosine between its normal and the direction,
                // which projects it onto the plane across the flow.
                frontal += Math.Max(0.0, _area[i]) * facing;
            }
            return frontal;
        }

        static double DistanceToSegment(double x, double y,
            Clipper2Lib.PointD p, Clipper2Lib.PointD q)
        {
            var ex = q.x - p.x;
            var ey = q.y - p.y;
            var len2 = ex * ex + ey * ey;
            // A degenerate segment is measured from its start point.
            var t = len2 < 1e-18
                ? 0.0
                : Math.Clamp(((x - p.x) * ex + (y - p.y) * ey) / len2, 0.0, 1.0);

            var dx = p.x + t * ex - x;
            var dy = p.y + t * ey - y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
