using System.Threading.Tasks;
using GalsaNex;

namespace Radiance;

/// <summary>
/// Sky patches seen through the vegetation canopy.
///
/// Fills each probe's <see cref="RadProbe.CanopySkyVf"/> row with, per canopy state,
/// <c>CF[k] = Σ<sub>sky</sub> VF × τ<sub>canopy</sub>[k]</c> over the sky patches that are not
/// blocked by opaque geometry and not already carried by the probe's solved view-factor row,
/// scaled to that row.
/// </summary>
public static class CanopySky
{
    // Patches this small contribute a negligible crown term against their shading cost.
    const double MinContribution = 1e-5;

    /// <param name="opaque">walls/ground/roofs only — a tree in the way would drop the very crown this computes.</param>
    public static void Compute(IReadOnlyList<RadProbe> probes, IReadOnlyList<RadPolygon> polys,
        IOcclusionTester opaque, CanopyTransmission canopy, CancellationToken ct = default)
    {
        // Sky patch indices are collected once and shared read-only by every parallel probe.
        int states = canopy.StateCount;
        var skyIdx = new List<int>();
        for (int j = 0; j < polys.Count; j++)
            if (polys[j].Type == RadiationSurfaceType.Sky) skyIdx.Add(j);

        // Each worker thread gets its own scratch list, which is passed into canopy.Transmissions
        // so it is not reallocated for each patch.
        Parallel.For(0, probes.Count, new ParallelOptions { CancellationToken = ct },
            () => new List<double>(),
            (i, _, scratch) =>
            {
                var probe = probes[i];
                var row = new float[states];
                // The row is assigned before any early return, so every probe ends up with a row
                // of length StateCount.
                probe.CanopySkyVf = row; // published even as 0 when the probe sees no sky at all
                var seg = probe.VFtoPolys;
                if (seg.Array == null) return scratch; // no solve this run — nothing to complete
                var pt = probe.Point;

                // Scale from the analytic form factor to this probe's solved view-factor row.
                double scale = RowScale(pt, seg, polys);
                if (scale <= 0) return scratch;

                var acc = new double[states];
                Span<float> trans = stackalloc float[states];
                foreach (int j in skyIdx)
                {
                    // A patch the solve already reached directly is skipped, so its view factor is
                    // not counted twice.
                    if (seg.Array[seg.Offset + j] > 0f) continue; // already carried by the solved row

                    double f = FormFactor(pt, polys[j], out var dir, out var r);
                    if (f < MinContribution) continue;
                    var poly = polys[j];
                    // Both ray ends are nudged 0.01 off the patch and the probe so neither surface
                    // hits itself. The probe-side offset is 0.01 along the unit direction.
                    var from = poly.Centroid + 0.01 * poly.Normal;
                    var to = pt + (0.01 / r) * (poly.Centroid - pt);
                    // Only opaque geometry blocks here; the crown enters through its transmission.
                    if (opaque.Occluded(from, to)) continue;
                    if (!canopy.Transmissions(pt, dir, trans, scratch)) continue;

                    // Each canopy state accumulates its own transmission-weighted form factor.
                    for (int k = 0; k < states; k++) acc[k] += f * trans[k];
                }

                for (int k = 0; k < states; k++) row[k] = (float)(acc[k] * scale);
                return scratch;
            },
            _ => { });
    }

    /// <summary>Normalised direction, distance and <c>area·cosθ/(4πr²)</c> onto polygon <paramref name="p"/>.</summary>
    static double FormFactor(Vec3 pt, RadPolygon p, out Vec3 dir, out double r)
    {
        var to = p.Centroid - pt;
        double r2 = to.X * to.X + to.Y * to.Y + to.Z * to.Z;
        dir = default;
        r = 0;
        // r² below 0.01 means r below 0.1.
        if (r2 < 0.01) return 0; // the probe sits on (or inside) the patch plane
        r = Math.Sqrt(r2);
        dir = to / r;
        // The cosine is negated because the patch normal must face back toward the probe.
        double cos = -Vec3.Dot(to, p.Normal) / r;
        if (cos < 1e-4) return 0; // viewed near-edge or from behind
        return cos / (4 * Math.PI * r2) * p.Area;
    }

    /// <summary>The row's scale: the first solved view factor divided by its analytic form factor.</summary>
    static double RowScale(Vec3 pt, ArraySegment<float> seg, IReadOnlyList<RadPolygon> polys)
    {
        // Relies on seg.Count matching the polygon count one to one; polys[i] is indexed by the
        // segment position.
        int n = seg.Count;
        for (int i = 0; i < n; i++)
        {
            float vf = seg.Array![seg.Offset + i];
            if (vf <= 0f) continue;
            double f = FormFactor(pt, polys[i], out _, out _);
            // The scale comes from the first solved patch with a usable analytic factor. A result
            // of 0 makes the caller leave the canopy row zeroed.
            if (f > 0) return vf / f;
        }
        return 0;
    }
}
