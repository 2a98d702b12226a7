using System;
using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
/// Weibull maximum likelihood for a directional wind-speed sample, and the matching smooth
/// survival function.
///
/// The threshold is <em>not</em> fitted: it is passed in as a truncation speed.
///
/// For fixed shape k the maximizing scale is closed form; k is then found by bisection on the
/// profile score over a fixed bracket. Speeds are scaled by the maximum before exponentiating
/// (k × ln(v/v_max) ≤ 0), so exp(k·ln v) never overflows.
/// </summary>
public static class WindClimateWeibull
{
        /// <summary>
        /// Below this many non-calm hours a sector's fit is withheld rather than invented.
        /// </summary>
        public const int MinSamples = 30;

        // Bracket of the shape in the profile likelihood.
        const double KLow = 0.2;
        /// <summary>
        /// If the score has the same sign at 0.2 and at 25, TryFit refuses the fit rather than
        /// clamp k to an end of the range.
        /// </summary>
        const double KHigh = 25.0;

        /// <summary>
        /// Maximum-likelihood fit of the two-parameter Weibull, with the speeds shifted by the
        /// threshold. A scale that is not positive and finite is the only fit failure after the
        /// shape has been found.
        /// </summary>
        public static bool TryFit(
            IReadOnlyList<double> values,
            IReadOnlyList<double> weights,
            double truncation,
            out double k,
            out double c,
            out string reason)
        {
            // On every failure both outputs stay NaN. Only some failure paths set reason.
            k = c = double.NaN;
            reason = null;

            if (!Prepare(values, weights, truncation, out var x, out var w, out var tau,
                out var scale, out var total, out reason)) return false;

            // total is the sum of the weights, not a count, so fractional weights can fall below
            // MinSamples with more rows.
            if (total < MinSamples)
            {
                reason = $"{total:0} non-calm hours (< {MinSamples})";
                return false;
            }

            // Profile score over the shape, scales divided out (tau/scale ≤ 1).
            double G(double kk) => Score(x, w, tau, total, kk);

            double lo = KLow, hi = KHigh;
            // Score returns NaN when the weighted power sum is not positive, and the fit is then
            // refused.
            double gLo = G(lo), gHi = G(hi);
            if (double.IsNaN(gLo) || double.IsNaN(gHi) || gLo * gHi > 0)
            {
                reason = "the likelihood has no maximum in k ∈ [0.2, 25]";
                return false;
            }
            // Bisection on the sign change of the score.
            for (int it = 0; it < 100 && hi - lo > 1e-10 * hi; it++)
            {
                double mid = 0.5 * (lo + hi);
                double gm = G(mid);
                // Keeps the half whose ends still differ in sign, so a root stays inside [lo, hi].
                if (gm * gLo > 0) { lo = mid; gLo = gm; } else hi = mid;
            }
            k = 0.5 * (lo + hi);

            // x was divided by vMax, so the fitted scale is multiplied back into m/s.
            c = ScaleGivenShape(x, w, tau, total, k) * scale;
            // reason stays null on this failure.
            if (!(c > 0) || double.IsNaN(c)) return false;
            return true;
        }

        /// <summary>
        /// Closed-form ML scale for a <em>fixed</em> shape.
        /// </summary>
        public static bool TryScaleForShape(
            IReadOnlyList<double> values,
            IReadOnlyList<double> weights,
            double truncation,
            double k,
            out double c)
        {
            c = double.NaN;
            if (!(k > 0)) return false;
            if (!Prepare(values, weights, truncation, out var x, out var w, out var tau,
                out var scale, out var total, out _)) return false;
            c = ScaleGivenShape(x, w, tau, total, k) * scale;
            return c > 0 && !double.IsNaN(c);
        }

        /// <summary>P(V &gt; u) = exp(−((u/c)^k − (τ/c)^k)), equal to 1 at or below the threshold.</summary>
        public static double Survival(double u, double k, double c, double truncation)
        {
            // At or below the threshold the speed always counts as exceeded, which also covers u ≤
            // 0.
            if (u <= truncation || u <= 0) return 1.0;   // at or below the calm speed
            double upper = Math.Pow(u / c, k);
            // Subtracting the threshold term makes the survival exactly 1 at τ and continuous
            // above it.
            double lower = truncation > 0 ? Math.Pow(truncation / c, k) : 0.0;
            return Math.Exp(-(upper - lower));
        }

        static bool Prepare(
            IReadOnlyList<double> values,
            IReadOnlyList<double> weights,
            double truncation,
            out double[] x, out double[] w, out double tau, out double scale, out double total,
            out string reason)
        {
            x = w = null;
            tau = scale = total = 0;
            reason = null;
            if (values == null || weights == null || values.Count != weights.Count)
            {
                reason = "no data";
                return false;
            }

            // A negative truncation is treated as zero.
            double t = Math.Max(0, truncation);
            double vMax = 0;
            int n = 0;
            for (int i = 0; i < values.Count; i++)
            {
                double speed = values[i];
                if (weights[i] <= 0 || double.IsNaN(speed) || double.IsInfinity(speed)) continue;
                // When truncating, speeds below t are kept and raised to t further down, not
                // dropped.
                if (t <= 0 && speed <= 0) continue;                 // drop calms when not truncating
                n++;
                total += weights[i];
                // vMax includes t, so the scaled tau is at most 1 and every x falls in (0, 1].
                vMax = Math.Max(vMax, Math.Max(speed, t));
            }
            if (n == 0 || !(vMax > 0))
            {
                reason = "no non-calm hours";
                return false;
            }

            // The second pass must apply exactly the same filters as the first, so that m ends at
            // n.
            x = new double[n];
            w = new double[n];
            int m = 0;
            double lo = double.MaxValue;
            for (int i = 0; i < values.Count; i++)
            {
                double speed = values[i];
                if (weights[i] <= 0 || double.IsNaN(speed) || double.IsInfinity(speed)) continue;
                if (t <= 0 && speed <= 0) continue;
                x[m] = Math.Max(speed, t) / vMax;
                w[m] = weights[i];
                if (x[m] < lo) lo = x[m];
                m++;
            }
            // The smallest scaled speed is 1 only when every kept speed equals vMax, and a Weibull
            // cannot be fitted to that.
            if (Math.Abs(1.0 - lo) < 1e-12)
            {
                reason = "every hour has the same speed";
                return false;
            }

            tau = t / vMax;
            scale = vMax;
            return true;
        }

        /// <summary>The profile score in k (scales divided out).</summary>
        static double Score(double[] x, double[] w, double tau, double total, double k)
        {
            double sLn = 0, sPw = 0, sPw1 = 0;
            double pTau   = tau > 0 ? Math.Pow(tau,   k) : 0;
            double pTauLn = tau > 0 ? pTau * Math.Log(tau) : 0;
            for (int i = 0; i < x.Length; i++)
            {
                double lnX = Math.Log(x[i]);          // ≤ 0
                double pw  = Math.Exp(k * lnX);       // bounded: x in (0, 1]
                sLn  += w[i] * lnX;
                sPw1 += w[i] * (pw * lnX - pTauLn);
                sPw  += w[i] * (pw - pTau);
            }
            // Guards against dividing by zero when every x equals tau.
            if (!(sPw > 0)) return double.NaN;
            return total / k + sLn - total * sPw1 / sPw;
        }

        /// <summary>The closed-form scale for a fixed shape (scaled units).</summary>
        static double ScaleGivenShape(double[] x, double[] w, double tau, double total, double k)
        {
            double pTau = tau > 0 ? Math.Pow(tau, k) : 0;
            double sPw = 0;
            for (int i = 0; i < x.Length; i++)
                sPw += w[i] * (Math.Pow(x[i], k) - pTau);
            if (!(sPw > 0)) return double.NaN;
            // Example: for k = 2 with weighted mean x² = 0.25, the scaled c is 0.5.
            return Math.Pow(sPw / total, 1.0 / k);
        }
}
