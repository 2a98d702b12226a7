using System.Globalization;
using System.Text;

namespace GalsaNex {

    /// <summary>
    /// Emits the python criteria table from the one source of the comfort numbers:
    /// WindComfort.Thresholds.
    /// </summary>
    public static class WindComfortPythonTables {

        /// <summary>Reference literal of a threshold: 'gust' for the gust reference, 'mean'
        /// for every other.</summary>
        private static string PyReference(SpeedReference r) {
            // Any reference other than Gust is written as 'mean'. CriteriaLiteral first drops
            // metrics that fail Expressible, so only Mean rows reach this branch there.
            return r == SpeedReference.Gust ? "gust" : "mean";
        }

        /// <summary>True if every threshold of the metric uses the mean or the gust reference;
        /// a metric with any other reference is left out of the criteria source.</summary>
        public static bool Expressible(WindComfortMetric metric) {
            foreach (WindComfortThreshold t in WindComfort.Thresholds(metric)) {
                // One row with another reference leaves out the whole metric, so a metric is never
                // listed with only part of its rows.
                if (t.Reference is not (SpeedReference.HourlyMean or SpeedReference.Gust)) return false;
            }
            return true;
        }

        /// <summary>Operator literal: '&gt;' = exceed, '&gt;=' = exceed at or above the
        /// threshold, '&lt;' for every other comparison.</summary>
        private static string PyOperator(ComfortOperator op) {
            // Every operator other than the two exceed forms becomes '<', the calm comparison
            // named in the generated header.
            return op switch {
                ComfortOperator.Greater => ">",
                ComfortOperator.GreaterOrEqual => ">=",
                _ => "<",
            };
        }

        /// <summary>
        /// The metrics in the order the criteria source lists them, with the label written as
        /// the comment of each entry.
        /// </summary>
        private static readonly (WindComfortMetric Metric, string Cmnt)[] MetricOrder = {
            (WindComfortMetric.LawsonGeneral, "Lawson General"),
            (WindComfortMetric.LawsonLDDC, "Lawson LDDC"),
            (WindComfortMetric.Lawson2001, "Lawson 2001"),
            (WindComfortMetric.Davenport, "Davenport"),
            (WindComfortMetric.NEN8100Comfort, "NEN8100 Comfort"),
            (WindComfortMetric.NEN8100Safety, "NEN8100 Safety"),
            (WindComfortMetric.Wellington, "Wellington"),
        };

        /// <summary>
        /// The python CRITERIA dictionary: every expressible metric with its thresholds as
        /// (cat, u_threshold, time_fraction, activity, class_letter, operator, reference).
        /// </summary>
        public static string CriteriaLiteral() {
            var sb = new StringBuilder();
            sb.Append("# ── Comfort criteria ──\n");
            sb.Append("# (cat, u_threshold, time_fraction, activity, class_letter, operator, reference)\n");
            sb.Append("# operator: '<' = calm, '>' = exceed, '>=' = exceed_or_eq\n");
            sb.Append("# reference: 'mean' = hourly mean speed, 'gust' = 3-second gust (not available here)\n");
            sb.Append("# Generated from WindComfort.Thresholds — the single source of these numbers.\n");
            sb.Append("CRITERIA = {\n");
            foreach (var (metric, cmnt) in MetricOrder) {
                // A skipped metric has no key in CRITERIA at all, rather than an empty list.
                if (!Expressible(metric)) continue;
                // The key is the enum's integer value, so renumbering WindComfortMetric changes
                // the keys the scripts look up.
                sb.Append(CultureInfo.InvariantCulture, $"    {(int)metric}: [  # {cmnt}\n");
                foreach (var t in WindComfort.Thresholds(metric)) {
                    // InvariantCulture keeps a dot as the decimal separator on any machine.
                    // "0.0###" always writes a float literal: 5 becomes 5.0, and 3.25 stays 3.25.
                    sb.Append(CultureInfo.InvariantCulture, $"        ({t.Cat}, {t.UThreshold:0.0###}, {t.TimeFraction:R}, " +
                        $"'{t.Activity}', '{t.ClassLetter}', '{PyOperator(t.Operator)}', '{PyReference(t.Reference)}'),\n");
                }
                sb.Append("    ],\n");
            }
            sb.Append("}\n");
            return sb.ToString();
        }
    }
}
