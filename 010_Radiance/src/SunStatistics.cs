namespace Radiance;

/// <summary>
/// Area-weighted summary of per-point values over an analysis grid.
/// </summary>
public sealed class SunStatsResult
{
    public double Min { get; init; }

    public double Max { get; init; }

    /// <summary>Area-weighted mean.</summary>
    public double Mean { get; init; }

    /// <summary>Area-weighted median.</summary>
    public double Median { get; init; }

    public double TotalArea { get; init; }

    /// <summary>Area of the points whose value is at or above the threshold.</summary>
    public double AreaAtOrAbove { get; init; }

    public double FractionAtOrAbove { get; init; }

    public int CountAtOrAbove { get; init; }

    public int PointCount { get; init; }
}

/// <summary>
/// Per-analysis-point statistics over one sun set's sample values.
/// </summary>
public static class SunStatistics
{
    /// <summary>
    /// Summarise the values of a grid. <paramref name="values"/>[i] belongs to
    /// point <c>i</c>; optional <paramref name="cellAreas"/>[i] weights it (face area for a
    /// vertical grid, <c>spacing²</c> for an XY plane).
    /// </summary>
    public static SunStatsResult Summarise(
        IReadOnlyList<double> values,
        IReadOnlyList<double>? cellAreas = null,
        double threshold = 0.0)
    {
        if (values == null)
            throw new ArgumentNullException(nameof(values));
        if (cellAreas != null && cellAreas.Count != values.Count)
            throw new ArgumentException("one area per value, or none", nameof(cellAreas));

        // An empty grid reports zero everywhere and TotalArea 0 rather than throwing.
        if (values.Count == 0)
            return new SunStatsResult { PointCount = 0 };

        double totalArea = 0.0;
        double areaAbove = 0.0;
        double sum = 0.0;
        double min = double.MaxValue;
        double max = double.MinValue;
        int countAbove = 0;

        // NaN values carry no data and are skipped.
        for (int i = 0; i < values.Count; i++)
        {
            double v = values[i];
            if (double.IsNaN(v))
                continue;

            // Without areas every point weighs 1, so Mean is the plain mean and FractionAtOrAbove
            // is a share of the non-NaN points.
            double area = cellAreas != null ? cellAreas[i] : 1.0;
            // Negative areas count as zero so they cannot cancel other points' weight.
            if (area < 0.0)
                area = 0.0;

            totalArea += area;
            sum += v * area;

            if (v < min) min = v;
            if (v > max) max = v;

            if (v >= threshold)
            {
                areaAbove += area;
                countAbove++;
            }
        }

        // When all values are NaN or all areas are zero, only PointCount is filled and Min, Max
        // and Mean stay 0.
        if (totalArea <= 0.0)
            return new SunStatsResult { PointCount = values.Count };

        // Compute the area-weighted median
        double median = WeightedMedian(values, cellAreas);

        // PointCount counts NaN points too, while CountAtOrAbove and the area totals count only
        // non-NaN ones.
        return new SunStatsResult
        {
            Min = min == double.MaxValue ? 0.0 : min,
            Max = max == double.MinValue ? 0.0 : max,
            Mean = sum / totalArea,
            Median = median,
            TotalArea = totalArea,
            AreaAtOrAbove = areaAbove,
            FractionAtOrAbove = areaAbove / totalArea,
            CountAtOrAbove = countAbove,
            PointCount = values.Count,
        };
    }

    /// <summary>
    /// The area-weighted median: sort ascending, accumulate areas, and return the value at
    /// which the running sum first reaches half of the total area.
    /// </summary>
    private static double WeightedMedian(
        IReadOnlyList<double> values,
        IReadOnlyList<double>? cellAreas)
    {
        var pairs = new List<(double v, double a)>(values.Count);
        double total = 0.0;
        for (int i = 0; i < values.Count; i++)
        {
            double v = values[i];
            if (double.IsNaN(v)) continue;
            double a = cellAreas != null ? cellAreas[i] : 1.0;
            if (a < 0.0) a = 0.0;
            pairs.Add((v, a));
            total += a;
        }
        if (pairs.Count == 0 || total <= 0.0)
            return 0.0;

        // NaN values were left out above, so CompareTo sees only ordinary numbers.
        pairs.Sort((x, y) => x.v.CompareTo(y.v));
        double halfArea = total / 2.0;
        double acc = 0.0;
        foreach (var p in pairs)
        {
            acc += p.a;
            // The lower of the two middle values wins on an even split: values 1,2,3,4 with equal
            // areas reach half at 2 and return 2.
            if (acc >= halfArea)
                return p.v;
        }
        // Reached only by rounding in the running sum; the largest value is the nearest answer.
        return pairs[^1].v;
    }

    /// <summary>Equal-area weights for a uniform XY grid: every cell is <c>spacing²</c>.</summary>
    public static double[] UniformCellAreas(int pointCount, double spacing)
    {
        if (pointCount < 0)
            throw new ArgumentOutOfRangeException(nameof(pointCount));
        double a = spacing * spacing;
        var areas = new double[pointCount];
        for (int i = 0; i < pointCount; i++)
            areas[i] = a;
        return areas;
    }
}
