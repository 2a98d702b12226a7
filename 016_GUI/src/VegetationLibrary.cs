/*
 * Holds a fixed table of vegetation types and serves it in two ways: as plain records, through a
 * case-insensitive label lookup and a keyword-based crown shape, and as a library catalog of
 * display entries. The catalog is built during static initialization and reads Types, which works
 * because Types is declared above Catalog and static fields initialize in textual order. Each
 * catalog entry carries its type's three numbers in the column order, plus a crown glyph scaled
 * against the whole table's ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GUI.Library;

namespace GUI
{
    // A vegetation type: leaf-area density and drag coefficient as literature values
    // informing principled defaults — crown-average mid-range figures. Sources: Sjöman
    // et al. 2021; Klingberg et al. 2017; ENVI-met Albero (LAD); Katul et al. 2004;
    // Mayhead 1973; Gillies et al. 2002 (Cd).
    public sealed record VegetationType(string Label, double LeafAreaDensity, double DragCoefficient, string Note)
    {
        // Per-meter-of-depth drag: the product of drag coefficient and leaf-area density.
        public double CanopyDragPerMeter => DragCoefficient * LeafAreaDensity;
    }

    public static class VegetationLibrary
    {
        /// <summary>
        /// List position matters: the first ArchetypeCount entries are tagged "Archetype" in the
        /// catalog, so new archetypes belong at the top and new species after them.
        /// </summary>
        public static readonly IReadOnlyList<VegetationType> Types = new[]
        {
            new VegetationType("Sparse deciduous", 0.6, 0.2, "Open deciduous crown"),
            new VegetationType("Deciduous tree", 1.2, 0.2, "Typical urban deciduous tree"),
            new VegetationType("Dense deciduous", 2.0, 0.2, "Full, dense deciduous crown"),
            new VegetationType("Conifer", 2.5, 0.25, "Typical conifer — stiff, dense foliage"),
            new VegetationType("Hedge / shrub", 3.0, 0.2, "Trimmed hedge row or shrub mass"),
            new VegetationType("Honey locust", 0.5, 0.15, "Feathery pinnate leaves, very open crown"),
            new VegetationType("Silver birch", 0.7, 0.15, "Open, flexible crown that streamlines in wind"),
            new VegetationType("London plane", 0.9, 0.2, "Large broadleaf street tree, moderately open"),
            new VegetationType("English oak", 1.1, 0.2, "Broad irregular crown"),
            new VegetationType("Norway maple", 1.4, 0.2, "Dense rounded broadleaf crown"),
            new VegetationType("European beech", 1.7, 0.2, "Dense layered broadleaf crown"),
            new VegetationType("Little-leaf linden", 1.8, 0.2, "Dense conical street tree"),
            new VegetationType("Scots pine", 1.5, 0.2, "Open conifer, needles streamline"),
            new VegetationType("Norway spruce", 2.8, 0.3, "Stiff, dense conifer crown"),
            new VegetationType("Cypress screen", 3.5, 0.25, "Leyland cypress / arborvitae privacy screen"),
            new VegetationType("Palm", 0.5, 0.15, "Frond tuft crown; fronds fold and streamline in wind"),
            // US/Mediterranean street trees, same source set and crown-average values as above.
            new VegetationType("Ginkgo", 0.7, 0.15, "Sparse fan-leaf crown, very open"),
            new VegetationType("European ash", 0.8, 0.15, "Open pinnate crown — among the sparsest street trees"),
            new VegetationType("Crape myrtle", 0.8, 0.15, "Small open multi-stem ornamental"),
            new VegetationType("American elm", 0.9, 0.2, "Vase-shaped, moderately open crown"),
            new VegetationType("Willow oak", 1.0, 0.2, "Fine-leaved southern street oak, moderately dense"),
            new VegetationType("Tulip poplar", 1.0, 0.2, "Tall crown, moderately open"),
            new VegetationType("Loblolly pine", 1.0, 0.2, "Open, high-crowned southern pine"),
            new VegetationType("Red maple", 1.3, 0.2, "Rounded, moderately dense crown"),
            new VegetationType("Sweetgum", 1.4, 0.2, "Conical, moderately dense crown"),
            new VegetationType("Ficus (banyan)", 1.5, 0.25, "Dense evergreen subtropical street tree"),
            new VegetationType("Horse chestnut", 1.6, 0.2, "Dense layered broadleaf crown"),
            new VegetationType("Live oak", 1.6, 0.25, "Broad, dense evergreen oak — stiff leathery leaves"),
            new VegetationType("Eastern white pine", 1.6, 0.2, "Soft flexible needles, layered whorls"),
            new VegetationType("Southern magnolia", 2.2, 0.3, "Very dense, stiff evergreen broadleaf"),
        };

        // The first five are the classic archetypes; the rest are representative
        // common street-tree species.
        public const int ArchetypeCount = 5;

        // Case-insensitive exact-label lookup; null when unmatched.
        public static VegetationType Find(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            // Only the query is trimmed, not the stored labels, so " conifer " matches "Conifer".
            // If two labels were equal ignoring case, the first in list order would win.
            return Types.FirstOrDefault(t => string.Equals(t.Label, label.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Crown form for a label, by keyword: a silhouette cue only.
        public static CrownShape CrownShapeFor(string label)
        {
            // A null label becomes empty, matches no keyword and falls through to Round.
            string l = (label ?? "").ToLowerInvariant();
            // Checks run in order and the first hit wins. A label holding both "palm" and "pine"
            // would get Tuft, for example.
            if (l.Contains("hedge") || l.Contains("shrub")) return CrownShape.Box;
            if (l.Contains("palm")) return CrownShape.Tuft;
            // "Cypress screen" stops here as Columnar, before the conifer test below could claim
            // it.
            if (l.Contains("cypress") || l.Contains("screen")) return CrownShape.Columnar;
            // Covers every pine species by substring ("Scots pine", "Loblolly pine", "Eastern
            // white pine") and also two broadleaf species by name. Any other label, such as "Red
            // maple", ends up Round.
            if (l.Contains("conifer") || l.Contains("spruce") || l.Contains("pine") ||
                l.Contains("linden") || l.Contains("sweetgum")) return CrownShape.Conical;
            return CrownShape.Round;
        }

        /// <summary>
        /// Created once, when the class first initializes, after Types is populated.
        /// </summary>
        public static ILibraryCatalog Catalog { get; } = new VegetationCatalog();

        private sealed class VegetationCatalog : ILibraryCatalog
        {
            public string Title => "Vegetation library";

            /// <summary>
            /// The column order must match the order of each entry's value array: leaf-area
            /// density, drag coefficient, then their product.
            /// </summary>
            public IReadOnlyList<LibraryColumn> Columns { get; } = new List<LibraryColumn>
            {
                new LibraryColumn("LAD", "m²/m³", "0.0#", 100),
                new LibraryColumn("Cd", "", "0.00", 70),
                new LibraryColumn("Cd·LAD", "1/m", "0.00#", 90),
            };

            private const string SourceLine =
                "LAD: Sjöman et al. 2021; Klingberg et al. 2017; ENVI-met Albero. Cd: Katul et al. 2004; " +
                "Mayhead 1973; Gillies et al. 2002. Crown-average mid-range literature figures, Cd against " +
                "frontal leaf area.";

            // Each entry's glyph is a crown of the type's shape, with its leaf-area density
            // scaled to the library's range and the openness (one minus the scaled
            // per-meter drag) alongside.
            private static List<LibraryEntry> BuildEntries()
            {
                // The bounds come from the whole table, not from one group. With the current rows,
                // LAD spans 0.5 to 3.5 and Cd·LAD spans 0.075 (Honey locust, Palm) to 0.875
                // (Cypress screen). Adding a row outside these bounds rescales every glyph.
                double ladMin = Types.Min(t => t.LeafAreaDensity), ladMax = Types.Max(t => t.LeafAreaDensity);
                double dragMin = Types.Min(t => t.CanopyDragPerMeter), dragMax = Types.Max(t => t.CanopyDragPerMeter);

                // The Select overload supplies each type's list index, which decides the Archetype
                // or Species group. Layers, glyph bars, map and the trailing string are left null
                // for vegetation entries.
                return Types.Select((t, i) => new LibraryEntry(
                    t.Label,
                    i < ArchetypeCount ? "Archetype" : "Species",
                    t.Note,
                    SourceLine,
                    new object[] { t.LeafAreaDensity, t.DragCoefficient, t.CanopyDragPerMeter },
                    (IReadOnlyList<LibraryLayer>)null,
                    new LibraryGlyph(GlyphKind.Crown,
                        VegetationLibrary.CrownShapeFor(t.Label),
                        LibraryCatalogs.Fraction(t.LeafAreaDensity, ladMin, ladMax),
                        1.0 - LibraryCatalogs.Fraction(t.CanopyDragPerMeter, dragMin, dragMax),
                        (IReadOnlyList<GlyphBar>)null,
                        0.0,
                        (LibraryMap)null),
                    (string)null)).ToList();
            }

            /// <summary>
            /// Computed once from the fixed table, so the entries never change after construction.
            /// </summary>
            public IReadOnlyList<LibraryEntry> Entries { get; } = BuildEntries();

            /// <summary>
            /// Delegates to the shared catalog key lookup and returns a display entry.
            /// VegetationLibrary.Find is separate and returns the raw VegetationType.
            /// </summary>
            public LibraryEntry Find(string key) => LibraryCatalogs.FindByKey(Entries, key);
        }
    }
}
