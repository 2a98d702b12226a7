using System;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace GalsaNex {

    /// <summary>
    /// The Weibull probability of exceedance of the comfort criteria. The wind speeds are
    /// fitted by a (shape, scale) Weibull pair (maximum likelihood, or a moment match), and
    /// the exceedance probability S(u) = exp(-(u/lambda)^kappa) is graded against the
    /// criteria rows of a metric.
    ///
    /// A criterion row is (cat, u_thres, tm_thres, activity class, operator): with 'G' and
    /// 'GOE' the row holds if the exceedance probability is above (or at) the time threshold,
    /// with 'S' if it is below it.
    /// </summary>
    public static class WindComfortWeibull {

        /// <summary>One criteria row: the (cat, operator, threshold, time threshold) a speed is
        /// graded against.</summary>
        public struct CmftThresholdInfo {
            public int Cat;
            public double UThres;
            public double TimeThres;
            public string Class;
            public string ClassLetter;
            public CompOperator Operator;
        }

        /// <summary>The comparison operator of a criteria row:
        /// <c>G</c>, <c>GOE</c> and <c>S</c>.</summary>
        public enum CompOperator {

            /// <summary>Greater than.</summary>
            G,

            /// <summary>Greater or equal.</summary>
            GOE,

            /// <summary>Smaller than.</summary>
            S
        }

        /// <summary>The criteria rows of a metric keyed by category: threshold speed, time
        /// fraction, activity and class letter as given, the comfort operator mapped to the
        /// row operator.</summary>
        public static System.Collections.Generic.Dictionary<int, CmftThresholdInfo> ThresholdInfo(WindComfortMetric metric) {
            var info = new System.Collections.Generic.Dictionary<int, CmftThresholdInfo>();
            foreach (WindComfortThreshold t in WindComfort.Thresholds(metric)) {
                // Dictionary.Add throws on a repeated key, so the categories of a metric must be
                // distinct.
                info.Add(t.Cat, new CmftThresholdInfo {
                    Cat = t.Cat,
                    UThres = t.UThreshold,
                    TimeThres = t.TimeFraction,
                    Class = t.Activity,
                    ClassLetter = t.ClassLetter,
                    Operator = t.Operator switch {
                        ComfortOperator.Greater => CompOperator.G,
                        ComfortOperator.GreaterOrEqual => CompOperator.GOE,
                        _ => CompOperator.S,
                    },
                });
            }
            return info;
        }

        /// <summary>
        /// Maximum-likelihood Weibull parameters of the positive, finite speeds of a time
        /// series. kappa/lambda stay NaN when there is no such speed or the fit fails.
        /// A caller <paramref name="workBuffer"/> large enough is reused for the speeds.
        /// </summary>
        public static void GetWeibullParams(double[] temporalVelocities, out double kappa, out double lambda,
            double[] workBuffer = null) {
            kappa = double.NaN;
            lambda = double.NaN;

            // the positive speeds; with a caller workBuffer the copy reuses it.
            int valid = 0;
            int n = temporalVelocities.Length;
            for (int i = 0; i < n; i++)
                if (temporalVelocities[i] > 0 && temporalVelocities[i] < double.PositiveInfinity) valid++;
            if (valid == 0) return;
            // The caller's buffer is used only if it holds every valid speed. Otherwise a fresh
            // array of exactly that size is made.
            double[] vars = workBuffer is not null && workBuffer.Length >= valid
                ? workBuffer : new double[valid];
            int k0 = 0;
            for (int i = 0; i < n; i++) {
                double v = temporalVelocities[i];
                if (v > 0 && v < double.PositiveInfinity) vars[k0++] = v;
            }

            // maximum likelihood; the fit can still fail (a degenerate sample raises
            // inside MathNet) — kappa/lambda stay NaN and the caller falls back.
            // the buffered estimate runs over the valid prefix alone — the buffer's tail
            // may hold stale values.
            try {
                // Take(valid) is needed only for the buffer, which can be longer than valid. A
                // fresh array is already exactly valid long.
                var fit = Weibull.Estimate(
                    workBuffer is null ? vars : (System.Collections.Generic.IEnumerable<double>)
                        vars.Take(valid));
                // The negated tests let NaN pass, which is why NaN is checked separately.
                if (!(fit.Shape <= 0) && !(fit.Scale <= 0) &&
                    !double.IsNaN(fit.Shape) && !double.IsNaN(fit.Scale)) {
                    kappa = fit.Shape;
                    lambda = fit.Scale;
                }
            } catch {
                // leave NaN
            }
        }

        /// <summary>
        /// Method-of-moments Weibull parameters of the positive, finite speeds:
        ///   kappa = (sigma / mu)^(-1.086)            (coefficient of variation)
        ///   lambda = mu / Gamma(1 + 1/kappa)         (mean)
        /// kappa/lambda stay NaN with fewer than two speeds or no spread.
        /// </summary>
        public static void GetWeibullParamsMoM(double[] temporalVelocities, out double kappa, out double lambda) {
            kappa = double.NaN;
            lambda = double.NaN;

            double sum = 0.0;
            double sumSquares = 0.0;
            int count = 0;
            foreach (double v in temporalVelocities) {
                if (v > 0 && v < double.PositiveInfinity) {
                    sum += v;
                    sumSquares += v * v;
                    count++;
                }
            }
            // Fewer than two speeds has no spread to match.
            if (count < 2) return;

            double mean = sum / count;
            // This is the population variance E[v²] − mean². Equal speeds give zero, or slightly
            // below zero by rounding, and then NaN is returned.
            double variance = sumSquares / count - mean * mean;
            if (variance <= 0) return;
            double sigma = Math.Sqrt(variance);

            // Example: sigma/mean = 0.5 gives kappa = 2^1.086 ≈ 2.12. Gamma(1 + 1/2.12) ≈ 0.886,
            // so a mean of 5 gives lambda ≈ 5.65.
            kappa = Math.Pow(sigma / mean, -1.086);
            try {
                lambda = mean / MathNet.Numerics.SpecialFunctions.Gamma(1.0 + 1.0 / kappa);
            } catch {
                // leave NaN
            }
        }

        /// <summary>
        /// Grades a (kappa, lambda) fit against the criteria rows in category order: the last
        /// satisfied 'G'/'GOE' row wins, else the first satisfied 'S' row, else the highest
        /// category. Without a fit (NaN) the lowest category is returned.
        /// </summary>
        public static CmftThresholdInfo CalcExceedanceFromParams(double kappa, double lambda,
            System.Collections.Generic.Dictionary<int, CmftThresholdInfo> ctid) {

            bool haveFit = !double.IsNaN(kappa) && !double.IsNaN(lambda);
            // Rows are graded in ascending category. An empty ctid makes the index below throw, so
            // ctid must hold at least one row.
            var ctidData = ctid.Values.OrderBy(v => v.Cat).ToList();
            // One NaN parameter is enough to count as no fit.
            if (!haveFit) {
                // no fit at all: the lowest category as the fallback.
                return ctidData[0];
            }

            WindComfortWeibull.CmftThresholdInfo? hiExceeded = null;   // the '>'/'>=' candidate
            WindComfortWeibull.CmftThresholdInfo? loCalm = null;       // the '<' candidate
            foreach (var ti in ctidData) {
                // Example: u = 5, lambda = 5 and kappa = 2 give S = exp(-1) ≈ 0.368, graded
                // against the row's time fraction.
                if (CheckExceedance(ProbExceedance(ti.UThres, kappa, lambda), ti)) {
                    // ??= keeps the first satisfied calm row. Exceed rows overwrite, so the last
                    // satisfied one in category order remains.
                    if (ti.Operator == WindComfortWeibull.CompOperator.S) loCalm ??= ti;
                    else hiExceeded = ti;                                   // later = higher category
                }
            }
            // An exceed match outranks a calm match. With neither, the highest category is the
            // result.
            return hiExceeded ?? loCalm ?? ctidData[ctidData.Count - 1];
        }

        private static bool CheckExceedance(double exceedanceProbability, WindComfortWeibull.CmftThresholdInfo ti) {
            // calm/exceed outcome as the criteria operator grades it.
            return ti.Operator switch {
                WindComfortWeibull.CompOperator.G => exceedanceProbability > ti.TimeThres,
                WindComfortWeibull.CompOperator.GOE => exceedanceProbability >= ti.TimeThres,
                WindComfortWeibull.CompOperator.S => exceedanceProbability < ti.TimeThres,
                _ => false,
            };
        }

        /// <summary>Survival function S(u) = exp(-(u/lambda)^kappa).</summary>
        private static double ProbExceedance(double u, double k, double c) {
            // At u = c the result is exp(-1) ≈ 0.368 for any k.
            return Math.Exp(-Math.Pow(u / c, k));
        }
    }
}
