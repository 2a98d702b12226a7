using System;
using System.Linq;
using GUI.Library;
using GalsaNex;

namespace Indoor.Library
{
    /// <summary>HAM case presets — the scenarios the HAM case component offers, rendered
    /// as tiles with a note for each.</summary>
    public static class HamPresetCatalog
    {
        /// <summary>The scenarios: a wall from the inputs (HamWallCase), or HamWallCase.HamstadBenchmark4 / 5.</summary>
        public static readonly string[] Presets = { "Custom", "HAMSTAD 4 (response analysis)", "HAMSTAD 5 (inside insulation)" };

        /// <summary>
        /// There are no value columns, so each entry carries an empty values array. The group
        /// relies on the "HAMSTAD" name prefix, a case-sensitive ordinal match.
        /// </summary>
        public static ILibraryCatalog Catalog { get; } = new SimpleCatalog(
            "HAM case presets",
            new LibraryColumn[0],
            Presets.Select(p => new LibraryEntry(
                Key: p,
                Group: p.StartsWith("HAMSTAD") ? "Benchmark" : "Custom",
                Note: Note(p),
                Source: "HAMSTAD (Hagentoft et al. 2004) benchmark package; hamFoam-tutorials " +
                        "at the pinned image commit.",
                Cells: new object[0])));

        /// <summary>
        /// Notes are matched on the exact preset strings; a renamed preset in Presets
        /// silently gets an empty note.
        /// </summary>
        private static string Note(string p) => p switch
        {
            "Custom"
                => "Build the wall from the layer, climate and schedule inputs below.",
            "HAMSTAD 4 (response analysis)"
                => "Benchmark 4: a two-layer wall (brick + plaster) under a step change in " +
                   "outdoor climate with rain and solar load; reproduces hamFoam's " +
                   "HamstadBenchmarkCase4 exactly and ignores the inputs below.",
            "HAMSTAD 5 (inside insulation)"
                => "Benchmark 5: brick wall with interior insulation and a mortar layer, the " +
                   "capillary-active insulation case; reproduces HamstadBenchmarkCase5 exactly " +
                   "and ignores the inputs below.",
            _ => "",
        };
    }
}
