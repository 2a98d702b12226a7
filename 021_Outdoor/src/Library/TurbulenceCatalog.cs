/*
 * Builds a read-only library shelf of the RANS turbulence models listed by TurbulenceModelProfile,
 * with one entry per model. The group is k-ω or k-ε family depending on the profile's IsKOmega
 * flag. Each entry carries three cells in the same order as the three columns declared in Build:
 * the profile's second field, its stabilization floor key, and "uniform" or "profile" for the k-ω
 * inlet. The catalog is built once and shared.
 */
using System.Collections.Generic;
using System.Linq;
using GUI.Library;
using GalsaNex;

namespace Outdoor.Library;

/// <summary>
///     The RANS closures the outdoor models can ride on, for reading what each one assumes
///     before committing to a production run.
/// </summary>
public static class TurbulenceCatalog {
    /// <summary>
    /// Set once by the static initializer, so every read returns the same catalog instance.
    /// </summary>
    public static ILibraryCatalog Catalog { get; } = Build();

    private static ILibraryCatalog Build() {
        // The Select is deferred, so the profile lookups run when SimpleCatalog enumerates the
        // entries, not at this line.
        IEnumerable<LibraryEntry> entries = TurbulenceModelProfile.Models.Select(m => {
            TurbulenceModelProfile profile = TurbulenceModelProfile.For(m);
            return new LibraryEntry(
                m,
                profile.IsKOmega ? "k-ω family" : "k-ε family",
                Note: NoteFor(m),
                Source: "OpenFOAM 12 momentumTransport RAS models; AIJ guidelines (Tominaga et al. 2008); COST Action 732 (Franke et al. 2007).",
                Cells: new object[] {
                    profile.SecondField,
                    profile.StabilizationMinKey,
                    profile.KOmegaInletIsUniform ? "uniform" : "profile",
                },
                Name: profile.Label);
        });

        // The column order must match the order of the Cells array above, or values land under the
        // wrong heading.
        return new SimpleCatalog("Turbulence models",
            new[] {
                new LibraryColumn("2nd field", "", null, 90),
                new LibraryColumn("Floor key", "", null, 100),
                new LibraryColumn("Inlet", "", null, 80),
            },
            entries);
    }

    /// <summary>
    /// A model with no case here gets an empty note rather than an error.
    /// </summary>
    private static string NoteFor(string model) => model switch {
        "realizableKE" => "Realizable k-ε (Shih et al. 1995): the AIJ / COST 732 recommendation for pedestrian-level wind; robust on coarse urban meshes, over-predicts k at stagnation less than standard k-ε.",
        "kEpsilon" => "Standard k-ε (Launder & Spalding 1974): the classic, cheapest and most tolerant model; known to overproduce turbulence at building corners and under-predict recirculation.",
        "RNGkEpsilon" => "RNG k-ε (Yakhot et al. 1992): renormalisation-group constants, better in separated and swirling flow than standard k-ε at the same cost.",
        "kOmegaSST" => "SST k-ω (Menter 1994): k-ω near walls blended to k-ε in the free stream; best near-wall accuracy, needs a finer y+ and a uniform ω inlet, less forgiving on ABL profiles.",
        _ => "",
    };
}
