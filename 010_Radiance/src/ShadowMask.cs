using System.Numerics;

namespace Radiance;

/// <summary>
/// Time-resolved shading - whether each point sees the sun at each instant of a set.
/// Bit-packed: one bit per point per instant, so five thousand points over eight thousand
/// seven hundred and sixty instants is about five megabytes rather than forty-four million
/// bytes. The layout is point-major with the sample word innermost, so a point's lit count
/// is one popcount run over its contiguous words.
/// </summary>
public sealed class ShadowMask
{
    readonly ulong[] _bits;

    /// <summary>A mask for the given number of points and instants, all shaded.</summary>
    /// <exception cref="ArgumentOutOfRangeException">A negative count, or more words than an array can hold.</exception>
    public ShadowMask(int pointCount, int sampleCount)
    {
        if (pointCount < 0)
            throw new ArgumentOutOfRangeException(nameof(pointCount));
        if (sampleCount < 0)
            throw new ArgumentOutOfRangeException(nameof(sampleCount));
        PointCount = pointCount;
        SampleCount = sampleCount;
        // Rounds up to whole words: 100 instants need 2 words, and bits 36 to 63 of the second
        // word stay zero, so popcounts stay correct.
        WordsPerPoint = (sampleCount + 63) / 64;

        // The product is computed in long so that a count past int.MaxValue is caught here instead
        // of wrapping to a small or negative size.
        long words = (long)pointCount * WordsPerPoint;
        if (words > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(sampleCount),
                $"{pointCount:N0} points x {sampleCount:N0} instants needs {words:N0} words, "
                + "which is more than one array can hold.");
        // A new array is all zero bits, which is what makes a fresh mask start fully shaded.
        _bits = new ulong[words];
    }

    /// <summary>Points in the mask.</summary>
    public int PointCount { get; }

    /// <summary>Instants in the mask.</summary>
    public int SampleCount { get; }

    /// <summary>64-bit words per point: the innermost dimension of <see cref="Bits"/>.</summary>
    public int WordsPerPoint { get; }

    /// <summary>
    /// The raw words: point-major, sample s of point i in word <c>i * WordsPerPoint + s / 64</c>
    /// at bit <c>s % 64</c>, set iff it is lit. Exposed for callers that popcount at their
    /// own shape; everything else should go through the methods below.
    /// </summary>
    public ulong[] Bits => _bits;

    /// <summary>Total ray segments traced to build this; zero for a mask read rather than solved.</summary>
    public long RaysTraced { get; internal set; }

    /// <summary>Whether a point is lit at an instant; bounds-checked.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Either index is out of range.</exception>
    public bool IsLit(int point, int sample)
    {
        if ((uint)point >= (uint)PointCount)
            throw new ArgumentOutOfRangeException(nameof(point));
        if ((uint)sample >= (uint)SampleCount)
            throw new ArgumentOutOfRangeException(nameof(sample));
        // sample >> 6 and sample & 63 are s / 64 and s % 64 for the non-negative indices the range
        // checks allow; for example, sample 130 is word 2, bit 2.
        return (_bits[(long)point * WordsPerPoint + (sample >> 6)] >> (sample & 63) & 1UL) != 0UL;
    }

    /// <summary>
    /// Marks a point lit at an instant, for callers that build a mask themselves: OR a
    /// single bit. A fresh mask starts all-shaded, so this is the whole write surface.
    /// Not bounds-checked beyond the array's own indexing.
    /// </summary>
    public void SetLit(int point, int sample)
    {
        // Out-of-range indices here either throw from the array or, when sample lands past
        // SampleCount inside the last word, silently set a padding bit that LitSampleCount would
        // then count.
        _bits[(long)point * WordsPerPoint + (sample >> 6)] |= 1UL << (sample & 63);
    }

    /// <summary>In how many instants a point is lit; a popcount run.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="point"/> is out of range.</exception>
    public int LitSampleCount(int point)
    {
        if ((uint)point >= (uint)PointCount)
            throw new ArgumentOutOfRangeException(nameof(point));
        long at = (long)point * WordsPerPoint;
        int lit = 0;
        // This counts every word, padding bits included, so it relies on those bits staying zero.
        for (int w = 0; w < WordsPerPoint; w++)
            lit += BitOperations.PopCount(_bits[at + w]);
        return lit;
    }

    /// <summary>In how many points a sample is lit: a strided test, for reporting.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sample"/> is out of range.</exception>
    public int LitPointCount(int sample)
    {
        if ((uint)sample >= (uint)SampleCount)
            throw new ArgumentOutOfRangeException(nameof(sample));
        int word = sample >> 6;
        ulong bit = 1UL << (sample & 63);
        int lit = 0;
        // Reads one bit from each point's block, stepping WordsPerPoint words at a time, so the
        // cost grows with the point count rather than the sample count.
        for (int i = 0; i < PointCount; i++)
            if ((_bits[(long)i * WordsPerPoint + word] & bit) != 0)
                lit++;
        return lit;
    }

    /// <summary>The lit flag per point at one instant: what a single-hour picture reads; allocates.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sample"/> is out of range.</exception>
    public bool[] LitAt(int sample) => LitAt(sample, new bool[PointCount]);

    /// <summary>
    /// The lit flag per point at one instant, into a caller buffer (the first
    /// <see cref="PointCount"/> of it), so a per-hour viewer need not allocate per step.
    /// The returned array is <paramref name="into"/> itself; an over-long buffer is
    /// acceptable.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="sample"/> is out of range.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="into"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="into"/> is shorter than <see cref="PointCount"/>.</exception>
    public bool[] LitAt(int sample, bool[] into)
    {
        if ((uint)sample >= (uint)SampleCount)
            throw new ArgumentOutOfRangeException(nameof(sample));
        if (into is null)
            throw new ArgumentNullException(nameof(into));
        if (into.Length < PointCount)
            throw new ArgumentException($"buffer holds {into.Length:N0}, {PointCount:N0} needed", nameof(into));
        int word = sample >> 6;
        ulong bit = 1UL << (sample & 63);
        // Only the first PointCount entries are written; any entries beyond that in an over-long
        // buffer keep their earlier values.
        for (int i = 0; i < PointCount; i++)
            into[i] = (_bits[(long)i * WordsPerPoint + word] & bit) != 0;
        return into;
    }

    /// <summary>
    /// Sunlit hours per point: the sum of each lit instant's weight, where the weights are
    /// the instants' own durations (or any per-instant hours measure the caller supplies).
    /// One bit test per point and instant.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="hoursPer"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The weights are not one per instant.</exception>
    public double[] SunlitHours(IReadOnlyList<double> hoursPer)
    {
        if (hoursPer is null)
            throw new ArgumentNullException(nameof(hoursPer));
        if (hoursPer.Count != SampleCount)
            throw new ArgumentException("one weight per instant", nameof(hoursPer));

        double[] hours = new double[PointCount];
        for (int i = 0; i < PointCount; i++)
        {
            long at = (long)i * WordsPerPoint;
            double sum = 0;
            // Instants are tested one bit at a time rather than by popcount because every instant
            // can carry a different weight.
            for (int s = 0; s < SampleCount; s++)
                if ((_bits[at + (s >> 6)] >> (s & 63) & 1UL) != 0)
                    sum += hoursPer[s];
            hours[i] = sum;
        }
        return hours;
    }
}
