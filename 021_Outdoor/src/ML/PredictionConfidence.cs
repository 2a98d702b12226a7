using System;
using System.Collections.Generic;
using System.Linq;

namespace Outdoor.ML
{
    /// <summary>A point in query space: window-relative X/Y plus the raw (non-log) feature values used
    /// for the envelope test.</summary>
    public readonly record struct PointSample(double X, double Y, IReadOnlyDictionary<string, double> Features);

    /// <summary>
    /// The shared per-point <see cref="ConfidenceLevel"/> verdict — the same window / envelope / ensemble
    /// checks the Query tab's "Assess confidence" runs, extracted as a pure library so the Verification
    /// tab mask can reuse them (<see cref="PredictionGuardrails"/> stays as the model-free early gate).
    /// </summary>
    public static class PredictionConfidence
    {
        /// <summary>Query point within this many metres of the window edge → near (amber), not out (red).</summary>
        public const double DefaultEdgeMargin = 100.0;

        /// <summary>
        /// Thresholds on the ensemble coefficient of variation: above 0.10 is amber (differ), above
        /// 0.25 is red (disagree). Both comparisons are strict.
        /// </summary>
        public const double DifferCv = 0.10;
        public const double DisagreeCv = 0.25;

        /// <summary>The level implied by a per-point reason set (worst reason wins).</summary>
        public static ConfidenceLevel LevelOf(ConfidenceReason reasons) =>
            (reasons & (ConfidenceReason.OutsideWindow | ConfidenceReason.OutsideEnvelope | ConfidenceReason.ModelsDisagree)) != 0 ? ConfidenceLevel.Red
            : reasons != ConfidenceReason.None ? ConfidenceLevel.Amber
            : ConfidenceLevel.Green;

        /// <summary>
        /// Per-point verdict, all vectors aligned with <paramref name="points"/> (window-relative X/Y):
        /// window check and edge proximity first (a point off the training window — North/South mirror,
        /// or an extreme corner — has no prediction at all, the model schema is window-relative, so
        /// <see cref="ConfidenceReason.OutsideWindow"/>), then the envelope test when an
        /// <paramref name="envelope"/> is supplied, then the optional <paramref name="ensemble"/> spread
        /// (<c>[member][point]</c>). Points that are both outside the window and the envelope get both
        /// red reasons.
        /// </summary>
        public static (ConfidenceLevel[] Levels, ConfidenceReason[] Reasons) Assess(
            IReadOnlyList<PointSample> points,
            TrainingEnvelope? envelope = null,
            IReadOnlyList<IReadOnlyList<double>>? ensemble = null,
            double edgeMargin = DefaultEdgeMargin)
        {
            if (points is null) throw new ArgumentNullException(nameof(points));
            var n = points.Count;
            var reasons = new ConfidenceReason[n];
            // An empty input returns two empty arrays before Min/Max, which would throw on an
            // empty sequence.
            if (n == 0) return (Array.Empty<ConfidenceLevel>(), reasons);

            var (wMinX, wMaxX, wMinY, wMaxY) = PredictionGuardrails.TrainingWindow;
            var sampMinX = points.Min(p => p.X);
            var sampMaxX = points.Max(p => p.X);
            var sampMinY = points.Min(p => p.Y);
            var sampMaxY = points.Max(p => p.Y);
            // The sample set's bounding-box centre is shifted onto the window centre, so only the
            // extent of the points decides in/out. Example: window 0..1000, samples 100..300 gives
            // offX = 500 - 200 = 300.
            var offX = (wMinX + wMaxX) / 2.0 - (sampMinX + sampMaxX) / 2.0;
            var offY = (wMinY + wMaxY) / 2.0 - (sampMinY + sampMaxY) / 2.0;
            // Ensemble shape is checked before the loop so a short member fails up front rather
            // than mid-way with part of the reasons filled.
            if (ensemble != null)
                foreach (var m in ensemble)
                    if (m is null || m.Count != n)
                        throw new ArgumentException($"Every ensemble member needs {n} values (one per point).");

            for (int i = 0; i < n; i++)
            {
                var x = points[i].X + offX;  // absolute (window) coordinates
                var y = points[i].Y + offY;
                // Window bounds are inclusive; a point exactly on the edge counts as inside and
                // then as near the edge.
                if (x < wMinX || x > wMaxX || y < wMinY || y > wMaxY)
                    reasons[i] |= ConfidenceReason.OutsideWindow;
                else if (x - wMinX < edgeMargin || wMaxX - x < edgeMargin || y - wMinY < edgeMargin || wMaxY - y < edgeMargin)
                    reasons[i] |= ConfidenceReason.NearWindowEdge;

                if (envelope != null && points[i].Features != null)
                    foreach (var (feature, raw) in points[i].Features)
                    {
                        // A non-finite feature value is skipped and raises no flag, so a point
                        // with no derivable features can still come out green.
                        if (!double.IsFinite(raw)) continue; // not derivable at this point (e.g. empty SDF mask)
                        // Features the envelope does not know are ignored rather than flagged.
                        if (!envelope.TryGet(feature, out var r)) continue;
                        // One feature outside the range is enough for red. Tail flags from other
                        // features are kept alongside it, and LevelOf still gives red.
                        if (!r.Contains(raw))
                            reasons[i] |= ConfidenceReason.OutsideEnvelope;
                        else if (!r.InCore(raw))
                            reasons[i] |= ConfidenceReason.EnvelopeTail;
                    }

                // A single member has no spread to measure, so the ensemble check needs at least
                // two.
                if (ensemble != null && ensemble.Count >= 2)
                {
                    var cv = CoefficientOfVariation(ensemble.Select(m => (double)m[i]));
                    if (cv > DisagreeCv) reasons[i] |= ConfidenceReason.ModelsDisagree;
                    else if (cv > DifferCv) reasons[i] |= ConfidenceReason.ModelsDiffer;
                }
            }
            // Levels are derived from the final reason set, so every red or amber reason found for
            // the point counts.
            return (reasons.Select(LevelOf).ToArray(), reasons);
        }

        /// <summary>Population coefficient of variation of the ensemble predictions; 0 for fewer than two finite
        /// values or no spread, infinity for a zero mean with spread.</summary>
        internal static double CoefficientOfVariation(IEnumerable<double> values)
        {
            var vs = values.Where(double.IsFinite).ToArray();
            // Non-finite predictions are dropped first; fewer than two that remain means no
            // disagreement is reported.
            if (vs.Length < 2) return 0.0;
            var mean = vs.Average();
            // Population standard deviation (divided by N, not N-1). Example: 4 and 6 give mean 5,
            // sd 1, CV 0.2, which is amber.
            var sd = Math.Sqrt(vs.Sum(x => (x - mean) * (x - mean)) / vs.Length);
            if (sd == 0) return 0.0;
            // A zero mean with spread gives infinity, which always exceeds DisagreeCv and so
            // yields red.
            return mean == 0 ? double.PositiveInfinity : sd / Math.Abs(mean);
        }

        /// <summary>Human-readable list of the non-Ok checks in a reason set (e.g. for a property readout).</summary>
        public static string Describe(ConfidenceReason reasons)
        {
            if (reasons == ConfidenceReason.None) return "within everything checked";
            var parts = new List<string>();
            if (reasons.HasFlag(ConfidenceReason.OutsideWindow)) parts.Add("outside the model's training window (no prediction)");
            if (reasons.HasFlag(ConfidenceReason.NearWindowEdge)) parts.Add("near the window edge (upstream context cut off)");
            if (reasons.HasFlag(ConfidenceReason.OutsideEnvelope)) parts.Add("a feature outside the training envelope (extrapolation)");
            if (reasons.HasFlag(ConfidenceReason.EnvelopeTail)) parts.Add("a feature in the envelope's outer 10 %");
            if (reasons.HasFlag(ConfidenceReason.ModelsDisagree)) parts.Add("models disagree (CV > 25 %)");
            if (reasons.HasFlag(ConfidenceReason.ModelsDiffer)) parts.Add("models differ (CV > 10 %)");
            return string.Join("; ", parts);
        }
    }
}
