/*
 * Presents the assemblies from SurfaceTempMaterialLibrary as a catalog, using three helpers.
 * DisplayName turns an underscore key into spaced capitalised words. GroupFor picks a group from
 * the key's suffix. UValue inverts the summed surface and layer resistances. The nested Impl
 * builds its entry list once, mapping each named assembly to layers, a summary text, four numeric
 * cells and a display name. Find searches that list by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GUI.Library;

namespace Radiance.Library
{
    /// <summary>
    /// Catalog of the SurfaceTemp assemblies in SurfaceTempMaterialLibrary, each as its layer
    /// stack with total thickness, U-value and absorptivity. Thicknesses are stored in metres and
    /// shown in millimetres. Assemblies are grouped by the orientation suffix of their key.
    /// </summary>
    public static class SurfaceTempCatalog
    {
        /// <summary>
        /// A null key becomes empty. RemoveEmptyEntries drops doubled or edge underscores, so w[0]
        /// always exists; for example, "_cavity__wall" becomes "Cavity Wall".
        /// </summary>
        public static string DisplayName(string key)
        {
            string[] words = (key ?? "").Split('_', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ",
                words.Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }

        public static string GroupFor(string key)
        {
            // Lowercasing makes the suffix test case-insensitive, so "Cavity_WALL" maps to Wall.
            // The first matching suffix wins, and an unmatched key falls back to "Assembly".
            string k = (key ?? "").ToLowerInvariant();
            if (k.EndsWith("_ground")) return "Ground";
            if (k.EndsWith("_wall"))   return "Wall";
            if (k.EndsWith("_roof"))   return "Roof";
            return "Assembly";
        }

        public static double UValue(SurfaceTempAssembly a)
        {
            // Resistances add in series: RSi + RSo + Σ thickness/conductivity. Layers with
            // non-positive conductivity add nothing. Example: RSi 0.13, RSo 0.04, and one 0.1 m
            // layer at 0.5 give R = 0.37, so U ≈ 2.70. A total of zero or less returns NaN instead
            // of dividing.
            double r = a.RSi + a.RSo;
            foreach (SurfaceTempLayer l in a.Layers)
                r += l.Conductivity > 0 ? l.Thickness / l.Conductivity : 0;
            return r > 0 ? 1.0 / r : double.NaN;
        }

        public static ILibraryCatalog Catalog { get; } = new Impl();

        private sealed class Impl : ILibraryCatalog
        {
            public string Title => "SurfaceTemp assemblies";

            public IReadOnlyList<LibraryColumn> Columns { get; } = new[]
            {
                new LibraryColumn("Layers", "", "0", Width: 70),
                new LibraryColumn("Thickness", "mm", "0", Width: 100),
                new LibraryColumn("U", "W/m²K", "0.00", Width: 100),
                new LibraryColumn("Absorptivity", "", "0.00", Width: 110)
            };

            /// <summary>
            /// The initializer runs once per Impl instance, and ToList fixes the entries, so later
            /// library changes are not reflected.
            /// </summary>
            public IReadOnlyList<LibraryEntry> Entries { get; } =
                SurfaceTempMaterialLibrary.Names
                    .Select(name =>
                    {
                        SurfaceTempAssembly a = SurfaceTempMaterialLibrary.Get(name);
                        // Layers without a name are labelled "Layer". Thickness stays in metres
                        // here and is converted to millimetres only for display.
                        var layers = a.Layers.Select(l => new LibraryLayer(
                            string.IsNullOrEmpty(l.Name) ? "Layer" : l.Name,
                            l.Thickness, l.Conductivity, l.Density,
                            l.SpecificHeat)).ToList();

                        // The summary joins layers with " · ", for example 0.1025 m shown as
                        // "102.5 mm", then appends both surface resistances. Cells follow the
                        // column order: layer count, total thickness in mm, U-value, absorptivity.
                        return new LibraryEntry(
                            name,
                            GroupFor(name),
                                string.Join(" · ", layers.Select(l =>
                                    $"{l.Name} {(l.Thickness * 1000.0).ToString("0.#", CultureInfo.InvariantCulture)} mm"))
                                + $"  (R_si {a.RSi:0.##}, R_so {a.RSo:0.##})",
                                "SurfaceTemps materials.py / constants.py (SolroTia/"
                                + "SurfaceTemps); layer properties CIBSE Guide A.",
                            new object[]
                            {
                                (double)layers.Count,
                                layers.Sum(l => l.Thickness) * 1000.0,
                                UValue(a),
                                a.Absorptivity
                            },
                            layers,
                            new LibraryGlyph(GlyphKind.Section),
                            DisplayName(name));
                    })
                    .ToList();

            /// <summary>
            /// Lookup goes through LibraryCatalogs.FindByKey over the same list exposed as Entries.
            /// </summary>
            public LibraryEntry Find(string key) => LibraryCatalogs.FindByKey(Entries, key);
        }
    }
}
