using System;
using Radiance.PetHoeppe;

namespace Radiance;

/// <summary>
/// Annual PET at each probe. Every threshold and category name here is
/// <b>our implementation</b>, not part of Höppe's method.
/// </summary>
public sealed class PetResult : ThermalComfortResult
{
    public PetResult(
        ArraySegment<float>[] annualByProbe,
        Climate climate,
        System.Collections.Generic.IReadOnlyList<GalsaNex.Vec3>? points = null,
        System.Collections.Generic.IReadOnlyList<GalsaNex.Vec3>? normals = null)
        : base(annualByProbe, points, normals)
    {
        // The climate picks the PET scale, so it sets both the metric name and the category
        // thresholds.
        Climate = climate;
    }

    public Climate Climate { get; }

    /// <summary>
    /// The name depends on the climate, so results for different climates carry different headers.
    /// </summary>
    public override string Metric => PetScale.MetricName(Climate);

    /// <summary>Short name for per-probe labels and the hours column.</summary>
    public override string ShortName => "PET";

    public override int ThermalStressCategory(double value) => PetScale.ThermalStressCategory(value, Climate);
}
