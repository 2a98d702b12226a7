using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaNex;

/// <summary>
///     Validation statistics for paired observed and predicted values of a scalar quantity, in the form
///     used by the urban dispersion literature.
///
///     The convention: FAC2 counts the pairs within a factor of two, NMSE is the normalised mean square
///     error, FB the fractional bias bounded by +-2, NAD the normalised absolute difference, MG and VG
///     the geometric mean and variance of the ratio of observation to prediction.
///
///     `Evaluate` takes the pairs directly. `EvaluateConcentration` adds a floor taken as a fraction of
///     the observed maximum: below it a pair counts as agreeing for FAC2 and the hit rate, and MG and VG
///     take the floor in place of smaller values, so a datum below the detection limit cannot decide
///     the geometric statistics. NMSE, FB and NAD are always taken over the raw values.
/// </summary>
public static class DispersionMetrics
{
    /// <summary>The default `Hits` tolerance, 25 per cent.</summary>
    public const double DefaultHitTolerance = 0.25;

    /// <summary>
    ///     The default for <c>EvaluateConcentration</c>'s detection-limit floor, as a fraction of the
    ///     observed maximum.
    /// </summary>
    public const double DefaultDetectionFraction = 0.001;

    /// <summary>
    ///     Scores paired observations against a reference or a model.
    /// </summary>
    /// <param name="observed">The reference values, one per pair.</param>
    /// <param name="predicted">The model's values, one per pair, in the same order.</param>
    /// <param name="hitTolerance">The relative tolerance <c>Hits</c> applies, 0.25 by default.</param>
    /// <param name="hitThreshold">
    ///     The absolute difference <c>Hits</c> accepts as agreement, 0 by default. A disagreement that
    ///     small is reported as a hit whatever its relative size.
    /// </param>
    /// <param name="threshold">
    ///     The level at or below which both sides of a pair count as matching for FAC2, and the floor
    ///     MG and VG raise smaller values to; 0 by default and so no floor at all.
    /// </param>
    public static DispersionScore Evaluate(IReadOnlyList<double> observed, IReadOnlyList<double> predicted,
        double hitTolerance = DefaultHitTolerance, double hitThreshold = 0, double threshold = 0)
    {
        // Every later step relies on this: the lists pair one to one, hold at least one pair, and
        // every value is finite, so n is never zero below.
        Require(observed, predicted);
        // Written as a negated comparison so that NaN is rejected as well as negative values.
        if (!(hitTolerance >= 0)) throw new ArgumentOutOfRangeException(nameof(hitTolerance));
        if (!(hitThreshold >= 0)) throw new ArgumentOutOfRangeException(nameof(hitThreshold));
        if (!(threshold >= 0)) throw new ArgumentOutOfRangeException(nameof(threshold));

        var n = observed.Count;
        var sumObs = 0d;
        var sumPred = 0d;
        var sumSquaredError = 0d;
        var sumAbsError = 0d;
        var fac2Count = 0;
        var hits = 0;
        var geometricCount = 0;

        // MG and VG are means of logarithms, so they need both sides strictly positive.
        var logRatioSum = 0d;
        var logRatioSquaredSum = 0d;

        for (var i = 0; i < n; i++)
        {
            var o = observed[i];
            var p = predicted[i];
            // With a positive threshold, values below it are raised to it before the log ratio. An
            // observation of 0.0001 against a floor of 0.01 then enters MG and VG as 0.01 rather
            // than driving ln(O/P) towards minus infinity.
            var counted = threshold > 0
                ? Math.Max(o, threshold)
                : o;
            var matched = threshold > 0
                ? Math.Max(p, threshold)
                : p;

            sumObs += o;
            sumPred += p;
            sumSquaredError += (o - p) * (o - p);
            sumAbsError += Math.Abs(o - p);

            // FAC2 and the hit rate use the raw pair. The floor reaches them only through their
            // own threshold arguments.
            if (WithinFactorOfTwo(o, p, threshold))
                fac2Count++;
            if (IsHit(o, p, hitTolerance, hitThreshold))
                hits++;

            // Skips pairs where either side is zero or negative after flooring. With no floor, a
            // zero or negative value would make Math.Log return NaN or minus infinity.
            if (counted > 0 && matched > 0)
            {
                // This is ln(O/P). For O = 4 and P = 2 it is ln 2, about 0.693, and a pair like
                // that alone gives MG = 2.
                var logRatio = Math.Log(counted) - Math.Log(matched);
                logRatioSum += logRatio;
                logRatioSquaredSum += logRatio * logRatio;
                geometricCount++;
            }
        }

        // n is at least one here, so these divisions are well defined.
        var meanObserved = sumObs / n;
        var meanPredicted = sumPred / n;

        // FB and NAD fall back to 0 when the means sum to zero, but NMSE falls back to NaN when
        // their product is zero. A threshold set on NMSE then fails rather than passing.
        return new DispersionScore
        {
            Count = n,
            MeanObserved = meanObserved,
            MeanPredicted = meanPredicted,

            Fb = meanObserved + meanPredicted == 0d
                ? 0d
                : (meanObserved - meanPredicted) / (0.5 * (meanObserved + meanPredicted)),

            Nmse = meanObserved * meanPredicted == 0d
                ? double.NaN
                : sumSquaredError / n / (meanObserved * meanPredicted),

            Nad = meanObserved + meanPredicted == 0d
                ? 0d
                : sumAbsError / n / (meanObserved + meanPredicted),

            Fac2 = (double)fac2Count / n,
            HitRate = (double)hits / n,

            Mg = geometricCount == 0 ? double.NaN : Math.Exp(logRatioSum / geometricCount),
            Vg = geometricCount == 0 ? double.NaN : Math.Exp(logRatioSquaredSum / geometricCount),
            GeometricPairs = geometricCount,

            R = Correlation(observed, predicted)
        };
    }

    /// <summary>
    ///     The concentration convention: <see cref="Evaluate(IReadOnlyList{double},IReadOnlyList{double},double,double,double)" />
    ///     with a floor of <paramref name="detectionFraction" /> of the observed maximum, used both as
    ///     the hit threshold and as the FAC2 and geometric floor. The floor is a fraction of the
    ///     reference's maximum, never of the prediction's.
    /// </summary>
    public static DispersionScore EvaluateConcentration(IReadOnlyList<double> observed, IReadOnlyList<double> predicted,
        double detectionFraction = DefaultDetectionFraction, double hitTolerance = DefaultHitTolerance)
    {
        // Checked before observed.Max(), which would throw on an empty list.
        Require(observed, predicted);
        if (!(detectionFraction >= 0)) throw new ArgumentOutOfRangeException(nameof(detectionFraction));

        // Example: an observed maximum of 50 with the default fraction gives a floor of 0.05.
        // Math.Max keeps the floor at zero or above when every observation is negative.
        var threshold = Math.Max(0, detectionFraction * observed.Max());
        // The same floor is passed as both the absolute hit threshold and the FAC2 and geometric
        // floor.
        return Evaluate(observed, predicted, hitTolerance, threshold, threshold);
    }

    /// <summary>
    ///     True when a pair agrees within a factor of two, the model no more than a factor of two above
    ///     or below the observation.
    ///
    ///     When both sides are at or below <paramref name="threshold" /> in magnitude the pair counts
    ///     as matching. Otherwise a zero observation never matches.
    /// </summary>
    public static bool WithinFactorOfTwo(double observed, double predicted, double threshold = 0)
    {
        // Uses magnitudes, so a pair of -0.01 and 0.02 under a 0.05 floor still counts as
        // matching.
        if (Math.Abs(observed) <= threshold && Math.Abs(predicted) <= threshold)
            return true;
        // Prevents division by zero below. A zero observation outside the floor never matches.
        if (observed == 0)
            return false;

        // A prediction of the opposite sign gives a negative ratio and so never matches.
        var ratio = predicted / observed;
        return ratio >= 0.5 && ratio <= 2;
    }

    /// <summary>
    ///     True when a pair agrees to within a relative tolerance, or when the absolute difference is
    ///     at or below <paramref name="absoluteThreshold" />, 0 by default. Otherwise a zero
    ///     observation is no hit.
    /// </summary>
    public static bool IsHit(double observed, double predicted, double tolerance = DefaultHitTolerance,
        double absoluteThreshold = 0)
    {
        var difference = Math.Abs(predicted - observed);
        // Checked before the relative test, so a zero observation with a prediction within the
        // absolute threshold still counts as a hit.
        if (difference <= absoluteThreshold)
            return true;
        if (observed == 0)
            return false;

        // Example: O = 4 and P = 5 give 0.25, which is a hit at the default tolerance.
        return difference / Math.Abs(observed) <= tolerance;
    }

    /// <summary>Pearson correlation across the pairs; <c>NaN</c> when either series is constant.</summary>
    public static double Correlation(IReadOnlyList<double> observed, IReadOnlyList<double> predicted)
    {
        Require(observed, predicted);

        var n = observed.Count;
        var meanObserved = observed.Average();
        var meanPredicted = predicted.Average();

        var covariance = 0d;
        var varianceObserved = 0d;
        var variancePredicted = 0d;

        for (var i = 0; i < n; i++)
        {
            var deltaObserved = observed[i] - meanObserved;
            var deltaPredicted = predicted[i] - meanPredicted;
            covariance += deltaObserved * deltaPredicted;
            varianceObserved += deltaObserved * deltaObserved;
            variancePredicted += deltaPredicted * deltaPredicted;
        }

        // Exact zero is the test, so a constant series gives NaN rather than a division by zero.
        return varianceObserved == 0 || variancePredicted == 0
            ? double.NaN
            : covariance / Math.Sqrt(varianceObserved * variancePredicted);
    }

    private static void Require(IReadOnlyList<double> observed, IReadOnlyList<double> predicted)
    {
        _ = observed ?? throw new ArgumentNullException(nameof(observed));
        _ = predicted ?? throw new ArgumentNullException(nameof(predicted));
        if (observed.Count != predicted.Count)
            throw new ArgumentException(
                $"observed has {observed.Count} values and predicted {predicted.Count}; the statistics pair them one to one.");
        if (observed.Count == 0)
            throw new ArgumentException("no pairs to score.");

        // Every pair is scanned before any sum is taken, so one non-finite value rejects the whole
        // call.
        for (var i = 0; i < observed.Count; i++)
            if (!double.IsFinite(observed[i]) || !double.IsFinite(predicted[i]))
                throw new ArgumentException(
                    $"pair {i} is not finite (observed {observed[i]}, predicted {predicted[i]}); a NaN would silently poison every mean.");
    }
}
