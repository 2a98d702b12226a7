using System;
using System.Collections.Generic;
using System.Globalization;

namespace GUI.Library;

/// <summary>
/// What is drawn on top of the chart itself: the monthly mean points and the
/// comfort zone outlines.
/// </summary>
public sealed record PsychrometricOverlays(
    IReadOnlyList<MonthlyMean> Monthly,
    IReadOnlyList<ComfortOverlay> ComfortZones)
{
    /// <summary>No decoration.</summary>
    public static readonly PsychrometricOverlays None = new([], []);

    /// <summary>
    /// Init accessors let callers copy with "with"; values may still be null, which IsEmpty and the
    /// placement code both allow.
    /// </summary>
    public IReadOnlyList<MonthlyMean> Monthly { get; init; } = Monthly;
    public IReadOnlyList<ComfortOverlay> ComfortZones { get; init; } = ComfortZones;

    /// <summary>True when there is nothing to draw.</summary>
    public bool IsEmpty => (Monthly is null || Monthly.Count == 0)
                        && (ComfortZones is null || ComfortZones.Count == 0);

    private static readonly string[] Names =
    { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>
    /// Mean the hourly series into one point per calendar month.
    ///
    /// Dry-bulb temperature and **humidity ratio** are averaged, rather than
    /// relative humidity. Each hour's humidity ratio is taken at its own station
    /// pressure where that is plausible, and otherwise at the standard pressure for
    /// the station's elevation. Hours outside the filter, or with unusable values,
    /// are skipped; a month with fewer than 24 usable hours gets no point.
    /// </summary>
    public static IReadOnlyList<MonthlyMean> Build(PsychrometricSeries series, PsychrometricFilter filter = null)
    {
        // A null filter means the whole year, so the hour lookup below is skipped.
        filter ??= PsychrometricFilter.WholeYear;

        var dry = series?.DryBulbC;
        var rh = series?.RelativeHumidityPercent;
        var month = series?.Month;
        if (dry is null || rh is null || month is null || month.Count == 0)
            return Array.Empty<MonthlyMean>();

        var hour = series?.Hour;

        var press = series?.PressurePa;
        var elevation = series?.ElevationM ?? 0d;
        // With no elevation this is 0 m, so the fallback becomes standard sea-level pressure.
        var standard = Psychrometrics.PressureAtElevation(elevation);

        // Indexed directly by month number 1–12, so slot 0 is never written and the arrays are one
        // longer than the months.
        var sumDry = new double[13];
        var sumW = new double[13];
        var n = new int[13];

        // The series lists may differ in length; only indices present in all three are read, and
        // any extra tail is ignored.
        var count = Math.Min(dry.Count, Math.Min(rh.Count, month.Count));
        for (var i = 0; i < count; i++)
        {
            var m = month[i];
            if (m is < 1 or > 12) continue;

            if (!filter.IsWholeYear)
            {
                // A missing or short hour list counts the hour as 0, so a filtered run then
                // matches only the first hour of the day.
                var h = hour is not null && i < hour.Count ? Normalise(hour[i]) : 0;
                if (!filter.Includes(m, h)) continue;
            }

            var t = dry[i];
            var r = rh[i];
            // Out-of-range readings are skipped, not clamped, so a bad hour cannot pull a monthly
            // mean.
            if (double.IsNaN(t) || double.IsNaN(r) || t < -80 || t > 65 || r < 0 || r > 100)
                continue;

            // Station pressure is checked per hour; a missing or sentinel value falls back to the
            // elevation pressure, not to sea level.
            var p = press is not null && i < press.Count && Psychrometrics.IsPlausiblePressure(press[i])
                  ? press[i]
                  : standard;

            var w = Psychrometrics.HumidityRatio(t, r, p);
            if (double.IsNaN(w)) continue;

            // Humidity ratio is averaged because it is linear in moisture content; relative
            // humidity depends on temperature, so its mean would not sit on the same point.
            sumDry[m] += t;
            sumW[m] += w;
            n[m]++;
        }

        var list = new List<MonthlyMean>(12);
        for (var m = 1; m <= 12; m++)
        {
            // Twenty-four is one day of hourly records; a month with fewer usable hours than that
            // gets no mean, so the list can hold fewer than twelve entries and then is not a
            // closed loop.
            if (n[m] < 24) continue; // fewer than a day of hours is too few for a mean
            list.Add(new MonthlyMean(m, Names[m - 1], sumDry[m] / n[m], sumW[m] / n[m], n[m]));
        }
        return list;
    }

    /// <summary>
    /// EnergyPlus weather hours run 1–24; the filter uses 0–23.
    /// </summary>
    private static int Normalise(int epwHour) => ((epwHour - 1) % 24 + 24) % 24;

    /// <summary>
    /// True when every one of the twelve months has a mean, so the monthly path
    /// can be closed into a loop.
    /// </summary>
    public static bool IsClosedLoop(IReadOnlyList<MonthlyMean> monthly)
        => monthly is not null && monthly.Count == 12;

    // ------------------------------------------------- on-chart labels ---

    /// <summary>
    /// A label the chart has committed to, at a pixel position with a
    /// measured size, ready to draw.
    /// </summary>
    /// <remarks>
    /// <paramref name="IsZone"/> tells the caller whether the label names a zone or
    /// a month, as the two are drawn differently.
    /// </remarks>
    public sealed record PlacedLabel(
        string Text,
        double X,
        double Y,
        double Width,
        double Height,
        bool IsZone);

    /// <summary>
    /// Decide where every on-chart label is to sit — zone names and month names
    /// alike.
    ///
    /// <para>
    /// Each zone label gets three rows of candidates, each falling a label height
    /// further below the zone's topmost vertex, alternating between a left and a
    /// right anchor.
    /// </para>
    /// <para>
    /// Each month label gets candidates on either side of its point, at and below
    /// it.
    /// </para>
    /// <para>
    /// <see cref="CurveLabels.Place"/> chooses among the candidates, and the caller
    /// receives the chosen point with its measured size.
    /// </para>
    /// <para>
    /// <paramref name="measure"/> returns the rendered width and height of a
    /// label; it is supplied by the caller because measuring a string depends on
    /// the UI toolkit, and this layer is platform-free. Returns no placements when
    /// there is nothing to place.
    /// </para>
    /// </summary>
    public static IReadOnlyList<PlacedLabel> PlaceLabels(
        PsychrometricOverlays overlays,
        PsychrometricLayout layout,
        Func<string, (double Width, double Height)> measure)
    {
        // A null measure gives no labels rather than throwing, as there is no way to size them.
        if (overlays is null || overlays.IsEmpty || measure is null)
            return Array.Empty<PlacedLabel>();

        const double gap = 4;

        // Keep, for every candidate as it is built, what a placement means afterwards.
        var meaning = new List<(string Text, bool IsZone)>();

        var candidates = new List<CurveLabels.Candidate>();

        if (overlays.ComfortZones is not null)
        {
            foreach (var z in overlays.ComfortZones)
            {
                // A zone needs a real polygon and a label; skipped zones add nothing to meaning,
                // so meaning stays index-aligned with candidates.
                if (z?.Outline is null || z.Outline.Count < 3 || string.IsNullOrEmpty(z.Label)) continue;

                var (w, h) = measure(z.Label);

                // Anchor at the topmost vertex: ties go to the leftmost one for the
                // left anchor and to the rightmost one for the right anchor.
                var anchor = z.Outline[0];
                var anchorRight = z.Outline[0];
                foreach (var v in z.Outline)
                {
                    // The 1e-12 tolerance treats vertices that differ only by rounding as level,
                    // so the tie-break by X still applies.
                    if (v.Humidity > anchor.Humidity || (Math.Abs(v.Humidity - anchor.Humidity) < 1e-12 && v.Temp < anchor.Temp)) anchor = v;
                    if (v.Humidity > anchorRight.Humidity || (Math.Abs(v.Humidity - anchorRight.Humidity) < 1e-12 && v.Temp > anchorRight.Temp)) anchorRight = v;
                }
                var (left, top) = layout.At(anchor.Temp, anchor.Humidity);
                var (right, rightTop) = layout.At(anchorRight.Temp, anchorRight.Humidity);

                var cands = new List<CurveLabels.Anchor>();
                for (var k = 0; k < 3; k++)
                {
                    // Each row drops one label height plus the gap; with h = 12 the rows sit 0, 16
                    // and 32 px below the top vertex.
                    var drop = k * (h + gap);
                    // The left anchor uses AlignEnd false and the right anchor AlignEnd true; the
                    // flag is passed on to CurveLabels as given.
                    cands.Add(new(left, top + drop, AlignEnd: false));
                    cands.Add(new(right, rightTop + drop, AlignEnd: true));
                }
                // Each candidate's id is its position in the list, which is also its position in
                // meaning, so p.Index looks up the text below.
                candidates.Add(new(candidates.Count, cands, w, h));
                meaning.Add((z.Label, true));
            }
        }

        if (overlays.Monthly is not null)
        {
            foreach (var month in overlays.Monthly)
            {
                var (monthWidth, monthHeight) = measure(month.Label);
                var (x, y) = layout.At(month.TempC, month.HumidityRatio);
                // Successive fallbacks fall back to either side of the dot.
                candidates.Add(new(candidates.Count, new CurveLabels.Anchor[]
                {
                    new(x - 4, y - 2, AlignEnd: true),
                    new(x + 4, y - 2, AlignEnd: false),
                    new(x - 4, y + monthHeight + 6, AlignEnd: true),
                    new(x + 4, y + monthHeight + 6, AlignEnd: false),
                    new(x - 4, y + monthHeight / 2 + 2, AlignEnd: true),
                    new(x + 4, y + monthHeight / 2 + 2, AlignEnd: false),
                }, monthWidth, monthHeight));
                meaning.Add((month.Label, false));
            }
        }

        // Place may leave out labels it cannot fit, so the result can be shorter than the
        // candidate list.
        var placed = CurveLabels.Place(candidates, -1);

        var result = new List<PlacedLabel>(candidates.Count);
        foreach (var p in placed)
        {
            var (text, isZone) = meaning[p.Index];
            result.Add(new(text, p.X, p.Y, p.Width, p.Height, isZone));
        }
        return result;
    }

    /// <summary>
    /// Place zone and month labels first, then give relative-humidity
    /// labels whatever space remains. Keeping these in one calculation lets all three label
    /// kinds avoid one another, not just avoid the curves and enclosed labels.
    /// </summary>
    public static (IReadOnlyList<PlacedLabel> Labels, IReadOnlyList<CurveLabels.Placed> IsoLabels) PlaceAllLabels(
        PsychrometricChart chart,
        PsychrometricLayout layout,
        PsychrometricOverlays overlays,
        Func<string, (double Width, double Height)> measure,
        IEnumerable<CurveLabels.Placed> reserved = null)
    {
        var labels = PlaceLabels(overlays, layout, measure);
        var occupied = new List<CurveLabels.Placed>(labels.Count);
        // Reserved rectangles go in first, so the iso-RH labels avoid them as well as the zone and
        // month labels.
        if (reserved is not null) occupied.AddRange(reserved);

        foreach (var l in labels)
            occupied.Add(new(-1, l.X, l.Y, l.Width, l.Height));

        return (labels, CurveLabels.ForIsoRh(chart, layout, measure, occupied));
    }

    /// <summary>One line of text for a monthly mean, e.g. "Jan  17.8 °C · 8.3 g/kg".</summary>
    public static string Describe(MonthlyMean mean)
        => string.Format(CultureInfo.InvariantCulture,
                         "{0}  {1:0.0} °C · {2:0.0} g/kg",
                         mean.Label, mean.TempC, mean.HumidityRatio * 1000);
}
