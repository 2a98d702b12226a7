namespace Radiance;

/// <summary>
/// Occlusion tester backed by a flat <see cref="ShadowBvh"/>. Implements
/// <see cref="IOcclusionTester"/> so it drops in anywhere a tester is expected, and exposes
/// the underlying BVH for callers that can batch many rays against it.
/// </summary>
public sealed class ShadowBvhOcclusionTester : IOcclusionTester
{
    readonly ShadowBvh _bvh;

    /// <exception cref="ArgumentNullException"><paramref name="bvh"/> is <see langword="null"/>.</exception>
    public ShadowBvhOcclusionTester(ShadowBvh bvh) => _bvh = bvh ?? throw new ArgumentNullException(nameof(bvh));

    /// <summary>The underlying flat BVH, for callers that can batch queries against it.</summary>
    public ShadowBvh Bvh => _bvh;

    /// <inheritdoc/>
    public bool HitsAlongRay(GalsaNex.Vec3 origin, GalsaNex.Vec3 direction)
        => _bvh.IsOccluded(origin, direction, epsilon: 0.0001);

    /// <inheritdoc/>
    public bool Occluded(GalsaNex.Vec3 from, GalsaNex.Vec3 to)
    {
        // The segment length doubles as the hit distance limit, so only geometry strictly before
        // the target point counts; a hit beyond it does not occlude.
        GalsaNex.Vec3 d = to - from;
        double dist = d.Length;
        if (dist <= 1e-12)
            return false;   // nothing strictly between coincident points
        // The direction is unitized so that the distance passed in is measured in scene units, not
        // in multiples of the raw segment length.
        return _bvh.IsOccludedWithin(from, d.Unitized(), dist, epsilon: 0.0001);
    }
}
