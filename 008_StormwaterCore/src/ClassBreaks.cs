namespace Stormwater.Core;

/// <summary>
/// Colour bands for flowline values: which band a value falls in, each band's representative
/// value, and the runs of consecutive points that share a band.
/// </summary>
public static class ColourBands
{
    /// <summary>
    /// The band index always falls in [0, bands − 1]. Values outside the range are clamped to the
    /// end bands, and a zero or inverted range puts everything in band 0.
    /// </summary>
    public static int BandOf(double value, double minimum, double maximum, int bands)
    {
        if (bands < 1)
        {
            bands = 1;
        }

        double span = maximum - minimum;
        if (span <= 0)
        {
            return 0;
        }

        // Example: value 7, range 0 to 10 and 5 bands give (int)(0.7 · 5) = band 3. A value
        // exactly at the maximum would give 5, which is clamped to 4.
        int band = (int)((value - minimum) / span * bands);
        return band < 0 ? 0 : band >= bands ? bands - 1 : band;
    }

    /// <summary>
    /// The centre of band <paramref name="band"/> of <paramref name="bands"/> evenly spaced across
    /// [<paramref name="minimum"/>, <paramref name="maximum"/>].
    /// </summary>
    public static double BandValue(int band, double minimum, double maximum, int bands)
    {
        if (bands < 1)
        {
            bands = 1;
        }

        // Example: band 1 of 4 over 0 to 100 gives 37.5.
        return minimum + (maximum - minimum) * (band + 0.5) / bands;
    }

    /// <summary>
    /// Each run of consecutive points within one band; a run ends at the first point of the next
    /// band so that runs join up.
    /// </summary>
    public static List<BandRun> Runs(IReadOnlyList<double> values, double minimum, double maximum, int bands)
    {
        var runs = new List<BandRun>();
        // A single point cannot form a segment, so it produces no runs.
        if (values == null || values.Count < 2)
        {
            return runs;
        }

        int start = 0;
        int band = BandOf(values[0], minimum, maximum, bands);
        for (int i = 1; i < values.Count; i++)
        {
            int next = BandOf(values[i], minimum, maximum, bands);
            if (next != band)
            {
                // The run ends at i, which is also the start of the next run. Neighbouring runs
                // share their boundary point, so the drawn line has no gaps.
                runs.Add(new BandRun(band, start, i));
                start = i;
                band = next;
            }
        }

        // If the last point alone began a new band, its run has only one point, has no segment,
        // and is dropped.
        if (start < values.Count - 1)
        {
            runs.Add(new BandRun(band, start, values.Count - 1));
        }

        return runs;
    }
}

/// <summary>
/// A single band's run of consecutive point indices along one flowline.
/// </summary>
public readonly struct BandRun
{
    public BandRun(int band, int start, int end)
    {
        Band = band;
        Start = start;
        End = end;
    }

    public int Band { get; }

    public int Start { get; }

    public int End { get; }

    /// <summary>
    /// Start and End are inclusive, so a shared boundary point is counted in both runs.
    /// </summary>
    public int PointCount => End - Start + 1;
}
