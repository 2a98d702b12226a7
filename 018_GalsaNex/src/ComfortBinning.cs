/*
 * Measures an hourly series against either a fixed comfort band or a caller-supplied integer
 * classifier, optionally restricted to a list of 1-based hours. Both methods apply the same
 * selection rules. A null or empty hour list means every index of the series, hour numbers outside
 * the series are skipped, and NaN values are skipped without entering the denominator. BinByPeriod
 * returns a percentage inside the band, while CountByClassifier returns a per-key tally.
 */
namespace GalsaNex;

/// <summary>
/// Binning and percentage calculations for comfort and thermal strain metrics.
/// </summary>
public static class ComfortBinning
{
    /// <summary>
    /// Counts how many evaluation hours fall inside a defined comfort band.
    /// </summary>
    /// <param name="hourlySeries">Values indexed by hour (index 0 = hour 1).</param>
    /// <param name="hoursOfYear">1-based hours to include; null or empty = full series.</param>
    public static BandResult BinByPeriod(
        IReadOnlyList<double> hourlySeries,
        IReadOnlyList<int>? hoursOfYear,
        ComfortBand band)
    {
        // hoursEvaluated is the denominator of the percentage and withinRange is its numerator.
        int hoursEvaluated = 0;
        int withinRange = 0;

        // With no selection, index h stands for hour h + 1, so every stored value is a candidate.
        if (hoursOfYear is null || hoursOfYear.Count == 0)
        {
            for (int h = 0; h < hourlySeries.Count; h++)
            {
                double value = hourlySeries[h];
                // NaN marks a missing hour, and skipping it before the increment keeps it out of
                // both counts.
                if (double.IsNaN(value))
                {
                    continue;
                }

                hoursEvaluated++;
                // The band is half-open, [Low, High). With Low 20 and High 26, a value of 20.0
                // counts but 26.0 does not, so adjacent bands sharing an edge never count the same
                // value twice.
                if (value >= band.Low && value < band.High)
                {
                    withinRange++;
                }
            }
        }
        else
        {
            for (int i = 0; i < hoursOfYear.Count; i++)
            {
                // Converts the 1-based hour to an index, so hour 1 maps to 0 and hour 0 maps to
                // -1, which is rejected below.
                int index = hoursOfYear[i] - 1;
                // Out-of-range hours are dropped silently. A repeated hour number is counted once
                // per occurrence.
                if (index < 0 || index >= hourlySeries.Count)
                {
                    continue;
                }

                double value = hourlySeries[index];
                if (double.IsNaN(value))
                {
                    continue;
                }

                hoursEvaluated++;
                if (value >= band.Low && value < band.High)
                {
                    withinRange++;
                }
            }
        }

        // Zero evaluated hours gives 0% instead of a division by zero. For example, 3 of 8 hours
        // inside the band gives 37.5.
        double percent = hoursEvaluated > 0 ? (double)withinRange / hoursEvaluated * 100.0 : 0.0;
        return new BandResult(band.Label, band.Low, band.High, hoursEvaluated, withinRange, percent);
    }

    /// <summary>
    /// Counts evaluation hours by integer classifier (PMV A/B/C, heat strain zone enum value, etc.).
    /// </summary>
    public static ClassifierBinResult CountByClassifier(
        IReadOnlyList<double> hourlySeries,
        IReadOnlyList<int>? hoursOfYear,
        Func<double, int> classify)
    {
        // A key appears only once at least one hour maps to it, so callers must treat an absent
        // key as zero hours.
        var counts = new Dictionary<int, int>();
        int evaluated = 0;

        if (hoursOfYear is null || hoursOfYear.Count == 0)
        {
            for (int h = 0; h < hourlySeries.Count; h++)
            {
                double value = hourlySeries[h];
                if (double.IsNaN(value))
                {
                    continue;
                }

                evaluated++;
                int key = classify(value);
                // Inserts 1 for a new key and otherwise increments the existing tally.
                counts[key] = counts.TryGetValue(key, out int existing) ? existing + 1 : 1;
            }
        }
        else
        {
            for (int i = 0; i < hoursOfYear.Count; i++)
            {
                int index = hoursOfYear[i] - 1;
                if (index < 0 || index >= hourlySeries.Count)
                {
                    continue;
                }

                double value = hourlySeries[index];
                if (double.IsNaN(value))
                {
                    continue;
                }

                evaluated++;
                int key = classify(value);
                counts[key] = counts.TryGetValue(key, out int existing) ? existing + 1 : 1;
            }
        }

        // evaluated always equals the sum of all values in counts.
        return new ClassifierBinResult(counts, evaluated);
    }
}
