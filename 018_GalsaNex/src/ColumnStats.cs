using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex;

// Per-column descriptive statistics of a finished run, and a settling verdict for time series.
//
// The verdict comes from the KPSS test on the tail of the series (the later half, at least ten
// samples), as computed by WindowStatistics:
//
//     KPSS accepted or degenerate → steady        (SettleVerdict.Stationary)
//     KPSS rejected or no result  → not settled   (SettleVerdict.NotSettled)
//     window could not be computed → Unknown
//
// Drift (the relative change between the last two fifths) is reported alongside and does not
// decide the verdict.

/// <summary>Verdict carried by the analysis header line.</summary>
public enum SettleVerdict
{
    /// <summary>A time series whose tail could not be tested.</summary>
    Unknown,

    /// <summary>KPSS accepted (or was degenerate) — no longer changing → “steady”.</summary>
    Stationary,

    /// <summary>KPSS rejected or gave no result — still drifting → “not settled”.</summary>
    NotSettled,

    /// <summary>Not a time series (e.g. a field snapshot).</summary>
    NotApplicable,
}

/// <summary>
/// Immutable summary of one column. Numeric defaults are NaN so an unfilled field shows as "n/a". A
/// null column, or one with no finite sample, gets only a Name and Verdict Unknown.
/// </summary>
public sealed class ColumnStats
{
    /// <summary>The column name as read from the table.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Counts only pairs where both the value and its time are finite, not raw rows.
    /// </summary>
    public int Samples { get; init; }
    /// <summary>The last numeric sample in the column. `NaN` when the column has no finite sample.</summary>
    public double Last { get; init; } = double.NaN;
    public double Min { get; init; } = double.NaN;
    public double Max { get; init; } = double.NaN;
    public double Mean { get; init; } = double.NaN;
    /// <summary>Mean over the trailing fifth — the "where it is" summary.</summary>
    public double TailMean { get; init; } = double.NaN;
    /// <summary>
    /// Relative change between the mean of the last fifth and the mean of the fifth before it; NaN
    /// when not enough data.
    /// </summary>
    public double Drift { get; init; } = double.NaN;
    public SettleVerdict Verdict { get; init; }
    /// <summary>
    /// KPSS result on the tail of the series. Null when the column is not a time series or the
    /// window statistics could not be computed.
    /// </summary>
    public KpssResult? Kpss { get; init; }
    /// <summary>Integral time from the window statistics — informational. NaN when not computed.</summary>
    public double TauInt { get; init; } = double.NaN;
    /// <summary>Effective sample count from the window statistics. NaN when not computed.</summary>
    public double NEff { get; init; } = double.NaN;

    /// <summary>
    /// Uses invariant culture so the separators do not change with the user's locale. The verdict
    /// suffix is added only for time series, and the KPSS p-value is left out when the test was
    /// degenerate.
    /// </summary>
    public string ToLine()
    {
        var ci = CultureInfo.InvariantCulture;
        string F(double v) => double.IsNaN(v) ? "n/a" : v.ToString("G6", ci);
        var parts = $"{Name}: last {F(Last)} · tail mean {F(TailMean)} · min {F(Min)} · max {F(Max)} · n {Samples.ToString(ci)}";
        if (Verdict != SettleVerdict.NotApplicable)
        {
            parts += $" · {Verdict.ToString().ToLowerInvariant()}";
            if (!double.IsNaN(Drift)) parts += $" (last two fifths differ by {(Drift * 100).ToString("0.##", ci)}%)";
            if (Kpss is not null && !Kpss.Degenerate) parts += $" · KPSS p={Kpss.PValue.ToString("0.00", ci)}" +
                (double.IsNaN(NEff) ? "" : $" · n_eff {NEff.ToString("0.#", ci)}");
        }
        return parts;
    }
}

public static class ColumnStatistics
{
    /// <summary>One entry per data column — the first column (index 0) is not analysed.</summary>
    public static IReadOnlyList<ColumnStats> ForTable(FoamTable table)
    {
        var stats = new List<ColumnStats>();
        // With fewer than two columns there is no data column after the time axis, so the list
        // comes back empty.
        if (table is null || table.Width < 2) return stats;
        var time = table.Column(0);
        for (var i = 1; i < table.Width; i++)
            stats.Add(ForColumn(table.Columns[i], time, table.Column(i), table.IsTimeSeries));
        return stats;
    }

    public static ColumnStats ForColumn(string name, IReadOnlyList<double> time, IReadOnlyList<double> values, bool isTimeSeries)
    {
        // Verdict keeps its default Unknown here, even when isTimeSeries is false.
        if (values is null) return new ColumnStats { Name = name };
        var tt = new List<double>(); // sample times, paired
        var vv = new List<double>();
        for (var i = 0; i < values.Count; i++)
        {
            var v = values[i];
            if (double.IsNaN(v) || double.IsInfinity(v)) continue;
            // Uses the sample index as the time when there is no time column or it is shorter than
            // the values.
            var t = (time is not null && i < time.Count) ? time[i] : i;
            if (double.IsNaN(t) || double.IsInfinity(t)) continue;
            tt.Add(t);
            vv.Add(v);
        }
        if (vv.Count == 0) return new ColumnStats { Name = name };

        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        var sum = 0.0;
        foreach (var x in vv) { if (x < min) min = x; if (x > max) max = x; sum += x; }

        // The tail fifth (the "where it is" summary), at least one sample.
        var fifth = Math.Max(1, vv.Count / 5);
        // Example: 12 finite samples gives fifth = 2, so the tail mean averages indices 10 and 11.
        var tailMean = Average(vv, vv.Count - fifth, fifth);
        // "Is it settled?" — mean of the last fifth vs the fifth before it.
        var drift = double.NaN;
        // fifth >= 2 needs at least 10 samples, and then Count >= 2*fifth always holds. Below
        // that, Drift stays NaN.
        if (vv.Count >= 2 * fifth && fifth >= 2)
        {
            var earlier = Average(vv, vv.Count - 2 * fifth, fifth);
            // Dividing by the larger magnitude gives a result from 0 to 2 (1 against -1 gives 2).
            // When both means are zero, Drift stays NaN.
            var denom = Math.Max(Math.Abs(tailMean), Math.Abs(earlier));
            if (denom > 0) drift = Math.Abs(tailMean - earlier) / denom;
        }

        var verdict = isTimeSeries ? SettleVerdict.Unknown : SettleVerdict.NotApplicable;
        KpssResult? kpss = null; var tauInt = double.NaN; var nEff = double.NaN;

        if (isTimeSeries)
        {
            // KPSS on the tail of the series: the later half, at least ten samples.
            var idx = Math.Max(0, vv.Count - Math.Max(10, vv.Count / 2));
            try
            {
                var w = WindowStatistics.Compute(tt, vv, tt[idx], tt[^1], "c", true);
                kpss = w.Kpss; tauInt = w.TauInt; nEff = w.NEff;
                verdict = kpss is not null && (kpss.Degenerate || kpss.Stationary5Pct)
                    ? SettleVerdict.Stationary
                    : SettleVerdict.NotSettled;
            }
            catch (ArgumentException) { /* window not computable — leave kpss null, verdict stays Unknown */ }
        }

        return new ColumnStats
        {
            Name = name, Samples = vv.Count, Last = vv[^1], Min = min, Max = max,
            Mean = sum / vv.Count, TailMean = tailMean, Drift = drift, Verdict = verdict,
            Kpss = kpss, TauInt = tauInt, NEff = nEff,
        };
    }

    /// <summary>
    /// Callers pass count &gt;= 1 and a range inside x.
    /// </summary>
    private static double Average(List<double> x, int start, int count)
    {
        var s = 0.0;
        for (var i = start; i < start + count; i++) s += x[i];
        return s / count;
    }
}
