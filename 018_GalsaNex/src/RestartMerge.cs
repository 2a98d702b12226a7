using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex;

/// <summary>
///     What stitching restart slices together did.
/// </summary>
/// <remarks>
///     A slice whose columns differ from the newest run's is left out and listed in <see cref="Incompatible" />,
///     rather than stitched in under the wrong captions. <see cref="Overwritten" /> counts rows an earlier run
///     wrote at a time a later run wrote again; the later run's row is the one kept.
/// </remarks>
public sealed class RestartMergeReport
{
    public RestartMergeReport(IReadOnlyList<double>? startTimes, IReadOnlyList<double>? incompatible, int overwritten)
    {
        // Null lists become empty, so callers can read Count without a null check.
        StartTimes = startTimes ?? Array.Empty<double>();
        Incompatible = incompatible ?? Array.Empty<double>();
        Overwritten = overwritten;
    }

    /// <summary>The start of every restart that was carried across, in the order the run directories sort into.</summary>
    public IReadOnlyList<double> StartTimes { get; }

    /// <summary>The start of every restart left out because its columns did not match.</summary>
    public IReadOnlyList<double> Incompatible { get; }

    /// <summary>
    ///     How many rows from an earlier run were replaced by a later one at the same time.
    /// </summary>
    public int Overwritten { get; }

    /// <summary>
    ///     One sentence naming what was glossed over, or null when every slice was carried across cleanly.
    /// </summary>
    public string? Describe()
    {
        var parts = new List<string>();
        if (Overwritten > 0)
            parts.Add(
                $"{Overwritten} {(Overwritten == 1 ? "row" : "rows")} from an earlier run replaced by a later one (a restart recomputes the times it resumes over; the run whose fields are on disk wins)");
        if (Incompatible.Count > 0)
            parts.Add(
                $"restart {(Incompatible.Count == 1 ? "slice" : "slices")} {string.Join(", ", Format(Incompatible))} skipped: their columns differ from the newest run's");
        // E.g. "2 rows from an earlier run replaced ...; restart slice 0.5 skipped: ...", with the
        // final period added here.
        return parts.Count > 0 ? string.Join("; ", parts) + "." : null;
    }

    static IEnumerable<string> Format(IReadOnlyList<double> times)
    {
        foreach (var time in times)
            yield return time.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

public static class RestartMerge
{
    /// <summary>
    ///     Runs stitched in one at a time, the later run winning wherever two have the same time.
    ///     Timed rows come out sorted by time. Rows with no readable time (NaN) are kept once each, after the
    ///     timed ones, in the order their slices came in. <paramref name="overwritten" /> counts the times a
    ///     later row replaced an earlier one.
    /// </summary>
    public static List<T> LaterRunWins<T>(IReadOnlyList<IReadOnlyList<T>> slicesOldestFirst,
        Func<T, double> timeOf, out int overwritten)
    {
        overwritten = 0;
        // Sorted so the output is in ascending time whatever order the slices arrived in.
        // Overwrites need exactly equal doubles, so 0.1 and 0.1000001 are both kept.
        var byTime = new SortedDictionary<double, T>();
        var untimed = new List<T>();
        foreach (var slice in slicesOldestFirst)
        {
            if (slice == null) continue;
            foreach (var row in slice)
            {
                var time = timeOf(row);
                // NaN rows stay out of the dictionary. double.CompareTo treats every NaN as equal,
                // so they would collapse into one key and overwrite each other.
                if (double.IsNaN(time))
                {
                    untimed.Add(row);
                    continue;
                }

                // Counted per replacement: a time written by three runs adds 2.
                if (byTime.ContainsKey(time)) overwritten++;
                byTime[time] = row; // the later run claims the time, and its rows
            }
        }

        var merged = new List<T>(byTime.Count + untimed.Count);
        merged.AddRange(byTime.Values);
        merged.AddRange(untimed);
        return merged;
    }

    /// <summary>
    ///     The same thing for tables that were parsed on their own, each with the
    ///     restart time folder it came from.
    ///     Slices whose columns differ from the newest run's are left out rather than stitched in.
    ///     Returns <see cref="FoamTable.Empty" /> when no slice has any columns.
    /// </summary>
    public static FoamTable Tables(IReadOnlyList<(double start, FoamTable table)> slices,
        out RestartMergeReport report)
    {
        var ordered = new List<(double start, FoamTable table)>();
        // A null list counts as no slices. Tables without columns are dropped before sorting, so
        // one can never become the newest and set the columns.
        foreach (var slice in slices ?? Array.Empty<(double start, FoamTable table)>())
            if (slice.table != null && slice.table.Width > 0)
                ordered.Add(slice);
        // Not a stable sort: two slices with the same start come out in no fixed order, and that
        // decides which wins their shared times.
        ordered.Sort((a, b) => a.start.CompareTo(b.start));

        if (ordered.Count == 0)
        {
            report = new RestartMergeReport(null, null, 0);
            return FoamTable.Empty;
        }

        // The newest run defines the columns.
        var newest = ordered[^1].table;
        // Captions are joined with a control character rather than a space, so ["a b","c"] and
        // ["a","b c"] do not compare equal. Column order and count must match too.
        var signature = string.Join('\u001F', newest.Columns);

        var compatible = new List<IReadOnlyList<double[]>>();
        var starts = new List<double>();
        var incompatible = new List<double>();
        var truncated = false;
        var dropped = 0;
        foreach (var (start, table) in ordered)
        {
            if (string.Join('\u001F', table.Columns) != signature)
            {
                incompatible.Add(start);
                continue;
            }

            compatible.Add(table.Rows);
            starts.Add(start);
            // Truncation and dropped rows are gathered only from slices actually stitched in.
            truncated |= table.Truncated;
            dropped += table.DroppedRows;
        }

        // The first cell is the time. An empty row gets NaN and is kept once, after the timed
        // rows.
        var merged = LaterRunWins(compatible, row => row.Length > 0 ? row[0] : double.NaN, out var replaced);
        report = new RestartMergeReport(starts, incompatible, replaced);
        // Notes and synthesized columns come from the newest table only.
        return new FoamTable(newest.Columns, merged, newest.Notes, newest.SynthesizedColumns, truncated, dropped);
    }

    /// <summary>
    ///     The time a table's first column names on a data line, or NaN for a blank line, a <c>#</c> comment, a line
    ///     whose first token is not a number, or no line at all.
    /// </summary>
    public static double LeadingTime(string? line)
    {
        if (string.IsNullOrEmpty(line)) return double.NaN;
        var content = line.TrimStart();
        // Leading whitespace is skipped before the comment check, so "  # x" is a comment.
        if (content.Length == 0 || content[0] == '#') return double.NaN;

        // The first token runs to the first whitespace: "0.5\t1e-3" gives 0.5, while "(0.5" is not
        // a number and gives NaN.
        var end = 0;
        while (end < content.Length && !char.IsWhiteSpace(content[end])) end++;
        return double.TryParse(content[..end], NumberStyles.Float, CultureInfo.InvariantCulture,
            out var time)
            ? time
            : double.NaN;
    }
}
