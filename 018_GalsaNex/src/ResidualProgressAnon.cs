namespace GalsaNex;

/// <summary>
/// How quickly a solver's simulated time has been advancing, the basis for the banner's arrival
/// estimate. The caller owns the tracker, so it lives exactly as long as the run it was watching
/// and a finished run cannot leak its history into the next one.
/// </summary>
public sealed class ResidualProgressTracker
{
    /// <summary>
    /// The shortest wall-clock span a rate is measured over. Step-to-step drift is too noisy
    /// to estimate the remaining time from.
    /// </summary>
    public static readonly TimeSpan MinWindow = TimeSpan.FromSeconds(30);

    /// <summary>Fewer than this many samples in the window and the figure is noise, not signal.</summary>
    public const int MinSamplesPerWindow = 8;

    /// <summary>
    /// Samples are kept in arrival order with strictly increasing wall time and strictly increasing
    /// simulated time since the last reset, which Rates relies on when it walks back from the
    /// newest one.
    /// </summary>
    private readonly List<(DateTime Wall, double Time)> _samples = new();

    /// <summary>The number of samples currently held.</summary>
    public int Count => _samples.Count;

    /// <summary>Discard the history — a new run, a new banner, a new history.</summary>
    public void Reset() => _samples.Clear();

    public void Add(DateTime wallUtc, double time)
    {
        // A NaN or infinite time would poison every rate computed across it, so such a reading is
        // dropped without touching the history.
        if (double.IsNaN(time) || double.IsInfinity(time)) return;
        if (_samples.Count > 0)
        {
            var last = _samples[^1];
            // Time moved backwards: this is a fresh run, so the old series is irrelevant.
            if (time < last.Time) _samples.Clear();
            // The residual file is rewritten wholesale as often as every second, so a reading
            // with the time already in it adds nothing and would only dilute the rate.
            else if (time == last.Time || wallUtc <= last.Wall) return;
        }
        // An equal time with a later wall clock is dropped above, so a stalled solver adds no
        // samples and its rate holds at its last value.
        _samples.Add((wallUtc, time));
    }

    /// <summary>
    /// The rate over a trailing wall-clock window, and the rate over the earlier stretch of the
    /// run before that window.
    /// </summary>
    public (double? AverageRate, double? RecentRate) Rates()
    {
        if (_samples.Count < 2) return (null, null);
        var newest = _samples[^1];
        int windowStart = -1;
        // The walk starts one before the newest sample and stops at the first one that is both far
        // enough back in samples and at least MinWindow old, so the trailing window is the
        // shortest one that satisfies both limits.
        for (int i = _samples.Count - 2; i >= 0; i--)
        {
            // With eight samples per window, index i qualifies only once at least eight samples
            // follow it, e.g. for twenty samples the first candidate is index 11.
            if (_samples.Count - 1 - i < MinSamplesPerWindow) continue;
            if (newest.Wall - _samples[i].Wall >= MinWindow) { windowStart = i; break; }
        }
        // The window is still filling: use what has accrued rather than saying nothing.
        if (windowStart < 0)
        {
            var first = _samples[0];
            // Below MinWindow of total history there is no rate at all; past it but short of
            // samples, the whole span stands in for the recent rate, and nothing is offered for
            // comparison.
            return newest.Wall - first.Wall < MinWindow ? (null, null) : (Rate(first, newest), null);
        }
        double total = Rate(_samples[windowStart], newest);
        var oldest = _samples[0];
        // The earlier rate needs its own sustained window with enough samples in it.
        bool wide = windowStart >= MinSamplesPerWindow && _samples[windowStart].Wall - oldest.Wall >= MinWindow;
        return (total, wide ? Rate(oldest, _samples[windowStart]) : (double?)null);
    }

    private static double Rate((DateTime Wall, double Time) a, (DateTime Wall, double Time) b)
    {
        double s = (b.Wall - a.Wall).TotalSeconds;
        // A zero span gives 0, which the banner treats as "no rate" because it only shows positive
        // rates.
        return s > 0 ? (b.Time - a.Time) / s : 0;
    }
}

/// <summary>
/// Formats the live progress banner line: the time reached, the rate it advances at and, when
/// the end time is known, the time remaining — marked `≤` when it is an upper bound and `~`
/// otherwise.
///
/// Only lines that can be written TRUTHFULLY are written:
///   known end time -> "N/E" count and arrival time; else bare count + rate.
/// </summary>
public static class ResidualProgressBanner
{
    /// <summary>
    /// Announce only a change of at least this share, so the figure does not flicker.
    /// </summary>
    public const double NotableRateChange = 0.10;

    public static string Format(double latest, double? endTime, double? ratePerSecond, double? previousRatePerSecond,
        bool timeInSeconds, bool upperBound)
    {
        var parts = new List<string>();
        string unit = timeInSeconds ? " s" : "";
        // Without a positive end time the count stands alone; "N/E" would otherwise show a
        // denominator of zero or less.
        parts.Add(endTime is > 0 ? $"{Count(latest)}/{Count(endTime.Value)}{unit}" : Count(latest) + unit);
        if (ratePerSecond is > 0)
        {
            string rate = RateText(ratePerSecond.Value, timeInSeconds, out double scale, out string suffix) + suffix;
            // The change is measured against the current rate, e.g. 1.8 against 2.0 is 10% and is
            // shown, while 1.85 is 7.5% and is not.
            if (previousRatePerSecond is > 0
                && System.Math.Abs(previousRatePerSecond.Value - ratePerSecond.Value) / ratePerSecond.Value >= NotableRateChange)
                rate += $" (was {Number(previousRatePerSecond.Value * scale)})";
            parts.Add(rate);
            // Once the latest time reaches the end time no remaining time is shown, which keeps
            // the estimate from turning negative.
            if (endTime is > 0 && endTime.Value > latest)
            {
                // For example, 300 units left at 2 per second is 150 s, which is shown as "2 min".
                var remaining = TimeSpan.FromSeconds((endTime.Value - latest) / ratePerSecond.Value);
                parts.Add((upperBound ? "≤" : "~") + Duration(remaining));
            }
        }
        return string.Join(" · ", parts);
    }

    /// <summary>The widest line the banner can produce, for measuring a stable width.</summary>
    public static string Widest => "Live · 99999/99999 s · 999 s/min (was 999) · ≤99.9 h";

    /// <summary>
    /// The rate in the most readable unit its magnitude supports: "/s" from two per second,
    /// "/min" from five per minute, else "/h".
    /// </summary>
    internal static string RateText(double perSecond, bool timeInSeconds, out double scale, out string suffix)
    {
        string unit = timeInSeconds ? " s" : "";
        // The thresholds keep the shown figure at about two or more: 0.1/s is 6/min, while 0.05/s
        // is 3/min and so becomes 180/h.
        if (perSecond >= 2) { scale = 1; suffix = unit + "/s"; }
        else if (perSecond * 60 >= 5) { scale = 60; suffix = unit + "/min"; }
        else { scale = 3600; suffix = unit + "/h"; }
        return Number(perSecond * scale);
    }

    internal static string Duration(TimeSpan remaining)
    {
        if (remaining < TimeSpan.FromMinutes(1)) return "<1 min";
        if (remaining < TimeSpan.FromHours(1)) return $"{System.Math.Floor(remaining.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture)} min";
        // Beyond 48 hours days are shown, so the hours figure stays below 48.
        if (remaining < TimeSpan.FromHours(48)) return $"{remaining.TotalHours.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} h";
        return $"{remaining.TotalDays.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} d";
    }

    /// <summary>
    /// Values of ten or more are rounded to whole numbers and smaller ones keep one decimal, e.g.
    /// 12.6 becomes "13" and 4.25 becomes "4.2".
    /// </summary>
    private static string Number(double value) => value >= 10
        ? System.Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Counts below 100 000 are shown in full, because the k form only starts where it still
    /// shortens the text.
    /// </summary>
    private static string Count(double value) => value switch
    {
        >= 1_000_000 => $"{(value / 1_000_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}M",
        >= 100_000 => $"{(value / 1000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}k", _ => System.Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
