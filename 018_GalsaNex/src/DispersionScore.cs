using System.Globalization;

namespace GalsaNex;

/// <summary>
///     The statistics the urban dispersion literature uses to grade a model against measurements
///     (FAC2, FB, NMSE, MG, VG, NAD, the hit rate, the correlation).
///
///     The convention, for an observation O and a prediction P at a monitor:
///
///         FB   = (mean(O) - mean(P)) / (0.5 (mean(O) + mean(P)))
///         NMSE = mean((O - P)^2) / (mean(O) mean(P))
///         NAD  = mean(|O - P|) / (mean(O) + mean(P))
///         FAC2 = fraction of monitors with 0.5 <= P/O <= 2
///         q    = fraction of monitors with |P - O| / |O| <= 0.25
///         MG   = exp(mean(ln(O/P)))
///         VG   = exp(mean(ln(O/P)^2))
/// </summary>
public sealed record DispersionScore
{
    /// <summary>The pairs the scores were taken over.</summary>
    public required int Count { get; init; }

    /// <summary>Mean of the observations.</summary>
    public required double MeanObserved { get; init; }

    /// <summary>Mean of the predictions.</summary>
    public required double MeanPredicted { get; init; }

    /// <summary>
    ///     Fractional bias, bounded by +-2; zero when the means match or when their sum is zero.
    /// </summary>
    public required double Fb { get; init; }

    /// <summary>
    ///     Normalised mean square error, bounded by zero from below. <c>NaN</c> when either mean
    ///     vanishes.
    /// </summary>
    public required double Nmse { get; init; }

    /// <summary>Normalised absolute difference; zero when the sum of the means is zero.</summary>
    public required double Nad { get; init; }

    /// <summary>Fraction of pairs within a factor of two.</summary>
    public required double Fac2 { get; init; }

    /// <summary>
    ///     Fraction of pairs within the hit-rate band (default 25 percent), or within the absolute
    ///     hit threshold when one is declared.
    /// </summary>
    public required double HitRate { get; init; }

    /// <summary>
    ///     Geometric mean bias; 1 is unbiased. <c>NaN</c> when no pair is strictly positive on both sides.
    /// </summary>
    public required double Mg { get; init; }

    /// <summary>
    ///     Geometric variance of the ratios; 1 is perfect. <c>NaN</c> when no pair is strictly positive
    ///     on both sides.
    /// </summary>
    public required double Vg { get; init; }

    /// <summary>How many pairs were strictly positive on both sides, and so entered <c>Mg</c> and <c>Vg</c>.</summary>
    public required int GeometricPairs { get; init; }

    /// <summary>
    ///     Pearson correlation across the monitors, bounded by +-1. It is an ordering of the monitors
    ///     rather than a size of the error; FB, NMSE, NAD, MG and VG carry the magnitude. <c>NaN</c>
    ///     when either series is constant.
    /// </summary>
    public required double R { get; init; }

    /// <summary>
    /// The invariant culture keeps the decimal point fixed whatever the machine's locale. NaN
    /// statistics print as NaN.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"n={Count} FAC2={Fac2:F3} NMSE={Nmse:F3} FB={Fb:F3} MG={Mg:F3} VG={Vg:F3} NAD={Nad:F3} q={HitRate:F3} R={R:F3}");
}
