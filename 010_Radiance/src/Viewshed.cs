using GalsaNex;

namespace Radiance;

/// <summary>The sky-exposure analysis's per-point output.</summary>
public sealed class ViewshedResult
{
    /// <summary>Unoccluded fraction per point, 0..1.</summary>
    public double[] Openness { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Left at 0 unless set by the analysis that fills this result.
    /// </summary>
    public int ConeDirections { get; init; }

    public int PointsWithoutConeRays { get; init; }

    public int DegenerateNormals { get; init; }

    /// <summary>Rays traced.</summary>
    public long RaysTraced { get; init; }
}

/// <summary>The view-target analysis's per-point output.</summary>
public sealed class ViewTargetResult
{
    /// <summary>Visibility per point, 0..1.</summary>
    public double[] Visibility { get; init; } = Array.Empty<double>();

    public long RaysTraced { get; init; }

    public Vec3[] TargetSamples { get; init; } = Array.Empty<Vec3>();
}
