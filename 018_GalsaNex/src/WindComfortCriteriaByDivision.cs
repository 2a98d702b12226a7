/*
 * Gives the comfort operator and the speed reference a display label each and reads either back
 * from free text. Both classes work the same way: Label indexes its Labels array by the enum's
 * integer value and falls back to the enum's own name outside the array. TryResolve trims the
 * text, strips every space and lowercases it before checking a fixed alias table. Only when no
 * alias matches does it accept a bare number as an index into Labels. Every label string,
 * normalised this way, is itself one of the aliases, so each label the component shows resolves
 * back to its value.
 */
using System;

namespace GalsaNex
{
    /// <summary>
    /// Labels for <see cref="ComfortOperator"/> and resolution of free text into one.
    /// </summary>
    public static class ComfortOperators
    {
        /// <summary>
        /// Entry n is the text Label shows for the operator whose integer value is n, so the array
        /// order is tied to the enum's numeric values.
        /// </summary>
        public static readonly string[] Labels = { ">", ">=", "<" };
        public static string Label(ComfortOperator op) => (int)op >= 0 && (int)op < Labels.Length ? Labels[(int)op] : op.ToString();

        public static bool TryResolve(string text, out ComfortOperator op)
        {
            // The output is set before any check, so a false return still leaves Smaller in op.
            op = ComfortOperator.Smaller;
            var t = text?.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            // Removing spaces lets "Greater Or Equal" reach the "greaterorequal" case. Both "<"
            // and "<=" resolve to Smaller.
            switch (t.Replace(" ", "").ToLowerInvariant())
            {
                case ">": case "g": case "gt": case "greater": case "exceeds": op = ComfortOperator.Greater; return true;
                case ">=": case "goe": case "gte": case "≥": case "greaterorequal": op = ComfortOperator.GreaterOrEqual; return true;
                case "<": case "<=": case "s": case "≤": case "lt": case "smaller": case "less": case "calm": op = ComfortOperator.Smaller; return true;
            }
            // The number is only bounds-checked against Labels; for example "1" yields the value
            // 1, whose label is ">=".
            if (int.TryParse(t, out int n) && n >= 0 && n < Labels.Length) { op = (ComfortOperator)n; return true; }
            return false;
        }
    }

    /// <summary>Vocabulary for <see cref="SpeedReference"/>.</summary>
    public static class SpeedReferences
    {
        public static readonly string[] Labels =
        {
            "Hourly mean",
            "Gust",
            "Mean and GEM (worse of)",
            "max(mean, GEM)",
            "Effective gust (mean + 1.5σ)",
            "Equivalent wind speed (SF)",
        };
        public static string Label(SpeedReference reference) => (int)reference >= 0 && (int)reference < Labels.Length ? Labels[(int)reference] : reference.ToString();

        public static bool TryResolve(string text, out SpeedReference reference)
        {
            // HourlyMean is the default, so the hourly-mean aliases below return true without
            // assigning anything.
            reference = SpeedReference.HourlyMean;
            var t = text?.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            // The normalisation also folds the long labels: "Effective gust (mean + 1.5σ)" becomes
            // "effectivegust(mean+1.5σ)", which is matched below.
            switch (t.Replace(" ", "").ToLowerInvariant())
            {
                case "hourlymean": case "mean": case "hourly": case "u": case "umean": return true;
                case "gust": case "gem": case "ugust": case "peak": reference = SpeedReference.Gust; return true;
                case "meanandgem": case "meanandgem(worseof)": case "meanandgemworse": case "worseof": case "col": reference = SpeedReference.MeanAndGemWorse; return true;
                case "max(mean,gem)": case "maxmeangem": case "maxofmeanandgem": case "greaterofmeanandgem": reference = SpeedReference.MaxMeanGem; return true;
                case "effectivegust": case "effectivegust(mean+1.5σ)": case "mean+1.5σ": case "mean+1.5sigma": case "bpda": reference = SpeedReference.EffectiveGust; return true;
                case "equivalentwindspeed": case "equivalentwindspeed(sf)": case "ews": case "equivalent": reference = SpeedReference.EquivalentWindSpeed; return true;
            }
            if (int.TryParse(t, out int n) && n >= 0 && n < Labels.Length) { reference = (SpeedReference)n; return true; }
            return false;
        }
    }
}
