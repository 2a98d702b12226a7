namespace Stormwater.Core;

/// <summary>
/// Rainfall intensity–duration–frequency, as design codes present it: intensity i(d) in mm/h for a storm of
/// duration d minutes, for a chosen return period in years.
/// </summary>
/// <remarks>
/// <para>
/// Two sources, both common:
/// </para>
/// <list type="bullet">
/// <item><b>Coefficients</b> — <c>i = a / (d + b)^c</c>, the continuous form surveys publish for engine input.</item>
/// <item><b>Tabulated depths</b> at a few durations, from which a storm is built directly.</item>
/// </list>
/// <para>
/// Climate uplift is not part of the curve; it is applied to the storm built from it — see
/// <see cref="DesignStorm.Build"/>.
/// </para>
/// </remarks>
public sealed class IdfCurve
{
    private readonly double _a, _b, _c;
    private readonly (double Duration, double Depth)[]? _table;

    private IdfCurve(double a, double b, double c, (double, double)[]? table, double returnPeriodYears, string source)
    {
        _a = a; _b = b; _c = c; _table = table;
        ReturnPeriodYears = returnPeriodYears;
        Source = source;
    }

    /// <summary>The storm frequency the curve represents, in years (100 for a 1-in-100-year design storm).</summary>
    public double ReturnPeriodYears { get; }

    /// <summary>A human-readable provenance string, carried into <see cref="Hyetograph.Label"/>.</summary>
    public string Source { get; }

    /// <summary>A curve from the IDF coefficients a, b, c with i = a / (d + b)^c, d in minutes, i in mm/h.</summary>
    public static IdfCurve FromCoefficients(double a, double b, double c, double returnPeriodYears, string source = "user coefficients")
    {
        if (a <= 0) throw new ArgumentOutOfRangeException(nameof(a), "IDF coefficient a must be positive.");
        if (c <= 0) throw new ArgumentOutOfRangeException(nameof(c), "IDF exponent c must be positive.");
        return new IdfCurve(a, b, c, null, returnPeriodYears, source);
    }

    /// <summary>
    /// A curve from tabulated depths at durations. Sorted by duration; intensity is recovered as depth/duration
    /// per the usual convention. Durations must be positive, depths non-negative.
    /// </summary>
    public static IdfCurve FromDepthTable(IEnumerable<(double DurationMinutes, double DepthMm)> table,
        double returnPeriodYears, string source = "depth-duration table")
    {
        var rows = (table ?? throw new ArgumentNullException(nameof(table))).OrderBy(r => r.DurationMinutes).ToArray();
        // Two rows are the minimum for the end segments that extrapolation extends.
        if (rows.Length < 2) throw new ArgumentException("A depth-duration table needs at least two durations.", nameof(table));
        if (rows.Any(r => r.DurationMinutes <= 0 || r.DepthMm < 0))
            throw new ArgumentException("Durations must be positive and depths non-negative.", nameof(table));
        // Coefficients are zero for tables; the non-null table selects the branch.
        return new IdfCurve(0, 0, 0, rows, returnPeriodYears, source);
    }

    /// <summary>
    /// Intensity in mm/h at a duration in minutes — the value design codes quote, and the unit a hyetograph
    /// stores. DepthMm(d) is the corresponding total depth.
    /// </summary>
    public double IntensityMmPerHour(double durationMinutes)
    {
        if (durationMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(durationMinutes));
        // Coefficient curves define intensity and derive depth; table curves define depth and
        // derive intensity, so neither method recurses forever.
        return _table == null
            ? _a / Math.Pow(durationMinutes + _b, _c)
            : DepthMm(durationMinutes) / (durationMinutes / 60.0);
    }

    /// <summary>Rainfall depth in mm accumulated over a duration in minutes.</summary>
    public double DepthMm(double durationMinutes)
    {
        if (durationMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(durationMinutes));
        // Depth is intensity times hours: 60 mm/h over 30 minutes gives 30 mm.
        if (_table == null) return IntensityMmPerHour(durationMinutes) * durationMinutes / 60.0;

        var t = _table;
        // Outside the tabulated range the nearest end segment is extended.
        if (durationMinutes <= t[0].Duration) return Interpolate(t[0], t[1], durationMinutes);
        if (durationMinutes >= t[^1].Duration) return Interpolate(t[^2], t[^1], durationMinutes);
        for (var i = 0; i + 1 < t.Length; i++)
            if (durationMinutes >= t[i].Duration && durationMinutes <= t[i + 1].Duration)
                return Interpolate(t[i], t[i + 1], durationMinutes);
        // Reached only for durations that fall between rows in no interval, which sorted rows rule
        // out.
        return t[^1].Depth;
    }

    // Depth is interpolated linearly in log(depth) against log(duration), i.e. as a power law within each
    // tabulated range — the form IDF curves themselves take.
    // Falls back to linear-in-duration interpolation when a segment touches a zero depth, where the log
    // is undefined.
    internal static double Interpolate((double Duration, double Depth) lo, (double Duration, double Depth) hi, double d)
    {
        // Any non-positive depth switches to linear interpolation, since the log needs both ends
        // positive.
        if (lo.Depth <= 0 || hi.Depth <= 0)
        {
            var w = (d - lo.Duration) / (hi.Duration - lo.Duration);
            return lo.Depth + w * (hi.Depth - lo.Depth);
        }
        // Worked example: 10 mm at 10 min and 40 mm at 40 min gives 20 mm at 20 min.
        var f = (Math.Log(d) - Math.Log(lo.Duration)) / (Math.Log(hi.Duration) - Math.Log(lo.Duration));
        return Math.Exp(Math.Log(lo.Depth) + f * (Math.Log(hi.Depth) - Math.Log(lo.Depth)));
    }
}
