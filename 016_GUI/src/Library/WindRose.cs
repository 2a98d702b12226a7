using System.Globalization;

namespace GUI.Library;

/// <summary>A banded wind-speed bin (lower bound inclusive, upper bound exclusive) and its colour.</summary>
public sealed record WindSpeedBin(double FromMetresPerSecond, double ToMetresPerSecond, uint Argb)
{
    /// <summary>"0.5–2 m/s", "2–4 m/s", …, "≥ 10 m/s" for the open-ended final bin.</summary>
    public string Label => double.IsPositiveInfinity(ToMetresPerSecond)
        ? "≥ " + N(FromMetresPerSecond) + " m/s" : N(FromMetresPerSecond) + "–" + N(ToMetresPerSecond) + " m/s";

    private static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>One sector of a <see cref="WindRose"/>, with its share of the sample.</summary>
public sealed record WindRoseSector(int Index, double CentreDegrees, string Compass, int Hours,
    double Frequency,                 // % of all kept hours (calm included in the denominator)
    double MeanSpeed, double MaxSpeed,
    IReadOnlyList<int> BinHours);     // hours per speed band, aligned with WindRose.Bins

/// <summary>
/// A wind rose over an arbitrary hour selection — the directional distribution of hourly wind speed,
/// binned by speed.
/// </summary>
/// <remarks>
/// The aggregation applies the filter and skips missing samples. Hours under <see cref="CalmThreshold"/>
/// add to the calm count; hours whose direction is undefined are kept but go to no sector.
/// </remarks>
public sealed record WindRose(string Title,
    IReadOnlyList<WindRoseSector> Sectors, IReadOnlyList<WindSpeedBin> Bins,
    int Hours, int CalmHours, int MissingHours, double MeanSpeed, double MaxSpeed,
    PsychrometricFilter Filter)
{
    /// <summary>Speeds (m/s) below this count as calm.</summary>
    public const double CalmThreshold = 0.5;

    public const int TableRows = 8;

    /// <summary>Speed bands starting at the calm threshold; the last one is open-ended.</summary>
    public static readonly IReadOnlyList<WindSpeedBin> DefaultBins = new[]
    {
        new WindSpeedBin(0.5, 2, 0xFFBFD9EA), new WindSpeedBin(2, 4, 0xFF7FB5D5),
        new WindSpeedBin(4, 6, 0xFF3F8FBF), new WindSpeedBin(6, 8, 0xFF2E6E9E),
        new WindSpeedBin(8, 10, 0xFFE0A03C),
        new WindSpeedBin(10, double.PositiveInfinity, 0xFFC4452F),
    };

    private static readonly string[] Points =
        ["N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"];

    /// <summary>Kept hours that are not calm.</summary>
    public int DirectionalHours => Hours - CalmHours;

    /// <summary>% of kept hours that are calm.</summary>
    public double CalmPercent => Hours > 0 ? 100.0 * CalmHours / Hours : 0;

    /// <summary>The longest spoke of the rose, for scaling.</summary>
    public double MaxFrequency { get { var m = 0.0; foreach (var s in Sectors) if (s.Frequency > m) m = s.Frequency; return m; } }

    /// <summary>The sector with the most hours, or <see langword="null"/> for an empty rose.</summary>
    public WindRoseSector? Prevailing
    {
        // Ties keep the lowest-index sector. A rose whose busiest sector has no hours reports no
        // prevailing sector.
        get { WindRoseSector? best = null; foreach (var s in Sectors) if (best is null || s.Hours > best.Hours) best = s; return best is { Hours: > 0 } ? best : null; }
    }

    /// <summary>Sectors busiest first, limited to <paramref name="count"/>.</summary>
    public IReadOnlyList<WindRoseSector> Top(int count)
    {
        var list = new List<WindRoseSector>();
        foreach (var s in Sectors) if (s.Hours > 0) list.Add(s);
        // Ties in hours are ordered by sector index, so the order is always the same for the same
        // input.
        list.Sort((a, b) => { var c = b.Hours.CompareTo(a.Hours); return c != 0 ? c : a.Index.CompareTo(b.Index); });
        // A count of zero or less returns every sector that has hours.
        if (count > 0 && list.Count > count) list.RemoveRange(count, list.Count - count);
        return list;
    }

    /// <summary>Sum of the frequencies (%) of the given sectors.</summary>
    public static double Coverage(IReadOnlyList<WindRoseSector>? rows)
    {
        var total = 0.0;
        if (rows is not null) foreach (var s in rows) total += s.Frequency;
        return total;
    }

    public string Summary
    {
        get
        {
            // An empty rose gives an empty summary rather than a line of zeros.
            if (Hours == 0) return "";
            var inv = CultureInfo.InvariantCulture;
            // The filter label is shown only when the selection is narrower than the whole year.
            var scope = Filter is { IsWholeYear: false } ? Filter.Label + " · " : "";
            var text = string.Format(inv, "{0}{1:N0} h · mean {2:0.0} m/s · peak {3:0.0} m/s · calm (< {4:0.0} m/s) {5:0.0} %",
                scope, Hours, MeanSpeed, MaxSpeed, CalmThreshold, CalmPercent);
            var p = Prevailing;
            if (p is not null) text += string.Format(inv, " · prevailing {0} ({1:0.0} %)", p.Compass, p.Frequency);
            if (MissingHours > 0) text += string.Format(inv, " · {0:N0} h missing", MissingHours);
            return text;
        }
    }

    /// <summary>
    /// Builds all the sectors with zero hours, so the rose still has its full set of spokes.
    /// </summary>
    public static WindRose Empty(string? title, PsychrometricFilter? filter = null, int sectors = 16)
        => new(title ?? "", BuildSectors(sectors, new int[sectors][], new double[sectors], new double[sectors], 0, null), DefaultBins, 0, 0, 0, 0, 0, filter ?? PsychrometricFilter.WholeYear);

    /// <summary>Wind rose of an EPW-derived series, over <paramref name="filter"/>'s hour selection.</summary>
    public static WindRose Build(PsychrometricSeries? series, PsychrometricFilter? filter = null,
        IReadOnlyList<WindSpeedBin>? bins = null, int sectors = 16)
    {
        filter ??= PsychrometricFilter.WholeYear;
        bins ??= DefaultBins;
        // Fewer than 4 sectors is treated as a request for the default 16. Larger counts are used
        // as given.
        if (sectors < 4) sectors = 16;
        var speeds = series?.WindSpeed;
        var directions = series?.WindDirection;
        if (speeds is null || directions is null || speeds.Count == 0) return Empty(series?.Label, filter, sectors);
        var months = series!.Month; var hours = series.Hour;
        var binHours = new int[sectors][];
        for (var s = 0; s < sectors; s++) binHours[s] = new int[bins.Count];
        var sectorHours = new int[sectors];
        var speedSum = new double[sectors]; var speedMax = new double[sectors];
        int kept = 0, calm = 0, missing = 0;
        double sum = 0, peak = 0;
        var step = 360.0 / sectors;
        // If the two series differ in length, only the shared prefix is read.
        var n = Math.Min(speeds.Count, directions.Count);
        for (var i = 0; i < n; i++)
        {
            // Without month data the hour is kept even when a filter is set, which means the
            // filter has no effect on that hour.
            if (!filter.IsWholeYear && months is not null && i < months.Count)
            {
                // A missing hour-of-day falls back to 0, so only the month decides whether that
                // hour passes the filter.
                var hod = hours is not null && i < hours.Count ? Normalise(hours[i]) : 0;
                if (!filter.Includes(months[i], hod)) continue;
            }
            var speed = speeds[i];
            var direction = directions[i];
            // NaN, negative speeds and anything at or above 99 are counted as missing and left out
            // of every total, so they never reach the calm count, the mean or the peak.
            if (double.IsNaN(speed) || speed < 0 || speed >= 99.0) { missing++; continue; }
            kept++;
            sum += speed;
            if (speed > peak) peak = speed;
            // Calm hours still count towards the kept hours, the mean and the peak. So sector
            // frequencies sum to less than 100 %, with the calm share making up the rest.
            if (speed < CalmThreshold) { calm++; continue; }                       // calm — no defined direction worth binning
            // An hour with an unusable direction stays in the kept hours and the mean but is added
            // to no sector. Sector hours plus calm hours can therefore come to less than the kept
            // hours.
            if (double.IsNaN(direction) || direction < 0 || direction > 360.0) continue;
            // Adding half a step centres each sector on its compass point, and the final modulo
            // folds the top half-sector back onto sector 0. With 16 sectors (step 22.5), 350°
            // gives floor(361.25 / 22.5) = 16, which wraps to 0 (N), and 360° is reduced to 0
            // before that.
            var sector = (int)Math.Floor((direction % 360 + step / 2) / step) % sectors;
            sectorHours[sector]++;
            speedSum[sector] += speed;
            if (speed > speedMax[sector]) speedMax[sector] = speed;
            binHours[sector][BinOf(bins, speed)]++;
        }
        if (kept == 0) return Empty(series.Label, filter, sectors);
        return new WindRose(series.Label ?? "", BuildSectors(sectors, binHours, speedSum, speedMax, kept, sectorHours), bins, kept, calm, missing, sum / kept, peak, filter);
    }

    private static int BinOf(IReadOnlyList<WindSpeedBin> bins, double speed)
    {
        // The first bin whose upper bound exceeds the speed wins, so bins must be in ascending
        // order. A speed past every bound lands in the last bin.
        for (var b = 0; b < bins.Count; b++) if (speed < bins[b].ToMetresPerSecond) return b;
        return bins.Count - 1;
    }

    private static IReadOnlyList<WindRoseSector> BuildSectors(int sectors, int[][] binHours,
        double[] speedSum, double[] max, int totalHours, int[]? sectorHours = null)
    {
        var step = 360.0 / sectors;
        var result = new WindRoseSector[sectors];
        for (var s = 0; s < sectors; s++)
        {
            var hours = sectorHours is not null ? sectorHours[s] : 0;
            result[s] = new WindRoseSector(
                s, s * step,
                sectors == 16 ? Points[s] : (s * step).ToString("0.#", CultureInfo.InvariantCulture) + "°",
                hours,
                totalHours > 0 ? 100.0 * hours / totalHours : 0,
                hours > 0 ? speedSum[s] / hours : 0,
                max[s], binHours[s] ?? Array.Empty<int>());
        }
        return result;
    }

    /// <summary>
    /// Maps EPW hours 1–24 onto 0–23, so 1 becomes 0 and 24 becomes 23. The +24 keeps the result in
    /// range for 0 or negative input, for example 0 becomes 23.
    /// </summary>
    private static int Normalise(int epwHour) => ((epwHour - 1) % 24 + 24) % 24;
}
