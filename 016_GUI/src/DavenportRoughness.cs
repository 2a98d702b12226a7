using System;
using System.Collections.Generic;
using System.Linq;
using GUI.Library;

namespace GUI;

/// <summary>
/// One Davenport roughness class: its label, typical roughness length z0 in
/// metres and a description of the landscape it stands for.
/// </summary>
public sealed record DavenportClass(string Label, double RoughnessLength, string Landscape);

/// <summary>
/// The fixed catalogue of Davenport roughness classes with their typical z0 values,
/// shared between the wind bricks and the Davenport library. Classes 1 to 8.
/// </summary>
public static class DavenportRoughness
{
    /// <summary>
    /// Ordered by class number. Each label must begin with its number followed by a space, because
    /// the glyph bars use the text before the first space as their label.
    /// </summary>
    public static readonly IReadOnlyList<DavenportClass> Classes =
    [
        new(Label: "1 — Sea (0.0002 m)", RoughnessLength: 0.0002, Landscape: "Open sea or lake, tidal flat, snow-covered flat plain, featureless desert"),
        new(Label: "2 — Smooth (0.005 m)", RoughnessLength: 0.005, Landscape: "Featureless land with negligible cover; ice, marsh, snow-covered open country"),
        new(Label: "3 — Open (0.03 m)", RoughnessLength: 0.03, Landscape: "Level open country: grass, isolated obstacles separated by at least 50 heights"),
        new(Label: "4 — Roughly open (0.1 m)", RoughnessLength: 0.1, Landscape: "Cultivated area with low crops and scattered obstacles at 20+ heights apart"),
        new(Label: "5 — Rough (0.25 m)", RoughnessLength: 0.25, Landscape: "High crops or crops of varying height; scattered groves, hedgerows, farmsteads"),
        new(Label: "6 — Very rough (0.5 m)", RoughnessLength: 0.5, Landscape: "Parkland, bushes, orchards; numerous obstacles about 10 heights apart — suburbs, villages"),
        new(Label: "7 — Skimming (1 m)", RoughnessLength: 1.0, Landscape: "Regular large-obstacle coverage with similar heights: mature forest, dense low buildings"),
        new(Label: "8 — Chaotic (2 m)", RoughnessLength: 2.0, Landscape: "City centre with mixed high- and low-rise; large forest with irregular clearings")
    ];

    /// <summary>
    /// Label lookup, ignoring case and surrounding whitespace. A label that
    /// matches no class yields null.
    /// </summary>
    public static DavenportClass? Find(string? label) =>
        string.IsNullOrWhiteSpace(label)
            ? null
            : Classes.FirstOrDefault(c => string.Equals(
                c.Label, label!.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The roughness classes as a browsable library.
    /// </summary>
    public static ILibraryCatalog Catalog { get; } = new DavenportCatalog();

    /// <summary>
    /// Each entry carries a bar glyph of all classes on a log10 scale of z0,
    /// with its own class marked active.
    /// </summary>
    private sealed class DavenportCatalog : ILibraryCatalog
    {
        private const string SourceLine =
            "Davenport, A.G. (1960), updated Wieringa (1992); WMO Guide No. 8, Table 5.2 — effective terrain roughness classification.";

        public string Title => "Davenport roughness classes";

        // The bare z0 value in metres.
        public IReadOnlyList<LibraryColumn> Columns { get; } =
        [
            new LibraryColumn("z0", "m", "0.####", 90),
        ];

        /// <summary>
        /// Each entry has a single value, matching the single z0 column. Bar heights are log10(z0 /
        /// 0.0001): class 1 gives log10(2) ≈ 0.30 and class 8 gives log10(20000) ≈ 4.30, so every
        /// bar is positive. Readouts use the invariant culture, so they print "0.0002 m" under any
        /// locale. The entry's own class is the one marked Active, matched by reference to the same
        /// record instance.
        /// </summary>
        public IReadOnlyList<LibraryEntry> Entries { get; } =
            Classes.Select(c => new LibraryEntry(
                c.Label,
                "Davenport",
                c.Landscape,
                SourceLine,
                [c.RoughnessLength],
                null,
                Glyph: new LibraryGlyph(
                    GlyphKind.Bars, CrownShape.Round, 0.5, 0.5,
                    Classes.Select(o => new GlyphBar(
                        o.Label.Substring(0, o.Label.IndexOf(' ')),
                        System.Math.Log10(o.RoughnessLength / 0.0001),
                        o.RoughnessLength.ToString("0.####",
                            System.Globalization.CultureInfo.InvariantCulture) + " m",
                        Highlight: ReferenceEquals(o, c))).ToList(),
                    BarMax: 4.5)))
            .ToList();

        /// <summary>
        /// Lookup by key goes through the shared catalogue helper, so it behaves the same as in
        /// other libraries.
        /// </summary>
        public LibraryEntry Find(string key) => LibraryCatalogs.FindByKey(Entries, key);
    }
}
