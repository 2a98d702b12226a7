using System;
using System.Collections.Generic;
using GalsaNex;

namespace Radiance.Daylight;

/// <summary>An equal-area direction grid covering the whole vault, weighted for integrating a sky
/// function above a horizontal plane.</summary>
public sealed class SkyIntegrationGrid
{
    /// <summary>The default altitude-band count.</summary>
    public const int DefaultAltitudeBands = 24;

    /// <summary>
    /// Directions, solid angles and luminance stay index-aligned, one entry per cell, in
    /// band-then-azimuth order.
    /// </summary>
    private readonly Vec3[] _directions;
    private readonly double[] _solidAngles;
    private readonly double[] _relativeLuminance;
    private readonly double[] _weights;

    private SkyIntegrationGrid(Vec3[] directions, double[] solidAngles, double[] relativeLuminance)
    {
        _directions = directions;
        _solidAngles = solidAngles;
        _relativeLuminance = relativeLuminance;

        // Weights are fixed at construction, so the per-point loop only multiplies by the Lambert
        // cosine.
        _weights = new double[directions.Length];

        for (int i = 0; i < directions.Length; i++)
        {
            _weights[i] = relativeLuminance[i] * solidAngles[i];
        }
    }

    /// <summary>Grid cells (directions).</summary>
    public int Count => _directions.Length;

    /// <summary>Altitude-band count the grid was built with.</summary>
    public int AltitudeBands { get; private init; }

    /// <summary>Denominator added to a VSC numerator: <c>7π/9</c> for a CIE overcast weighting, <c>π</c>
    /// for a uniform one.</summary>
    public double UnobstructedHorizontal { get; private init; }

    /// <summary>Unit directions (read-only view).</summary>
    public IReadOnlyList<Vec3> Directions => _directions;

    /// <summary>Cell solid angles in steradians (read-only view).</summary>
    public IReadOnlyList<double> SolidAngles => _solidAngles;

    /// <summary>Per-cell relative luminance of the sky function.</summary>
    public IReadOnlyList<double> RelativeLuminance => _relativeLuminance;

    /// <summary>Integration weight per cell = relative luminance × solid angle.</summary>
    internal double[] Weights => _weights;

    /// <summary>CIE overcast weighting with <c>(1 + 2·sin h) / 3</c>.</summary>
    public static SkyIntegrationGrid CieOvercast(int altitudeBands = DefaultAltitudeBands)
        => Build(altitudeBands, cosTheta => (1 + 2 * cosTheta) / 3, 7 * Math.PI / 9);

    /// <summary>Uniform (isotropic) weighting; its VSC denominator is <c>π</c>.</summary>
    public static SkyIntegrationGrid Uniform(int altitudeBands = DefaultAltitudeBands)
        => Build(altitudeBands, _ => 1.0, Math.PI);

    /// <summary>
    /// Builds the grid: for each altitude ring spanning <c>[1 − z/Z, 1 − (z+1)/Z]</c>
    /// in <c>cosTheta</c> with <c>round(2π·Z·r²)</c> (minimum 1) equal-weight directions per ring,
    /// <c>r</c> being the ring radius.
    /// </summary>
    private static SkyIntegrationGrid Build(int altitudeBands,
        Func<double, double> relativeLuminance, double unobstructedHorizontal)
    {
        // Fewer than two bands is rejected; band and azimuth counts derive from this value.
        if (altitudeBands < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(altitudeBands), "at least 2 bands are needed");
        }

        // The capacity is only a sizing hint; the real cell count comes from the rounded per-ring
        // azimuth counts.
        var directions = new List<Vec3>(4 * altitudeBands * altitudeBands);
        var solidAngles = new List<double>(4 * altitudeBands * altitudeBands);
        var luminance = new List<double>(4 * altitudeBands * altitudeBands);

        for (int bandIndex = 0; bandIndex < altitudeBands; bandIndex++)
        {
            // ring altitude cosines: cosTheta grows with the altitude
            double cosHigh = 1.0 - (double) bandIndex / altitudeBands;
            // Bands are equal steps of 1/Z in the vertical direction cosine, so each ring covers
            // 2π/Z steradians and the whole grid sums to the 2π hemisphere.
            double cosLow = 1.0 - (double) (bandIndex + 1) / altitudeBands;
            double cosMid = 0.5 * (cosHigh + cosLow);

            double ringRadius = Math.Sqrt(Math.Max(0, 1.0 - cosMid * cosMid));
            // This keeps cells roughly equal in size. With Z = 24, the lowest ring (cosMid = 1/48)
            // gets round(150.7) = 151 cells and the top ring (cosMid = 47/48) gets round(6.2) = 6.
            int azimuthCount = (int) Math.Round(2 * Math.PI * altitudeBands * ringRadius * ringRadius);

            // Near the zenith the product can round to 0, which would drop the ring and divide by
            // zero below.
            if (azimuthCount < 1)
            {
                azimuthCount = 1;
            }

            // The ring's 2π/Z is split evenly, so every cell in a ring has the same solid angle.
            double solidAngle = (2 * Math.PI) / (altitudeBands * azimuthCount);

            // Luminance is sampled once at the ring's mid cosine and shared by all cells of that
            // ring.
            double cell = relativeLuminance(cosMid);

            for (int a = 0; a < azimuthCount; a++)
            {
                // The half-cell offset centres each direction in its azimuth sector.
                double azimuth = 2 * Math.PI * (a + 0.5) / azimuthCount;

                directions.Add(
                    new Vec3(ringRadius * Math.Cos(azimuth), ringRadius * Math.Sin(azimuth), cosMid));

                solidAngles.Add(solidAngle);
                luminance.Add(cell);
            }
        }

        return new SkyIntegrationGrid(directions.ToArray(), solidAngles.ToArray(), luminance.ToArray())
        {
            AltitudeBands = altitudeBands,
            UnobstructedHorizontal = unobstructedHorizontal,
        };
    }
}
