using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// A complete pedestrian-comfort criterion: the safety limit plus the comfort classes.
    ///
    /// A comfort class is the pair (speed class, %-exceedance limit) taken from the standard's table.
    /// A row may use a speed other than the hourly mean (e.g. Boston's effective gust u_eff = ū + 1.5 σ)
    /// and carries its own class letter.
    /// </summary>
    public sealed class WindComfortCriteria
    {
        /// <param name="thresholds">Comfort classes ordered best first (cat 1..n), each with its own class letter.</param>
        public WindComfortCriteria(string name, IReadOnlyList<WindComfortThreshold> thresholds, string source = null)
            : this(name, thresholds, source, ComfortSeasonRule.Annual, 0, 24, null) { }

        /// <param name="seasonRule">How the per-season comfort maps collapse into the assessed value.</param>
        /// <param name="comfortHourStart">[start, end) local hours for comfort. Safety exempt.</param>
        /// <param name="uses">The criterion's named building uses.</param>
        public WindComfortCriteria(string name, IReadOnlyList<WindComfortThreshold> thresholds, string source,
            ComfortSeasonRule seasonRule, int comfortHourStart, int comfortHourEnd,
            IReadOnlyList<WindComfortUse> uses)
        {
            // A blank name falls back to "Custom".
            Name = string.IsNullOrWhiteSpace(name) ? "Custom" : name.Trim();
            Thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
            Source = source ?? "";
            // Runs before the other properties are assigned, so a bad table throws before the hour
            // window is checked.
            Validate(Thresholds);
            // The window is half-open. [0, 24) means every hour, and a start equal to the end is
            // rejected because the window would be empty.
            if (comfortHourStart < 0 || comfortHourEnd > 24 || comfortHourStart >= comfortHourEnd)
                throw new ArgumentException($"Comfort hours must satisfy 0 ≤ start < end ≤ 24, got [{comfortHourStart}, {comfortHourEnd}).");
            SeasonRule = seasonRule;
            ComfortHourStart = comfortHourStart;
            ComfortHourEnd = comfortHourEnd;
            // A null uses list becomes empty, which leaves class letters and activity names as the
            // only ways to resolve a use.
            Uses = uses ?? Array.Empty<WindComfortUse>();
        }

        /// <summary>How to collapse the per-season comfort maps into the assessed value.</summary>
        public ComfortSeasonRule SeasonRule { get; }
        /// <summary>Local clock hours, comfort maps only. Midnight-wrap ranges
        /// (e.g. [22, 6)) are not supported.</summary>
        public int ComfortHourStart { get; }
        public int ComfortHourEnd { get; }
        /// <summary>
        /// Any window other than [0, 24) counts as restricted, and the hours then appear in
        /// AssessmentText.
        /// </summary>
        public bool HasComfortHourWindow => ComfortHourStart != 0 || ComfortHourEnd != 24;
        /// <summary>Whether any axis differs from the plain annual 24-hour default.</summary>
        public bool NeedsAssessment => SeasonRule != ComfortSeasonRule.Annual || HasComfortHourWindow;

        /// <summary>The metric's named building uses. A free class letter always works too via
        /// <see cref="TryResolveUse"/>.</summary>
        public IReadOnlyList<WindComfortUse> Uses { get; }

        /// <summary>Keep this criterion's thresholds but take the season/hour rules of another one. The use
        /// names are taken only when the row counts agree (their ranges would otherwise no longer match
        /// the classes).</summary>
        public WindComfortCriteria WithRulesOf(WindComfortCriteria rules)
        {
            if (rules == null) return this;
            // Use MaxCat values index categories of the other table, so they are kept only when
            // the row counts match. Otherwise the result has no named uses.
            var uses = rules.Thresholds.Count == Thresholds.Count ? rules.Uses : null;
            return new WindComfortCriteria(Name, Thresholds, Source, rules.SeasonRule, rules.ComfortHourStart,
                rules.ComfortHourEnd, uses);
        }

        /// <summary>Resolve free text (a use name, alias, class letter, or a comfort class's activity name)
        /// against this criterion: a named use first, then a class letter, then an activity name.</summary>
        public bool TryResolveUse(string text, out WindComfortUse use)
        {
            use = null;
            var t = text?.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            foreach (var u in Uses)
            {
                // Named uses are checked before class letters, so a use name or alias that equals
                // a letter shadows that letter.
                if (string.Equals(u.Name, t, StringComparison.OrdinalIgnoreCase)) { use = u; return true; }
                foreach (var alias in u.Aliases)
                    if (string.Equals(alias, t, StringComparison.OrdinalIgnoreCase)) { use = u; return true; }
            }
            // A class letter alone.
            foreach (var th in Thresholds)
                if (!th.IsSafety && string.Equals(th.ClassLetter, t, StringComparison.OrdinalIgnoreCase))
                { use = new WindComfortUse("Class " + th.ClassLetter, th.Cat, false); return true; }
            // A comfort class's activity name.
            foreach (var th in Thresholds)
                if (!th.IsSafety && th.Operator == ComfortOperator.Smaller
                    && string.Equals(th.Activity, t, StringComparison.OrdinalIgnoreCase))
                { use = new WindComfortUse(th.Activity, th.Cat, false); return true; }
            return false;
        }

        /// <summary>Named uses, then class letters — for rejection advice.</summary>
        public System.Collections.Generic.IEnumerable<string> UseNames()
        {
            foreach (var u in Uses) yield return u.Name;
            // Letters are listed for "Smaller" rows only, although TryResolveUse accepts any
            // non-safety letter.
            foreach (var th in Thresholds)
                if (!th.IsSafety && th.Operator == ComfortOperator.Smaller) yield return th.ClassLetter;
        }

        /// <summary>Human name, e.g. "City Lawson (CoL 2019)" or a user description. Carried to the results.</summary>
        public string Name { get; }
        /// <summary>Comfort classes, best first. Safety is NOT a class — it lives on the threshold itself
        /// (<see cref="WindComfortThreshold.IsSafety"/>).</summary>
        public IReadOnlyList<WindComfortThreshold> Thresholds { get; }
        /// <summary>Citation for the report; empty for user-defined criteria.</summary>
        public string Source { get; }

        /// <summary>Whether any row needs the gust field.</summary>
        public bool NeedsGust => WindComfort.NeedsGust(Thresholds);

        /// <summary>
        /// The label, table, citation, season rule, hours and uses are all looked up by the same
        /// enum value, so every lookup must cover each metric.
        /// </summary>
        public static WindComfortCriteria FromMetric(WindComfortMetric metric)
        {
            var (hs, he) = WindComfortPresets.ComfortHours(metric);
            return new WindComfortCriteria(
                WindComfortMetrics.Label(metric),
                WindComfort.Thresholds(metric),
                WindComfortMetrics.Source(metric),
                WindComfortPresets.SeasonRule(metric), hs, he,
                WindComfortPresets.Uses(metric));
        }

        /// <summary>
        /// A user table must be real: at least one class, consecutive best-first category numbers, positive
        /// speeds, exceedances in [0, 1] and a class letter on every row.
        /// </summary>
        public static void Validate(IReadOnlyList<WindComfortThreshold> table)
        {
            // Presets go through this check as well, since the constructor calls it.
            if (table == null || table.Count == 0) throw new ArgumentException("A criterion needs at least one class.");
            for (int i = 0; i < table.Count; i++)
            {
                var t = table[i];
                string where = $"row {i + 1}";
                // Categories must run 1, 2, 3… in row order, and the use MaxCat values depend on
                // that numbering.
                if (t.Cat != i + 1) throw new ArgumentException($"{where}: category number must be {i + 1} (classes are numbered 1..n, best first), got {t.Cat}.");
                // Written with a negation so that NaN also fails.
                if (!(t.UThreshold > 0) || double.IsInfinity(t.UThreshold))
                    throw new ArgumentException($"{where}: speed threshold must be a positive number of m/s, got {t.UThreshold}.");
                // The negated form also rejects NaN. Zero is allowed, meaning any exceedance at
                // all fails the row.
                if (!(t.TimeFraction >= 0 && t.TimeFraction <= 1))
                    throw new ArgumentException($"{where}: exceedance must be a fraction in [0, 1] (0-100 %), got {t.TimeFraction}.");
                if (string.IsNullOrWhiteSpace(t.ClassLetter))
                    throw new ArgumentException($"{where}: class letter is empty.");
            }
        }

        /// <summary>Rows, one line each: letter, activity, operator and speed, exceedance, speed reference.</summary>
        public IEnumerable<string> TableLines()
        {
            foreach (var t in Thresholds)
                yield return string.Join("  ",
                    t.ClassLetter, t.Activity,
                    ComfortOperators.Label(t.Operator) + " " + t.UThreshold.ToString("0.##",
                        CultureInfo.InvariantCulture) + " m/s",
                    (t.TimeFraction * 100).ToString("0.###", CultureInfo.InvariantCulture) + " %",
                    SpeedReferences.Label(t.Reference));
        }

        /// <summary>
        /// For example, "Melbourne DDO10 (2016): 5 classes (gust)". The count includes safety rows.
        /// </summary>
        public override string ToString() => $"{Name}: {Thresholds.Count} classes{(NeedsGust ? " (gust)" : "")}";

        /// <summary>The season and hour axes in the run record's words —
        /// "comfort: annual, 08:00-19:00". Safety is always annual.</summary>
        public string AssessmentText =>
            ((SeasonRule == ComfortSeasonRule.WorstSeason ? "comfort: worst season" : "comfort: annual")
             + (HasComfortHourWindow ? $", {ComfortHourStart:00}:00-{ComfortHourEnd:00}:00" : ""))
            + (NeedsAssessment ? "; safety: annual, 24 h" : "");
    }
}
