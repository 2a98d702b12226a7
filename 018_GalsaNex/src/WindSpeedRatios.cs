using System.Globalization;

namespace GalsaNex;

/// <summary>
/// For each (probe, direction) the ratio of the local wind speed to the open-terrain reference speed at
/// the reference height, optionally with gust ratios that fold in the turbulent kinetic energy.
/// </summary>
public sealed class WindSpeedRatios
{
    /// <param name="ratios">[probe, direction] = local speed / reference speed at <paramref name="referenceHeightM"/>: 1.0 unsheltered, below 1 sheltered by the surroundings, above 1 funnelled.</param>
    /// <param name="gustRatios">[probe, direction] with TKE folded in: (speed + <see cref="PeakFactor"/> × √(2k/3)) / reference. Null when there was no turbulence.</param>
    /// <param name="referenceHeightM">The height the ratios refer to (<see cref="HeightFactor"/>).</param>
    /// <param name="roughnessLengthM">The roughness length z₀ the ratios refer to.</param>
    /// <param name="points">Probe positions in world metres.</param>
    public WindSpeedRatios(double[] directions, double[,] ratios, double referenceHeightM,
        double roughnessLengthM, double[,]? gustRatios = null, double[][]? points = null, double peakFactor = 3.5)
    {
        if (!(peakFactor > 0)) throw new ArgumentOutOfRangeException(nameof(peakFactor), "peak factor must be positive");
        PeakFactor = peakFactor;
        Directions = directions ?? throw new ArgumentNullException(nameof(directions));
        Ratios = ratios ?? throw new ArgumentNullException(nameof(ratios));
        // Rows are probes and columns are directions; the column count must match the directions
        // exactly.
        if (ratios.GetLength(1) != directions.Length)
            throw new ArgumentException($"{ratios.GetLength(1)} ratio columns for {directions.Length} directions.");
        if (gustRatios != null && (gustRatios.GetLength(0) != ratios.GetLength(0) || gustRatios.GetLength(1) != directions.Length))
            throw new ArgumentException("Gust ratios must have the same probes × directions shape as the mean ratios.");
        if (!(referenceHeightM > 0)) throw new ArgumentOutOfRangeException(nameof(referenceHeightM));
        if (!(roughnessLengthM > 0)) throw new ArgumentOutOfRangeException(nameof(roughnessLengthM));
        ReferenceHeightM = referenceHeightM;
        RoughnessLengthM = roughnessLengthM;
        GustRatios = gustRatios;
        Points = points;
    }

    public double[] Directions { get; }
    public double[,] Ratios { get; }
    /// <summary>Peak (TKE-augmented) ratios; null when the solver ran without turbulence.</summary>
    public double[,]? GustRatios { get; }
    /// <summary>The height the ratios refer to; pass another height to <see cref="HeightFactor"/> to move them there.</summary>
    public double ReferenceHeightM { get; }
    /// <summary>The terrain roughness length z₀ of the ratios.</summary>
    public double RoughnessLengthM { get; }
    public double[][]? Points { get; }
    /// <summary>The factor on σu in the gust ratios.</summary>
    public double PeakFactor { get; }

    /// <summary>Number of probes.</summary>
    public int ProbeCount => Ratios.GetLength(0);

    /// <summary>
    /// ln((H + z0)/z0) / ln((H2 + z0)/z0), with H the reference height and H2 <paramref name="heightM"/>; 1 at the reference height.
    /// </summary>
    public double HeightFactor(double heightM)
    {
        // Exactly 1 at the reference height, avoiding round-off from the two logarithms.
        if (Math.Abs(heightM - ReferenceHeightM) < 1e-9)
            return 1.0;
        double z0 = RoughnessLengthM;
        // Log-law ratio: with z0 = 0.5 m and a 10 m reference, moving to 2 m gives ln(21) / ln(5)
        // ≈ 3.04 / 1.61 ≈ 1.89.
        return Math.Log((ReferenceHeightM + z0) / z0) / Math.Log((heightM + z0) / z0);
    }

    /// <summary>
    /// Builds ratios from raw local speeds: each probe's speed over that direction's open-terrain reference
    /// speed. TKE optional — when given, the gust component is added before the division.
    /// </summary>
    /// <param name="probeSpeeds">[probe, direction] local speeds, m/s, at the reference height.</param>
    /// <param name="referenceSpeeds">[direction] open-terrain speeds at <paramref name="referenceHeightM"/>, m/s; at least one per direction column.</param>
    /// <param name="directions">Degrees of the direction columns; may list more than the columns.</param>
    /// <param name="referenceHeightM">The height of the speeds; a non-positive value falls back to 10 m.</param>
    /// <param name="roughnessLengthM">The z₀ the speeds refer to; a non-positive value falls back to 0.5 m.</param>
    /// <param name="tke">[probe, direction] turbulent kinetic energy, m²/s², or null.</param>
    public static WindSpeedRatios FromProbeSpeeds(double[,] probeSpeeds, IReadOnlyList<double> referenceSpeeds,
        IReadOnlyList<double> directions, double referenceHeightM, double roughnessLengthM,
        double[,]? tke = null, double peakFactor = 3.5, double[][]? points = null)
    {
        int probes = probeSpeeds.GetLength(0), dirs = probeSpeeds.GetLength(1);
        // Extra directions or reference speeds beyond the column count are allowed and dropped by
        // the Take below.
        if (directions.Count < dirs || referenceSpeeds.Count < dirs)
            throw new ArgumentException($"{dirs} direction columns need {dirs} directions and reference speeds.");
        var mean = new double[probes, dirs];
        var gust = tke is null ? null : new double[probes, dirs];
        for (int p = 0; p < probes; p++)
            for (int s = 0; s < dirs; s++)
            {
                // A reference speed at or below 1e-9 m/s gives NaN ratios for that direction
                // instead of an infinite or huge value.
                double reference = referenceSpeeds[s] > 1e-9 ? referenceSpeeds[s] : double.NaN;
                mean[p, s] = probeSpeeds[p, s] / reference;
                if (gust is not null)
                    gust[p, s] = (probeSpeeds[p, s] + peakFactor * WindGust.SigmaU(tke![p, s])) / reference;
            }
        // Non-positive height and roughness fall back to 10 m and 0.5 m here, since the
        // constructor itself rejects them.
        return new WindSpeedRatios(directions.Take(dirs).ToArray(), mean,
            referenceHeightM > 0 ? referenceHeightM : 10.0, roughnessLengthM > 0 ? roughnessLengthM : 0.5, gust, points, peakFactor);
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"Speed ratios: {ProbeCount} probes × {Directions.Length} directions (ref {ReferenceHeightM:0.#} m){(GustRatios is not null ? " + gust" : "")}");
}
