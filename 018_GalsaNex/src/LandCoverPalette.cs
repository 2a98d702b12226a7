using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex
{
    /// <summary>
    /// Land cover palette, serving the colour modes of <see cref="LandCoverColorMode"/>:
    ///
    /// - <b>Land use</b>: one fixed colour per land cover family.
    /// - <b>Roughness</b>: a sequential yellow → orange → brown ramp over z0. Between stops the colour is mixed per
    ///   sRGB channel, linearly in log10 z0, so each order of magnitude of roughness gets its own span. z0 below
    ///   <see cref="MinZ0"/> or above <see cref="MaxZ0"/> holds at the end colours.
    /// </summary>
    public static class LandCoverPalette
    {
        /// <summary>z0 at and below which a patch gets the ramp's first colour.</summary>
        public const double MinZ0 = 0.0002;

        /// <summary>
        /// z0 at-or-above which a patch gets the ramp's last colour. Above this ceiling the colour holds (saturates)
        /// rather than extrapolating the ramp off the end of the gradient.
        /// </summary>
        public const double MaxZ0 = 2.0;

        /// <summary>The fill when no mapping exists: neutral grey, not an invented land cover colour.</summary>
        public const uint UnmappedArgb = 0xFFE1E1E1u;

        /// <summary>
        /// Ramp stops, in metres (first/last are the clamp endpoints), light to dark with rising z0. Positions are
        /// <b>logarithmic</b>: a patch's interpolated colour is found from its roughness order of magnitude, not by
        /// linear proximity.
        /// </summary>
        private static readonly (double Z0, uint Argb)[] Stops =
        {
            (MinZ0, 0xFFFFFFE5u),
            (0.005, 0xFFFFF7BCu),
            (0.03, 0xFFFEE391u),
            (0.1, 0xFFFEC44Fu),
            (0.25, 0xFFFE9929u),
            (0.5, 0xFFEC7014u),
            (1.0, 0xFFCC4C02u),
            (MaxZ0, 0xFF8C2D04u),
        };

        /// <summary>log10 of each <see cref="Stops"/> z0 — interpolation is linear in these (log10 z0), so positions are logarithmic in the value axis.</summary>
        private static readonly double[] StopLogs = Stops.Select(s => Math.Log10(s.Z0)).ToArray();

        /// <summary>The palette's stops as (z0 metres, colour) pairs in ascending z0.</summary>
        public static IReadOnlyList<(double Z0, uint Argb)> Z0Stops { get; } = Array.AsReadOnly(Stops);

        /// <summary>The colour per land cover family — the one place family colours live.</summary>
        private static readonly Dictionary<LandCoverFamily, uint> FamilyArgb = new()
        {
            [LandCoverFamily.BareSoil] = 0xFF9C704Au,
            [LandCoverFamily.GrassPark] = 0xFF8CC460u,
            [LandCoverFamily.Farmland] = 0xFFD6C86Eu,
            [LandCoverFamily.ScrubHeath] = 0xFF789650u,
            [LandCoverFamily.Forest] = 0xFF2E6E3Au,
            [LandCoverFamily.Paved] = 0xFF96969Bu,
            [LandCoverFamily.Residential] = 0xFFCD8C82u,
            [LandCoverFamily.IndustrialCommercial] = 0xFF9A6EA0u,
            [LandCoverFamily.Water] = 0xFF3E8BCBu,
            [LandCoverFamily.SandRockIce] = 0xFFDCCB9Cu,
            [LandCoverFamily.Unmapped] = UnmappedArgb,
        };

        /// <summary>
        /// OpenStreetMap tag (exact "k=v") -> land cover family. Exact-match only: a tag not listed here maps to
        /// <see cref="LandCoverFamily.Unmapped"/> rather than being guessed at.
        ///
        /// <para>Overpass lowercases tag values, so <c>natural=wetland</c> is spelled in lower case here.</para>
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, LandCoverFamily> FamilyByTag =
            new Dictionary<string, LandCoverFamily>(StringComparer.Ordinal)
            {
                // --- Water ---
                ["natural=water"] = LandCoverFamily.Water,
                ["natural=bay"] = LandCoverFamily.Water,
                ["natural=strait"] = LandCoverFamily.Water,
                ["landuse=reservoir"] = LandCoverFamily.Water,
                ["landuse=basin"] = LandCoverFamily.Water,
                ["landuse=salt_pond"] = LandCoverFamily.Water,
                ["waterway=riverbank"] = LandCoverFamily.Water,

                // --- Sand, rock & ice ---
                ["natural=sand"] = LandCoverFamily.SandRockIce,
                ["natural=beach"] = LandCoverFamily.SandRockIce,
                ["natural=bare_rock"] = LandCoverFamily.SandRockIce,
                ["natural=scree"] = LandCoverFamily.SandRockIce,
                ["natural=shingle"] = LandCoverFamily.SandRockIce,
                ["natural=glacier"] = LandCoverFamily.SandRockIce,

                // --- Bare, worked soil ---
                ["natural=mud"] = LandCoverFamily.BareSoil,
                ["landuse=brownfield"] = LandCoverFamily.BareSoil,
                ["landuse=construction"] = LandCoverFamily.BareSoil,
                ["landuse=quarry"] = LandCoverFamily.BareSoil,
                ["landuse=landfill"] = LandCoverFamily.BareSoil,
                ["landcover=bare_ground"] = LandCoverFamily.BareSoil,

                // --- Grass & parks (smooth turf: parks, greens, playing fields) ---
                ["landuse=meadow"] = LandCoverFamily.GrassPark,
                ["landuse=grass"] = LandCoverFamily.GrassPark,
                ["landuse=greenfield"] = LandCoverFamily.GrassPark,
                ["landuse=village_green"] = LandCoverFamily.GrassPark,
                ["landuse=recreation_ground"] = LandCoverFamily.GrassPark,
                ["landuse=cemetery"] = LandCoverFamily.GrassPark,
                ["natural=grassland"] = LandCoverFamily.GrassPark,
                ["natural=fell"] = LandCoverFamily.GrassPark,
                ["natural=wetland"] = LandCoverFamily.GrassPark,
                ["leisure=park"] = LandCoverFamily.GrassPark,
                ["leisure=golf_course"] = LandCoverFamily.GrassPark,
                ["leisure=pitch"] = LandCoverFamily.GrassPark,

                // --- Farmland ---
                ["landuse=farmland"] = LandCoverFamily.Farmland,
                ["landuse=orchard"] = LandCoverFamily.Farmland,
                ["landuse=vineyard"] = LandCoverFamily.Farmland,
                ["landuse=allotments"] = LandCoverFamily.Farmland,
                ["landuse=greenhouse_horticulture"] = LandCoverFamily.Farmland,
                ["landuse=plant_nursery"] = LandCoverFamily.Farmland,
                ["landuse=farmyard"] = LandCoverFamily.Farmland,

                // --- Scrub & heath ---
                ["natural=scrub"] = LandCoverFamily.ScrubHeath,
                ["natural=heath"] = LandCoverFamily.ScrubHeath,
                ["natural=moor"] = LandCoverFamily.ScrubHeath,

                // --- Forest (dense vegetation) ---
                ["landuse=forest"] = LandCoverFamily.Forest,
                ["natural=wood"] = LandCoverFamily.Forest,

                // --- Paved ---
                ["amenity=parking"] = LandCoverFamily.Paved,
                ["highway=pedestrian"] = LandCoverFamily.Paved,

                // --- Residential & institutional ---
                ["landuse=residential"] = LandCoverFamily.Residential,
                ["landuse=garages"] = LandCoverFamily.Residential,
                ["landuse=education"] = LandCoverFamily.Residential,   // schools, campuses
                ["landuse=religious"] = LandCoverFamily.Residential,    // churches, cemetery-adjacent grounds
                ["landuse=military"] = LandCoverFamily.Residential,     // base/barracks grounds

                // --- Industrial & commercial (built-up, but rough ground) ---
                ["landuse=industrial"] = LandCoverFamily.IndustrialCommercial,
                ["landuse=commercial"] = LandCoverFamily.IndustrialCommercial,
                ["landuse=retail"] = LandCoverFamily.IndustrialCommercial,
                // Railway yards are ballast/trackwork on a hard-standing base.
                ["landuse=railway"] = LandCoverFamily.IndustrialCommercial,
            };

        /// <summary>
        /// Ramp colour for a z0: clamped to the end stops, log-interpolated between them; NaN gets
        /// <see cref="UnmappedArgb"/>.
        /// </summary>
        public static uint ForZ0(double z0)
        {
            // NaN fails every comparison below and would fall through the whole loop, so it is
            // caught first and given the neutral grey.
            if (double.IsNaN(z0))
            {
                return UnmappedArgb;
            }

            // Zero and negative z0 have no log10, so they must clamp here before Math.Log10 is
            // reached.
            if (z0 <= Stops[0].Z0)
            {
                return Stops[0].Argb;
            }

            // Positive infinity also clamps here and never reaches the logarithm.
            if (z0 >= Stops[^1].Z0)
            {
                return Stops[^1].Argb;
            }

            // Past the clamps, z0 lies strictly between MinZ0 and MaxZ0, so the loop always finds
            // its segment; the return after the loop is never reached for such input.
            var logZ0 = Math.Log10(z0);
            for (var i = 0; i < Stops.Length - 1; i++)
            {
                // The stops must stay in ascending z0 order for this forward scan to pick the
                // right segment.
                if (z0 > Stops[i + 1].Z0)
                {
                    continue;
                }

                // An exact hit on a stop returns that stop's colour unblended, so t can never
                // round to a value just off 1.
                if (z0 == Stops[i + 1].Z0)
                {
                    return Stops[i + 1].Argb;
                }

                // t runs from 0 to 1 across the segment in log space. For example, z0 = 0.05 lies
                // between 0.03 and 0.1, and t = (log 0.05 − log 0.03) / (log 0.1 − log 0.03) ≈
                // 0.22/0.52 ≈ 0.42.
                var t = (logZ0 - StopLogs[i]) / (StopLogs[i + 1] - StopLogs[i]);
                return Lerp(Stops[i].Argb, Stops[i + 1].Argb, t);
            }

            return Stops[^1].Argb;
        }

        /// <summary>The fill color for a land cover family; <see cref="LandCoverFamily.Unmapped"/> gets
        /// <see cref="UnmappedArgb"/> so the key can show what has no colour instead of inventing one.</summary>
        public static uint ForFamily(LandCoverFamily family)
            => FamilyArgb.TryGetValue(family, out var argb) ? argb : UnmappedArgb;

        /// <summary>User-facing family name, for the map key and the details panel.</summary>
        public static string FamilyLabel(LandCoverFamily family) => family switch
        {
            LandCoverFamily.Water => "Water",
            LandCoverFamily.SandRockIce => "Sand, rock & ice",
            LandCoverFamily.BareSoil => "Bare soil",
            LandCoverFamily.GrassPark => "Grass & parks",
            LandCoverFamily.Farmland => "Farmland",
            LandCoverFamily.ScrubHeath => "Scrub & heath",
            LandCoverFamily.Forest => "Forest",
            LandCoverFamily.Paved => "Paved",
            LandCoverFamily.Residential => "Residential & institutional",
            LandCoverFamily.IndustrialCommercial => "Industrial & commercial",
            LandCoverFamily.Unmapped => "Not mapped (ABL z0)",
            _ => family.ToString(),
        };

        /// <summary>The land cover family for an OpenStreetMap tag ("k=v"); unmapped tags are reported as such rather than guessed at.</summary>
        public static LandCoverFamily FamilyOf(string? osmTag) => osmTag is not null && FamilyByTag.TryGetValue(osmTag, out var f)
            ? f
            : LandCoverFamily.Unmapped;

        /// <summary>Linear blend of two opaque colours, per sRGB channel, rounded away from zero.</summary>
        private static uint Lerp(uint a, uint b, double t)
        {
            // The shift picks out one byte: 16 gives red, 8 gives green and 0 gives blue.
            static uint Channel(uint argb, int shift) => (argb >> shift) & 0xFFu;
            uint Mix(int shift)
            {
                var ca = Channel(a, shift);
                var cb = Channel(b, shift);
                // Each channel is mixed in sRGB values, not in linear light. For example, red 0xFE
                // (254) to 0xEC (236) at t = 0.5 gives 245. The clamp keeps a t slightly outside
                // 0..1 inside the byte range.
                return (uint)Math.Clamp(Math.Round(ca + ((double)cb - ca) * t, MidpointRounding.AwayFromZero), 0d, 255d);
            }
            // Alpha is forced to opaque instead of being blended, which matches the fully opaque
            // stop colours.
            return 0xFF000000u | (Mix(16) << 16) | (Mix(8) << 8) | Mix(0);
        }

        /// <summary>"#RRGGBB" for a 0xAARRGGBB value.</summary>
        public static string Hex(uint argb) => "#" + (argb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture);
    }
}
