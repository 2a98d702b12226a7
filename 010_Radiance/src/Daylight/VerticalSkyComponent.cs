using System;
using System.Collections.Generic;
using System.Threading;
using GalsaNex;

namespace Radiance.Daylight;

/// <summary>Per-point Vertical Sky Component result (percent 0–100).</summary>
public sealed class VscResult
{
    /// <summary>One VSC value per input point, percent (0–100).</summary>
    public double[] Vsc { get; init; } = [];

    /// <summary>Occlusion queries actually issued.</summary>
    public long RaysTraced { get; init; }

    /// <summary>Grid cells (directions) per point.</summary>
    public int SkyCells { get; init; }

    /// <summary>Points skipped because their normal was zero or pointed away from the sky.</summary>
    public int PointsFacingAwayFromSky { get; init; }
}

/// <summary>Vertical Sky Component on arbitrary receiver points, parallel and deterministic.</summary>
public static class VerticalSkyComponent
{
    /// <summary>
    /// VSC at each point = 100 · Σ over visible sky cells of weight_i · (direction·normal) / denominator,
    /// the weighting and denominator of <paramref name="grid"/> declaring the sky function.
    /// </summary>
    /// <remarks>
    /// Points are independent, so receivers shard across threads; each thread owns its scratch arrays,
    /// and results go to the matching index of the result array.
    /// </remarks>
    public static VscResult Solve(IOcclusionTester tester,
        IReadOnlyList<Vec3> points, IReadOnlyList<Vec3> normals,
        SkyIntegrationGrid? grid = null,
        double offset = 0.01, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tester);
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(normals);

        if (normals.Count != points.Count)
        {
            throw new ArgumentException("one normal per point", nameof(normals));
        }

        // Without a grid, the CIE overcast sky with the default band count is used.
        grid ??= SkyIntegrationGrid.CieOvercast();

        int pointCount = points.Count;
        var vsc = new double[pointCount];

        int cells = grid.Count;
        var dirs = grid.Directions;
        var weights = grid.Weights;
        double denominator = grid.UnobstructedHorizontal;

        int facingAway = 0;

        long raysTraced = ParallelPoints.Run(pointCount, (from, to) =>
        {
            // per-thread scratch, reused across this thread's points
            var blockDirs = new Vec3[cells];
            var blockWeight = new double[cells];
            var blockHit = new bool[cells];
            long rays = 0;
            int blockFacingAway = 0;

            for (int pt = from; pt < to; pt++)
            {
                // the occlusion ray starts just off the surface along the unit normal
                Vec3 normal = normals[pt];
                double nlen = normal.Length;

                // A zero normal has no direction to integrate over. Its VSC stays 0 and it is
                // counted as facing away.
                if (nlen <= 0)
                {
                    blockFacingAway++;
                    continue;
                }

                // Normalising first keeps the cosine weights and the surface offset independent of
                // the input normal's length.
                normal /= nlen;
                Vec3 point = points[pt];
                var start = new Vec3(
                    point.X + normal.X * offset,
                    point.Y + normal.Y * offset,
                    point.Z + normal.Z * offset);

                // visible sky cells: positive cosine against the unit normal; the cosine is kept for
                // the weight below
                int n = 0;
                for (int i = 0; i < cells; i++)
                {
                    double cos = Vec3.Dot(normal, dirs[i]);
                    // Cells behind or tangent to the surface contribute nothing and are not
                    // traced.
                    if (cos <= 0)
                    {
                        continue;
                    }

                    blockDirs[n] = dirs[i];
                    blockWeight[n] = weights[i] * cos;     // luminance · solid angle · Lambert cos
                    n++;
                }

                // With no cell in front of the surface, no rays are issued, the value stays 0 and
                // the point is counted.
                if (n == 0)
                {
                    blockFacingAway++;
                    continue;
                }

                // Only the first n entries of the scratch arrays are valid for this point; later
                // entries are stale from earlier points.
                tester.HitsAlongRayBatch(start,
                    blockDirs.AsSpan(0, n), blockHit.AsSpan(0, n));

                rays += n;

                double exitSum = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!blockHit[i])
                    {
                        exitSum += blockWeight[i];
                    }
                }

                // Dividing by the horizontal-plane total gives percent of an unobstructed
                // horizontal roof. For a vertical plane with no obstruction this reaches about
                // 39.6 under the overcast sky.
                vsc[pt] = 100.0 * exitSum / denominator;
            }

            // the per-thread tally adds once per block
            if (blockFacingAway > 0)
            {
                // The counter is shared across threads, so it must be added atomically.
                Interlocked.Add(ref facingAway, blockFacingAway);
            }

            return rays;
        }, ct);

        return new VscResult
        {
            Vsc = vsc,
            RaysTraced = raysTraced,
            SkyCells = cells,
            PointsFacingAwayFromSky = facingAway,
        };
    }

    /// <summary>Maximum VSC on an unobstructed vertical plane, percent.</summary>
    public static readonly double MaxOnVerticalPlane = 39.617707781930896;
}
