using System;
using System.Collections.Generic;
using System.Threading;
using GalsaNex;

namespace Radiance;

/// <summary>
/// Visibility solves over a BVH built once over the context: openness, the
/// share of rays in a cone about each point's normal that escape the context,
/// and target visibility, the share of samples on a target each observer
/// point can see.
/// </summary>
public static class ViewshedSolver
{
    /// <summary>Cap on the shared direction table, in entries.</summary>
    public const int MaxTableSize = 1_000_000;

    static bool IsFinite(Vec3 v) =>
        !double.IsNaN(v.X) && !double.IsNaN(v.Y) && !double.IsNaN(v.Z)
        && !double.IsInfinity(v.X) && !double.IsInfinity(v.Y) && !double.IsInfinity(v.Z);

    /// <summary>
    /// Coordinates the traversal can represent: finite and within single
    /// precision range on every axis.
    /// </summary>
    static bool IsTraceablePosition(Vec3 v) =>
        IsFinite(v)
        && Math.Abs(v.X) <= float.MaxValue
        && Math.Abs(v.Y) <= float.MaxValue
        && Math.Abs(v.Z) <= float.MaxValue;

    /// <summary>An axis the cone span is stable about: unit length or the
    /// measure is meaningless.</summary>
    static bool IsUsableAxis(Vec3 unitized) =>
        !double.IsNaN(unitized.X) && !double.IsNaN(unitized.Y) && !double.IsNaN(unitized.Z)
        && !double.IsInfinity(unitized.X) && !double.IsInfinity(unitized.Y) && !double.IsInfinity(unitized.Z)
        && unitized.Length >= 0.5;

    /// <summary>
    /// The cone axis for a point: its unitized normal, or the world up axis
    /// when the normal is absent or cannot be unitized.
    /// </summary>
    public static Vec3 ResolveAxis(Vec3? normal) =>
        normal is Vec3 n && IsUsableAxis(n.Unitized())
            ? n.Unitized()
            // Fixed world up, not any point's own normal.
            : new Vec3(0, 0, 1);

    /// <summary>Ray origin: the point moved <paramref name="offset"/> along
    /// the axis.</summary>
    public static Vec3 ConeOrigin(Vec3 point, Vec3 axis, double offset) =>
        new Vec3(point.X + axis.X * offset, point.Y + axis.Y * offset, point.Z + axis.Z * offset);

    /// <summary>
    /// Deterministic Fibonacci-spiral unit directions over the full sphere. The
    /// cone cull is per point (dot with the point's axis), so one sphere set
    /// serves all points.
    /// </summary>
    public static Vec3[] FibonacciSphere(int count)
    {
        // A zero or negative count yields no directions rather than throwing, so callers see an
        // empty table.
        if (count <= 0)
            return Array.Empty<Vec3>();

        // The golden angle in radians, about 2.39996; stepping phi by it keeps successive
        // directions from lining up in meridians.
        double goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));
        var dirs = new Vec3[count];
        for (int i = 0; i < count; i++)
        {
            // Z runs from just under +1 to just over -1 in equal steps of 2/count, so each
            // direction covers an equal band of the sphere. With count 4: z is 0.75, 0.25, -0.25,
            // -0.75.
            double z = 1.0 - ((2.0 * i) + 1.0) / count;
            // The clamp at zero stops a tiny negative from rounding making Sqrt return NaN.
            double radius = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
            double phi = i * goldenAngle;
            dirs[i] = new Vec3(radius * Math.Cos(phi), radius * Math.Sin(phi), z);
        }
        return dirs;
    }

    /// <summary>
    /// Openness per point from a BVH the caller built over the context: the
    /// share of the shared sphere directions with dot(dir, axis) &gt;= cos(halfAngle)
    /// that are not occluded. The axis is the point's normal, or world +Z
    /// (see <see cref="ResolveAxis"/>).
    /// <para>
    /// A point whose normal could not be resolved is counted in
    /// <see cref="ViewshedResult.DegenerateNormals"/>.
    /// </para>
    /// </summary>
    /// <param name="bvh">Context BVH, owned by the caller.</param>
    /// <param name="normals">Optional, one per point (or null for Z-up).</param>
    /// <param name="offset">Origin nudge along the point's axis.</param>
    /// <param name="maxDistance">Only geometry this close counts as
    /// occlusion; infinite measures against everything.</param>
    /// <exception cref="ArgumentException">
    /// An observer point that is non-finite or beyond float range, a direction
    /// table past <see cref="MaxTableSize"/>, or a cone narrow enough to
    /// underflow to zero area.
    /// </exception>
    public static ViewshedResult SolveOpenness(
        ShadowBvh bvh,
        IReadOnlyList<Vec3> points,
        IReadOnlyList<Vec3>? normals,
        double coneHalfAngleDeg,
        int raysPerCone,
        double offset = 0.01,
        double maxDistance = double.PositiveInfinity,
        CancellationToken ct = default)
    {
        if (bvh is null)
            throw new ArgumentNullException(nameof(bvh));
        if (points is null || points.Count == 0)
            return new ViewshedResult();
        // An empty normals list is treated the same as null, so every point then uses world up.
        if (normals is not null && normals.Count > 0 && normals.Count != points.Count)
            throw new ArgumentException(
                $"{normals.Count} normal(s) for {points.Count} point(s) — one per point, or none.");
        // Written as a negated range test so a NaN half-angle also fails.
        if (!(coneHalfAngleDeg > 0.0 && coneHalfAngleDeg <= 180.0))
            throw new ArgumentException("Cone half-angle must be in (0, 180] degrees.");
        // An infinite offset or maxDistance passes this check; only NaN is rejected here.
        if (double.IsNaN(offset) || double.IsNaN(maxDistance))
            throw new ArgumentException("Offset and Max Distance must be numbers.");

        // Validate every observer point before anything is cast from it, and
        // name the first offender.
        for (int i = 0; i < points.Count; i++)
        {
            if (!IsTraceablePosition(points[i]))
                throw new ArgumentException(
                    $"Observer point {i} is not a traceable location ({points[i]}) — it is NaN, " +
                    "infinite, or beyond float range (Rhino's Point3d.Unset, which any failed projection or intersection returns). " +
                    "Such a point misses every triangle and reads openness 1.0, indistinguishable from a genuinely open location. Cull invalid points upstream.");
        }

        // Anything below one ray is raised to one rather than rejected.
        if (raysPerCone < 1)
            raysPerCone = 1;

        double halfRad = coneHalfAngleDeg * Math.PI / 180.0;
        double cosHalf = Math.Cos(halfRad);
        // The cone's share of the full sphere, not steradians: a 90° half-angle gives 0.5 and 180°
        // gives 1.0.
        double coneSolidAngle = (1.0 - cosHalf) / 2.0;

        // The sphere table must hold about raysPerCone directions inside the
        // cone; a cone whose share of the sphere underflows to zero cannot.
        if (coneSolidAngle <= 0.0)
            throw new ArgumentException(
                $"A {coneHalfAngleDeg.ToString("0.#####e0", System.Globalization.CultureInfo.InvariantCulture)}° cone is too narrow to sample: its solid angle underflows to zero, " +
                "so no direction can fall inside it and every point would read 0.0 without being measured. " +
                "Reduce Rays or widen the cone.");

        // Only this share of the uniform sphere table falls in the cone, so the table is scaled up
        // to leave about raysPerCone inside. For example, 100 rays in a 60° cone (share 0.25) need
        // 400 entries.
        double tableWanted = raysPerCone / coneSolidAngle;
        if (tableWanted > MaxTableSize)
            throw new ArgumentException(
                $"A {coneHalfAngleDeg.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}° cone at {raysPerCone:N0} rays per cone needs a direction table of {tableWanted:0.#e0} entries " +
                $"(cap {MaxTableSize:N0}). Reduce Rays or widen the cone.");

        // The shared sphere directions — identical structure per point; the
        // cone cull is the dot-product test against the per-point axis.
        Vec3[] dirs = FibonacciSphere((int)Math.Ceiling(tableWanted));
        // Rays are built once and shared read-only across all worker tasks.
        var sunRays = new ShadowBvh.SunRay[dirs.Length];
        for (int d = 0; d < dirs.Length; d++)
            sunRays[d] = new ShadowBvh.SunRay(dirs[d]);

        bool hasNormals = normals is not null && normals.Count > 0;

        // The bounded test is only taken when maxDistance is finite.
        bool bounded = !double.IsPositiveInfinity(maxDistance);

        var openness = new double[points.Count];
        // Points with no direction inside their cone, which fall back to 0.0.
        // Incremented lock-free across worker tasks.
        int zeroRayPoints = 0;
        // Points whose normal could not be resolved (ResolveAxis falls back
        // to world up).
        int degenerateNormals = 0;

        // Directions inside the cone about the first point's axis.
        Vec3 firstAxis = ResolveAxis(hasNormals ? normals![0] : null);
        // Reported count only; each point's own count can differ by a few, because the spiral is
        // not symmetric about every axis.
        int firstCone = 0;
        for (int d = 0; d < dirs.Length; d++)
            if (Vec3.Dot(dirs[d], firstAxis) >= cosHalf) firstCone++;

        // Each point is tested from its position plus offset along its axis.
        long rays = ParallelPoints.Run(points.Count, (from, to) =>
        {
            long traced = 0;
            for (int i = from; i < to; i++)
            {
                Vec3? normal = hasNormals ? normals![i] : null;
                Vec3 axis = ResolveAxis(normal);
                // Counted separately from the axis resolution, since ResolveAxis hides whether it
                // fell back.
                if (hasNormals && !IsUsableAxis(normals![i].Unitized()))
                    Interlocked.Increment(ref degenerateNormals);
                Vec3 origin = ConeOrigin(points[i], axis, offset);

                long conePass = 0;
                long openCount = 0;
                for (int d = 0; d < dirs.Length; d++)
                {
                    // Cone test against this point's own axis.
                    if (Vec3.Dot(dirs[d], axis) < cosHalf)
                        continue;
                    conePass++;
                    traced++;

                    // 0.0001 is the near distance below which hits are ignored, so the surface at
                    // the origin does not block its own rays.
                    bool occluded = bounded
                        ? bvh.IsOccludedWithin(origin, sunRays[d], maxDistance, 0.0001)
                        : bvh.IsOccluded(origin, sunRays[d], 0.0001);
                    if (!occluded)
                        openCount++;
                }
                // A point with no in-cone direction reads 0.0, which looks like full enclosure;
                // PointsWithoutConeRays is the only way to tell them apart.
                openness[i] = conePass > 0 ? (double)openCount / conePass : 0.0;
                if (conePass == 0)
                    Interlocked.Increment(ref zeroRayPoints);
            }
            return traced;
        }, ct);

        return new ViewshedResult
        {
            Openness = openness,
            ConeDirections = firstCone,
            PointsWithoutConeRays = zeroRayPoints,
            DegenerateNormals = degenerateNormals,
            RaysTraced = rays,
        };
    }

    /// <summary>
    /// Share of samples on a target each observer point can see, with the
    /// context and the target itself as occluders.
    /// </summary>
    /// <param name="targetTriangles">Target triangles, nine coordinates each.</param>
    public static ViewTargetResult SolveTargetVisibility(
        ShadowBvh context,
        double[] targetTriangles,
        IReadOnlyList<Vec3> points,
        int targetSamples = 64,
        double offset = 0.01,
        double maxDistance = double.PositiveInfinity,
        CancellationToken ct = default)
    {
        if (context is null)
            throw new ArgumentNullException(nameof(context));
        if (points is null || points.Count == 0)
            return new ViewTargetResult();
        // Only a whole first triangle is required; trailing coordinates beyond a multiple of nine
        // are ignored by sampling.
        if (targetTriangles is null || targetTriangles.Length < 9)
            throw new ArgumentException("The target needs at least one triangle.", nameof(targetTriangles));
        if (double.IsNaN(offset) || double.IsNaN(maxDistance))
            throw new ArgumentException("Offset and Max Distance must be numbers.");

        for (int i = 0; i < points.Count; i++)
        {
            if (!IsTraceablePosition(points[i]))
                throw new ArgumentException(
                    $"Observer point {i} is not a traceable location ({points[i]}) — NaN, " +
                    "infinite, or beyond float range (Rhino's Point3d.Unset). Every distance from it fails both the too-close and the too-far test, so the point is rated against rays that were never really cast.");
        }

        for (int c = 0; c < targetTriangles.Length; c++)
        {
            if (double.IsNaN(targetTriangles[c]) || double.IsInfinity(targetTriangles[c]))
                throw new ArgumentException(
                    $"The target's coordinate {c} is not a finite number — a NaN sample is counted " +
                    "as visible by every observer, which inflates visibility instead of failing.", nameof(targetTriangles));
        }

        // Samples are drawn before the target BVH is built, so a zero-area target is rejected
        // without tracing.
        Vec3[] samples = SampleTriangles(targetTriangles, targetSamples);
        if (samples.Length == 0)
            throw new ArgumentException(
                "The target's triangles have no area (a collapsed or degenerate mesh) — there is nothing to rate visibility against. " +
                "A silent 0.0 here would read as \"nothing sees the target\", which is a different claim entirely.");

        // The target is added as a second BVH so that it can occlude its own far-side samples.
        return TraceTargetVisibility(context, new ShadowBvh(targetTriangles), samples, points, offset, maxDistance, ct);
    }

    /// <summary>
    /// As <see cref="SolveTargetVisibility"/>, for a BVH that already holds
    /// both the context and the target.
    /// </summary>
    public static ViewTargetResult SolveTargetVisibilityMerged(
        ShadowBvh occluders,
        double[] targetTriangles,
        IReadOnlyList<Vec3> points,
        int targetSamples = 64,
        double offset = 0.01,
        double maxDistance = double.PositiveInfinity,
        CancellationToken ct = default)
    {
        if (occluders is null)
            throw new ArgumentNullException(nameof(occluders));
        if (points is null || points.Count == 0)
            return new ViewTargetResult();
        if (targetTriangles is null || targetTriangles.Length < 9)
            throw new ArgumentException("The target needs at least one triangle.", nameof(targetTriangles));
        if (double.IsNaN(offset) || double.IsNaN(maxDistance))
            throw new ArgumentException("Offset and Max Distance must be numbers.");

        for (int i = 0; i < points.Count; i++)
        {
            if (!IsTraceablePosition(points[i]))
                throw new ArgumentException(
                    $"Observer point {i} is not a traceable location ({points[i]}) — NaN, " +
                    "infinite, or beyond float range (Rhino's Point3d.Unset). Every distance from it fails both the too-close and the too-far test, so the point is rated against rays that were never really cast.");
        }

        for (int c = 0; c < targetTriangles.Length; c++)
        {
            if (double.IsNaN(targetTriangles[c]) || double.IsInfinity(targetTriangles[c]))
                throw new ArgumentException(
                    $"The target's coordinate {c} is not a finite number — a NaN sample is counted " +
                    "as visible by every observer, which inflates visibility instead of failing.", nameof(targetTriangles));
        }

        Vec3[] samples = SampleTriangles(targetTriangles, targetSamples);
        if (samples.Length == 0)
            throw new ArgumentException(
                "The target's triangles have no area (a collapsed or degenerate mesh) — there is nothing to rate visibility against. " +
                "A silent 0.0 here would read as \"nothing sees the target\", which is a different claim entirely.");

        // No secondary BVH: the merged BVH already holds the target.
        return TraceTargetVisibility(occluders, null, samples, points, offset, maxDistance, ct);
    }

    static ViewTargetResult TraceTargetVisibility(
        ShadowBvh primary,
        ShadowBvh? secondary,
        Vec3[] samples,
        IReadOnlyList<Vec3> points,
        double offset,
        double maxDistance,
        CancellationToken ct)
    {
        var visibility = new double[points.Count];
        // The near cutoff is never below 0.0001, even with a zero or negative offset.
        double eps = Math.Max(offset, 0.0001);

        long rays = ParallelPoints.Run(points.Count, (from, to) =>
        {
            long traced = 0;
            for (int i = from; i < to; i++)
            {
                Vec3 observer = points[i];
                int visible = 0;
                for (int s = 0; s < samples.Length; s++)
                {
                    Vec3 toSample = samples[s] - observer;
                    double distance = toSample.Length;
                    // A sample this close is counted as visible without casting a ray, and it does
                    // not add to RaysTraced.
                    if (distance < eps)
                    {
                        // A sample at the observer is seen.
                        visible++;
                        continue;
                    }
                    // A sample beyond maxDistance counts as not visible, but it stays in the
                    // denominator.
                    if (distance > maxDistance)
                        continue;

                    traced++;
                    var ray = new ShadowBvh.SunRay(toSample / distance);
                    // Stop short of the sample so the target surface does not
                    // occlude its own sample.
                    double reach = distance - Math.Max(4.0 * eps, distance * 0.001);
                    // Visible only if neither BVH blocks the ray within reach; the second test
                    // runs only when the first finds nothing.
                    if (!primary.IsOccludedWithin(observer, ray, reach, eps)
                        && (secondary is null || !secondary.IsOccludedWithin(observer, ray, reach, eps)))
                        visible++;
                }
                // samples is never empty here, because both callers reject that case; the guard
                // only keeps the division defined.
                visibility[i] = samples.Length != 0 ? (double)visible / samples.Length : 0.0;
            }
            return traced;
        }, ct);

        return new ViewTargetResult
        {
            Visibility = visibility,
            TargetSamples = samples,
            RaysTraced = rays,
        };
    }

    /// <summary>
    /// Deterministic sample points over triangles (nine coordinates each),
    /// distributed by area: each triangle gets its largest-remainder share of
    /// <paramref name="count"/>, starting at its centroid.
    /// </summary>
    public static Vec3[] SampleTriangles(double[] triangles, int count)
    {
        if (triangles is null || triangles.Length < 9 || count < 1)
            return Array.Empty<Vec3>();

        // Integer division drops any partial trailing triangle.
        int triangleCount = triangles.Length / 9;
        var areas = new double[triangleCount];
        double totalArea = 0.0;
        for (int t = 0; t < triangleCount; t++)
        {
            int o = t * 9;
            var a = new Vec3(triangles[o], triangles[o + 1], triangles[o + 2]);
            var b = new Vec3(triangles[o + 3], triangles[o + 4], triangles[o + 5]);
            var c = new Vec3(triangles[o + 6], triangles[o + 7], triangles[o + 8]);
            areas[t] = 0.5 * Vec3.Cross(b - a, c - a).Length;
            totalArea += areas[t];
        }
        // A NaN area fails the earlier test but compares false here, so only a zero total returns
        // empty.
        if (totalArea <= 0.0)
            return Array.Empty<Vec3>();

        var quota = new double[triangleCount];
        var alloc = new int[triangleCount];
        int allocated = 0;
        for (int t = 0; t < triangleCount; t++)
        {
            // Ideal fractional share of count by area. With count 10 and areas 3:1, the quotas are
            // 7.5 and 2.5.
            quota[t] = count * areas[t] / totalArea;
            alloc[t] = (int)Math.Floor(quota[t]);
            allocated += alloc[t];
        }

        // Hand the remaining samples to the largest remainders.
        var order = new int[triangleCount];
        for (int t = 0; t < triangleCount; t++)
            order[t] = t;
        // Sorted by descending fractional remainder, so the leftover samples go where flooring
        // lost the most; ties follow the sort's own order.
        Array.Sort(order, (x, y) => (quota[y] - alloc[y]).CompareTo(quota[x] - alloc[x]));
        // Each remainder is at most one, so at most one extra goes to each triangle, and the total
        // ends at exactly count.
        for (int r = 0; allocated < count && r < order.Length; r++, allocated++)
            alloc[order[r]]++;

        var samples = new List<Vec3>(count);
        for (int t = 0; t < triangleCount; t++)
        {
            if (alloc[t] == 0)
                continue;
            int o = t * 9;
            var a = new Vec3(triangles[o], triangles[o + 1], triangles[o + 2]);
            var b = new Vec3(triangles[o + 3], triangles[o + 4], triangles[o + 5]);
            var c = new Vec3(triangles[o + 6], triangles[o + 7], triangles[o + 8]);
            for (int k = 0; k < alloc[t]; k++)
            {
                double u, v;
                // The first sample on a triangle is always its centroid, so a triangle with one
                // sample is represented by its centre.
                if (k == 0)
                {
                    u = 1.0 / 3.0;
                    v = 1.0 / 3.0;
                }
                else
                {
                    // Low-discrepancy sequence, folded into the triangle.
                    u = k * 0.7548776662466927 % 1.0;
                    v = k * 0.5698402909980532 % 1.0;
                    // Points past the u+v=1 diagonal are mirrored back inside the triangle, so no
                    // sample lands outside it.
                    if (u + v > 1.0)
                    {
                        u = 1.0 - u;
                        v = 1.0 - v;
                    }
                }
                samples.Add(new Vec3(
                    a.X + u * (b.X - a.X) + v * (c.X - a.X),
                    a.Y + u * (b.Y - a.Y) + v * (c.Y - a.Y),
                    a.Z + u * (b.Z - a.Z) + v * (c.Z - a.Z)));
            }
        }
        return samples.ToArray();
    }
}
