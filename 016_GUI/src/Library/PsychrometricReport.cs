/*
 * Turns a chart's hour count for each strategy into report lines: a padded table of passive
 * strategies, then mechanical ones, each row giving hours and share of all hours, then a summary
 * sentence and a source note. The local Group function uses the pad width computed before it and
 * appends to the shared list, so the width pass must run first.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GUI.Library;

/// <summary>
/// Plain-text breakdown of the hours each strategy covers. Ordered the way a
/// designer reads it (each passive strategy, then mechanical, then the comfort
/// summary), and deterministic so it can be checked against a hand count.
/// </summary>
public static class PsychrometricReport
{
    public static IReadOnlyList<string> Lines(PsychrometricChart chart)
    {
        var lines = new List<string>();
        // Returning early on zero hours keeps every percentage below from dividing by zero, and
        // callers get an empty list rather than null.
        if (chart is null || chart.Hours == 0) return lines;

        var ci  = CultureInfo.InvariantCulture;
        // The pad width is the longest name among strategies that have any hours, so rows that are
        // skipped do not widen the name column.
        var pad = 0;
        for (var i = 0; i < chart.Strategies.Count && i < chart.StrategyHours.Count; i++)
        {
            if (chart.StrategyHours[i] > 0)
                pad = System.Math.Max(pad, chart.Strategies[i].Name.Length);
        }

        void Group(string heading, bool passive)
        {
            var any = false;
            for (var i = 0; i < chart.Strategies.Count && i < chart.StrategyHours.Count; i++)
            {
                var h = chart.StrategyHours[i];
                // Strategies with zero hours are left out, and the heading is added only once a
                // matching row exists, so an empty group leaves no heading.
                if (h == 0 || chart.Strategies[i].Passive != passive) continue;
                if (!any) { lines.Add(heading); any = true; }
                // The share is 100 × h / Hours, e.g. 438 of 8760 h gives "5.0 %"; hours use
                // grouped N0 digits under the invariant culture.
                lines.Add("  " + chart.Strategies[i].Name.PadRight(pad)
                    + h.ToString("N0", ci).PadLeft(8) + " h"
                    + (100.0 * h / chart.Hours).ToString("0.0", ci).PadLeft(8) + " %");
            }
        }

        // A period label is appended only when the filter covers less than the whole year.
        var period = chart.Filter is null || chart.Filter.IsWholeYear ? "" : ", " + chart.Filter.Label;
        Group("Passive strategies (Givoni screening, " + chart.Hours.ToString("N0", ci) + " h" + period + "):", true);
        Group("Mechanical systems:", false);
        lines.Add(string.Format(ci,
            "Comfort {0:0.0} % · passive strategies reach a further {1:0.0} % · {2:0.0} % needs a mechanical system.",
            chart.ComfortPercent,
            100.0 * chart.PassiveHours / chart.Hours,
            100.0 * chart.MechanicalHours / chart.Hours));
        lines.Add("Zones after Givoni, Energy and Buildings 18 (1992). Screening only — not a comfort model.");
        return lines;
    }
}
