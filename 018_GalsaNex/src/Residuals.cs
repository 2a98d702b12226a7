using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The residuals function object's file (<c>postProcessing/residuals/&lt;time&gt;/residuals.dat</c>)
/// read into columns, and the rules that judge a residual history: solved, plateaued, diverging.
/// </summary>
public static class Residuals
{
    /// <summary>
    /// Reads a residuals file: the last <c># Time ...</c> comment line is the header, every other
    /// non-comment line a row. A row that does not fit the header is counted and left out.
    /// </summary>
    /// <exception cref="FormatException">The file has no <c># Time</c> header.</exception>
    public static ResidualsData Parse(string path)
    {
        ResidualColumns? columns = null;
        var times = new List<double>();
        var values = new List<List<double>>();
        int misaligned = 0;
        string? firstMismatch = null;
        double[] row = [];

        using var reader = new StreamReader(Deploy.LiveFile.OpenRead(path));
        while (reader.ReadLine() is { } line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith('#'))
            {
                string[] tokens = trimmed.TrimStart('#').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 1 && tokens[0].Equals("Time", StringComparison.OrdinalIgnoreCase))
                {
                    // A second header (a restart appended to the file) must name the same columns.
                    var header = ResidualColumns.FromHeader(tokens.Skip(1).ToList());
                    if (columns != null && !columns.Names.SequenceEqual(header.Names))
                        throw new FormatException($"{Path.GetFileName(path)}: the columns change part-way through the file.");
                    columns ??= header;
                    row = new double[columns.Count];
                    while (values.Count < columns.Count) values.Add([]);
                }
                continue;
            }
            if (columns == null)
                throw new FormatException($"{Path.GetFileName(path)}: a row comes before the '# Time' header.");

            if (!columns.TryReadRow(line, row, out double time, out string? mismatch))
            {
                misaligned++;
                firstMismatch ??= mismatch;
                continue;
            }
            times.Add(time);
            for (int c = 0; c < columns.Count; c++) values[c].Add(row[c]);
        }

        if (columns == null)
            throw new FormatException($"{Path.GetFileName(path)} has no '# Time' header: not a residuals file.");

        return new ResidualsData(times, columns.Names.ToList(), values)
        {
            MisalignedRows = misaligned,
            MisalignmentNote = misaligned == 0 ? null
                : $"{misaligned} row(s) did not match the header and were left out (first: {firstMismatch}).",
        };
    }

    /// <summary>True when the field was solved at all: at least one reading is a number.</summary>
    public static bool IsSolved(IReadOnlyList<double> series) =>
        series != null && series.Any(double.IsFinite);

    /// <summary>
    /// Plateaued when, over the last <paramref name="window"/> iterations, no solved field's
    /// residual fell by <paramref name="minLogDrop"/> decades or more. The fall is measured
    /// between the means of log10 of the first and the last tenth of the window, so single-step
    /// noise does not count as progress. A history shorter than the window is not judged.
    /// </summary>
    public static PlateauResult DetectPlateau(ResidualsData data, int window = 300, double minLogDrop = 0.05)
    {
        int n = data?.Iterations.Count ?? 0;
        if (n < window || window < 2)
            return PlateauResult.NotPlateaued;

        string? worstField = null;
        double worstDrop = double.PositiveInfinity;
        int judged = 0;
        for (int f = 0; f < data!.Values.Count; f++)
        {
            IReadOnlyList<double> series = data.Values[f];
            if (!IsSolved(series)) continue;
            var tail = series.Skip(Math.Max(0, series.Count - window)).ToList();
            int tenth = Math.Max(1, tail.Count / 10);
            double? head = MeanLog(tail.Take(tenth)), end = MeanLog(tail.Skip(tail.Count - tenth));
            if (head is null || end is null) continue;
            double drop = head.Value - end.Value;
            judged++;
            // One field still falling keeps the run moving.
            if (drop >= minLogDrop)
                return PlateauResult.NotPlateaued;
            if (drop < worstDrop)
            {
                worstDrop = drop;
                worstField = f < data.FieldNames.Count ? data.FieldNames[f] : $"field {f + 1}";
            }
        }
        if (judged == 0)
            return PlateauResult.NotPlateaued;

        double at = data.Iterations[n - 1];
        return new PlateauResult
        {
            Plateaued = true,
            WorstField = worstField,
            WorstLogDrop = worstDrop,
            AtIteration = at,
            Message = string.Format(CultureInfo.InvariantCulture,
                "Residuals plateaued: over the last {0} iterations no field fell by {1} decades or more " +
                "(least progress: '{2}', {3:0.###} decades) at iteration {4}.",
                window, minLogDrop, worstField, worstDrop, at),
        };
    }

    /// <summary>
    /// Diverged when a solved field's latest reading is not a number, or when every reading of its
    /// last <paramref name="window"/> iterations sits at least <paramref name="riseFactor"/> times
    /// above the best reading before them. A warning when only the latest reading is that high.
    /// </summary>
    public static DivergenceResult DetectDivergence(ResidualsData data, double riseFactor = 10, int window = 50)
    {
        int n = data?.Iterations.Count ?? 0;
        if (n == 0)
            return DivergenceResult.Healthy;

        DivergenceResult? worst = null;
        double worstRatio = 0;
        for (int f = 0; f < data!.Values.Count; f++)
        {
            IReadOnlyList<double> series = data.Values[f];
            if (!IsSolved(series)) continue;
            string field = f < data.FieldNames.Count ? data.FieldNames[f] : $"field {f + 1}";
            int count = Math.Min(series.Count, n);
            double last = series[count - 1];
            double at = data.Iterations[count - 1];

            // A NaN reads the same as a column left out (N/A), so it only counts right after a
            // number: the field was being solved and stopped reading as one.
            bool nanAfterNumber = double.IsNaN(last) && count >= 2 && double.IsFinite(series[count - 2]);
            if (double.IsInfinity(last) || nanAfterNumber)
            {
                return new DivergenceResult
                {
                    Diverged = true, WorstField = field, WorstResidual = last, AtIteration = at,
                    Message = string.Format(CultureInfo.InvariantCulture,
                        "'{0}' residual is no longer a number ({1}) at iteration {2}: the solution has diverged.", field, last, at),
                };
            }
            if (count <= window) continue;

            double best = Min(series, 0, count - window);
            double recent = Min(series, count - window, count);
            if (!(best > 0) || double.IsPositiveInfinity(best) || double.IsPositiveInfinity(recent)) continue;

            double sustained = recent / best, spike = last / best;
            if (sustained >= riseFactor && sustained > worstRatio)
            {
                worstRatio = sustained;
                worst = new DivergenceResult
                {
                    Diverged = true, WorstField = field, WorstResidual = last, AtIteration = at,
                    Message = string.Format(CultureInfo.InvariantCulture,
                        "'{0}' residual has stayed at least {1:0}x above its best ({2:0.###e+0}) for the last {3} iterations " +
                        "(now {4:0.###e+0} at iteration {5}): the solution is diverging.",
                        field, sustained, best, window, last, at),
                };
            }
            else if (spike >= riseFactor && worst is not { Diverged: true } && spike > worstRatio)
            {
                worstRatio = spike;
                worst = new DivergenceResult
                {
                    Warning = true, WorstField = field, WorstResidual = last, AtIteration = at,
                    Message = string.Format(CultureInfo.InvariantCulture,
                        "'{0}' residual jumped to {1:0}x its best ({2:0.###e+0} → {3:0.###e+0}) at iteration {4}: watch for divergence.",
                        field, spike, best, last, at),
                };
            }
        }
        return worst ?? DivergenceResult.Healthy;
    }

    private static double? MeanLog(IEnumerable<double> values)
    {
        var logs = values.Where(v => double.IsFinite(v) && v > 0).Select(Math.Log10).ToList();
        return logs.Count == 0 ? null : logs.Average();
    }

    // The smallest positive finite reading in [from, to); +inf when there is none.
    private static double Min(IReadOnlyList<double> series, int from, int to)
    {
        double min = double.PositiveInfinity;
        for (int i = from; i < to; i++)
            if (double.IsFinite(series[i]) && series[i] > 0 && series[i] < min) min = series[i];
        return min;
    }
}
