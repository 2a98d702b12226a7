using GalsaNex;

namespace Radiance;

/// <summary>
/// Builds view-factor matrix from probes (receivers) to polys (sources),
/// using an occlusion tester to screen visibility.
/// </summary>
public class ViewFactorSolver
{
    public List<string> UniqueSurfaceTypesInModel
    {
        get;
        private set;
    } = [];
    public ViewFactorSolver(IReadOnlyList<RadProbe> probes, IReadOnlyList<RadPolygon> polys)
    {
        Probes = probes;
        Polys = polys;
    }

    public IReadOnlyList<RadProbe> Probes { get; }
    public IReadOnlyList<RadPolygon> Polys { get; }

    private const double MinContribution = 1e-5;
    private const int RayBatch = 128;

    /// <summary>
    /// Contributions below this value are accepted without an occlusion ray
    /// (sky polygons are always tested). Zero sends every ray through the
    /// occlusion test.
    /// </summary>
    public double OcclusionSkipBelow { get; set; }

    int skyGridAzimuthBins = 48;
    /// <summary>Azimuth resolution of the sky-patch visibility grid.</summary>
    public int SkyGridAzimuthBins
    {
        get => skyGridAzimuthBins;
        set => skyGridAzimuthBins = value;
    }

    int skyGridAltitudeBins = 16;
    /// <summary>Altitude resolution of the sky-patch visibility grid.</summary>
    public int SkyGridAltitudeBins
    {
        get => skyGridAltitudeBins;
        set => skyGridAltitudeBins = value;
    }

    /// <summary>
    /// Shared sky-patch visibility: the sky polygons are sorted into an
    /// azimuth/altitude grid around each probe and one ray per occupied
    /// grid cell decides the visibility of every sky polygon in that cell.
    /// Where a cell's visibility differs from one of its neighbours, each
    /// sky polygon in it traces its own ray.
    /// </summary>
    public bool SharedSkyVisibility { get; set; }

    /// <summary>
    /// Calculates the unoccluded form factor between a probe point and poly 1 (p1).
    /// </summary>
    public double FFactorProbe(Vec3 probePt, RadPolygon p1, IOcclusionTester occlusion)
    {
        // The centroid stands in for the whole polygon, so this is a point-to-point estimate that
        // is only accurate when the polygon is small compared with its distance.
        var c12 = p1.Centroid;
        var n1 = p1.Normal;

        var r12 = c12 - probePt;
        double r2 = r12.X * r12.X + r12.Y * r12.Y + r12.Z * r12.Z;
        // Centroids closer than 0.1 (r² below 0.01) give no contribution, which keeps the 1/r²
        // term from exploding when a probe sits on or next to a surface.
        if (r2 < 0.01)
            return 0.0;

        double r = Math.Sqrt(r2);
        var r12Hat = r12 / r;

        // cos θ at source (polygon center) — facing away
        double cos1 = -Vec3.Dot(r12, n1) / r;
        // The dot product is negated because r12 points from the probe to the polygon, so a
        // polygon facing the probe has a normal opposing r12 and a positive cos1.
        if (cos1 < 0.0001)
            return 0.0;

        // Point-to-point solid angle approximation scaled by area
        double contrib = (cos1 / (4.0 * Math.PI * r2)) * p1.Area;

        // Below threshold, contributions are too small to matter
        if (contrib < MinContribution)
            return 0.0;

        // Small non-sky contributions are accepted without an occlusion ray.
        if (contrib < OcclusionSkipBelow && p1.Type != RadiationSurfaceType.Sky)
            return contrib;

        // Both ends are pushed 0.01 off their surfaces so the ray does not immediately hit the
        // polygon it starts on or the surface the probe lies on.
        var from = c12 + 0.01 * n1;
        var to = probePt + 0.01 * r12Hat;

        // A blocked ray zeroes the whole contribution; there is no partial occlusion here.
        if (occlusion.Occluded(from, to))
            return 0.0;

        return contrib;
    }

    /// <summary>
    /// Populates probe.VFtoPolys with view factors to every poly, using the given
    /// occlusion tester, each row normalized to sum 1. Probes are processed in
    /// parallel via Parallel.For.
    ///
    /// Rows are stored as float; computation stays in double.
    ///
    /// onProgress is an optional (done, total) callback, raised in
    /// approximately 5% steps from whichever thread finishes rows.
    /// </summary>
    public void BuildVFToProbes(IOcclusionTester occlusion, CancellationToken ct = default, Action<int, int>? onProgress = null)
    {
        // Parallel.For writes each probe row from its own thread, so rows are written once per run
        // and only the progress counter is shared.
        int total = Probes.Count;
        int n = Polys.Count;
        int done = 0;
        // Progress fires about every 5%: for 1000 probes the stride is 50, giving roughly 20
        // callbacks; Math.Max keeps the stride at least 1 when there are fewer than 20 probes.
        int stride = Math.Max(1, total / 20);

        // Poly data hoisted out of the loop into flat arrays.
        var cx = new double[n];
        var cy = new double[n];
        var cz = new double[n];
        var nx = new double[n];
        var ny = new double[n];
        var nz = new double[n];
        var aq = new double[n];
        var isSky = new bool[n];
        for (int j = 0; j < n; j++)
        {
            RadPolygon p = Polys[j];
            cx[j] = p.Centroid.X;
            cy[j] = p.Centroid.Y;
            cz[j] = p.Centroid.Z;
            nx[j] = p.Normal.X;
            ny[j] = p.Normal.Y;
            nz[j] = p.Normal.Z;
            // aq folds the 1/(4π) factor into the area, so a contribution becomes cos1·aq/r². A 4π
            // m² polygon 2 m away, facing the probe head-on, gives 1·1/4 = 0.25.
            aq[j] = p.Area / (4.0 * Math.PI);
            isSky[j] = p.Type == RadiationSurfaceType.Sky;
        }

        // Shared sky visibility: sky polygons are handled per probe by the
        // sky-patch grid instead of one ray each.
        int[]? skyIndices = null;
        // With shared visibility, sky indices are gathered once here, and the main loop below
        // skips every sky polygon so that each one is counted only by FillSkyShared.
        if (SharedSkyVisibility)
        {
            var skyList = new List<int>();
            for (int j = 0; j < n; j++)
                if (isSky[j]) skyList.Add(j);
            skyIndices = skyList.ToArray();
        }

        // Each of the total rows has n float slots. The third argument is passed straight through
        // to FloatRowSlab and is not interpreted here.
        var slab = new FloatRowSlab(total, n, 134217728);
        System.Threading.Tasks.Parallel.For(
            0, total,
            new System.Threading.Tasks.ParallelOptions { CancellationToken = ct },
            i =>
        {
            var probe = Probes[i];
            // The row is a shared backing array plus an offset, and every write must add rowOff.
            // Slots that are skipped keep their initial value and are never written.
            var (row, rowOff) = slab.RawRow(i);
            var probePt = probe.Point;
            double px = probePt.X, py = probePt.Y, pz = probePt.Z;

            double skipBelow = OcclusionSkipBelow;
            double rowSum = 0;
            // Occlusion rays are collected per probe row and tested in
            // batches of RayBatch rays.
            Span<Vec3> batchFrom = stackalloc Vec3[RayBatch];
            Span<Vec3> batchTo = stackalloc Vec3[RayBatch];
            // These stackalloc buffers are sized to RayBatch and live for the lambda call, so each
            // parallel iteration has its own batch. The FlushRays call must happen before batched
            // reaches RayBatch + 1.
            Span<bool> batchBlocked = stackalloc bool[RayBatch];
            Span<int> batchSlot = stackalloc int[RayBatch];
            Span<double> batchContrib = stackalloc double[RayBatch];
            int batched = 0;

            for (int j = 0; j < n; j++)
            {
                if (skyIndices != null && isSky[j]) continue;

                double dx = cx[j] - px, dy = cy[j] - py, dz = cz[j] - pz;
                double r2 = dx * dx + dy * dy + dz * dz;

                if (r2 < 0.01) continue;
                // This rejects early using only the area: since cos1 ≤ 1, aq/r² below
                // MinContribution means the contribution can never reach it, and the square root
                // is skipped.
                if (aq[j] < MinContribution * r2) continue;

                double cosTheta = dx * nx[j] + dy * ny[j] + dz * nz[j];
                // A non-negative dot product means the polygon faces away from the probe, or is
                // edge-on to it.
                if (cosTheta >= 0) continue;

                double r = Math.Sqrt(r2);
                double cos1 = -cosTheta / r;
                if (cos1 < 0.0001) continue;

                double contrib = cos1 * aq[j] / r2;
                if (contrib < MinContribution) continue;

                // Non-sky contributions below the skip threshold are
                // accepted without a ray.
                if (contrib < skipBelow && !isSky[j])
                {
                    // The value is kept unnormalised until the end of the row; rowSum must include
                    // it so that the later scaling stays consistent.
                    row[rowOff + j] = (float)contrib;
                    rowSum += contrib;
                    continue;
                }

                // The target end is moved 0.01 toward the polygon along the unit direction, which
                // matches the offset used in FFactorProbe.
                double rInv = 0.01 / r;
                batchFrom[batched] = new Vec3(cx[j] + 0.01 * nx[j], cy[j] + 0.01 * ny[j], cz[j] + 0.01 * nz[j]);
                batchTo[batched] = new Vec3(px + rInv * dx, py + rInv * dy, pz + rInv * dz);
                batchSlot[batched] = j;
                batchContrib[batched] = contrib;

                if (++batched == RayBatch)
                {
                    FlushRays(occlusion, batchFrom, batchTo, batchBlocked, batchSlot,
                        batchContrib, batched, row, rowOff, ref rowSum);
                    batched = 0;
                }
            }

            // Any partial batch left after the loop is flushed here; without this, the last up to
            // 127 rays per row would be lost.
            if (batched > 0)
                FlushRays(occlusion, batchFrom, batchTo, batchBlocked, batchSlot,
                    batchContrib, batched, row, rowOff, ref rowSum);

            if (skyIndices is { Length: > 0 })
                rowSum += FillSkyShared(probePt, skyIndices, occlusion, row, rowOff);

            // Normalisation makes the row sum to 1 over the visible polygons. A row with nothing
            // visible stays at zero rather than dividing by zero.
            if (rowSum > 0)
            {
                double inv = 1.0 / rowSum;
                for (int j = 0; j < n; j++)
                    row[rowOff + j] = (float)(row[rowOff + j] * inv);
            }

            // VFtoPolys is set only after normalisation, so any reader sees a finished row.
            probe.VFtoPolys = slab.Row(i);

            if (onProgress is not null)
            {
                int completed = System.Threading.Interlocked.Increment(ref done);
                if (completed % stride == 0 || completed == total)
                    onProgress(completed, total);
            }
        });

        // This runs after Parallel.For returns, so every row is complete. A cancellation throws
        // before this point and leaves the totals untouched.
        FindPolysSeenByProbes();
    }

    /// <summary>
    /// Tests one batch of occlusion rays and writes the contributions of
    /// the unblocked ones into the row.
    /// </summary>
    static void FlushRays(IOcclusionTester occlusion,
        ReadOnlySpan<Vec3> from, ReadOnlySpan<Vec3> to, Span<bool> blocked,
        ReadOnlySpan<int> slots, ReadOnlySpan<double> contrib, int count,
        float[] row, int off, ref double sum)
    {
        // Only the first count entries are valid; the buffers can still hold stale data from an
        // earlier batch beyond count.
        occlusion.OccludedBatch(from[..count], to[..count], blocked[..count]);
        for (int k = 0; k < count; k++)
        {
            if (blocked[k]) continue;
            row[off + slots[k]] = (float)contrib[k];
            sum += contrib[k];
        }
    }

    /// <summary>
    /// Sky visibility for one probe from the sky-patch grid. The sky polygon
    /// nearest each occupied cell's centre is its ray target, so one ray
    /// decides the visibility of the whole cell.
    /// </summary>
    double FillSkyShared(Vec3 probePt, int[] skyIndices,
        IOcclusionTester occlusion, float[] row, int off)
    {
        int azBins = SkyGridAzimuthBins, altBins = SkyGridAltitudeBins;
        int cells = azBins * altBins;
        var contrib = new double[skyIndices.Length];
        var cell = new int[skyIndices.Length];
        var repPoly = new int[cells];
        var repCell = new double[cells];
        // repCell holds the squared distance from each cell's centre in (azimuth radians, altitude
        // sine) space. A value of -1 in repPoly marks a cell with no sky polygon.
        for (int ci = 0; ci < cells; ci++) { repPoly[ci] = -1; repCell[ci] = double.MaxValue; }

        for (int si = 0; si < skyIndices.Length; si++)
        {
            var p = Polys[skyIndices[si]];
            var r12 = p.Centroid - probePt;
            double r2 = r12.X * r12.X + r12.Y * r12.Y + r12.Z * r12.Z;
            // A cell of -1 marks a polygon that contributes nothing. The final loop skips these
            // through contrib ≤ 0, before cell is ever read.
            if (r2 < 0.01) { contrib[si] = 0; cell[si] = -1; continue; }
            double r = Math.Sqrt(r2);
            double cos1 = -Vec3.Dot(r12, p.Normal) / r;
            if (cos1 < 0.0001) { contrib[si] = 0; cell[si] = -1; continue; }
            contrib[si] = cos1 / (4.0 * Math.PI * r2) * p.Area;
            if (contrib[si] < MinContribution) { contrib[si] = 0; cell[si] = -1; continue; }

            double azimuth = Math.Atan2(r12.Y, r12.X);
            // Altitude is the sine of the elevation (z/r), so the altitude bins are equal in sine,
            // not in angle. Directions below the horizon fall into bin 0.
            double altitude = r12.Z / r;
            // Azimuth in [-π, π] maps to [0, azBins). The Min catches azimuth = π, which would
            // otherwise index azBins. With 48 bins, azimuth 0 falls into bin 24.
            int az = Math.Min((int)((azimuth + Math.PI) / (2 * Math.PI) * azBins), azBins - 1);
            int alt = Math.Min((int)(Math.Max(0, altitude) * altBins), altBins - 1);
            int ci = alt * azBins + az;
            cell[si] = ci;
            double cellAzimuth = (az + 0.5) / azBins * 2 * Math.PI - Math.PI;
            double cellAltitude = (alt + 0.5) / altBins;
            double daz = azimuth - cellAzimuth;
            double dalt = Math.Max(0, altitude) - cellAltitude;
            double d2 = daz * daz + dalt * dalt;
            if (d2 < repCell[ci]) { repCell[ci] = d2; repPoly[ci] = si; }
        }

        var seen = new bool[cells];
        var blocked = new bool[cells];
        for (int ci = 0; ci < cells; ci++)
        {
            int rep = repPoly[ci];
            if (rep < 0) continue;
            seen[ci] = true;
            blocked[ci] = SkyRayBlocked(probePt, skyIndices[rep], occlusion);
        }

        // Mark every seen cell whose visibility differs from a seen cardinal
        // neighbor; its faces are traced individually.
        var mixed = new bool[cells];
        for (int alt = 0; alt < altBins; alt++)
            for (int az = 0; az < azBins; az++)
            {
                int ci = alt * azBins + az;
                if (!seen[ci]) continue;
                bool isBlocked = blocked[ci];
                // Azimuth wraps, so bin 0 and bin azBins-1 are neighbours. Altitude does not wrap;
                // its neighbours are guarded by the alt > 0 and alt < altBins - 1 checks.
                int east = alt * azBins + (az == 0 ? azBins - 1 : az - 1);
                int west = alt * azBins + (az == azBins - 1 ? 0 : az + 1);
                int south = ci - azBins;
                int north = ci + azBins;
                if ((seen[east] && blocked[east] != isBlocked) || (seen[west] && blocked[west] != isBlocked)
                    || (alt > 0 && seen[south] && blocked[south] != isBlocked)
                    || (alt < altBins - 1 && seen[north] && blocked[north] != isBlocked))
                    mixed[ci] = true;
            }

        double sum = 0;
        for (int si = 0; si < skyIndices.Length; si++)
        {
            if (contrib[si] <= 0) continue;
            int ci = cell[si];
            bool visible;
            // Polygons in a mixed cell, or polygons with no cell, trace their own ray. All other
            // polygons inherit the result of their cell's representative ray.
            if (ci < 0 || mixed[ci])
                visible = !SkyRayBlocked(probePt, skyIndices[si], occlusion);
            else
                visible = seen[ci] && !blocked[ci];
            if (!visible) continue;
            row[off + skyIndices[si]] = (float)contrib[si];
            sum += contrib[si];
        }
        return sum;
    }

    bool SkyRayBlocked(Vec3 probePt, int polyIndex, IOcclusionTester occlusion)
    {
        var p = Polys[polyIndex];
        var r12 = p.Centroid - probePt;
        double r = Math.Sqrt(r12.X * r12.X + r12.Y * r12.Y + r12.Z * r12.Z);
        var hat = r12 / r;
        var from = p.Centroid + 0.01 * p.Normal;
        var to = probePt + 0.01 * hat;
        return occlusion.Occluded(from, to);
    }

    /// <summary>
    /// Builds, for each probe, a surface type - view factor dictionary
    /// from the probes' VFtoPolys rows.
    /// </summary>
    public void BuildVFToProbesByMaterial()
    {

        List<RadiationSurfaceType> uniqueTypes = [.. Polys.Select(s => s.Type).Distinct()];
        UniqueSurfaceTypesInModel = [.. uniqueTypes.Select(t => t.ToString())];

        var typeByEnum = new Dictionary<RadiationSurfaceType, int>(uniqueTypes.Count);
        for (int t = 0; t < uniqueTypes.Count; t++)
            typeByEnum[uniqueTypes[t]] = t;
        var polyTypeIndices = new int[Polys.Count];
        for (int j = 0; j < Polys.Count; j++)
            polyTypeIndices[j] = typeByEnum[Polys[j].Type];
        int typeCount = UniqueSurfaceTypesInModel.Count;

        Parallel.For(0, Probes.Count, i =>
        {
            var probe = Probes[i];
            probe.VFtoMaterial = new(typeCount);

            // One streaming pass over the row into per-type buckets.
            var segment = probe.VFtoPolys;
            // Rows from FloatRowSlab share one array, so the index is offset by segment.Offset.
            var vfRow = segment.Array;
            int rowOffset = segment.Offset;
            var byType = new double[typeCount];
            double total = 0;
            for (int j = 0; j < segment.Count; j++)
            {
                double vf = vfRow![rowOffset + j];
                // Surface types are mapped to dense indices once, outside the parallel loop, so
                // the inner loop only indexes an array.
                byType[polyTypeIndices[j]] += vf;
                total += vf;
            }

            // Renormalising here makes the per-type shares sum to 1 even if the row was not
            // already normalised. A row that sums to zero still lists every type, each with a
            // value of 0.
            if (total > 0)
            {
                double scale = 1.0 / total;
                for (int t = 0; t < typeCount; t++)
                    probe.VFtoMaterial.Add(UniqueSurfaceTypesInModel[t], byType[t] * scale);
            }
            else
                for (int t = 0; t < typeCount; t++)
                    probe.VFtoMaterial.Add(UniqueSurfaceTypesInModel[t], 0);
        });
    }

    /// <summary>
    /// For each poly, sums up how much "view factor" it gets across all probes.
    /// </summary>
    public void FindPolysSeenByProbes()
    {
        int n = Polys.Count;
        double[] totals = new double[n];
        object mergeLock = new();

        Parallel.For(
            0,
            Probes.Count,
            () => new double[n],
            (i, _, local) =>
            {
                var segment = Probes[i].VFtoPolys;
                var row = segment.Array;
                // A probe whose row was never built adds nothing, but it still counts in the
                // division by Probes.Count below.
                if (row is null) return local;
                int off = segment.Offset;
                for (int j = 0; j < n; j++)
                    local[j] += row[off + j];
                return local;
            },
            local =>
            {
                lock (mergeLock)
                {
                    for (int j = 0; j < n; j++)
                        totals[j] += local[j];
                }
            });

        for (int j = 0; j < n; j++)
        {
            double newSeen = Polys[j].SeenByProbes + totals[j];
            // A zero total is skipped so that its value is left untouched. This also avoids a 0/0
            // when there are no probes.
            if (newSeen == 0d)
                continue;

            // The previous SeenByProbes is added before dividing, so calling this method twice
            // folds the earlier average into the new result.
            Polys[j].SeenByProbes = newSeen / Probes.Count;
        }
    }
}
