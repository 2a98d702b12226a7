/*
 * Builds a single shared catalog in which each MrtQuality value becomes one row of rtrace settings
 * and the departure that preset produced. Build walks the enum values twice. The first pass
 * collects name, departure and label tuples, which every row's scale bar reads. The second pass
 * creates one entry per value and assigns its group by comparing the value against Draft and
 * Reference. Each entry's cell array must keep the same order as the five columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GUI.Library;

namespace Radiance.Library
{
    /// <summary>
    /// Catalog of the Radiance quality presets: each preset by its rtrace flags, with the
    /// field-wide departure it produced against the Reference preset. Every number reads
    /// from MrtQualityPresets.
    /// </summary>
    public static class MrtQualityCatalog
    {
        /// <summary>
        /// Both passes enumerate the same enum values, so each entry's name is also a key in the
        /// shared rows list.
        /// </summary>
        private static ILibraryCatalog Build()
        {
            // The scale rows are built once, so the Scale bar and the Name column read the same
            // departure for each preset. The bar is capped at 10 %.
            var rows = Enum.GetValues(typeof(MrtQuality))
                .Cast<MrtQuality>()
                .Select(q => (
                    Name: MrtQualityPresets.Name(q),
                    Departure: MrtQualityPresets.DeparturePercent(q),
                    Text: MrtQualityPresets.DeparturePercent(q).ToString("0.#",
                        CultureInfo.InvariantCulture) + " %"))
                .ToList();

            // This is deferred LINQ: the lambda below runs when SimpleCatalog enumerates the
            // sequence, not at this point.
            IEnumerable<LibraryEntry> entries = Enum.GetValues(typeof(MrtQuality))
                .Cast<MrtQuality>()
                .Select(q =>
                {
                    MrtQualityParameters p = MrtQualityPresets.For(q);
                    // Group is chosen by underlying integer value: Draft and below is "Preview",
                    // Reference and above is "Validation", anything in between is "Production".
                    // This relies on enum declaration order. The integer flags are cast to double
                    // so every cell is a double, in column order: bounces, divisions, limit
                    // weight, sun divisions, departure.
                    return new LibraryEntry(
                        MrtQualityPresets.Name(q),
                        (int)q <= (int)MrtQuality.Draft ? "Preview"
                                     : (int)q >= (int)MrtQuality.Reference ? "Validation"
                                     : "Production",
                        MrtQualityPresets.Describe(q)
                                     + ". Runtime barely moves between levels (1.10-1.14x end "
                                     + "to end): the ray tracing is 4-15% of the chain, the "
                                     + "annual sky matrices the rest.",
                        "GalreDor measurement against the Reference preset on a "
                              + "triangulated 73k-polygon neighbourhood; flags are Radiance "
                              + "rtrace -ab/-ad/-lw.",
                        new object[]
                        {
                            (double)p.AmbientBounces,
                            (double)p.AmbientDivisions,
                            p.LimitWeight,
                            (double)p.SunAmbientDivisions,
                            MrtQualityPresets.DeparturePercent(q)
                        },
                        null,
                        SimpleCatalog.Scale(rows, MrtQualityPresets.Name(q), 10.0),
                        null);
                });

            // The format strings show integer flags with no decimals, limit weight with up to five
            // decimals, and departure with one decimal plus a percent unit.
            return new SimpleCatalog(
                title: "Radiance quality presets",
                columns: new[]
                {
                    new LibraryColumn("Bounces -ab", "", "0", Width: 100),
                    new LibraryColumn("Divisions -ad", "", "0", Width: 110),
                    new LibraryColumn("Limit -lw", "", "0.#####", Width: 100),
                    new LibraryColumn("Sun -ad", "", "0", Width: 90),
                    new LibraryColumn("Departure", "%", "0.#", Width: 100)
                },
                entries: entries);
        }

        /// <summary>
        /// The static property initializer runs Build once, when the type is first initialized, and
        /// every caller shares that instance.
        /// </summary>
        public static ILibraryCatalog Catalog { get; } = Build();
    }
}
