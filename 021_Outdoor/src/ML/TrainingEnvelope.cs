namespace Outdoor.ML;

/// <summary>
/// Per-feature value ranges the ML model was trained over, read from training CSV files.
/// </summary>
public sealed class TrainingEnvelope
{
    /// <summary>One feature's observed training range and central mass.</summary>
    /// <param name="Min">Smallest value over the loaded files.</param>
    /// <param name="Max">Largest value over the loaded files.</param>
    /// <param name="P05">5th percentile (a robust edge).</param>
    /// <param name="P95">95th percentile.</param>
    /// <param name="Count">Rows the range was computed from.</param>
    public sealed record Range(double Min, double Max, double P05, double P95, int Count)
    {
        /// <summary>Whether <paramref name="v"/> lies inside the observed min–max range.</summary>
        public bool Contains(double v) => v >= Min && v <= Max;
        /// <summary>Whether <paramref name="v"/> lies inside the central 5–95 % mass.</summary>
        public bool InCore(double v) => v >= P05 && v <= P95;
    }

    /// <summary>Ranges, keyed by feature name, case-insensitive.</summary>
    public IReadOnlyDictionary<string, Range> Ranges => _ranges;
    private readonly Dictionary<string, Range> _ranges;

    /// <summary>Where the ranges came from, for the caveat shown to the designer.</summary>
    public string Source { get; }

    public TrainingEnvelope(IDictionary<string, Range> ranges, string source)
    {
        _ranges = new Dictionary<string, Range>(ranges ?? throw new ArgumentNullException(nameof(ranges)),
            StringComparer.OrdinalIgnoreCase);
        Source = source ?? "";
    }

    /// <summary>
    /// The features an envelope is built for, looked up by name in the CSV headers.
    /// </summary>
    public static readonly string[] FeatureNames = { "Z_relative", "SDF", "Bldg_height", "U_over_Uref" };

    /// <summary>
    /// The range of one feature, or <c>false</c> if the envelope has no range for it.
    /// </summary>
    public bool TryGet(string feature, out Range range) => _ranges.TryGetValue(feature, out range!);

    /// <summary>
    /// Build an envelope from CSV files whose header names any of <see cref="FeatureNames"/>
    /// (case-insensitive). Missing files, empty files and files without any of those columns
    /// are skipped; only finite numbers are counted.
    /// </summary>
    /// <param name="paths">Paths to the CSV files.</param>
    /// <exception cref="InvalidDataException">No file contributed any of the feature columns.</exception>
    public static TrainingEnvelope FromCsv(IEnumerable<string> paths)
    {
        // Collect the values per feature column.
        var col = FeatureNames.ToDictionary(n => n, _ => new List<double>(), StringComparer.OrdinalIgnoreCase);
        var usedPaths = 0;

        foreach (var path in paths ?? Array.Empty<string>())
        {
            // Blank or nonexistent paths are skipped silently; FromCsv fails only when no file at
            // all yields a column.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;

            using var reader = new StreamReader(path);
            var header = reader.ReadLine();
            // A file with no lines at all, not even a header, is skipped.
            if (header == null) continue;

            // Parse header to find columns matching known feature names.
            var headers = header.Split(',').Select(h => h.Trim()).ToArray();
            var colIndex = new Dictionary<int, string>();
            for (var i = 0; i < headers.Length; i++)
                if (col.ContainsKey(headers[i]))
                    colIndex[i] = col.Keys.First(k => string.Equals(k, headers[i], StringComparison.OrdinalIgnoreCase));
            if (colIndex.Count == 0) continue;
            usedPaths++;

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Plain comma split with no quoting; the header is split the same way, so column
                // indices match.
                var line2 = line.Split(',');
                foreach (var (i, name) in colIndex)
                {
                    // A short row contributes only the columns it reaches.
                    if (i >= line2.Length) continue;
                    // Parse, keep only finite numbers.
                    if (double.TryParse(line2[i],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var v) && double.IsFinite(v))
                        col[name].Add(v);
                }
            }
        }

        // Build ranges.
        var ranges = new Dictionary<string, TrainingEnvelope.Range>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, values) in col)
        {
            // A feature that no file supplied gets no range, so TryGet returns false for it.
            if (values.Count == 0) continue;
            // Quantile requires the values to be sorted, and after sorting the first and last
            // entries are the min and max.
            values.Sort();
            ranges[name] = new TrainingEnvelope.Range(values[0], values[^1],
                Quantile(values, 0.05), Quantile(values, 0.95), values.Count);
        }

        if (ranges.Count == 0)
            throw new InvalidDataException("No CSV contributed any of the envelope columns ("
                + string.Join(", ", TrainingEnvelope.FeatureNames) + ").");

        // Row count is the largest per-feature count, since columns can have different numbers of
        // parseable values.
        return new TrainingEnvelope(ranges, $"{usedPaths} CSV file(s), {ranges.Values.Max(r => r.Count)} rows");
    }

    /// <summary>Linearly interpolated quantile of an already-sorted list.</summary>
    internal static double Quantile(IReadOnlyList<double> sorted, double q)
    {
        // A single value is every quantile of itself; an empty list is never passed here, since
        // empty features are skipped before this is called.
        if (sorted.Count == 1) return sorted[0];
        var position = (sorted.Count - 1) * q;
        var lower = (int)Math.Floor(position);
        var upper = Math.Min(lower + 1, sorted.Count - 1);
        // Example: for 21 sorted values and q = 0.05, position = 1, so the result is exactly
        // sorted[1]; for 11 values, position = 0.5, halfway between sorted[0] and sorted[1].
        return sorted[lower] + (position - lower) * (sorted[upper] - sorted[lower]);
    }

    public override string ToString() =>
        "Training envelope (" + Source + "): " +
        string.Join("; ", _ranges.Select(kv => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} {1:0.##}..{2:0.##}", kv.Key, kv.Value.Min, kv.Value.Max)));
}
