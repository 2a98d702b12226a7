namespace Radiance;

/// <summary>
/// A solved <see cref="ShadowMask"/> together with the points and sun samples it was
/// solved for, plus the summaries that viewers and reports read from it.
/// </summary>
public sealed class ShadowResult
{
    /// <exception cref="ArgumentNullException"><paramref name="points"/>, <paramref name="samples"/> or <paramref name="mask"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The mask's shape disagrees with the points or samples.</exception>
    public ShadowResult(
        IReadOnlyList<GalsaNex.Vec3> points,
        IReadOnlyList<SunSample> samples,
        ShadowMask mask,
        string? weatherName = null,
        int triangleCount = 0)
    {
        Points = points ?? throw new ArgumentNullException(nameof(points));
        Samples = samples ?? throw new ArgumentNullException(nameof(samples));
        Mask = mask ?? throw new ArgumentNullException(nameof(mask));
        // The shapes are checked up front so that later index arithmetic, which goes by
        // Points.Count and Samples.Count, agrees with the mask's own layout.
        if (mask.PointCount != points.Count)
            throw new ArgumentException($"mask holds {mask.PointCount:N0} points, {points.Count:N0} were given", nameof(mask));
        if (mask.SampleCount != samples.Count)
            throw new ArgumentException($"mask holds {mask.SampleCount:N0} instants, {samples.Count:N0} were given", nameof(mask));
        // A missing name is stored as empty, so WeatherName is never null.
        WeatherName = weatherName ?? "";
        TriangleCount = triangleCount;
    }

    /// <summary>The points the mask was solved for.</summary>
    public IReadOnlyList<GalsaNex.Vec3> Points { get; }

    /// <summary>The sun samples the mask was solved for.</summary>
    public IReadOnlyList<SunSample> Samples { get; }

    /// <summary>Lit flag per point and sample.</summary>
    public ShadowMask Mask { get; }

    /// <summary>Name of the weather source; empty if none was given.</summary>
    public string WeatherName { get; }

    /// <summary>Triangles in the occluding scene.</summary>
    public int TriangleCount { get; }

    /// <summary>Points in the result.</summary>
    public int PointCount => Points.Count;

    /// <summary>Samples in the result.</summary>
    public int SampleCount => Samples.Count;

    /// <summary>Every sample index, in order.</summary>
    public int[] AllSampleIndices()
    {
        int[] all = new int[SampleCount];
        for (int s = 0; s < SampleCount; s++)
            all[s] = s;
        return all;
    }

    /// <summary>
    /// The indices of the samples that fall in any of the given one-based hours of the
    /// year; every sample when none are given.
    /// </summary>
    public int[] SampleIndicesForHoys(IReadOnlyList<int>? oneBasedHoys)
    {
        if (oneBasedHoys == null || oneBasedHoys.Count == 0)
            return AllSampleIndices();

        // Hours below 1 are dropped; the set turns one-based hours into the zero-based form
        // HourOfYear returns, and duplicate hours collapse into one.
        var wanted = new HashSet<int>();
        foreach (int hoy in oneBasedHoys)
            if (hoy >= 1)
                wanted.Add(hoy - 1);

        var indices = new List<int>();
        // Samples with a default time stamp map to -1 and so never match. If every requested hour
        // was dropped, this returns an empty array rather than all samples.
        for (int s = 0; s < SampleCount; s++)
            if (wanted.Contains(SolarIrradiation.HourOfYear(Samples[s].Local)))
                indices.Add(s);
        return indices.ToArray();
    }

    /// <summary>Sunlit hours per point, weighting each lit sample by its own duration.</summary>
    public double[] SunlitHours()
    {
        double[] hoursPer = new double[SampleCount];
        for (int s = 0; s < SampleCount; s++)
            hoursPer[s] = Samples[s].Hours;
        return Mask.SunlitHours(hoursPer);
    }

    /// <summary>
    /// Fraction of the given samples (every sample when <see langword="null"/>) in which
    /// each point is lit; zero everywhere for an empty selection.
    /// </summary>
    public double[] LitFraction(int[]? sampleIndices)
    {
        int[] indices = sampleIndices ?? AllSampleIndices();
        double[] fraction = new double[PointCount];
        if (indices.Length == 0)
            return fraction;

        // The full, ordered selection takes the popcount path.
        bool all = indices.Length == SampleCount;
        // Only the exact sequence 0, 1, ..., SampleCount-1 counts as the full selection; a
        // reordered or duplicated list of the same length falls through to the per-bit loop.
        for (int k = 0; all && k < indices.Length; k++)
            all = indices[k] == k;

        if (all)
        {
            for (int i = 0; i < PointCount; i++)
                fraction[i] = (double)Mask.LitSampleCount(i) / SampleCount;
            return fraction;
        }

        // Duplicate indices are counted each time they appear, both as lit and in the denominator.
        // IsLit throws for an index that is out of range.
        for (int i = 0; i < PointCount; i++)
        {
            int lit = 0;
            for (int k = 0; k < indices.Length; k++)
                if (Mask.IsLit(i, indices[k]))
                    lit++;
            // The denominator is the selection size, not the sample count, so the fraction is
            // relative to the chosen subset.
            fraction[i] = (double)lit / indices.Length;
        }
        return fraction;
    }

    /// <summary>Lit point count for each of the given samples (every sample when <see langword="null"/>).</summary>
    public int[] LitCountPerSample(int[]? sampleIndices)
    {
        int[] indices = sampleIndices ?? AllSampleIndices();
        int[] counts = new int[indices.Length];
        for (int k = 0; k < indices.Length; k++)
            counts[k] = Mask.LitPointCount(indices[k]);
        return counts;
    }
}
