using System.Globalization;

namespace Outdoor.ML;

/// <summary>
/// Bias / MAE / RMSE / R and VDI-3783 indices of agreement for paired values.
/// MAE and RMSE keep the units of the values being compared (m/s here);
/// FAC2, FB, NMSE are dimensionless.
/// </summary>
public sealed class PredictionMetrics
{
    /// <summary>Number of finite pairs the metrics are computed over.</summary>
    public int Count { get; private init; }
    /// <summary>Mean error, mean(predicted − reference): the sign says whether the model runs hot or cold.</summary>
    public double Bias { get; private init; }
    /// <summary>Mean absolute error, same units as the data.</summary>
    public double Mae { get; private init; }
    /// <summary>Root mean square error, same units as the data.</summary>
    public double Rmse { get; private init; }
    /// <summary>Pearson correlation; NaN when either series has no variance.</summary>
    public double R { get; private init; }
    /// <summary>Willmott's index of agreement: bounded regardless of units (0 = useless, 1 = perfect).</summary>
    public double IndexOfAgreement { get; private init; }
    /// <summary>Fractional bias, 2·(mean reference − mean prediction) / (mean reference + mean prediction).</summary>
    public double FractionalBias { get; private init; }
    /// <summary>Normalised mean square error.</summary>
    public double Nmse { get; private init; }
    /// <summary>FAC2: fraction of pairs within a factor of two of each other.</summary>
    public double Fac2 { get; private init; }
    /// <summary>VDI 3783-9 hit rate q: fraction of pairs within D·|ref| or W of each other.</summary>
    public double HitRate { get; private init; }
    /// <summary>The D of <see cref="HitRate"/>, as a fraction of the reference.</summary>
    public double RelativeTolerance { get; private init; }
    /// <summary>The W floor of <see cref="HitRate"/>.</summary>
    public double AbsoluteTolerance { get; private init; }

    /// <summary>VDI 3783-9 hit-rate acceptance level.</summary>
    public const double HitRatePass = 0.66;

    /// <summary>Whether the hit rate reaches <see cref="HitRatePass"/>.</summary>
    public bool PassesHitRate => HitRate >= HitRatePass;

    /// <summary>
    /// Compute all metrics over the pairs where both values are finite. A statistic whose
    /// denominator is zero comes out NaN rather than poisoning the whole result.
    /// </summary>
    /// <param name="relativeTolerance">The VDI 3783-9 hit-rate tolerance D, as a fraction of the reference (0.25 = 25 %).</param>
    /// <param name="absoluteTolerance">The VDI 3783-9 hit-rate floor W [m/s].</param>
    public static PredictionMetrics Compute(
        IReadOnlyList<double> predicted, IReadOnlyList<double> reference,
        double relativeTolerance = 0.25, double absoluteTolerance = 0)
    {
        if (predicted == null) throw new ArgumentNullException(nameof(predicted));
        if (reference == null) throw new ArgumentNullException(nameof(reference));
        if (predicted.Count != reference.Count)
            throw new ArgumentException(
                $"{predicted.Count} predictions but {reference.Count} reference values.");
        if (relativeTolerance < 0 || absoluteTolerance < 0)
            throw new ArgumentException("Tolerances must be non-negative.");

        // Pairs with a NaN or infinite value on either side are dropped together, so p and r stay
        // the same length and index-aligned.
        var p = new List<double>(predicted.Count);
        var r = new List<double>(predicted.Count);
        for (var i = 0; i < predicted.Count; i++)
        {
            if (!double.IsFinite(predicted[i]) || !double.IsFinite(reference[i])) continue;
            p.Add(predicted[i]);
            r.Add(reference[i]);
        }
        var n = p.Count;
        // With no finite pairs every statistic is NaN; the tolerances are still carried so that
        // Lines can print them.
        if (n == 0)
            return new PredictionMetrics { Count = 0, Bias = double.NaN, Mae = double.NaN,
                Rmse = double.NaN, R = double.NaN, IndexOfAgreement = double.NaN,
                FractionalBias = double.NaN, Nmse = double.NaN, Fac2 = double.NaN,
                HitRate = double.NaN, RelativeTolerance = relativeTolerance,
                AbsoluteTolerance = absoluteTolerance };

        var meanP = p.Average();
        var meanR = r.Average();
        double bias = 0, mae = 0, sse = 0, sxy = 0, sxx = 0, syy = 0, num = 0, den = 0;
        var fac2Ok = 0;
        var hitsOk = 0;
        for (var i = 0; i < n; i++)
        {
            var d = p[i] - r[i];
            bias += d;
            mae += Math.Abs(d);
            sse += d * d;

            var dp = p[i] - meanP;
            var dr = r[i] - meanR;
            sxy += dp * dr;
            sxx += dp * dp;
            syy += dr * dr;

            // Willmott's denominator measures both series against the reference mean: with p = 3,
            // r = 1 and meanR = 2, this gives |3−2| + |1−2| = 2.
            var denom = Math.Abs(p[i] - meanR) + Math.Abs(r[i] - meanR);
            num += d * d;
            den += denom * denom;

            // The factor-2 test divides prediction by reference, which is undefined at a
            // point with zero reference. Guard it: 0/0 is agreement, x/0 is not.
            if (r[i] == 0)
            { if (p[i] == 0) fac2Ok++; }
            else
            {
                var ratio = p[i] / r[i];
                if (ratio >= 0.5 && ratio <= 2) fac2Ok++;
            }

            // The reference may legitimately be 0, so the relative criterion guards its own
            // denominator.
            var error = Math.Abs(d);
            // A zero reference can only count as a hit through the absolute floor W; with the
            // default W = 0, it counts only when the prediction is exactly zero.
            var withinRelative = r[i] != 0 && error / Math.Abs(r[i]) <= relativeTolerance;
            // A pair counts once if either criterion holds: with D = 0.25, r = 4 and p = 4.8, the
            // error of 0.8 is 20 % of r, so it is a hit.
            if (withinRelative || error <= absoluteTolerance) hitsOk++;
        }

        return new PredictionMetrics
        {
            Count = n,
            Bias = bias / n,
            Mae = mae / n,
            Rmse = Math.Sqrt(sse / n),
            R = sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : double.NaN,
            IndexOfAgreement = den > 0 ? 1 - num / den : num == 0 ? 1 : double.NaN,
            FractionalBias = meanR + meanP != 0 ? 2 * (meanR - meanP) / (meanR + meanP) : double.NaN,
            Nmse = meanP * meanR != 0 ? (sse / n) / (meanP * meanR) : double.NaN,
            Fac2 = (double)fac2Ok / n,
            HitRate = (double)hitsOk / n,
            RelativeTolerance = relativeTolerance,
            AbsoluteTolerance = absoluteTolerance,
        };
    }

    internal static string FormatValue(double v, string format = "0.###") =>
        double.IsNaN(v) ? "n/a" : v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>Formatted metric lines for a GH_String list.</summary>
    public IEnumerable<string> Lines()
    {
        yield return $"pairs: {Count}";
        yield return $"hit rate q (VDI 3783-9, D={FormatValue(RelativeTolerance, "0.##")}, W={FormatValue(AbsoluteTolerance, "0.###")}): {FormatValue(HitRate)} "
                   + (Count == 0 ? "" : PassesHitRate ? "(≥ 0.66: passes)" : "(< 0.66: fails)");
        yield return "FAC2: " + FormatValue(Fac2);
        yield return "index of agreement d: " + FormatValue(IndexOfAgreement);
        yield return "R: " + FormatValue(R);
        yield return "bias (pred − ref): " + FormatValue(Bias);
        yield return "MAE: " + FormatValue(Mae);
        yield return "RMSE: " + FormatValue(Rmse);
        yield return "FB: " + FormatValue(FractionalBias);
        yield return "NMSE: " + FormatValue(Nmse);
    }
}
