/*
 * Holds one run's annual MRT series per probe, alongside each probe's point and normal, checked
 * when it is built. The constructor requires one point per series, and one normal per series when
 * normals are given; otherwise it fills in straight-up normals. It then requires every series to
 * be non-empty and as long as the first. FromProbes builds a result from the probes that carry a
 * series.
 */
namespace Radiance;
using Vec3 = GalsaNex.Vec3;

/// <summary>
/// The annual MRT series of a run, one per probe, with each probe's point and normal.
/// Every probe shares one hour count.
/// </summary>
public sealed class MrtResult {
    /// <summary>Missing normals default to straight up.</summary>
    public MrtResult(ArraySegment<float>[] annualByProbe, IReadOnlyList<Vec3> points, IReadOnlyList<Vec3> normals = null) {
        AnnualByProbe = annualByProbe ?? throw new ArgumentNullException(nameof(annualByProbe));
        Points = points ?? throw new ArgumentNullException(nameof(points));
        if (points.Count != annualByProbe.Length)
            throw new ArgumentException($"One point per probe is required ({annualByProbe.Length} expected, got {points.Count}).", nameof(points));
        if (normals != null && normals.Count != annualByProbe.Length)
            throw new ArgumentException($"One normal per probe is required ({annualByProbe.Length} expected, got {normals.Count}).", nameof(normals));
        // The default array is allocated here with one (0,0,1) entry per probe, so Normals always
        // has ProbeCount entries.
        if (normals == null) {
            var up = new Vec3[annualByProbe.Length];
            for (int i = 0; i < up.Length; i++)
                up[i] = new Vec3(0, 0, 1);
            Normals = up;
        } else {
            Normals = normals;
        }
        // HourCount comes from the first series, and the loop checks all of them against it:
        // lengths 8760, 8760 and 8759 throw at probe 2, and an empty first series throws at probe
        // 0.
        HourCount = annualByProbe.Length != 0 ? annualByProbe[0].Count : 0;
        for (int i = 0; i < annualByProbe.Length; i++) {
            if (annualByProbe[i].Count == 0)
                throw new ArgumentException($"Probe {i} has no annual series.", nameof(annualByProbe));
            if (annualByProbe[i].Count != HourCount)
                throw new ArgumentException($"Every probe must share one hour count; probe {i} has {annualByProbe[i].Count}, " +
                                            $"expected {HourCount}.", nameof(annualByProbe));
        }
    }

    public ArraySegment<float>[] AnnualByProbe { get; }
    public IReadOnlyList<Vec3> Points { get; }
    public IReadOnlyList<Vec3> Normals { get; }
    public int ProbeCount => AnnualByProbe.Length;
    public int HourCount { get; }

    /// <summary>0 .. <see cref="HourCount"/> - 1, for consumers that select hours by index.</summary>
    public int[] AllHourIndices() {
        // A new array is allocated on every call, so callers may reorder or trim it freely.
        var hours = new int[HourCount];
        for (int i = 0; i < HourCount; i++)
            hours[i] = i;
        return hours;
    }

    /// <summary>Collects the probes that carry an annual series; null when there are none.</summary>
    public static MrtResult FromProbes(IReadOnlyList<RadProbe> probes) {
        if (probes == null) return null;
        var annual = new List<ArraySegment<float>>(probes.Count);
        var points = new List<Vec3>(probes.Count);
        var normals = new List<Vec3>(probes.Count);
        foreach (RadProbe probe in probes) {
            // Skipped probes add to none of the three lists, which keeps series, points and
            // normals aligned by index.
            if (probe == null || probe.Mrt.Count == 0) continue;
            annual.Add(probe.Mrt);
            points.Add(probe.Point);
            normals.Add(probe.Normal);
        }
        if (annual.Count == 0) return null;
        return new MrtResult(annual.ToArray(), points, normals);
    }
}
