using System;
using System.Globalization;
using System.Linq;

namespace Radiance.Daylight;

/// <summary>
/// The CIE standard overcast sky, parameterised by its design exterior
/// horizontal illuminance: its luminance distribution, the matching diffuse
/// horizontal irradiance, and a Radiance description of it.
///
/// <para>The design illuminance is a property of the caller, never of the
/// geometry, so it is always an argument and travels with every daylight
/// factor computed against it.</para>
/// </summary>
public sealed class CieOvercastSky
{
    /// <summary>Luminous efficacy used for the irradiance-to-illuminance
    /// conversion, lm/W.</summary>
    public const double LuminousEfficacy = 179.0;

    /// <summary>10 000 lux — the conventional default design sky rather than
    /// a physical or geographic fact.</summary>
    public const double DefaultDesignIlluminance = 10_000.0;

    /// <param name="exteriorHorizontalIlluminance">Lux under the unobstructed
    /// overcast sky — the exterior horizontal illuminance that daylight
    /// factor is measured against.</param>
    public CieOvercastSky(double exteriorHorizontalIlluminance = DefaultDesignIlluminance)
    {
        // A NaN illuminance passes this test, because the comparison is false.
        if (exteriorHorizontalIlluminance <= 0)
            throw new ArgumentOutOfRangeException(nameof(exteriorHorizontalIlluminance),
                exteriorHorizontalIlluminance,
                "The design sky illuminance is the denominator of every daylight factor and must be positive.");

        ExteriorHorizontalIlluminance = exteriorHorizontalIlluminance;
    }

    /// <summary>The design exterior illuminance in lux this sky models — the
    /// quantity <see cref="RadianceDescription"/> and <see cref="DaylightFactor"/> both assume.</summary>
    public double ExteriorHorizontalIlluminance { get; }

    /// <summary>
    /// Zenith luminance, cd/m²: Lz = 9·E / (7π), with E the design exterior
    /// horizontal illuminance. The sky luminance at zenith angle θ is
    /// <c>Lz·(1 + 2·cos θ)/3</c>, the horizon a third as bright.
    /// </summary>
    public double ZenithLuminance => 9.0 * ExteriorHorizontalIlluminance / (7.0 * Math.PI);

    /// <summary>The diffuse horizontal irradiance passed to gensky's <c>-B</c>,
    /// W/m²: 10 000 lux → 55.866.</summary>
    public double DiffuseHorizontalIrradiance => ExteriorHorizontalIlluminance / LuminousEfficacy;

    /// <summary>
    /// Sky luminance at a given zenith angle, cd/m².
    /// </summary>
    public double LuminanceAtZenithAngle(double zenithAngleRadians) =>
        ZenithLuminance * (1.0 + 2.0 * Math.Cos(zenithAngleRadians)) / 3.0;

    /// <summary>A Radiance sky description: a gensky overcast sky with sky and
    /// ground glows.</summary>
    /// <param name="groundReflectance">Albedo of the ground plane, 0–1.</param>
    public string RadianceDescription(double groundReflectance = 0.2)
    {
        if (groundReflectance < 0 || groundReflectance > 1)
            throw new ArgumentOutOfRangeException(nameof(groundReflectance),
                groundReflectance, "Ground reflectance is a fraction, 0-1.");

        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point a dot whatever the host locale, as gensky
        // requires.
        string b = DiffuseHorizontalIrradiance.ToString("0.######", inv);
        string g = groundReflectance.ToString("0.###", inv);

        // gensky's output is followed by glow sources covering the upper and lower hemispheres, so
        // the sky and ground emit over the full sphere.
        return string.Join('\n', new[]
        {
            $"!gensky -ang 45 0 -c -B {b} -g {g}",
            "", "skyfunc glow sky_glow", "0", "0", "4 1 1 1 0",
            "", "sky_glow source sky", "0", "0", "4 0 0 1 180",
            "", "skyfunc glow ground_glow", "0", "0", "4 1 1 1 0",
            "", "ground_glow source ground", "0", "0", "4 0 0 -1 180", "",
        });
    }
}

/// <summary>
/// Daylight factors over a set of sensors, in percent (100·E/E_h).
/// </summary>
public sealed class DaylightFactorResult
{
    /// <summary>Area-weighted mean when the sensors carry areas, else the plain
    /// mean.</summary>
    public double Average { get; init; }

    /// <summary>Lowest daylight factor over the sensors.</summary>
    public double Minimum { get; init; }

    /// <summary>
    /// Highest daylight factor over the sensors.
    /// </summary>
    public double Maximum { get; init; }

    /// <summary><c>Minimum / Average</c>.
    /// Zero when the average is zero — a sky-blind room is maximally
    /// non-uniform, not undefined.</summary>
    public double Uniformity { get; init; }

    /// <summary>Per-sensor daylight factors, %.</summary>
    public double[] Factors { get; init; } = Array.Empty<double>();

    /// <summary>Share of sensors at or above the target, 0–1.</summary>
    public double FractionAboveTarget { get; init; }

    /// <summary>The threshold <see cref="FractionAboveTarget"/> was counted
    /// against, recorded rather than assumed.</summary>
    public double Target { get; init; }

    /// <summary>
    /// Number of per-sensor factors.
    /// </summary>
    public int SensorCount => Factors.Length;

    /// <summary>The design sky and target, so two results are comparable without
    /// consulting the inputs that produced them.</summary>
    public string Provenance { get; init; } = "";
}

/// <summary>
/// Daylight factor: interior illuminance over the exterior horizontal
/// illuminance of the design sky, in percent.
/// </summary>
public static class DaylightFactor
{
    /// <summary>
    /// Daylight factor per sensor from rendered interior illuminance.
    /// </summary>
    /// <param name="interiorIlluminance">Lux at each sensor.</param>
    /// <param name="sky">The design sky the illuminance was rendered under;
    /// defaults to a 10 000 lux overcast sky.</param>
    /// <param name="target">Percent daylight factor the result is counted
    /// against, default 2.</param>
    /// <param name="areas">Optional per-sensor area weights for the
    /// average.</param>
    public static DaylightFactorResult Compute(
        System.Collections.Generic.IReadOnlyList<double> interiorIlluminance,
        CieOvercastSky? sky = null,
        double target = 2.0,
        System.Collections.Generic.IReadOnlyList<double>? areas = null)
    {
        if (interiorIlluminance is null)
            throw new ArgumentNullException(nameof(interiorIlluminance));
        if (interiorIlluminance.Count == 0)
            throw new InvalidOperationException(
                "No sensor illuminance values — Radiance returned an empty result. " +
                "Check its log rather than reading this as a windowless room.");

        sky ??= new CieOvercastSky();

        // Areas are paired with sensors by index, so counts must match exactly.
        if (areas is not null && areas.Count != interiorIlluminance.Count)
            throw new ArgumentException(
                $"Areas ({areas.Count}) and sensors ({interiorIlluminance.Count}) disagree, so every " +
                "weight after the first mismatch would belong to a different sensor.", nameof(areas));

        double exterior = sky.ExteriorHorizontalIlluminance;

        var factors = new double[interiorIlluminance.Count];
        for (int i = 0; i < factors.Length; i++)
            factors[i] = 100.0 * interiorIlluminance[i] / exterior;

        double average;
        if (areas is null)
        {
            average = factors.Average();
        }
        else
        {
            double total = areas.Sum();
            // Negative weights are allowed as long as the sum is positive.
            if (total <= 0)
                throw new ArgumentException(
                    "Total sensor area is zero, so no weighted average exists.", nameof(areas));

            double weighted = 0;
            for (int i = 0; i < factors.Length; i++)
                weighted += factors[i] * areas[i];
            average = weighted / total;
        }

        double min = factors.Min();

        return new DaylightFactorResult
        {
            Factors = factors,
            Average = average,
            Minimum = min,
            Maximum = factors.Max(),
            Uniformity = average > 0 ? min / average : 0,
            FractionAboveTarget = (double)factors.Count(f => f >= target) / factors.Length,
            Target = target,
            Provenance = $"CIE overcast sky, {exterior:0} lx exterior horizontal; " +
                         $"{factors.Length} sensors; target {target:0.##} %",
        };
    }
}
