/*
 * Builds the wind comfort criteria shelf, with one entry per WindComfortMetric. It walks
 * WindComfortMetrics.Labels by index and casts each index to the enum, so the label order must
 * follow the enum order. Each table from WindComfort.Thresholds is split into comfort and safety
 * classes, using the IsSafety flag or the 15 m/s SafetySpeed. Those splits feed both the note text
 * and the numeric cells. Each class also becomes a glyph bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GUI.Library;
using GalsaNex;

namespace Outdoor.Library;

/// <summary>
///     The wind comfort criteria, one shelf entry per table, grouped by the standard or city
///     each table is from, with a bar glyph of its classes.
/// </summary>
public static class WindComfortCatalog {
    /// <summary>
    ///     Classes at or above this speed are readings of danger rather than comfort, so the
    ///     summary samples the comfort classes instead and the shelf says how many of each there are.
    /// </summary>
    private const double SafetySpeed = 15.0;

    public static ILibraryCatalog Catalog { get; } = new Impl();

    /// <summary>The shelf group a criteria table's label says it is from.</summary>
    public static string GroupFor(string label) {
        // A null label becomes empty and falls through to "Other". Matching is by prefix and
        // ignores case.
        string l = (label ?? "").ToLowerInvariant();
        if (l.StartsWith("lawson")) return "Lawson";
        if (l.StartsWith("nen")) return "NEN 8100";
        if (l.StartsWith("davenport")) return "Davenport";
        if (l.StartsWith("wellington")) return "Wellington (NZ)";
        // A label such as "City Lawson" does not start with "lawson", so it reaches this check
        // even though the Lawson test runs first.
        if (l.StartsWith("city lawson")) return "City of London (UK)";
        if (l.StartsWith("melbourne")) return "Melbourne (AU)";
        if (l.StartsWith("boston")) return "Boston (US)";
        if (l.StartsWith("san francisco")) return "San Francisco (US)";
        if (l.StartsWith("toronto")) return "Toronto (CA)";
        return "Other";
    }

    private static string SourceFor(WindComfortMetric metric) =>
        WindComfortMetrics.Source(metric);

    /// <summary>
    /// A class counts as safety if it is flagged or its speed is 15 m/s or more, so an unflagged 15
    /// m/s class lands here.
    /// </summary>
    private static List<WindComfortThreshold> SafetyClasses(IReadOnlyList<WindComfortThreshold> table) =>
        table.Where(t => t.IsSafety || t.UThreshold >= SafetySpeed).ToList();

    private static List<WindComfortThreshold> ComfortClasses(IReadOnlyList<WindComfortThreshold> table) {
        // Where every class is a danger threshold, the table IS the criterion; fall back to
        // all classes rather than summarising an empty list.
        List<WindComfortThreshold> comfort = table.Where(t => !t.IsSafety && t.UThreshold < SafetySpeed).ToList();
        // When every class is a safety class, the comfort list becomes the whole table, so the
        // same classes then appear in both lists.
        return comfort.Count > 0 ? comfort : table.ToList();
    }

    private static string NoteFor(WindComfortMetric metric,
        IReadOnlyList<WindComfortThreshold> table) {
        List<WindComfortThreshold> comfort = ComfortClasses(table);
        List<WindComfortThreshold> safety = SafetyClasses(table);
        // Distinct keeps first-seen order. For example, fractions 0.05, 0.05, 0.05 give "exceeded
        // at most 5% of the time", while 0.05 and 0.1 give "exceedance limits 5%/10%".
        List<double> exceedances = comfort.Select(t => t.TimeFraction).Distinct().ToList();
        string pct = exceedances.Count == 1
            ? $"exceeded at most {Pct(exceedances[0])} of the time"
            : "exceedance limits " + string.Join("/", exceedances.Select(Pct));
        // For example, thresholds 4, 6, 8 and 10 print as "thresholds 4/6/8/10 m/s", and a single
        // 5 prints as "one speed threshold (5 m/s)".
        List<double> thresholds = comfort.Select(t => t.UThreshold).Distinct().ToList();
        string speeds = thresholds.Count == 1
            ? $"one speed threshold ({thresholds[0].ToString("0.#", CultureInfo.InvariantCulture)} m/s), classes by exceedance"
            : "thresholds " + string.Join("/", thresholds.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture))) + " m/s";
        string text = $"{comfort.Count} comfort classes: {speeds}, {pct}.";
        // Only the first safety class in table order is named, not the lowest one.
        if (safety.Count > 0)
            text += $" Safety class at {safety[0].UThreshold.ToString("0.#", CultureInfo.InvariantCulture)} m/s.";
        return text;
    }

    /// <summary>
    /// Up to three decimals of percent survive, so 0.0005 prints as "0.05%" and 0.2 prints as
    /// "20%".
    /// </summary>
    private static string Pct(double fraction) =>
        (fraction * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    private sealed class Impl : ILibraryCatalog {
        public string Title => "Wind comfort criteria";

        private static List<LibraryEntry> Build() {
            List<LibraryEntry> entries = new();
            // The index doubles as the enum value, which ties this loop to the order of Labels.
            for (int i = 0; i < WindComfortMetrics.Labels.Length; i++) {
                WindComfortMetric metric = (WindComfortMetric)i;
                string label = WindComfortMetrics.Labels[i];
                IReadOnlyList<WindComfortThreshold> table = WindComfort.Thresholds(metric);
                List<WindComfortThreshold> comfort = ComfortClasses(table);
                List<WindComfortThreshold> safety = SafetyClasses(table);
                // The bars cover the whole table, safety classes included, unlike the comfort-only
                // summary cells.
                List<GlyphBar> bars = table.Select(t => new GlyphBar(
                        $"{t.ClassLetter} · {t.Activity}", t.UThreshold,
                        $"{Op(t.Operator)} {Pct(t.TimeFraction)}{RefTag(t.Reference)}"))
                    .ToList();
                // The cells follow the Columns order: class count, highest comfort speed, highest
                // comfort exceedance in percent, and lowest safety speed. Each cell becomes NaN
                // when its list is empty.
                entries.Add(new LibraryEntry(
                    label,
                    GroupFor(label),
                    Note: NoteFor(metric, table),
                    Source: SourceFor(metric),
                    Cells: new object[] {
                        (double)table.Count,
                        comfort.Count > 0 ? comfort.Max(t => t.UThreshold) : double.NaN,
                        comfort.Count > 0 ? comfort.Max(t => t.TimeFraction) * 100 : double.NaN,
                        safety.Count > 0 ? safety.Min(t => t.UThreshold) : double.NaN,
                    },
                    Glyph: new LibraryGlyph(GlyphKind.Bars, CrownShape.Conical, Bars: bars)));
            }

            return entries;
        }

        /// <summary>
        /// Any reference not named here adds no tag.
        /// </summary>
        private static string RefTag(SpeedReference r) => r switch {
            SpeedReference.Gust => " gust",
            SpeedReference.MeanAndGemWorse => " mean|GEM",
            SpeedReference.MaxMeanGem => " GEM",
            SpeedReference.EffectiveGust => " eff. gust",
            SpeedReference.EquivalentWindSpeed => " EWS",
            _ => "",
        };

        /// <summary>
        /// Smaller prints as "&lt;", and any operator not named here prints as
        /// "&gt;".
        /// </summary>
        private static string Op(ComfortOperator op) => op switch {
            ComfortOperator.GreaterOrEqual => "≥",
            ComfortOperator.Smaller => "<",
            _ => ">",
        };

        /// <summary>
        /// Looks up the key in the prebuilt Entries list.
        /// </summary>
        public LibraryEntry Find(string key) => LibraryCatalogs.FindByKey(Entries, key);

        public IReadOnlyList<LibraryColumn> Columns { get; } = new[] {
            new LibraryColumn("Classes", "", "0", 70),
            new LibraryColumn("Comfort limit", "m/s", "0.#", 150),
            new LibraryColumn("Exceedance", "%", "0.##", 130),
            new LibraryColumn("Safety limit", "m/s", "0.#", 140),
        };

        /// <summary>
        /// Built once, when Impl is constructed for the static Catalog.
        /// </summary>
        public IReadOnlyList<LibraryEntry> Entries { get; } = Build();
    }
}
