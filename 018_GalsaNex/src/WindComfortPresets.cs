using System;
using System.Collections.Generic;

namespace GalsaNex
{
    /// <summary>
    /// The published comfort criteria, ready to apply.
    ///
    /// Every number below is taken from the standard it is, or from an authority that quotes it with the
    /// source named (cited per criterion). Speeds entered in mph/km/h are converted to m/s here, in one place.
    /// </summary>
    public static class WindComfortPresets
    {
        /// <summary>
        /// Both conversion factors multiply a value in that unit to give m/s. For example, 31 mph ×
        /// 0.44704 ≈ 13.86 m/s.
        /// </summary>
        public const double Mph  = 0.44704;      // exact, by definition
        public const double Kmh  = 1.0 / 3.6;    // exact, by definition

        // ---- percent -> fraction ----------------------------------------------------------------
        private static double Pct(double percent) => percent / 100.0;

        /// <summary>CoL and Toronto assess comfort at the worst season; all other metrics annually.</summary>
        public static ComfortSeasonRule SeasonRule(WindComfortMetric metric) => metric switch
        {
            WindComfortMetric.CityOfLondon => ComfortSeasonRule.WorstSeason,
            WindComfortMetric.Toronto => ComfortSeasonRule.WorstSeason,
            _ => ComfortSeasonRule.Annual,
        };

        /// <summary>Toronto's GEM reference conditions are the 06:00-23:00 window (Table 3); all
        /// other metrics are annual 24-hour.</summary>
        public static (int start, int end) ComfortHours(WindComfortMetric metric)
            => metric == WindComfortMetric.Toronto ? (6, 23) : (0, 24);

        // ---- named building uses per metric -------------------------------------------------------
        // Metrics without a set here are scored by free class letter.
        public static IReadOnlyList<WindComfortUse> Uses(WindComfortMetric metric) => metric switch
        {
            WindComfortMetric.CityOfLondon => CityOfLondonUses,
            WindComfortMetric.Melbourne => MelbourneUses,
            WindComfortMetric.Boston => BostonUses,
            WindComfortMetric.SanFrancisco => SanFranciscoUses,
            WindComfortMetric.Toronto => TorontoUses,
            WindComfortMetric.LawsonLDDC => LddcUses,
            _ => Array.Empty<WindComfortUse>(),
        };

        // ---- the tables, each row a (speed class, %-exceedance limit) pair read off its table ----

        // City of London, "Wind Microclimate Guidelines for Developments in the City of London",
        // August 2019 (https://www.cityoflondon.gov.uk/assets/Services-Environment/wind-microclimate-guidelines.pdf),
        // Lawson comfort classes A-E at the city's published % exceedance:
        //   Frequent Sitting < 2.5 m/s (5%) | Occasional Sitting < 4 m/s (5%) | Standing < 6 m/s (5%)
        //   Walking < 8 m/s (5%) | Uncomfortable >= 8 m/s (5%) | Dangerous >= 15 m/s (0.022%)
        // "Both the measured mean wind speed and GEM wind speed (calculated assuming a 5% exceedance)
        // must be less than the threshold for each of the assessments", so a row carries
        // MeanAndGemWorse: the row holds only when its criterion holds at BOTH speeds, which is the worst of them.
        internal static readonly WindComfortThreshold[] CityOfLondonTable = new[]
        {
            new WindComfortThreshold(1, 2.5,  Pct(5.0),   "Frequent Sitting",  "A", ComfortOperator.Smaller,        SpeedReference.MeanAndGemWorse),
            new WindComfortThreshold(2, 4.0,  Pct(5.0),   "Occasional Sitting","B", ComfortOperator.Smaller,        SpeedReference.MeanAndGemWorse),
            new WindComfortThreshold(3, 6.0,  Pct(5.0),   "Standing",          "C", ComfortOperator.Smaller,        SpeedReference.MeanAndGemWorse),
            new WindComfortThreshold(4, 8.0,  Pct(5.0),   "Walking",           "D", ComfortOperator.Smaller,        SpeedReference.MeanAndGemWorse),
            new WindComfortThreshold(5, 8.0,  Pct(5.0),   "Uncomfortable",     "E", ComfortOperator.GreaterOrEqual, SpeedReference.MeanAndGemWorse),
            new WindComfortThreshold(6, 15.0, Pct(0.022), "Unsafe (safety limit)", "S", ComfortOperator.Greater, SpeedReference.MeanAndGemWorse, isSafety: true),
        };

        // Melbourne (DDO10): max(hourly mean, GEM) with probability of exceedance not more than 20%.
        internal static readonly WindComfortThreshold[] MelbourneTable = new[]
        {
            new WindComfortThreshold(1, 3.0, Pct(20.0), "Sitting",   "A", ComfortOperator.Smaller, SpeedReference.MaxMeanGem),
            new WindComfortThreshold(2, 4.0, Pct(20.0), "Standing",  "B", ComfortOperator.Smaller,        SpeedReference.MaxMeanGem),
            new WindComfortThreshold(3, 5.0, Pct(20.0), "Walking",   "C", ComfortOperator.Smaller,        SpeedReference.MaxMeanGem),
            new WindComfortThreshold(4, 5.0, Pct(20.0), "Not comfortable", "D", ComfortOperator.GreaterOrEqual, SpeedReference.MaxMeanGem),
            // The schedule states "more than 20 m/s 3 second gust speed" with no exceedance percentage; the
            // only reading of that is any hour, so the limit is zero.
            new WindComfortThreshold(5, 20.0, Pct(0.0), "Unsafe (3-s gust > 20 m/s)", "S", ComfortOperator.Greater, SpeedReference.Gust, isSafety: true),
        };

        // Sources: RWDI Project #1803303 report (bostonplans.org); Boston Planning & Development Agency.
        // Boston: effective gust (mean + 1.5 × rms) <= 31 mph exceeded 1% of
        // the time, together with the BPDA Mean Wind Criteria (Melbourne-based): hourly mean speed
        // exceeded 1% of the time, sitting <= 12, standing <= 15, walking <= 19, uncomfortable <= 27 mph;
        // hourly mean speed > 27 mph is dangerous. Converted to m/s.
        internal static readonly WindComfortThreshold[] BostonTable = new[]
        {
            new WindComfortThreshold(1, 12.0 * Mph, Pct(1.0), "Comfortable for Sitting",  "A", ComfortOperator.Smaller,        SpeedReference.HourlyMean),
            new WindComfortThreshold(2, 15.0 * Mph, Pct(1.0), "Comfortable for Standing", "B", ComfortOperator.Smaller,        SpeedReference.HourlyMean),
            new WindComfortThreshold(3, 19.0 * Mph, Pct(1.0), "Comfortable for Walking",  "C", ComfortOperator.Smaller,        SpeedReference.HourlyMean),
            new WindComfortThreshold(4, 27.0 * Mph, Pct(1.0), "Uncomfortable for Walking","D", ComfortOperator.Smaller,        SpeedReference.HourlyMean),
            new WindComfortThreshold(5, 31.0 * Mph, Pct(1.0), "Exceeds effective gust criterion (31 mph)", "G", ComfortOperator.Greater, SpeedReference.EffectiveGust, isSafety: true),
            new WindComfortThreshold(6, 27.0 * Mph, Pct(1.0), "Dangerous",            "S", ComfortOperator.GreaterOrEqual, SpeedReference.HourlyMean, isSafety: true),
        };

        // Sources: https://sfplanning.org/sites/default/files/2025/Draft-EIR-Central-SoMa-2016-11-02-IV-G-Wind.pdf;
        // San Francisco Planning Code §148.
        // San Francisco: equivalent wind speed
        // EWS = U * (1 + 3*turbulence_intensity) / 1.45, not to exceed 7 mph (public seating) or
        // 11 mph (substantial pedestrian use) more than 10% of the time. The hazard row is 26 mph EWS.
        internal static readonly WindComfortThreshold[] SanFranciscoTable = new[]
        {
            new WindComfortThreshold(1, 7.0 * Mph,  Pct(10.0), "Seating (7 mph)",       "A", ComfortOperator.Smaller,        SpeedReference.EquivalentWindSpeed),
            new WindComfortThreshold(2, 11.0 * Mph, Pct(10.0), "Pedestrian (11 mph)",   "B", ComfortOperator.Smaller,        SpeedReference.EquivalentWindSpeed),
            new WindComfortThreshold(3, 11.0 * Mph, Pct(10.0), "Exceeds comfort criterion",  "C", ComfortOperator.GreaterOrEqual, SpeedReference.EquivalentWindSpeed),
            // 0% = strict reading ("a single hour of the year" = any event = bad).
            new WindComfortThreshold(4, 26.0 * Mph, Pct(0.0), "Hazard (26 mph, 1 h/yr)", "S", ComfortOperator.Greater, SpeedReference.EquivalentWindSpeed, isSafety: true),
        };

        // Source: https://www.toronto.ca/wp-content/uploads/2022/09/ad01-pedestrian-level-wind-study-tor-dec2022.pdf
        // Toronto pedestrian level wind study ToR, Table 3: GEM wind speed at the assessed
        // % exceedance not greater than the threshold, time windows 06:00-23:00 EDT / 07:00-23:00 EST,
        // four seasons assessed:
        //   Sitting <= 10 km/h (80%) | Standing <= 15 km/h (80%) | Walking <= 20 km/h (80%)
        //   Uncomfortable above that | Safety: gust > 90 km/h (25 m/s) exceedance not more than 0.1% = 9 h/yr, 24 h
        internal static readonly WindComfortThreshold[] TorontoTable = new[]
        {
            new WindComfortThreshold(1, 10.0 * Kmh, Pct(20.0), "Sitting",         "A", ComfortOperator.Smaller,        SpeedReference.MaxMeanGem),
            new WindComfortThreshold(2, 15.0 * Kmh, Pct(20.0), "Standing",        "B", ComfortOperator.Smaller,        SpeedReference.MaxMeanGem),
            new WindComfortThreshold(3, 20.0 * Kmh, Pct(20.0), "Walking",         "C", ComfortOperator.Smaller,        SpeedReference.MaxMeanGem),
            new WindComfortThreshold(4, 20.0 * Kmh, Pct(20.0), "Uncomfortable",   "D", ComfortOperator.GreaterOrEqual, SpeedReference.MaxMeanGem),
            new WindComfortThreshold(5, 25.0, Pct(0.1),  "Safety criterion exceeded (gust > 90 km/h)", "S", ComfortOperator.Greater, SpeedReference.Gust, isSafety: true),
        };

        // ---- named building uses per metric ------------------------------------------------------
        // Each use carries the worst class it may sit at, and aliases a brief may name it by.

        private static readonly WindComfortUse[] CityOfLondonUses =
        {
            new("Frequent sitting", 1, false, new[] { "frequent sitting", "sitting", "seating", "cafe", "café", "restaurant" }),
            new("Occasional sitting", 2, false, new[] { "occasional sitting", "balcony", "terrace", "public space", "park" }),
            new("Standing", 3, false, new[] { "standing", "entrance", "bus stop", "covered walkway", "passageway", "queue", "drop-off" }),
            new("Walking", 4, false, new[] { "walking", "pavement", "footway", "walkway", "sidewalk", "crossing" }),
            new("Service (no regular footfall)", 5, false, new[] { "service", "back-of-house", "back of house" }),
            new("Cyclist", 5, true, new[] { "cyclist", "cycle", "cycling", "cycle path", "road" }),
        };

        // Melbourne DDO10: comfort is judged on max(hourly mean, GEM), gusts the unsafe test.
        private static readonly WindComfortUse[] MelbourneUses =
        {
            new("Sitting", 1, false, new[] { "sitting", "seating" }),
            new("Standing", 2, false, new[] { "standing", "entrance" }),
            new("Walking", 3, false, new[] { "walking", "footpath", "sidewalk", "pavement" }),
        };

        // Boston BPDA (RWDI #1803303): hourly mean bands sitting ≤12 / standing ≤15 / walking ≤19 /
        // uncomfortable ≤27, dangerous >27 mph; effective gust ≤31 mph.
        private static readonly WindComfortUse[] BostonUses =
        {
            new("Sitting", 1, false, new[] { "sitting", "seating", "plaza seating" }),
            new("Standing", 2, false, new[] { "standing", "entrance", "main entranceway" }),
            new("Walking", 3, false, new[] { "walking", "sidewalk", "thoroughfare" }),
        };

        // San Francisco §148 (Planning Code, as stated in the Central SoMa draft EIR): equivalent wind
        // speed — mean × (1 + 3·TI)/1.45 — must not reach the class's threshold for more than 10% of
        // the year, else the space is *uncomfortable*. Hazard: a single hour of the year with EWS > 26 mph.
        private static readonly WindComfortUse[] SanFranciscoUses =
        {
            new("Public seating", 1, false, new[] { "seating", "public seating", "sitting" }),
            new("Pedestrian use", 2, false, new[] { "pedestrian", "substantial pedestrian use", "walking", "sidewalk", "standing" }),
        };

        // City of Toronto ToR, Table 3.
        private static readonly WindComfortUse[] TorontoUses =
        {
            new("Sitting", 1, false, new[] { "sitting", "park bench", "cafe", "café", "restaurant", "balcony", "terrace", "children" }),
            new("Standing", 2, false, new[] { "standing", "bus stop", "entrance", "main entrance", "dog area" }),
            new("Walking", 3, false, new[] { "walking", "sidewalk", "parking", "laneway" }),
        };

        /// <summary>
        /// LDDC has no safety row among its uses. Use MaxCat values here refer to that table's
        /// categories 1–4.
        /// </summary>
        private static readonly WindComfortUse[] LddcUses =
        {
            new("Frequent sitting", 1, false, new[] { "frequent sitting", "sitting" }),
            new("Occasional sitting", 2, false, new[] { "occasional sitting" }),
            new("Standing", 3, false, new[] { "standing", "entrance" }),
            new("Walking", 4, false, new[] { "walking", "pavement" }),
        };
    }

    /// <summary>
    /// A named building use and the worst class it may sit at: the entitlement the user reads off the
    /// standard's purpose table. Free class letters (<c>"A"</c>) are accepted alongside named uses.
    /// </summary>
    public sealed class WindComfortUse
    {
        public WindComfortUse(string name, int maxCat, bool safetyOnly,
            params string[] aliases)
        {
            // Aliases become an empty list when null, so TryResolveUse can iterate them without a
            // null check.
            Name = name; MaxCat = maxCat; SafetyOnly = safetyOnly; Aliases = aliases ?? Array.Empty<string>();
        }
        public string Name { get; }
        public int MaxCat { get; }
        /// <summary>Counts toward the safety assessment only, not comfort.</summary>
        public bool SafetyOnly { get; }
        public IReadOnlyList<string> Aliases { get; }
        /// <summary>
        /// For example, "Walking (≤ class 4)" or "Cyclist (safety only)".
        /// </summary>
        public override string ToString() => SafetyOnly ? $"{Name} (safety only)" : $"{Name} (≤ class {MaxCat})";
    }
}
